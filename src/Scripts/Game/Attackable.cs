/*
 * Registers itself once in LevelData.Attackables while alive and takes damage in two steps.
 * SetScheduledDamage adds to a pending total, and HandleScheduledDamage consumes it; subclasses
 * with health override the second step. Physical defense is rolled between the minimum and the
 * maximum on each call, and invisibility comes from any buff in the level.
 */
using System;
using UnityEngine;

// Anything that can take damage: characters, breakable items, frozen walls.
public abstract class Attackable : EnvironmentItem
{
	[NonSerialized] [HideInInspector] public int ScheduledDamage;
	[NonSerialized] [HideInInspector] public Character LastAttacker;
	[NonSerialized] [HideInInspector] public int UncoveredForRounds;
	[NonSerialized] [HideInInspector] public float UncoverValue;
	[NonSerialized] [HideInInspector] public bool ForcedHitAnimation;

	public override void OnEnable()
	{
		base.OnEnable();
		if (!LevelData.Attackables.Contains(this))
		{
			LevelData.Attackables.Add(this);
		}
	}

	public override void OnDestroy()
	{
		if (LevelData)
		{
			LevelData.Attackables.Remove(this);
		}
		base.OnDestroy();
	}

	public abstract int GetHealth();

	public abstract int GetMaxHealth();

	public virtual int GetMinAttack()
	{
		return 0;
	}

	public virtual int GetMaxAttack()
	{
		return 0;
	}

	public virtual int GetMinPhysicalDefense()
	{
		return 0;
	}

	public virtual int GetMaxPhysicalDefense()
	{
		return 0;
	}

	public virtual int GetPhysicalDefense()
	{
		// A new roll on every call, so two calls during one attack may return different values.
		return Mathf.RoundToInt(LevelData.URand.Range(GetMinPhysicalDefense(), GetMaxPhysicalDefense()));
	}

	public virtual int GetPsychicalDefense()
	{
		return 0;
	}

	public virtual float GetMagicalDefense()
	{
		return 0f;
	}

	public virtual bool IsFriendly(EnvironmentItem requester)
	{
		return false;
	}

	public virtual bool IsInvisible()
	{
		for (var i = 0; i < LevelData.Buffs.Count; i++)
		{
			// Destroyed entries are skipped by the Unity null check.
			if (LevelData.Buffs[i] && LevelData.Buffs[i].IsInvisible(this))
			{
				return true;
			}
		}
		return false;
	}

	public virtual void SetScheduledDamage(Character attacker, int damage)
	{
		LastAttacker = attacker;
		// Zero or negative damage still records the attacker but adds nothing.
		if (damage > 0)
		{
			// damages of one round add up; int.MaxValue (break at once) must not overflow
			ScheduledDamage = damage > int.MaxValue - ScheduledDamage ? int.MaxValue : ScheduledDamage + damage;
		}
	}

	// Attackables without own health just consume the damage.
	public virtual bool HandleScheduledDamage()
	{
		if (ScheduledDamage <= 0)
		{
			return false;
		}
		ScheduledDamage = 0;
		return true;
	}

	public virtual Quaternion GetRealRotation()
	{
		return transform.rotation;
	}
}
