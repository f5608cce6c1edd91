/*
 * Opens a door when player characters stand on a linked platform. If a required item is set, one
 * of them must carry an item with the same prefab path. If no item is required, no one may bear a
 * one-handed item with attack above zero. Enabled doors register in the level data's
 * AutomaticDoors list, and closing does nothing, so an opened door stays open.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Automatic Door")]
public class AutomaticDoor : Door
{
    [HideInInspector] // this is used at serialization time
    public Platform LinkedPlatform;

    public override void OnEnable()
    {
        base.OnEnable();
        // Registration is skipped when there is no level data, and the Contains check keeps a
        // repeated enable from adding the door twice.
        if (LevelDataDependent.LevelData)
        {
            LevelDataDependent.LevelData.CheckDependencies();
            if (!LevelDataDependent.LevelData.AutomaticDoors.Contains(this))
            {
                LevelDataDependent.LevelData.AutomaticDoors.Add(this);
            }
        }
    }

    public override void OnDestroy()
    {
        if (LevelDataDependent.LevelData)
        {
            LevelDataDependent.LevelData.AutomaticDoors.Remove(this);
        }
    }

    public override void OpenOrMove()
    {
        CheckDependencies();

        if (LinkedPlatform == null)
        {
            return;
        }

        // Only players the level data reports on the block under the linked platform count; with
        // no platform, no block or no players the door is left as it is.
        BuildingBlock block = LevelDataDependent.LevelData.GetBlockByCoordinates(LinkedPlatform.transform.position);
        if (block == null)
        {
            return;
        }

        List<PlayerCharacter> activePlayers = LevelDataDependent.LevelData.GetBlockMembers(block, LinkedPlatform);
        if (activePlayers == null || activePlayers.Count <= 0)
        {
            return;
        }

        for (int i = 0; i < activePlayers.Count; i++)
        {
            PlayerCharacter playerCharacter = activePlayers[i];
            // The first player whose inventory holds an item of the required prefab path opens the
            // door and ends the search; if nobody has it, the loop finishes and nothing opens.
            if (RequiredItem)
            {
                var inventory = LevelDataDependent.LevelData.Inventory.GetItemsForOwner(playerCharacter.UniqueObjectId);
                for (int j = 0; j < inventory.Count; j++)
                {
                    InventoryItem candidate = inventory[j];
                    if (candidate.PersistentData.PrefabPath == RequiredItem.PersistentData.PrefabPath)
                    {
                        // found the required item in this character's inventory
                        base.OpenOrMove();
                        return;
                    }
                }
            }
            else
            {
                // A held one-handed item with attack above zero, or such an item equipped by any
                // player on the platform, keeps the door shut; one player wearing a one-handed
                // weapon with max attack 3 blocks it even if the others are unarmed.
                if (LevelDataDependent.LevelData.HeldItem && LevelDataDependent.LevelData.HeldItem.Wearable == InventoryItem.Wearability.InOneHand && LevelDataDependent.LevelData.HeldItem.GetMaxAttack() > 0)
                {
                    return;
                }

                // check all the equipped items
                for (int j = 0; j < playerCharacter.EquippedItems.Length; j++)
                {
                    InventoryItem item = playerCharacter.EquippedItems[j];
                    if (item.Wearable == InventoryItem.Wearability.InOneHand && item.GetMaxAttack() > 0)
                    {
                        return;
                    }
                }
            }
        }

        if (!RequiredItem)
        {
            base.OpenOrMove();
        }
    }

    public override void CloseOrReturn()
    {
        // the door does not return
    }
}
