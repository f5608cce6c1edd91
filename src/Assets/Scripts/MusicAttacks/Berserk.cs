using UnityEngine;

/// <summary>
/// Music attack to increase melee damage.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Berserk", 1)]
public class Berserk : MusicAttack
{
	/// <summary>
	/// Adds 1 so the summed bonus scales damage. A bonus of 0.5 gives 1.5.
	/// </summary>
	public override float GetAttackNumberMultiplier(PlayerCharacter player)
	{
		// Get all multipliers and return the sum of them.
		var result = 1 + GetTotalMultiplier(player, true);
		return result;
	}
}
