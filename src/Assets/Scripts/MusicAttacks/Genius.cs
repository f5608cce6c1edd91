using UnityEngine;

/// <summary>
/// Music attack to increase XP gains.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Genius", 1)]
public class Genius : MusicAttack
{
	/// <summary>
	/// Adds 1 so the summed bonus scales XP. A bonus of 0.25 gives 1.25.
	/// </summary>
	public override float GetExperienceMultiplier(PlayerCharacter player)
	{
		// Get all multipliers and return the sum of them.
		var result = 1 + GetTotalMultiplier(player, true);
		return result;
	}
}
