using System;
using UnityEngine;

/// <summary>
/// Shackles of Light
/// </summary>
[AddComponentMenu("Seven Mages/Game/Shackles of Light")]
public class ShacklesOfLight : InventoryItem
{
    /// <summary>
    /// Relative range to deplete.
    /// </summary>
    public int Range = 4;

    /// <summary>
    /// How much energy will be deducted permanently, per step.
    /// </summary>
    public int PerStepEnergyDrain = 5;

    /// <summary>
    /// Drain energy from this item on equipped owner
    /// </summary>
    public override void DoRoundAction()
    {
        base.DoRoundAction();

        // Energy is drained only while the item is equipped and has an owner.
        if (PersistentData.Equipped && !String.IsNullOrEmpty(PersistentData.OwnerId))
        {
            var owner = LevelData.GetPlayerById(PersistentData.OwnerId);

            if (owner)
            {
                // There is no clamp here, so with a drain of 5 per round an owner with 3 energy
                // drops to -2.
                owner.PersistentData.Energy -= PerStepEnergyDrain;
                owner.Hud.UpdateSlider(false);
            }
        }
    }
}
