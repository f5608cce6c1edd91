/*
 * Summons a friendly creature onto a free block that the player picks or that is found
 * automatically near an enemy. UseBy clears TargetBlock and waits for block selection.
 * DoVisibleActionLater falls back to FindTargetBlock when the choice is missing or occupied, then
 * spawns the creature for the chosen level from Resources. It marks the creature friendly and
 * summoned and adds one fight-order entry per turn it gets. FindTargetBlock rebuilds
 * _sortedTargets and _processedBlocks on each call and leaves the nearest candidate in
 * _summonTargetEntry and TargetBlock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Summoning", 1)]
public class Summoning : Attack
{
    /// <summary>
    /// Pairs a candidate free block with the enemy whose range produced it.
    /// </summary>
    public class TargetEntry
    {
        public BuildingBlock Block;
        public Attackable FightTarget;
    }

    //*****************************ATTRIBUTES DECLARATION****************************//
    public ParticleSystemAutoDestroy FxPrefab;
    /// <summary>
    /// Resource path of the creature for each spell level, indexed by ChosenLevel; a level with no
    /// entry summons nothing.
    /// </summary>
    public List<string> SummonPaths = new List<string>(3);

    private readonly List<TargetEntry> _sortedTargets = new List<TargetEntry>();

    /// <summary>
    /// Blocks already examined during one FindTargetBlock call. A block in range of several enemies
    /// is tested once and credited to the first enemy that reaches it.
    /// </summary>
    private readonly HashSet<BuildingBlock> _processedBlocks = new HashSet<BuildingBlock>();

    private TargetEntry _summonTargetEntry;

    //*****************************FUNCTIONS DECLARATION****************************//

    #region INHERITED FUNCTIONS

    public override int GetDamageForTarget(Attackable target)
    {
        return CalculatePhysicalDamage(target) + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }

        LevelData.AttackInProgress = this;

        TargetBlock = null;

        LevelData.WaitForBlockSelection(this);

        return true;
    }

    private void FindTargetBlock()
    {
        _sortedTargets.Clear();

        _processedBlocks.Clear();

        // Only enemies on the player's floor with InGameRange set act as anchors for candidate
        // blocks.
        for (var i = 0; i < LevelData.Enemies.Count; i++)
        {
            var enemy = LevelData.Enemies[i];

            if (enemy.FloorNumber != LevelData.ActivePlayer.FloorNumber || !enemy.InGameRange)
            {
                continue;
            }

            // Candidates come from the square range of size 5 around each enemy's block.
            var squareRangeBlocks = LevelData.GetSquareRangeFrom(
                LevelData.GetBlockByCoordinates(enemy.transform.position), 5);

            for (var j = 0; j < squareRangeBlocks.Count; j++)
            {
                var block = squareRangeBlocks[j];

                if (block == null || _processedBlocks.Contains(block))
                {
                    continue;
                }

                // A block must be in front of the perspective camera and free of walking
                // obstructions, claims, characters and open trapdoors. Blocks that fail are still
                // marked processed below, so later enemies skip them as well.
                if (LevelData.IsInFrontOfMe(LevelData.GroupControls.PerspectiveCamera.transform,
                    block.GetCenterPosition(true, LevelData.ActivePlayer)))
                {
                    if (!block.GetObstruction(new BuildingBlock.ObstructionRequest
                    {
                        Requester = this,
                        WalkingObstructions = true,
                        UseClaims = true,
                        IncludeEnemies = true,
                        IncludePlayers = true,
                        IncludeOpenTrapdoors = true
                    }))
                    {
                        _sortedTargets.Add(new TargetEntry
                        {
                            Block = block,
                            FightTarget = enemy
                        });
                    }
                }

                _processedBlocks.Add(block);
            }
        }

        // Sorts ascending by distance to the selected TargetBlock centre when one exists,
        // otherwise to the player's real position. For example, candidates 3 and 1.5 units away
        // end up with the 1.5 one first.
        _sortedTargets.Sort(delegate(TargetEntry c1, TargetEntry c2)
        {
            if (c1 == null || c2 == null)
            {
                return 0;
            }

            var dist1 = Vector3.Distance(c1.Block.GetCenterPosition(false, null),
                TargetBlock
                    ? TargetBlock.GetCenterPosition(false, null)
                    : LevelData.ActivePlayer.GetRealPosition());

            var dist2 = Vector3.Distance(c2.Block.GetCenterPosition(false, null),
                TargetBlock
                    ? TargetBlock.GetCenterPosition(false, null)
                    : LevelData.ActivePlayer.GetRealPosition());

            return dist1.CompareTo(dist2);
        });

        _summonTargetEntry = _sortedTargets.Count > 0 ? _sortedTargets[0] : null;

        // With no candidates, both the entry and TargetBlock become null and DoVisibleActionLater
        // spawns nothing.
        TargetBlock = _summonTargetEntry == null ? null : _summonTargetEntry.Block;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        // A fresh search runs when no block was selected, or when the selected block is now
        // obstructed by an enemy or a player.
        if (!TargetBlock || TargetBlock.GetObstruction(new BuildingBlock.ObstructionRequest
        {
            Requester = LevelData.ActivePlayer,
            IncludeEnemies = true,
            IncludePlayers = true
        }))
        {
            FindTargetBlock();
        }
        
        // When no block was found or SummonPaths has no entry for the chosen level, nothing is
        // spawned, but the turn is still finished below.
        if (TargetBlock != null && SummonPaths != null && SummonPaths.Count > LevelData.ChosenLevel)
        {
            var fx = (ParticleSystemAutoDestroy) Instantiate(FxPrefab,
                TargetBlock.GetCenterPosition(true, LevelData.ActivePlayer),
                LevelData.GroupControls.transform.rotation);

            fx.Trigger();

            yield return new WaitForSeconds(0.5f);

            // The creature appears 0.5 seconds after the effect starts, at the same block centre,
            // facing the party.
            var summon = (Enemy) Instantiate(
                Resources.Load<Enemy>(SummonPaths[LevelData.ChosenLevel]),
                TargetBlock.GetCenterPosition(true, LevelData.ActivePlayer),
                LevelData.GroupControls.transform.rotation);

            summon.PersistentData.Friendly = true;

            summon.PersistentData.Summoned = true;

            // A new GUID gives each summon its own object id.
            summon.UniqueObjectId = Guid.NewGuid().ToString();

            summon.OnEnable();

            summon.FixForcedMovement();

            // One FightOrderEntry is added per Turns, and MoveCounter is raised once for each; for
            // example, Turns 2 adds two entries and raises MoveCounter by 2.
            for (var i = 0; i < summon.Turns; i++)
            {
                LevelData.FightOrderEntries.Add(new FightOrderEntry
                {
                    Fighter = summon
                });

                summon.PersistentData.MoveCounter++;
            }

            summon.FindFightTarget(true);

            // The fight order and the buttons are refreshed after the new entries are in place.
            LevelData.CheckFightOrder();
            LevelData.UpdateButtons();

            yield return new WaitForSeconds(1f);
        }

        if (LevelData.CastedInFightMode)
        {
            LevelData.FinishTurn(1f);
        }
        else
        {
            LevelData.AttackInProgress = null;
        }
    }

    #endregion
}
