/*
 * On enable, runs InitTransforms and then registers itself once in LevelData.Characters. Stun and
 * werewolf state come from scanning every buff in the level. FindAssignedBuff returns the first
 * buff of a given type whose target is this character. Weapon, element and instrument bonuses
 * default to 0 and their requirement texts to empty, for subclasses to override.
 */
using System;
using UnityEngine;

// Anything that fights in turns: player characters and enemies.
public abstract class Character : Attackable
{
	[NonSerialized] [HideInInspector] public int EyeForEyeRounds;
	[NonSerialized] [HideInInspector] public float EyeForEyeMultiplier;

	public override void OnEnable()
	{
		base.OnEnable();
		InitTransforms();
		if (!LevelData.Characters.Contains(this))
		{
			LevelData.Characters.Add(this);
		}
	}

	public override void OnDestroy()
	{
		if (LevelData)
		{
			LevelData.Characters.Remove(this);
		}
		base.OnDestroy();
	}

	public abstract int GetSpeed();

	public abstract int GetTurns();

	public virtual bool IsFearedBy(Character character)
	{
		return false;
	}

	public bool IsStunned()
	{
		for (var i = 0; i < LevelData.Buffs.Count; i++)
		{
			if (LevelData.Buffs[i] && LevelData.Buffs[i].IsStunned(this))
			{
				return true;
			}
		}
		return false;
	}

	public bool IsWerewolf()
	{
		for (var i = 0; i < LevelData.Buffs.Count; i++)
		{
			if (LevelData.Buffs[i] && LevelData.Buffs[i].IsWerewolf(this))
			{
				return true;
			}
		}
		return false;
	}

	public WerewolfBuff FindWerewolfBuff()
	{
		return FindAssignedBuff<WerewolfBuff>();
	}

	public MagicalIllnessBuff FindMagicalIllnessBuff()
	{
		return FindAssignedBuff<MagicalIllnessBuff>();
	}

	private T FindAssignedBuff<T>() where T : Buff
	{
		for (var i = 0; i < LevelData.Buffs.Count; i++)
		{
			// The as cast skips buffs of other types; list order decides which match wins.
			var buff = LevelData.Buffs[i] as T;
			if (buff && buff.AssignedTarget == this)
			{
				return buff;
			}
		}
		return null;
	}

	public virtual int GetWeaponBonus(Attack.WeaponType type)
	{
		return 0;
	}

	public int GetElementBonus(Attack.ElementType type)
	{
		return GetElementBonus(type, true);
	}

	/// <summary>
	/// includeBoost has no effect in the base version.
	/// </summary>
	public virtual int GetElementBonus(Attack.ElementType type, bool includeBoost)
	{
		return 0;
	}

	public virtual int GetInstrumentBonus(Attack.InstrumentType type)
	{
		return 0;
	}

	public virtual string GetWeaponBonusRequirements(Attack.WeaponType type)
	{
		return string.Empty;
	}

	public virtual string GetElementBonusRequirements(Attack.ElementType type)
	{
		return string.Empty;
	}

	public virtual string GetInstrumentBonusRequirements(Attack.InstrumentType type)
	{
		return string.Empty;
	}

	// Characters walk off their parent block: coordinates follow the real position.
	public override void UpdateCoordinates()
	{
		// Destroyed objects keep their coordinates.
		if (!this)
		{
			return;
		}
		var position = GetRealPosition();
		// Example: FloorDistance 3 and a height of 5.9 round to floor 2.
		FloorNumber = Mathf.RoundToInt(position.y / LevelData.FloorDistance);
		// The int cast truncates toward zero: x 7.9 at SquareSize 2 gives column 3, and x -0.5
		// gives 0, not -1.
		GridX = (int) (position.x / LevelData.SquareSize);
		GridZ = (int) (position.z / LevelData.SquareSize);
	}
}
