/*
 * Music attack whose speed increment is the summed, non-percentage music multiplier, rounded to
 * the nearest integer.
 */
using UnityEngine;


/// <summary>
/// Increases player speed.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Speed Up", 1)]
public class SpeedUp : MusicAttack
{
    public SpeedUp()
    {
    }

    public override int GetSpeedIncrement(PlayerCharacter player)
    {
        return Mathf.RoundToInt(GetTotalMultiplier(player, false));
    }
}
