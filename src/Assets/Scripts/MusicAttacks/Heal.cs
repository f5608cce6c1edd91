using System;
using UnityEngine;

/// <summary>
/// Music attack to heal players' health.
/// Doesn't heal MP, many people do it.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Heal", 1)]
public class Heal : MusicAttack
{
	public override void DoRoundAction()
	{
		CheckDependencies();
		for (var i = 0; i < LevelData.Players.Count; i++)
		{
			var player = LevelData.Players[i];
			if (LevelData.GetLocalMusicAttack(player.GetRealPosition()) != this)
			{
				continue;
			}
			// Players at zero health are skipped, so this never revives anyone. Healed health is
			// clamped to the range 0 to max.
			if (player.PersistentData.Health > 0)
			{
				player.PersistentData.Health = Math.Max(0, Math.Min(player.GetHealth() + Mathf.RoundToInt(GetTotalMultiplier(player, false)), player.GetMaxHealth()));
			}
		}
		LevelData.UpdateHUD();
	}
}
