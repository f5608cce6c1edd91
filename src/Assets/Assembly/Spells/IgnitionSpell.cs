/*
 * Sets fire to the walkable blocks around the caster, with more blocks covered at higher spell
 * levels. UseBy marks the attack in progress, runs FindTargetsAndScheduleDamage and starts
 * DoVisibleActionLater. That method creates a one-round IgnitionBuff, gives it the blocks from
 * GetAffectedBlocks, and spawns one flame effect per block through InstantiateBlockEffects. After
 * 1.5 s it calls the buff's HandleStepAction, then ends the turn in fight mode or clears
 * AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/IgnitionSpell", 1)]
public class IgnitionSpell : Attack
{
    public ParticleSystemStopAndDestroy FxPrefab;
    public IgnitionBuff AttachedBuff;
    /// <summary>
    /// Base attack per spell level; only levels 0 to 2 are valid.
    /// </summary>
    public int[] MagicalAttack = new int[3] { 5, 10, 15 };

    override public bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }
        LevelDataDependent.LevelData.AttackInProgress = this;
        List<Attackable> targets = FindTargetsAndScheduleDamage();
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, targets));
        return true;
    }

    override public IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets = null)
    {
        IgnitionBuff buffInstance = InstantiateBuff(LevelDataDependent.LevelData.ChosenLevel, LevelDataDependent.LevelData.ActivePlayer, null) as IgnitionBuff;
        buffInstance.AffectedBlocks = GetAffectedBlocks(LevelDataDependent.LevelData.ActivePlayer);
        InstantiateBlockEffects(buffInstance);
        yield return new WaitForSeconds(1.5f);
        buffInstance.HandleStepAction();

        // finish level action
        if (LevelDataDependent.LevelData.CastedInFightMode)
        {
            LevelDataDependent.LevelData.FinishTurn(1f);
        }
        else
        {
            LevelDataDependent.LevelData.AttackInProgress = null;
        }
    }

    /// <summary>
    /// One flame effect is created per affected block and stored in the buff's ParticleInstances,
    /// so the list must already be set on the buff.
    /// </summary>
    public void InstantiateBlockEffects(IgnitionBuff buffInstance)
    {
        for (int i = 0; i < buffInstance.AffectedBlocks.Count; i++)
        {
            BuildingBlock tempBlock = buffInstance.AffectedBlocks[i];
            ParticleSystemStopAndDestroy psad = GameObject.Instantiate(FxPrefab);
            psad.transform.position = tempBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer);
            buffInstance.ParticleInstances.Add(psad);
            psad.StartEmissions();
        }
    }

    /// <summary>
    /// The neighbourhood size follows the chosen level: direct, close or extended neighbours of the
    /// anchor's grid cell. Any other level leaves targetBlocks null and returns an empty list.
    /// </summary>
    List<BuildingBlock> GetAffectedBlocks(AnchoredItem anchor)
    {
        List<BuildingBlock> result = new List<BuildingBlock>();
        List<BuildingBlock> targetBlocks = null;
        switch (LevelDataDependent.LevelData.ChosenLevel)
        {
            case 0:
                targetBlocks = LevelDataDependent.LevelData.GetDirectNeighbours(anchor.FloorNumber, anchor.GridX, anchor.GridZ);
                break;
            case 1:
                targetBlocks = LevelDataDependent.LevelData.GetCloseNeighbours(anchor.FloorNumber, anchor.GridX, anchor.GridZ);
                break;
            case 2:
                targetBlocks = LevelDataDependent.LevelData.GetExtendedNeighbours(anchor.FloorNumber, anchor.GridX, anchor.GridZ);
                break;
        }
        if (targetBlocks != null)
        {
            for (int i = 0; i < targetBlocks.Count; i++)
            {
                BuildingBlock tempBlock = targetBlocks[i];
                if (tempBlock != null)
                {
                    // Null blocks and blocks that report a walking obstruction are left out.
                    if (!tempBlock.GetObstruction(new BuildingBlock.ObstructionRequest()
                    {
                        Requester = this,
                        WalkingObstructions = true,
                    }))
                    {
                        result.Add(tempBlock);
                    }
                }
            }
        }
        return result;
    }

    override public Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        IgnitionBuff result = Instantiate(AttachedBuff);
        // The buff lasts a single round.
        result.PersistentData.RemainingRounds = 1;
        result.AssignedItem = null;
        result.PersistentData.Level = level;
        result.Caster = caster;
        result.PersistentData.LevelMultipliers = LevelMultipliers;
        result.Element = Element;
        result.FriendlyFire = FriendlyFire;
        result.CastingSpell = this;
        // Records the caster's height at cast time.
        result.PersistentExtras.CastedHeight = caster.transform.position.y;
        // Attack is the level's base plus the caster's element bonus: level 2 with bonus 3 gives
        // 15 + 3 = 18.
        result.PersistentExtras.MagicalAttack = MagicalAttack[level] + caster.GetElementBonus(Element);
        return result;
    }
}
