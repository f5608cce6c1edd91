/*
 * Music attack that lowers enemy magical defense by the summed percentage multiplier of this
 * spell's music players in range.
 */
using UnityEngine;


/// <summary>
/// Decreases enemy magic counter-measures.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Undermining", 1)]
public class Undermining : MusicAttack
{
    public Undermining()
    {
    }

    public override float GetMagicalDefenseDecrement(Enemy enemy)
    {
        return GetTotalMultiplier(enemy, true);
    }
}
