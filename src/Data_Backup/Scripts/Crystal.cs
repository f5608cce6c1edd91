/*
 * Inventory item that hurts the player while charged. Picking it up or putting it down without the
 * GlovesPrefab gloves equipped deals ChargedDamage and returns false. Wearing them, or handling an
 * uncharged crystal, lets the action go ahead. Gloves are recognised by matching
 * PersistentData.PrefabPath against the equipped items. ChargeEffect fires the child particles and
 * hides and disables an uncharged crystal.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Crystal")]
public class Crystal : InventoryItem
{
    public bool IsCharged;
    public GameObject GlovesPrefab;
    public int ChargedDamage = 10;
    private ParticleSystemAutoDestroy _particleScript;

    public override void OnEnable()
    {
        base.OnEnable();

        _particleScript = GetComponentInChildren<ParticleSystemAutoDestroy>();
    }

    public override bool OnPick(BuildingBlock block)
    {
        // The base result is discarded; the return value is decided here alone.
        base.OnPick(block);

        // Without a gloves prefab, a level or an active player there is nothing to check, so the
        // pick is allowed.
        if (!GlovesPrefab || !LevelData || !LevelData.ActivePlayer)
        {
            return true;
        }
        
        if (IsCharged)
        {
            InventoryItem candidate = GlovesPrefab.GetComponent<InventoryItem>();
            for (int i = 0; i < LevelData.ActivePlayer.EquippedItems.Length; i++)
            {
                InventoryItem item = LevelData.ActivePlayer.EquippedItems[i];
                if (item && item.PersistentData.PrefabPath == candidate.PersistentData.PrefabPath)
                {
                    return true;
                }
            }
            // Only picking sets BlockPicking; putting down only deals the damage.
            BlockPicking = true;
            // Damage is scheduled with no source and applied at once.
            LevelData.ActivePlayer.SetScheduledDamage(null, ChargedDamage);
            LevelData.ActivePlayer.HandleScheduledDamage();
            return false;
        }

        return true;
    }

    public override bool OnPut(BuildingBlock block)
    {
        base.OnPut(block);

        if (!GlovesPrefab || !LevelData || !LevelData.ActivePlayer)
        {
            return true;
        }

        if (IsCharged)
        {
            InventoryItem candidate = GlovesPrefab.GetComponent<InventoryItem>();
            for (int i = 0; i < LevelData.ActivePlayer.EquippedItems.Length; i++)
            {
                InventoryItem item = LevelData.ActivePlayer.EquippedItems[i];
                if (item && item.PersistentData.PrefabPath == candidate.PersistentData.PrefabPath)
                {
                    return true;
                }
            }
            LevelData.ActivePlayer.SetScheduledDamage(null, ChargedDamage);
            LevelData.ActivePlayer.HandleScheduledDamage();
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Does nothing on a charged crystal. Otherwise it plays the particle effect and switches off
    /// the crystal's renderer, collider and component, while the GameObject itself stays active.
    /// </summary>
    public void ChargeEffect()
    {
        if (IsCharged)
        {
            return;
        }

        if (_particleScript)
        {
            _particleScript.Trigger();
        }

        if (GetComponent<Renderer>())
        {
            GetComponent<Renderer>().enabled = false;
        }
        if (GetComponent<Collider>())
        {
            GetComponent<Collider>().enabled = false;
        }

        enabled = false;
    }
}
