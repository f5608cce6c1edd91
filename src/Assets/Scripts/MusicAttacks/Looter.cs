using UnityEngine;

/// <summary>
/// Music attack to increase loot gains.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Looter", 1)]
public class Looter : MusicAttack
{
    /// <summary>
    /// Returns -1 when this attack is not the local one at the enemy's position, or when no music
    /// player is in range. Otherwise it returns the highest in-range player level.
    /// </summary>
    public override int GetLootingLevel(Enemy enemy)
	{
		CheckDependencies();
		if (LevelData.GetLocalMusicAttack(enemy.transform.position) != this)
		{
			return -1;
		}
			
		// Check that the enemy is actually in the radius.
		var playersInRange = GetAllMusicPlayersInRange(enemy.transform.position);
		if (playersInRange.Count <= 0)
		{
			return -1;
		}
		
		// Get the higest level from all.
		MusicPlayer musicPlayer = null;
		// Starts at -1 so that a level-0 player still counts. On ties the earliest player is kept.
		var musicPlayerLevel = -1;
		for (var i = 0; i < playersInRange.Count; i++)
		{
			var candidate = playersInRange[i];
			if (candidate.PersistentData.Level > musicPlayerLevel)
			{
				musicPlayer = candidate;
				musicPlayerLevel = candidate.PersistentData.Level;
			}
		}
		
		// Sometime this happens if the instance is destroyed and not cleaned.
		if (musicPlayer == null)
		{
			return -1;
		}
		
		return musicPlayerLevel;
	}
	
	public override float GetLootMultiplier(Enemy enemy)
	{
		// Get all multipliers and return the sum of them.
		var result = 1 + GetTotalMultiplier(enemy, true);
		return result;
	}
}
