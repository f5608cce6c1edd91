/*
 * A storm wall that blocks movement and deals impact damage until it is dissolved. It registers
 * with its cloud so the cloud can dissolve it, and saves its state as JSON. FixOpenOrMoved
 * reapplies the saved state to passability, damage and particles.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Storm Wall")]
[Serializable]
public class StormWall : EnvironmentItem
{
	public StormCloud StormCloud;

	private ParticleSystemStopAndDestroy _stopAndDestroy;

	[Serializable]
	public class PersistentStormWallExtras
	{
		public bool IsDissolved;
		
		/// <summary>
		/// Copied into the item's DamageOnImpact while the wall is intact.
		/// </summary>
		public int DamageOnImpact = 15;
	}
	
	[HideInInspector]
	public PersistentStormWallExtras PersistentStormWallExtrasData;
	
	public override void OnEnable()
	{
		base.OnEnable();
		
		if (StormCloud)
		{
			StormCloud.AddStormWall(this);
		}

		_stopAndDestroy = GetComponentInChildren<ParticleSystemStopAndDestroy>();
	}

	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();
		
		if (StormCloud)
		{
			StormCloud.AddStormWall(this);
		}

		// On load, a dissolved wall stops its particles immediately instead of fading them as
		// Dissolve does, then becomes passable and harmless.
		if (PersistentStormWallExtrasData.IsDissolved)
		{
			if (_stopAndDestroy)
			{
				_stopAndDestroy.StopEmissionsImmediately();
			}
			
			WalkThrough = true;
			DamageOnImpact = 0;
		}
		else
		{
			if (_stopAndDestroy)
			{
				_stopAndDestroy.StartEmissions();
			}
			
			WalkThrough = false;
			DamageOnImpact = PersistentStormWallExtrasData.DamageOnImpact;
		}
	}

	/// <summary>
	/// Makes the wall passable and harmless, and records this so it survives a save.
	/// </summary>
	public void Dissolve()
	{
		if (_stopAndDestroy)
		{
			_stopAndDestroy.StopEmissions();
		}
		
		WalkThrough = true;
		DamageOnImpact = 0;

		PersistentStormWallExtrasData.IsDissolved = true;
	}
	
	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentStormWallExtrasData);
	}
    
	public override void ParseExtras(string extras)
	{
		PersistentStormWallExtras data = JsonConvert.DeserializeObject<PersistentStormWallExtras>(extras);
		if (data == null)
		{
			return;
		}

		PersistentStormWallExtrasData = data;
	}
}
