using UnityEngine;


using System;

/**
 * <p>A dragon pond strips the protective item against the active environment damage from players standing in it.</p>
 */
[AddComponentMenu("AlvaNex/Game/Dragon Pond")]
public class DragonPond : EnvironmentItem
{
    /// <summary>
    /// <p>Adds the component as a player-added round action receiver.</p>
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // Enable adding it to the round action receivers list.
        if(!LevelData.RoundActionReceivers.Contains(this))
        {
            LevelData.RoundActionReceivers.Add(this);
        }
    }

    /// <summary>
    /// Removes the protective equipment from every available living player standing in the pond.
    /// </summary>
    public override void DoRoundAction()
    {
        // FindProtectiveEquip reads ActiveEnvironmentDamage.ProtectiveItem without checking it, so
        // this guard must run first. Without an active protective item there is nothing to strip.
        if (!LevelData || !LevelData.ActiveEnvironmentDamage ||
            !LevelData.ActiveEnvironmentDamage.ProtectiveItem)
        {
            return;
        }

        for (int i = 0; i < LevelData.Players.Count; i++)
        {
            PlayerCharacter player = LevelData.Players[i];

            // TargetTransform is needed for the block lookup below. Dead or unavailable players
            // are left untouched.
            if (!player || !player.TargetTransform || (player.GetHealth() <= 0) ||
                (player.PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available))
            {
                continue;
            }

            Anchor playerPosition = Anchor.PositionToAnchor(player.TargetTransform.position);
            if (SharesBlockWith(playerPosition))
            {
                InventoryItem protection = FindProtectiveEquip(player);
                if (protection)
                {
                    // Only the first matching item is removed per player each round.
                    DestroyImmediate(protection);

                    player.UpdateEquipment();
                    LevelData.UpdateHUD(false);
                }
            }
        }
    }

    /// <summary>
    /// Matches by prefab path, not by reference, so any equipped instance of the protective prefab
    /// counts. Returns null when nothing matches.
    /// </summary>
    private InventoryItem FindProtectiveEquip(PlayerCharacter player)
    {
        if (!player)
        {
            return null;
        }

        for (int j = 0; j < player.EquippedItems.Length; j++)
        {
            InventoryItem item = player.EquippedItems[j];
            if (item && (item.PersistentData.PrefabPath ==
                LevelData.ActiveEnvironmentDamage.ProtectiveItem.PersistentData.PrefabPath))
            {
                return item;
            }
        }

        return null;
    }
}
