using UnityEngine;

/// <summary>
/// Music attack to increase magic defense.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Magic Defense", 1)]
public class MagicDefense : MusicAttack
{
	/// <summary>
	/// The bare sum is returned, with no 1 added, because this is an increment rather than a
	/// multiplier.
	/// </summary>
	public override float GetMagicalDefenseIncrement(PlayerCharacter player)
	{
		// Get all multipliers and return the sum of them.
		var result = GetTotalMultiplier(player, true);
		return result;
	}
}
