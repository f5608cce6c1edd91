using System;
using UnityEngine;

/// <summary>
/// Adds energy round by round.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Recovery", 1)]
public class Recovery : MusicAttack
{
    public Recovery()
    {
    }

    public override void DoRoundAction()
    {
        CheckDependencies();

        foreach (var player in LevelData.Players)
        {
            // Players are skipped unless this attack is the local one at their position.
            if (LevelData.GetLocalMusicAttack(player.GetRealPosition()) != this)
            {
                // skip character since another spell is currently effective
                continue;
            }
            // The gain is rounded and the result is clamped to [0, max]. For example, energy 8,
            // max 10 and total 3.4 give 10.
            player.PersistentData.Energy = Math.Max(0, Math.Min(player.GetEnergy() + Mathf.RoundToInt(GetTotalMultiplier(player, false)), player.GetMaxEnergy()));
        }

        LevelData.UpdateHUD(false);
    }
}
