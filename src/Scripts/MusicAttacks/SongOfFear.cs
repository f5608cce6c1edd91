using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Decreases enemy powers.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Song of Fear", 1)]
public class SongOfFear : MusicAttack
{
    /// <summary>
    /// Entries are compared to enemy PrefabPath. L1 applies at level 0, L2 at level 1 and L3 at
    /// level 2.
    /// </summary>
    public List<string> L1ImmuneEnemies = new List<string>();
    public List<string> L2ImmuneEnemies = new List<string>();
    public List<string> L3ImmuneEnemies = new List<string>();

    public SongOfFear()
    {
    }

    public override bool IsFearedBy(PlayerCharacter player, Enemy enemy)
    {
        if (player == null || enemy == null)
            return false;

        // watch out for attack disturbances
        CheckDependencies();

        // Fear applies only where this is the local attack at the player's position.
        if (LevelData.GetLocalMusicAttack(player.GetRealPosition()) != this)
        {
            // this musician is sleeping
            return false;
        }

        var list = GetAllMusicPlayersInRange(player.GetRealPosition());

        if (list.Count <= 0)
        {
            return false;
        }

        // Despite its name, closestPlayer is the musician with the highest Level. On a tie the
        // first in the list is kept.
        MusicPlayer closestPlayer = null;
        int maxLevel = -1;
        for (int i = 0; i < list.Count; i++)
        {
            MusicPlayer musicPlayer = list[i];
            if (musicPlayer.PersistentData.Level > maxLevel)
            {
                closestPlayer = musicPlayer;
                maxLevel = musicPlayer.PersistentData.Level;
            }
        }

        if (closestPlayer == null)
        {
            // incredible
            return false;
        }

        // this is the matching level
        List<string> immuneEnemies = null;
        // A level outside 0 to 2 leaves the list null, so every enemy can be feared.
        switch (maxLevel)
        {
            case 0:
                immuneEnemies = L1ImmuneEnemies;
                break;
            case 1:
                immuneEnemies = L2ImmuneEnemies;
                break;
            case 2:
                immuneEnemies = L3ImmuneEnemies;
                break;
        }

        if (immuneEnemies == null || immuneEnemies.Count <= 0)
        {
            // no protected enemies
            return true;
        }

        for (int i = 0; i < immuneEnemies.Count; i++)
        {
            string s = immuneEnemies[i];

            if (string.IsNullOrEmpty(s))
            {
                // editor remains
                continue;
            }

            // This is an exact, case-sensitive string match.
            if (enemy.PersistentData.PrefabPath == s)
            {
                // protected enemy, cannot be feared
                return false;
            }
        }

        // we have fear spell here and enemy can be feared
        return true;
    }

    public override float GetAttackNumberPenalty(Enemy enemy)
    {
        // remember that result can be zero or lower and still it can be countered by other spells
        float result = 1 - GetTotalMultiplier(enemy, true);

        // For example, a total of 0.25 gives 0.75.
        return result;
    }

    public override float GetPhysicalDefensePenalty(Enemy enemy)
    {
        // remember that result can be zero or lower and still it can be countered by other spells
        float result = 1 - GetTotalMultiplier(enemy, true);

        // For example, a total of 1.2 gives -0.2.
        return result;
    }

    public override float GetPsychicalDefensePenalty(Enemy enemy)
    {
        // remember that result can be zero or lower and still it can be countered by other spells
        float result = 1 - GetTotalMultiplier(enemy, true);

        return result;     
    }
}
