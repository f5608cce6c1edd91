using System;
using UnityEngine;

/// <summary>
/// Brings characters back to life.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Resurrection", 1)]
public class Resurrection : MusicAttack
{
    /// <summary>
    /// How many rounds needed for revive in each level.
    /// </summary>
    public int[] RequiredRounds = new[] { 10, 8, 6 };

    public Resurrection()
    {
    }

    public override void DoRoundAction()
    {
        CheckDependencies();

        foreach (var player in LevelData.Players)
        {
            if (LevelData.GetLocalMusicAttack(player.GetRealPosition()) != this)
            {
                // skip character since another spell is currently effective
                continue;
            }
            // found a dead player
            if (player.PersistentData.Health <= 0)
            {
                // range check
                var players = GetAllMusicPlayersInRange(player.GetRealPosition());
                // Dead players with no musician in range stay dead this round.
                if (players.Count <= 0)
                {
                    continue;
                }

                // The highest Level among musicians in range decides. It stays -1 when none is
                // found, which blocks the revive.
                int level = -1;
                for (int i = 0; i < players.Count; i++)
                {
                    MusicPlayer musicPlayer = players[i];
                    if (musicPlayer.PersistentData.Level > level)
                    {
                        level = musicPlayer.PersistentData.Level;
                    }
                }

                // playing and enough rounds have passed
                if (level >= 0 && StepCount >= RequiredRounds[level])
                {
                    // Level must stay within RequiredRounds, which holds 3 entries. For example,
                    // level 1 needs StepCount of 8 or more.
                    if (level <= 0)
                    {
                        // first level: experience is lost
                        player.ResetExperience();
                    }

                    // Levels 0 and 1 revive with 1 health and 1 energy, and level 2 with full
                    // values.
                    player.PersistentData.Health = (level < 2 ? 1 : player.GetMaxHealth());
                    player.PersistentData.Energy = (level < 2 ? 1 : player.GetMaxEnergy());
                    player.PersistentData.Satiation = 0;
                    // The revived player joins the active player's group and place, so
                    // ActivePlayer must be set here.
                    player.PersistentData.GroupNumber = LevelData.ActivePlayer.PersistentData.GroupNumber;
                    // move him near the active player
                    player.transform.position = LevelData.ActivePlayer.transform.position;
                    player.transform.rotation = LevelData.ActivePlayer.transform.rotation;
                    player.SetTargetPosition(LevelData.ActivePlayer.TargetTransform.position);
                    player.SetTargetRotation(LevelData.ActivePlayer.TargetTransform.rotation);
                    // The object is activated only after its position and targets are set.
                    player.gameObject.SetActive(true);

                    // refresh group data
                    LevelData.UpdateHUD(false);
                }
            }
        }

        LevelData.UpdateHUD(false);
    }

    /// <summary>
    /// This attack puts no distance limit of its own.
    /// </summary>
    public override bool IsInRange(Vector3 targetPosition, MusicPlayer musicPlayer)
    {
        // cannot wear out, range check is done by music attack
        return true;
    }
}
