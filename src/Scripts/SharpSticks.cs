using UnityEngine;

/// <summary>
/// Sharp Sticks
/// </summary>
[AddComponentMenu("Seven Mages/Game/Sharp Sticks")]
public class SharpSticks : EnvironmentItem
{
    /// <summary>
    /// How much damage to apply when the player walks over it.
    /// </summary>
    public int StickDamage = 50;
}
