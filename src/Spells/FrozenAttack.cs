/*
 * Hits the square directly ahead of the party with ice. Targets are the obstruction in between
 * plus every attackable on that square the spell affects. If there is no block ahead, it hits a
 * wall item on the current block's facing side instead. UseBy runs FindTargetsAndScheduleDamage
 * and starts DoVisibleActionLater with the returned list. That method shows the effect on
 * _targetBlock (assigned only in GetAllTargets), waits 0.175 s and applies each target's scheduled
 * damage before finishing the action.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Frozen Attack", 1)]
public class FrozenAttack : Attack
{
    public ParticleSystemAutoDestroy FxPrefab;
    /// <summary>
    /// Block where the effect is shown: the square ahead, or the party's own block when there is
    /// none.
    /// </summary>
    private BuildingBlock _targetBlock;
    /// <summary>
    /// Base attack per spell level, indexed by the chosen level; only levels 0 to 2 are valid.
    /// </summary>
    public int[] MagicalAttack = new int[3] { 10, 12, 15 };

    override public List<Attackable> GetAllTargets()
    {
        List<Attackable> result = new List<Attackable>();
        BuildingBlock currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        _targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
        if (_targetBlock != null)
        {
            // The obstruction is measured from the party's block to the one ahead, so items
            // between the squares count.
            EnvironmentItem obstruction = _targetBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest()
            {
                Requester = this,
                ThrowingObstructions = true,
                IncludeEnemies = true,
                IncludePlayers = true,
                DelayBasicObstructions = true
            });
            if (obstruction != null && obstruction.IsAffectedBySpell(this))
            {
                AddObstructionIfPossible(result, obstruction);
            }
            // Every affected attackable at the active player's height is added; the Contains check
            // keeps an obstruction already added from appearing twice.
            List<Attackable> targets = LevelDataDependent.LevelData.GetBlockAttackables(_targetBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y);
            for (int i = 0; i < targets.Count; i++)
            {
                Attackable tempAttackable = targets[i];
                if (!(result.Contains(tempAttackable)) && tempAttackable != null && tempAttackable.IsAffectedBySpell(this))
                {
                    result.Add(tempAttackable);
                }
            }
        }
        else
        {
            // Facing an edge of the grid: the facing direction is derived from GroupControls' yaw
            // and checked for wall items on the current block.
            EnvironmentItem obstruction = currentBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest()
            {
                Requester = this,
                WalkingObstructions = true,
                ThrowingObstructions = true,
                DelayBasicObstructions = true
            });
            if (obstruction != null && obstruction.IsAffectedBySpell(this))
            {
                AddObstructionIfPossible(result, obstruction);
            }
            _targetBlock = currentBlock;
        }
        return result;
    }

    override public int GetDamageForTarget(Attackable target)
    {
        // Example: level 1 base 12 plus bonus 3 gives 15; magical defence 0.4 gives RoundToInt(9)
        // = 9. Max keeps this part at zero or above before additional damage is added.
        return Mathf.Max(0, Mathf.RoundToInt((MagicalAttack[LevelDataDependent.LevelData.ChosenLevel] + LevelDataDependent.LevelData.ActivePlayer.GetElementBonus(Element)) * (1f - target.GetMagicalDefense()))) + GetAdditionalDamage(target);
    }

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
        yield return new WaitForSeconds(actionDelay);
        Instantiate(FxPrefab, _targetBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer), LevelDataDependent.LevelData.GroupControls.transform.rotation);
        yield return new WaitForSeconds(0.175f);
        // The targets list must not be null; UseBy passes the list from
        // FindTargetsAndScheduleDamage.
        for (int i = 0; i < targets.Count; i++)
        {
            Attackable target = targets[i];
            target.HandleScheduledDamage();
        }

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
}
