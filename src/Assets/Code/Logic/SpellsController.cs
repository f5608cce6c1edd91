/*
 * Turns configured resource paths into Attack assets through Resources.Load and keeps each loaded
 * asset in AttackCache under its path. Paths are grouped in one array per weapon or spell
 * category, plus a single hand maneuver and an enemy list. GetAttackByName only loads a path that
 * is listed in one of these. Each list getter maps its array in order, and OnEnable preloads every
 * configured path so later lookups come from the cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpellsController : LevelDataDependent
{
	public string HandManeuverName;
	/// <summary>
	/// Each category array starts with five slots. Looking up an empty slot gives a null Attack and
	/// a logged error.
	/// </summary>
	public string[] BladeManeuverNames = new string[5];
	public string[] BluntManeuverNames = new string[5];
	public string[] BowsManeuverNames = new string[5];
	public string[] PikesManeuverNames = new string[5];
	public string[] ShieldsManeuverNames = new string[5];
	public string[] FireSpellNames = new string[5];
	public string[] WaterSpellNames = new string[5];
	public string[] EarthSpellNames = new string[5];
	public string[] AirSpellNames = new string[5];
	public string[] MindSpellNames = new string[5];
	public string[] MusicSpellNames = new string[5];
	public string[] EnemyAttackNames = new string[5];
	/// <summary>
	/// Holds only successful loads, keyed by path using the default case-sensitive string
	/// comparison.
	/// </summary>
	public Dictionary<string, Attack> AttackCache = new Dictionary<string, Attack>();
	
	/// <summary>
	/// Preloading at enable time moves all Resources.Load calls, and any missing-asset errors, to
	/// this point.
	/// </summary>
	public override void OnEnable()
	{
		base.OnEnable();
		PreloadAll();
	}
	
	/// <summary>
	/// Returns null, with an error logged, when HandManeuverName is empty or its asset cannot be
	/// loaded.
	/// </summary>
	public Attack GetHandManeuver()
	{
		return GetAttackByName(HandManeuverName);
	}
	
	/// <summary>
	/// The result has one entry per slot in array order, including null for empty or unloadable
	/// slots, so its indexes match the array. The other category getters below follow the same
	/// pattern.
	/// </summary>
	public List<Attack> GetBladeManeuvers()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < BladeManeuverNames.Length; ++i)
		{
			string name = BladeManeuverNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetBluntManeuvers()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < BluntManeuverNames.Length; ++i)
		{
			string name = BluntManeuverNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetBowsManeuvers()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < BowsManeuverNames.Length; ++i)
		{
			string name = BowsManeuverNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetPikesManeuvers()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < PikesManeuverNames.Length; ++i)
		{
			string name = PikesManeuverNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetShieldsManeuvers()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < ShieldsManeuverNames.Length; ++i)
		{
			string name = ShieldsManeuverNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetFireSpells()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < FireSpellNames.Length; ++i)
		{
			string name = FireSpellNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetWaterSpells()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < WaterSpellNames.Length; ++i)
		{
			string name = WaterSpellNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetEarthSpells()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < EarthSpellNames.Length; ++i)
		{
			string name = EarthSpellNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetAirSpells()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < AirSpellNames.Length; ++i)
		{
			string name = AirSpellNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	public List<Attack> GetMindSpells()
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < MindSpellNames.Length; ++i)
		{
			string name = MindSpellNames[i];
			result.Add(GetAttackByName(name));
		}
		return result;
	}
	
	/// <summary>
	/// Unlike the other getters, this one leaves out empty slots and incompatible or unloadable
	/// spells. The list can therefore be shorter than the array, and its indexes do not line up
	/// with it.
	/// </summary>
	public List<Attack> GetMusicSpellsForInstrumentType(Attack.InstrumentType type)
	{
		List<Attack> result = new List<Attack>();
		for (int i = 0; i < MusicSpellNames.Length; ++i)
		{
			string name = MusicSpellNames[i];
			if (!String.IsNullOrEmpty(name))
			{
				Attack attack = GetAttackByName(name);
				// Uses Unity object truthiness, so a missing asset reads as false. The second
				// lookup below is served from the cache.
				if (attack && attack.IsCompatibleWithInstrument(type))
				{
					result.Add(GetAttackByName(name));
				}
			}
		}
		return result;
	}
	
	public Attack GetAttackByName(string prefabPath)
	{
		// Null or empty paths are rejected before the cache is checked.
		if (String.IsNullOrEmpty(prefabPath))
		{
			Debug.LogError("Cannot return spell without prefabPath.");
			return null;
		}
		Attack result = null;
		// A cache hit means the path loaded before. Duplicate paths across arrays share one asset,
		// and the Add calls below run only after a miss, so they never meet an existing key.
		if (AttackCache.TryGetValue(prefabPath, out result))
		{
			return result;
		}
		// The path must be listed somewhere in this controller; any other path returns null even
		// if a matching resource exists. Arrays are searched in a fixed order. If a load fails,
		// the search continues and retries the same path in any later array that lists it.
		if (prefabPath == HandManeuverName)
		{
			result = Resources.Load<Attack>(prefabPath);
			if (result)
			{
				AttackCache.Add(prefabPath, result);
				return result;
			}
		}
		for (int i = 0; i < MusicSpellNames.Length; ++i)
		{
			string path = MusicSpellNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < FireSpellNames.Length; ++i)
		{
			string path = FireSpellNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < WaterSpellNames.Length; ++i)
		{
			string path = WaterSpellNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < EarthSpellNames.Length; ++i)
		{
			string path = EarthSpellNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < AirSpellNames.Length; ++i)
		{
			string path = AirSpellNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < MindSpellNames.Length; ++i)
		{
			string path = MindSpellNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < BladeManeuverNames.Length; ++i)
		{
			string path = BladeManeuverNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < BluntManeuverNames.Length; ++i)
		{
			string path = BluntManeuverNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < BowsManeuverNames.Length; ++i)
		{
			string path = BowsManeuverNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		for (int i = 0; i < PikesManeuverNames.Length; ++i)
		{
			string path = PikesManeuverNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		for (int i = 0; i < ShieldsManeuverNames.Length; ++i)
		{
			string path = ShieldsManeuverNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		for (int i = 0; i < EnemyAttackNames.Length; ++i)
		{
			string path = EnemyAttackNames[i];
			if (prefabPath == path)
			{
				result = Resources.Load<Attack>(prefabPath);
				if (result)
				{
					AttackCache.Add(prefabPath, result);
					return result;
				}
			}
		}
		
		
		// Failures are not cached, so a missing asset is retried and logged on every call.
		Debug.LogError("No spell with name '" + prefabPath + "' is available.");
		return null;
	}
	
	/// <summary>
	/// Runs the same lookup for every configured path to fill the cache up front. Each empty slot
	/// produces its own error log.
	/// </summary>
	public void PreloadAll()
	{
		GetAttackByName(HandManeuverName);
		for (int i = 0; i < MusicSpellNames.Length; ++i)
		{
			GetAttackByName(MusicSpellNames[i]);
		}
		
		for (int i = 0; i < FireSpellNames.Length; ++i)
		{
			GetAttackByName(FireSpellNames[i]);
		}
		
		for (int i = 0; i < WaterSpellNames.Length; ++i)
		{
			GetAttackByName(WaterSpellNames[i]);
		}
		
		for (int i = 0; i < EarthSpellNames.Length; ++i)
		{
			GetAttackByName(EarthSpellNames[i]);
		}
		
		for (int i = 0; i < AirSpellNames.Length; ++i)
		{
			GetAttackByName(AirSpellNames[i]);
		}
		
		for (int i = 0; i < MindSpellNames.Length; ++i)
		{
			GetAttackByName(MindSpellNames[i]);
		}
		
		for (int i = 0; i < BladeManeuverNames.Length; ++i)
		{
			GetAttackByName(BladeManeuverNames[i]);
		}
		
		for (int i = 0; i < BluntManeuverNames.Length; ++i)
		{
			GetAttackByName(BluntManeuverNames[i]);
		}
		
		for (int i = 0; i < BowsManeuverNames.Length; ++i)
		{
			GetAttackByName(BowsManeuverNames[i]);
		}
		
		for (int i = 0; i < PikesManeuverNames.Length; ++i)
		{
			GetAttackByName(PikesManeuverNames[i]);
		}
		
		for (int i = 0; i < ShieldsManeuverNames.Length; ++i)
		{
			GetAttackByName(ShieldsManeuverNames[i]);
		}
		
		// Enemy attacks are loaded here like the rest and are reached later by name through
		// GetAttackByName.
		for (int i = 0; i < EnemyAttackNames.Length; ++i)
		{
			GetAttackByName(EnemyAttackNames[i]);
		}
	}
}
