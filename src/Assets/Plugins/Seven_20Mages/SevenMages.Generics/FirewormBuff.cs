using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Buff to enlargen the fireworm area
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Fireworm Buff", 1)]
public class FirewormBuff : Buff
{
	/// <summary>
	/// Buff to enlargen the fireworm area
	/// </summary>
	/// <seealso cref="Buff" />
	public FirewormBuff () {}

	/// <summary>
	/// Data for saving and loading the current game
	/// </summary>
	public PersistentBuffExtras PersistentExtras;
	
	/// <summary>
	/// The associated projectile
	/// </summary>
	[HideInInspector] public Projectile Projectile;
	
	/// <summary>
	/// Destroying the buff also removes its projectile.
	/// </summary>
	public override void OnDestroy()
	{
		if (Projectile) Destroy(Projectile.gameObject);
		base.OnDestroy();
	}
	/// <summary>
	/// Stores the projectile's current pose; Projectile must be set, or this throws.
	/// </summary>
	public override string CreateExtras()
	{
		PersistentExtras.ProjectilePosition = Projectile.transform.position;
		PersistentExtras.ProjectileRotation = Projectile.transform.rotation;
		return JsonConvert.SerializeObject(PersistentExtras);
	}
	public override void ParseExtras(string extras)
	{
		// Without a projectile the saved data is ignored and the current extras stay as they are.
		if (Projectile == null) return;
		
		PersistentBuffExtras persistent = JsonConvert.DeserializeObject<PersistentBuffExtras>(extras);
		if (persistent == null) return;
		
		PersistentExtras = persistent;
		Projectile.transform.position = persistent.ProjectilePosition;
		Projectile.transform.rotation = persistent.ProjectileRotation;
		// The target pose is set to the loaded pose so the projectile stays where it was saved
		// instead of moving on.
		Projectile.SetTargetPosition(persistent.ProjectilePosition);
		Projectile.SetTargetRotation(persistent.ProjectileRotation);
	}
	public override bool IsInRange (Vector3 position)
	{
		// Compared with object.Equals, so the anchor type's Equals decides whether both positions
		// share an anchor.
		return object.Equals(AnchoredItem.Anchor.PositionToAnchor(position), AnchoredItem.Anchor.PositionToAnchor(Projectile.transform.position));
	}
	public List<FirewormBuff> GetBlockInstances (Vector3 position)
	{
		List<Buff> buffs = LevelDataDependent.LevelData.GetLocalBuffs(position);
		// Keeps only fireworm buffs with rounds left; other buff types become null and are
		// filtered out.
		return buffs.Select(buff => buff as FirewormBuff).Where(firewormBuff => firewormBuff && firewormBuff.PersistentData.RemainingRounds > 0).ToList();
	}

	/// <summary>
	/// Data for saving and loading the current game
	/// </summary>
	[System.Serializable]
	public class PersistentBuffExtras
	{
		/// <summary>
		/// Additional magical attack points for this buff
		/// </summary>
		[HideInInspector] public int MagicalAttack;

		/// <summary>
		/// The last position for the projectile
		/// </summary>
		[HideInInspector] public Vector3 ProjectilePosition;
		
		/// <summary>
		/// The last rotation for the projectile
		/// </summary>
		[HideInInspector] public Quaternion ProjectileRotation;
	}
}
