/*
 * A storm cloud that stops its particles when hit or when loaded as dissolved. It also dissolves
 * every storm wall registered through AddStormWall and its linked tornado. The dissolved flag is
 * saved as JSON, and FixOpenOrMoved replays it after a load.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Storm Cloud")]
public class StormCloud : EnvironmentItem, Projectile.IImpactListener
{
	public GameObject Tornado;

	private ParticleSystemStopAndDestroy _cloudParticles;

	private List<StormWall> _stormWalls;

	[Serializable]
	public class PersistentStormCloudExtras
	{
		public bool IsDissolved;
	}
	
	[HideInInspector]
	public PersistentStormCloudExtras PersistentStormCloudExtrasData;

	private Tornado _tornado;

	public override void OnEnable()
	{
		base.OnEnable();

		_cloudParticles = GetComponentInChildren<ParticleSystemStopAndDestroy>();
		if (Tornado)
		{
			// The tornado component comes from the assigned object, so OnImpact can dissolve it.
			_tornado = Tornado.GetComponent<Tornado>();
		}
	}

	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();
		
		// A saved dissolved state replays OnImpact, which dissolves only the walls registered by
		// then.
		if (PersistentStormCloudExtrasData.IsDissolved)
		{
			OnImpact();
		}
		else if (_cloudParticles)
		{
			_cloudParticles.StartEmissions();
		}
	}
	
	public void OnImpact()
	{
		if (_cloudParticles)
		{
			_cloudParticles.StopEmissions();
		}
		
		// The list stays null until the first wall registers.
		if (_stormWalls != null)
		{
			for (int i = 0; i < _stormWalls.Count; i++)
			{
				StormWall wall = _stormWalls[i];
				if (wall)
				{
					wall.Dissolve();
				}
			}
		}
		
		if (_tornado)
		{
			_tornado.Dissolve();
		}

		PersistentStormCloudExtrasData.IsDissolved = true;
	}

	/// <summary>
	/// Walls call this from both OnEnable and FixOpenOrMoved, so the Contains check keeps each wall
	/// listed once.
	/// </summary>
	public void AddStormWall(StormWall wall)
	{
		if (_stormWalls == null)
		{
			_stormWalls = new List<StormWall>();
		}

		if (!_stormWalls.Contains(wall))
		{
			_stormWalls.Add(wall);
		}
	}
	
	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentStormCloudExtrasData);
	}
    
	/// <summary>
	/// A null deserialization result leaves the current data untouched.
	/// </summary>
	public override void ParseExtras(string extras)
	{
		PersistentStormCloudExtras data = JsonConvert.DeserializeObject<PersistentStormCloudExtras>(extras);
		if (data == null)
		{
			return;
		}

		PersistentStormCloudExtrasData = data;
	}
}
