/*
 * Each step of the assigned player character makes every help area check whether that player
 * entered it, and calls IsInvisible on every invisible enemy held by the level data. Destroying
 * the buff repeats the enemy pass, and range and player checks depend on the remaining rounds.
 */
using UnityEngine;

/// <summary>
/// Magical buff to reveal invisible enemies and hidden doors
/// </summary>
[AddComponentMenu ("Seven Mages/Internal/True Vision Buff", 1)]
public class TrueVisionBuff : Buff
{
	/// <summary>
	/// Magical buff to reveal invisible enemies and hidden doors
	/// </summary>
	/// <seealso cref="Buff" />
	public TrueVisionBuff () {}

	public override void HandleStepAction()
	{
		PlayerCharacter target = AssignedTarget as PlayerCharacter;
		// A target that is missing or not a player character makes the step do nothing.
		if (target == null) return;

		for (int i = 0; i < LevelDataDependent.LevelData.HelpAreas.Count; i++)
		{
			HelpArea helpArea = LevelDataDependent.LevelData.HelpAreas[i];
			helpArea.ShowHelpIfEntered(target);
		}

		for (int i = 0; i < LevelDataDependent.LevelData.InvisibleEnemies.Count; i++)
		{
			InvisibleEnemy enemy = LevelDataDependent.LevelData.InvisibleEnemies[i];
			enemy.IsInvisible();
		}
	}
	public override void OnDestroy()
	{
		for (int i = 0; i < LevelDataDependent.LevelData.InvisibleEnemies.Count; i++)
		{
			InvisibleEnemy enemy = LevelDataDependent.LevelData.InvisibleEnemies[i];
			enemy.IsInvisible();
		}
		base.OnDestroy();
	}

	public override bool IsInRange (Vector3 position)
	{
		// Position is ignored, so every position counts as in range while rounds remain.
		return PersistentData.RemainingRounds > 0;
	}

	public bool IsPlayerAffected(PlayerCharacter requester)
	{
		if (PersistentData.RemainingRounds <= 0) return false;
		if (!requester) return false;
		PlayerCharacter affectedTarget = AssignedTarget as PlayerCharacter;
		// Only a requester sharing a block with the assigned player character is affected.
		return affectedTarget && requester.SharesBlockWith(affectedTarget);
	}
}
