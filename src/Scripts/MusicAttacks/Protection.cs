/*
 * Music attack that multiplies a player's physical defense by one plus the summed percentage bonus
 * of the music players in range.
 */
using UnityEngine;


/// <summary>
/// Decreases weapon damage.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Protection", 1)]
public class Protection : MusicAttack
{
    public Protection()
    {
    }

    public override float GetPhysicalDefenseMultiplier(PlayerCharacter player)
    {
        float result = 1 + GetTotalMultiplier(player, true);
        return result;
    }
}
