using UnityEngine;

/// <summary>
/// Increases elemental bonus on the way.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Rush", 1)]
public class Rush : MusicAttack
{
    public Rush()
    {
    }

    public override int GetElementalBonusIncrement(PlayerCharacter player)
    {
        // This is rounded the same way as SpeedUp: 2.5 gives 2 and 3.5 gives 4.
        return Mathf.RoundToInt(GetTotalMultiplier(player, false));
    }
}
