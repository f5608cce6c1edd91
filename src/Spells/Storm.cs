/*
 * Casts an area spell on a block the player selects. UseBy clears TargetBlock and asks LevelData
 * to wait for a block choice. DoVisibleActionLater then gathers the chosen block plus neighbours
 * by spell level, collects every affected attackable, and spawns one effect per block. It starts a
 * TriggerLater coroutine for each block, whose delay grows with distance from the centre, so
 * farther blocks fire later. Damage is the level's MagicalAttack plus the caster's element bonus,
 * scaled down by the target's magical defense.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Storm", 1)]
public class Storm : Attack
{
    //*****************************ATTRIBUTES DECLARATION****************************//
    public ParticleSystemAutoDestroy FxPrefab;

    /// <summary>
    /// Base magical damage per spell level, indexed by LevelData.ChosenLevel, so it needs one entry
    /// for every level that can be chosen.
    /// </summary>
    public int[] MagicalAttack = new int[] { 5, 10, 15 };

    //*****************************FUNCTIONS DECLARATION****************************//

    #region INHERITED FUNCTIONS

    public override int GetDamageForTarget(Attackable target)
    {
        // Worked example: level 1 gives 10, and an element bonus of 2 makes 12. Against magical
        // defense 0.25 that is 12 * 0.75 = 9. A negative product is clamped to 0 before the
        // additional damage is added.
        return Mathf.Max(0,
                   Mathf.RoundToInt(
                       (MagicalAttack[LevelData.ChosenLevel] +
                        LevelData.ActivePlayer.GetElementBonus(Element)) * (1f -
                                                                            target
                                                                                .GetMagicalDefense()))) +
               GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }

        LevelData.AttackInProgress = this;

        // Cleared before block selection so that a block from an earlier cast is not treated as
        // chosen.
        TargetBlock = null;

        LevelData.WaitForBlockSelection(this);

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        if (TargetBlock)
        {
            var affectedBlocks = new List<BuildingBlock>
                {
                    TargetBlock
                };

            // Level 0 hits only the chosen block; level 1 adds the direct neighbours and level 2
            // the close neighbours returned by LevelData.
            if (LevelData.ChosenLevel == 1)
            {
                affectedBlocks.AddRange(LevelData.GetDirectNeighbours(TargetBlock.FloorNumber,
                    TargetBlock.GridX, TargetBlock.GridZ));
            }
            else if (LevelData.ChosenLevel == 2)
            {
                affectedBlocks.AddRange(LevelData.GetCloseNeighbours(TargetBlock.FloorNumber,
                    TargetBlock.GridX, TargetBlock.GridZ));
            }

            // This single list is shared by every block's TriggerLater call. The loop below has no
            // yields, so the list is complete before any TriggerLater resumes, and each call
            // filters it by block.
            var realTargets = new List<Attackable>();
            var blockEffects = new List<ParticleSystemAutoDestroy>();

            for (var i = 0; i < affectedBlocks.Count; i++)
            {
                var block = affectedBlocks[i];

                // Neighbour lists may contain null entries, which are skipped without spawning an
                // effect.
                if (block == null)
                {
                    continue;
                }

                var characters = LevelData.GetBlockAttackables(block,
                    LevelData.ActivePlayer.GetRealPosition().y, false, false);

                for (var j = 0; j < characters.Count; j++)
                {
                    var target = characters[j];

                    if (target == null)
                    {
                        continue;
                    }

                    if (!target.IsAffectedBySpell(this))
                    {
                        continue;
                    }

                    // Contains keeps a character found on several affected blocks from being
                    // listed twice.
                    if (!realTargets.Contains(target))
                    {
                        realTargets.Add(target);
                    }
                }

                var targetPosition = block.GetCenterPosition(true, LevelData.ActivePlayer);

                var blockEffect = (ParticleSystemAutoDestroy) Instantiate(FxPrefab,
                    targetPosition, Quaternion.Euler(0f, 0f, 0f));

                blockEffects.Add(blockEffect);

                // Each block's effect waits 0.2 seconds per unit of distance from the target
                // block's centre; for example, a block 2 units away fires 0.4 seconds after the
                // centre block.
                LevelData.StartCoroutine(
                    TriggerLater(Vector3.Distance(targetPosition,
                        TargetBlock.GetCenterPosition(false, null)), blockEffect, realTargets));
            }
        }

        // A fixed 2 second wait covers the staggered effects before the turn is finished.
        yield return new WaitForSeconds(2f);

        if (LevelData.CastedInFightMode)
        {
            // FinishTurn gets 1f when no block was chosen, and 0f when the spell was actually cast
            // on a block.
            LevelData.FinishTurn(TargetBlock == null ? 1f : 0f);
        }
        else
        {
            LevelData.AttackInProgress = null;
        }
    }

    private IEnumerator TriggerLater(float distance, ParticleSystemAutoDestroy blockEffect, List<Attackable> characters)
    {
        yield return new WaitForSeconds(distance * 0.2f);

        blockEffect.Trigger();

        yield return new WaitForSeconds(0.1f);

        for (int i = 0; i < characters.Count; i++)
        {
            var target = characters[i];

            if (target == null)
            {
                continue;
            }

            // A target is damaged only by the effect whose block it shares, checked at impact
            // time, so each character is hit by the effect on its own block rather than by every
            // effect.
            var attackableBlock = LevelData.GetBlockByCoordinates(target.GetRealPosition());

            if (attackableBlock.SharesBlockWith(LevelData.GetBlockByCoordinates(blockEffect.transform.position)))
            {
                // Damage is computed at impact, then scheduled and applied immediately.
                target.SetScheduledDamage(LevelData.ActivePlayer, GetDamageForTarget(target));
                target.HandleScheduledDamage();
            }
        }
    }

    #endregion
}
