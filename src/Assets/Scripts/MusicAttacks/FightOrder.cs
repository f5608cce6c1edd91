using UnityEngine;

/// <summary>
/// Music attack to decrease enemy speed.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Fight Order", 1)]
public class FightOrder : MusicAttack
{	
	/// <summary>
	/// The summed bonus is rounded to an int, so a bonus of 1.4 slows the enemy by 1.
	/// </summary>
	public override int GetSpeedDecrement(Enemy enemy)
	{
		return Mathf.RoundToInt(GetTotalMultiplier(enemy, false));
	}
	
	public override bool ShowFightOrder()
	{
		return true;
	}
}
