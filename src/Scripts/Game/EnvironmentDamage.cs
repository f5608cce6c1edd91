/*
 * Enabling makes this the level's ActiveEnvironmentDamage, replacing any earlier one; destroying
 * clears that slot only if it still points here. DealDamageIfApplicable counts consecutive exposed
 * rounds per player by UniqueObjectId, and resets the count whenever the player is protected.
 * CreateExtras and ParseExtras turn those counts into JSON and back.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

// The level's own hazard (fire, frost or water): each round it hurts every character who neither wears
// the protective item nor stands on a protective square, once they have been exposed longer than SafeRounds.
[AddComponentMenu("Seven Mages/Game/Environment Damage")]
public class EnvironmentDamage : LevelDataDependent
{
    public bool IsBurning;
    public bool IsFreezing;
    public bool IsUnderwater;
    public bool BlocksSleep = true;
    public InventoryItem ProtectiveItem;
    public int Damage = 5;
    public int SafeRounds;

    [HideInInspector]
    public PersistentEnvironmentDamageExtras PersistentExtras = new PersistentEnvironmentDamageExtras();

    [Serializable]
    public class PersistentEnvironmentDamageExtras
    {
        public Dictionary<string, int> ExposedRounds = new Dictionary<string, int>();
    }

    public override void OnEnable()
    {
        base.OnEnable();
        LevelData.ActiveEnvironmentDamage = this;
    }

    public override void OnDestroy()
    {
        if (LevelData && LevelData.ActiveEnvironmentDamage == this)
        {
            LevelData.ActiveEnvironmentDamage = null;
        }
        base.OnDestroy();
    }

    public bool IsPlayerAffected(PlayerCharacter player, bool ignoreProtectiveBlocks = false)
    {
        // Dead or missing players are never affected.
        if (!player || player.GetHealth() <= 0)
        {
            return false;
        }

        if (ProtectiveItem)
        {
            for (int i = 0; i < player.EquippedItems.Length; i++)
            {
                InventoryItem item = player.EquippedItems[i];
                // Items match by prefab path, so any copy of the protective item protects.
                if (item && item.PersistentData.PrefabPath == ProtectiveItem.PersistentData.PrefabPath)
                {
                    return false;
                }
            }
        }

        // Dry spots only help against underwater damage.
        if (IsUnderwater && player.IsInDrySpot())
        {
            return false;
        }

        if (!ignoreProtectiveBlocks)
        {
            // The block under TargetTransform is checked, not the one under the real position.
            BuildingBlock block = LevelData.GetBlockByCoordinates(player.TargetTransform.position);
            if (block && block.IsProtective)
            {
                return false;
            }
        }

        return true;
    }

    public void DealDamageIfApplicable(PlayerCharacter player)
    {
        if (!player)
        {
            return;
        }

        if (!IsPlayerAffected(player))
        {
            // Any protected round resets the count, so SafeRounds starts over on the next
            // exposure.
            PersistentExtras.ExposedRounds.Remove(player.UniqueObjectId);
            return;
        }

        int rounds;
        PersistentExtras.ExposedRounds.TryGetValue(player.UniqueObjectId, out rounds);
        // Example: with SafeRounds 2, the first two exposed rounds count 1 and 2 without damage,
        // and the third deals Damage.
        PersistentExtras.ExposedRounds[player.UniqueObjectId] = ++rounds;

        if (rounds > SafeRounds && Damage > 0)
        {
            // No attacker is recorded, and the damage is applied at once instead of waiting for an
            // attack.
            player.SetScheduledDamage(null, Damage);
            player.HandleScheduledDamage();
        }
    }

    public string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    public void ParseExtras(string extras)
    {
        // An empty string keeps the current counts.
        if (string.IsNullOrEmpty(extras))
        {
            return;
        }
        PersistentEnvironmentDamageExtras persistentData = JsonConvert.DeserializeObject<PersistentEnvironmentDamageExtras>(extras);
        // JSON that parses to null also keeps them.
        if (persistentData != null)
        {
            PersistentExtras = persistentData;
        }
    }
}
