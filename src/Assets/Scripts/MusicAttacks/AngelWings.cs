using System;
using UnityEngine;

/// <summary>
/// Music attack to allow the user to fly.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Angel Wings", 1)]
public class AngelWings : MusicAttack
{
	/// <summary>
	/// Indexed by the highest level among music players in range. Level 0 needs StepCount 3 and
	/// level 2 needs 1. A level past the end of the array throws.
	/// </summary>
	public int[] RequiredRounds = {3, 2, 1};
	
	public override bool IsFlying(PlayerCharacter player)
	{
		// Check if the melody is playing.
		CheckDependencies();
		if (LevelData.GetLocalMusicAttack(player.GetRealPosition()) != this)
		{
			return false;
		}
		
		// Check that the player is actually in the radius.
		var playersInRange = GetAllMusicPlayersInRange(player.GetRealPosition());
		if (playersInRange.Count <= 0)
		{
			return false;
		}
		MusicPlayer musicPlayer = null;
		// Starts at -1 so that a level-0 player is still picked. On equal levels the first one in
		// the list is kept.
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
			return false;
		}
				
		// Check the current round.
		if (StepCount >= RequiredRounds[musicPlayerLevel])
		{
			return true;
		}
		return false;
	}
}
