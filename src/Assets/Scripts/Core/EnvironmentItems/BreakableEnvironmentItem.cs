/*
 * Gives an attackable object persistent health. It breaks once scheduled damage brings its health
 * to zero or below. Breaking can click a treasure chest on the same object and deal area damage to
 * characters in nearby cells. Breaking also plays a particle effect and then removes the object
 * unless DoNotDestroy is set. On destroy it marks itself passable and clears the caches of its
 * block and direct neighbours. Defense values come from the inspector fields, with local buffs
 * added for physical defense ranges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

// This object has collision and can be attacked - it disappears after enough damage taken
[AddComponentMenu("Seven Mages/Game/Breakable Environment Item")]
public class BreakableEnvironmentItem : Attackable
{
    public BreakableEnvironmentItem.PersistentBreakableData PersistentData;
    public int PhysicalDefense;
    public int MagicalDefense;
    public int PsychicalDefense;
    public ParticleSystemAutoDestroy ParticleFxPrefab;

    [NonSerialized]
    private bool _dependenciesChecked;

    public bool RequiresScript;
    public int DamageOnDestroy;
    public int DamageRange;
    public Attack.ElementType DamageElement;

    public override void OnEnable()
    {
        base.OnEnable();
        if (LevelDataDependent.LevelData && !LevelDataDependent.LevelData.BreakableItems.Contains(this))
        {
            LevelDataDependent.LevelData.BreakableItems.Add(this);
        }
    }

    /// <summary>
    /// A Character requester gets the negation of its friendliness toward itself, except that a
    /// summoned enemy friendly to itself counts as friendly; any other requester gets false.
    /// </summary>
    public override bool IsFriendly(EnvironmentItem requester)
    {
        Character character = requester as Character;
        if (character)
        {
            // special case: if the requester is an enemy summon, then check its friendliness towards itself as the parent object is the "target" of attacks but is not a player
            Enemy enemy = requester as Enemy;
            if (enemy && enemy.PersistentData.Summoned && enemy.IsFriendly(requester))
            {
                return true;
            }
            return !character.IsFriendly(requester);
        }
        return false;
    }

    protected virtual void Break()
    {
        CheckDependencies();

        // A TreasureChest on the same object is clicked first, so breaking also triggers it.
        TreasureChest treasureChest = GetComponent<TreasureChest>();
        if (treasureChest)
        {
            treasureChest.OnItemClicked();
        }

        if (DamageOnDestroy > 0)
        {
            // Covers a square 2 * DamageRange + 1 cells per side on the same floor; DamageRange 1
            // gives the 3 by 3 cells around GridX, GridZ. Cells outside 0..199 on x or 0..99 on z
            // are skipped.
            for (int x = GridX - DamageRange; x <= GridX + DamageRange; x++)
            {
                for (int z = GridZ - DamageRange; z <= GridZ + DamageRange; z++)
                {
                    if (x < 0 || x >= 200 || z < 0 || z >= 100)
                    {
                        continue;
                    }

                    BuildingBlock block = LevelDataDependent.LevelData.GetBlockByAnchor(FloorNumber, x, z);
                    if (block == null)
                    {
                        continue;
                    }
                    List<Character> blockMembers = LevelDataDependent.LevelData.GetBlockCharacters(block, this);
                    for (int i = 0; i < blockMembers.Count; i++)
                    {
                        Character blockMember = blockMembers[i];
                        // to simplify design data, we consider the bomb only blockable if the blockMember is an enemy and has elemental immunity to the bomb's element
                        bool blockable = DamageElement != Attack.ElementType.None && blockMember is Enemy && (blockMember as Enemy).ElementImmunity != null && ((blockMember as Enemy).ElementImmunity.Contains(DamageElement));
                        int damage = blockable ? 0 : DamageOnDestroy;
                        if (damage > 0)
                        {
                            // Elemental damage scales by one minus the target's magical defense:
                            // 10 with 0.3 gives 7. Other damage subtracts physical defense: 10
                            // against 3 gives 7. Results of zero or less deal nothing.
                            switch (DamageElement)
                            {
                                case Attack.ElementType.Fire:
                                case Attack.ElementType.Water:
                                case Attack.ElementType.Earth:
                                case Attack.ElementType.Air:
                                case Attack.ElementType.Mind:
                                    damage = Mathf.RoundToInt(damage * (1f - blockMember.GetMagicalDefense()));
                                    break;
                                default:
                                    damage = damage - blockMember.GetPhysicalDefense();
                                    break;
                            }
                        }
                        if (damage > 0)
                        {
                            blockMember.SetScheduledDamage(null, damage);
                            blockMember.HandleScheduledDamage();
                        }
                    }
                }
            }

            // The HUD refresh runs once after all cells, and only when there was area damage.
            LevelDataDependent.LevelData.UpdateHUD(false);
        }

        if (ParticleFxPrefab)
        {
            // With a particle effect, destruction waits 0.5 s after triggering it; without one the
            // object goes at once. DoNotDestroy keeps the object in both cases.
            var instance = Instantiate(ParticleFxPrefab, GetHitPosition(), GetRealRotation()) as ParticleSystemAutoDestroy;
            instance.Trigger();
            if (!PersistentData.DoNotDestroy)
            {
                StartCoroutine(DestroyLater(0.5f));
            }
        }
        else
        {
            if (!PersistentData.DoNotDestroy)
            {
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Applies and clears the pending damage; health at zero or below breaks the item, as 1 damage
    /// does on the default Health of 1. Returns whether any damage was pending.
    /// </summary>
    public override bool HandleScheduledDamage()
    {
        if (ScheduledDamage > 0)
        {
            PersistentData.Health -= ScheduledDamage;
            ScheduledDamage = 0;

            if (PersistentData.Health <= 0)
            {
                Break();
            }

            return true;
        }

        return false;
    }

    protected virtual IEnumerator DestroyLater(float waitTime)
    {
        yield return new WaitForSeconds(waitTime);
        Destroy(gameObject);
    }

    public override void OnDestroy()
    {
        CheckDependencies();
        if (LevelDataDependent.LevelData)
        {
            LevelDataDependent.LevelData.BreakableItems.Remove(this);

            // make sure the avoidance data no longer contains anything from the destroyed object
            this.WalkThrough = true;
            this.ThrowThrough = true;
            if (!ParentBlock)
            {
                ParentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
            }
            if (ParentBlock)
            {
                ParentBlock.ClearCache();
                var neighbours = LevelDataDependent.LevelData.GetDirectNeighbours(ParentBlock.FloorNumber, ParentBlock.GridX, ParentBlock.GridZ);
                for (int i = 0; i < neighbours.Count; i++)
                {
                    BuildingBlock neighbour = neighbours[i];
                    if (neighbour)
                    {
                        neighbour.ClearCache();
                    }
                }
            }
        }
        base.OnDestroy();
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();
        if (_dependenciesChecked)
        {
            return;
        }

        _dependenciesChecked = true;
    }

    public override int GetMaxHealth()
    {
        return PersistentData.MaxHealth;
    }

    public override int GetHealth()
    {
        return PersistentData.Health;
    }

    /// <summary>
    /// Base defense plus each local buff's minimum contribution at this position.
    /// </summary>
    public override int GetMinPhysicalDefense()
    {
        int resultDefense = PhysicalDefense;
        for (int i = 0; i < LevelDataDependent.LevelData.GetLocalBuffs(transform.position).Count; i++)
        {
            var buff = LevelDataDependent.LevelData.GetLocalBuffs(transform.position)[i];
            resultDefense += buff.GetMinPhysicalDefense(this);
        }
        return resultDefense;
    }

    public override int GetMaxPhysicalDefense()
    {
        // Starts from the minimum, which already includes the buffs' minimums, then adds each
        // buff's maximum: defense 2 with one buff of min 1 and max 3 gives min 3 and max 6.
        int resultDefense = GetMinPhysicalDefense();
        for (int i = 0; i < LevelDataDependent.LevelData.GetLocalBuffs(transform.position).Count; i++)
        {
            var buff = LevelDataDependent.LevelData.GetLocalBuffs(transform.position)[i];
            resultDefense += buff.GetMaxPhysicalDefense(this);
        }
        return resultDefense;
    }

    /// <summary>
    /// Buffs are not included here; while uncovered, defense is scaled by one minus UncoverValue
    /// and rounded, so 5 with 0.4 gives 3.
    /// </summary>
    public override int GetPhysicalDefense()
    {
        float resultDefense = PhysicalDefense;

        if (UncoveredForRounds > 0)
        {
            resultDefense *= (1f - UncoverValue);
        }
        
        return Mathf.RoundToInt(resultDefense);
    }

    public override int GetPsychicalDefense()
    {
        return PsychicalDefense;
    }

    public override float GetMagicalDefense()
    {
        return MagicalDefense;
    }

    /// <summary>
    /// When empty, PrefabPath is cut from the object name at the first parenthesis, then, if a
    /// space remains, the name is cut at its first space, then trimmed: Crate (1) becomes Crate,
    /// and Old Crate becomes Old.
    /// </summary>
    public void FixEmptyFields()
    {
        if (string.IsNullOrEmpty(PersistentData.PrefabPath))
        {
            PersistentData.PrefabPath = this.name;
            if (PersistentData.PrefabPath.Contains("("))
            {
                PersistentData.PrefabPath = this.name.Substring(0, this.name.IndexOf("(", StringComparison.Ordinal));
            }
            if (PersistentData.PrefabPath.Contains(" "))
            {
                PersistentData.PrefabPath = this.name.Substring(0, this.name.IndexOf(" ", StringComparison.Ordinal));
            }
            PersistentData.PrefabPath = PersistentData.PrefabPath.Trim();
        }
    }

    public override void SetScheduledDamage(Character attacker, int damage)
    {
        // With RequiresScript set, damage passed here is dropped, so the item cannot be broken
        // through this path.
        if (RequiresScript)
        {
            return;
        }

        base.SetScheduledDamage(attacker, damage);
    }

    [System.Serializable]
    public class PersistentBreakableData
    {
        [HideInInspector] // only used by breakable items spawned during the level
        public string ItemId;
        [HideInInspector] // only used by breakable items spawned during the level
        public GameSave.SimpleVector RawPosition;
        [HideInInspector] // only used by breakable items spawned during the level
        public GameSave.SimpleVector RawRotation;
        [HideInInspector] // only used by breakable items spawned during the level
        public bool Fixed;
        [HideInInspector] // applied at Break
        public bool DoNotDestroy;
        [HideInInspector] // needed to find summoned objects later
        public bool Summoned;
        [HideInInspector] // needed to find summoned objects later
        public AnchoredItem.Anchor ParentBlock;

        public string PrefabPath;
        /// <summary>
        /// Defaults of 1 mean a single point of damage breaks the item.
        /// </summary>
        public int MaxHealth = 1;
        public int Health = 1;
    }
}
