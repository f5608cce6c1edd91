/*
 * Base of every buff: enabling registers it once in LevelData.Buffs and destroying removes it, so
 * other code can scan that list for status and stat effects. The virtual queries default to no
 * effect (out of range, not friendly, damage multiplier 1, zero attack and defense), and
 * subclasses override only what they change. PersistentBuffData carries the level, the round count
 * and string references for the caster, target, item and spell, with Extras holding whatever
 * CreateExtras writes.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Buff", 1)]
public class Buff : LevelDataDependent
{
	public PersistentBuffData PersistentData = new PersistentBuffData();

	[HideInInspector] public Character Caster;
	[HideInInspector] public Attack CastingSpell;
	[HideInInspector] public Attackable AssignedTarget;
	[HideInInspector] public InventoryItem AssignedItem;
	[HideInInspector] public Attack.ElementType Element;
	[HideInInspector] public bool FriendlyFire;

	public Buff () {}

	public override void OnEnable ()
	{
		base.OnEnable();
		// The Contains check keeps a repeated OnEnable from listing the buff twice.
		if (LevelDataDependent.LevelData && !LevelDataDependent.LevelData.Buffs.Contains(this))
		{
			LevelDataDependent.LevelData.Buffs.Add(this);
		}
	}

	public override void OnDestroy ()
	{
		if (LevelDataDependent.LevelData)
		{
			LevelDataDependent.LevelData.Buffs.Remove(this);
		}
		base.OnDestroy();
	}

	// Called at the round turnover, after LevelData counted the remaining rounds down
	public virtual void DoRoundAction () {}

	public virtual void HandleStepAction () {}

	public virtual void HandleStaticAnimation () {}

	// Destroyed when its caster's turn starts in the last remaining round
	public virtual bool ShouldDestroyInLastTurn () { return false; }

	public virtual bool IsInRange (Vector3 position) { return false; }

	public virtual bool IsFriendly (EnvironmentItem requester, Attackable target) { return false; }

	public virtual bool IsInvisible (Attackable target) { return false; }

	public virtual bool IsStunned (Attackable target) { return false; }

	public virtual bool IsWerewolf (Attackable target) { return false; }

	/// <summary>
	/// 1 is the neutral factor, leaving damage unchanged.
	/// </summary>
	public virtual float GetDamageMultiplier (Attackable target) { return 1f; }

	public virtual int GetMagicalAttack () { return 0; }

	public virtual int GetMinPhysicalDefense (Attackable character) { return 0; }

	public virtual int GetMaxPhysicalDefense (Attackable character) { return 0; }

	/// <summary>
	/// null means the buff has no extra state to store.
	/// </summary>
	public virtual string CreateExtras () { return null; }

	public virtual void ParseExtras (string extras) {}

	[System.Serializable]
	public class PersistentBuffData
	{
		[HideInInspector] public int Level;
		[HideInInspector] public int RemainingRounds;
		[HideInInspector] public bool Permanent;
		/// <summary>
		/// Indexed by Level, as BigShieldBuff does.
		/// </summary>
		[HideInInspector] public float[] LevelMultipliers;
		[HideInInspector] public string CasterId;
		[HideInInspector] public string AssignedTargetId;
		[HideInInspector] public string AssignedItemId;
		[HideInInspector] public string CastingSpellName;
		[HideInInspector] public string Extras;
	}
}
