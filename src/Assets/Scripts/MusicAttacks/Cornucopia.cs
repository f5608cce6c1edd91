/*
 * Each round, raises satiation for every player whose local music attack is this one, then
 * refreshes the HUD.
 */
using System;
using UnityEngine;

/// <summary>
/// Music attack to decrease hunger.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Cornucopia", 1)]
public class Cornucopia : MusicAttack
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
			// The rounded multiplier is added and clamped to 0..max, so 95 plus 7.6 with a max of
			// 100 gives 100.
			player.PersistentData.Satiation = Math.Max(0, Math.Min(player.GetSatiation() + Mathf.RoundToInt(GetTotalMultiplier(player, false)), player.GetMaxSatiation()));
		}
		LevelData.UpdateHUD();
	}
}
