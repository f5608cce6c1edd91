/*
 * Hits the thing directly in front of the group and, when free floor lies beyond it, pushes
 * character targets onto the farthest free block within reach. GetAllTargets picks the targets and
 * stores the landing block in _bumpTargetBlock. DoVisibleActionLater reads that field, so it uses
 * the block from the latest GetAllTargets call. UseBy waits for part of the weapon animation
 * before the push and damage; afterwards the turn ends or the attack in progress is cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

[AddComponentMenu("Seven Mages/Internal/Bump")]
public class Bump : Attack
{
    #region Inspector fields

    public string AnimationName;
    public AudioClip Sound;

    #endregion

    #region Private variables

    /// <summary>
    /// Null when there is no free block to push into; targets are then damaged but not moved.
    /// </summary>
    private BuildingBlock _bumpTargetBlock;

    #endregion

    #region Public methods

    public override List<Attackable> GetAllTargets()
    {
        var objectsToDamage = new List<Attackable>();

        // Reset first so a block from an earlier use never survives a search that finds none.
        _bumpTargetBlock = null;

        #region Find whether there are any walls or characters to Attack

        var currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        // The block one square ahead in the group's facing direction; null means there is no block
        // there.
        var adjacentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));

        // Check if there's an obstacle in front
        if (adjacentBlock)
        {
            // Check the block's inner obstructions
            var obstruction = adjacentBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest
                {
                    Requester = this,
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    DelayBasicObstructions = true
                });
            // The obstruction is kept only if the spell affects it.
            if (obstruction && obstruction.IsAffectedBySpell(this))
                AddObstructionIfPossible(objectsToDamage, obstruction);

            // Check if there's a character in the obstruction's place
            if (objectsToDamage.Count <= 0)
            {
                // Searched only when the obstruction check found nothing; uses the active player's
                // height and keeps just the first attackable the spell affects.
                var targets = LevelDataDependent.LevelData.GetBlockAttackables(adjacentBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y, false, false);
                for (var i = 0; i < targets.Count; i++)
                {
                    var target = targets[i];
                    if (objectsToDamage.Contains(target)) continue;
                    if (target && target.IsAffectedBySpell(this))
                    {
                        objectsToDamage.Add(target);
                        break;
                    }
                }
            }

            #region Find whether there are any obstaclees or free floor, where to bump

            // The landing search starts from the struck block and steps farther along the same
            // line.
            currentBlock = adjacentBlock;
            // Checks ChosenLevel + 1 blocks, starting two squares ahead. At level 1 it checks
            // squares two and three; if two is free and three is obstructed, the landing block is
            // square two.
            for (var i = 2; i <= LevelDataDependent.LevelData.ChosenLevel + 2; i++)
            {
                adjacentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward*i*LevelData.SquareSize));
                if (adjacentBlock)
                {
                    // Uses walking obstructions and claims, unlike the throwing check used to find
                    // the target.
                    obstruction = adjacentBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest
                    {
                        Requester = this,
                        WalkingObstructions = true,
                        UseClaims = true,
                        IncludeEnemies = true,
                        IncludePlayers = true,
                        DelayBasicObstructions = true
                    });
                    // Each free block moves the landing spot forward; the first obstruction or
                    // missing block ends the search and keeps the last free one.
                    if (!obstruction)
                    {
                        currentBlock = adjacentBlock;
                        _bumpTargetBlock = adjacentBlock;
                    }
                    else
                        break;
                }
                else
                    break;
            }
            #endregion
        }
        else
        {
            // With no block ahead, only a wall item on the current block in the facing direction
            // can be hit, and no landing block is set.
            var obstruction = currentBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest
                {
                    Requester = this,
                    WalkingObstructions = true,
                    ThrowingObstructions = true,
                    DelayBasicObstructions = true
                });
            if (obstruction)
            {
                if (obstruction.IsAffectedBySpell(this))
                    AddObstructionIfPossible(objectsToDamage, obstruction);
            }
        }
        #endregion

        return objectsToDamage;
    }

    /// <summary>
    /// No base damage; the result is only the additional damage for the target.
    /// </summary>
    public override int GetDamageForTarget(Attackable target)
    {
        var damage = 0;
        return damage + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (base.UseBy(player) == false)
            return false;

        LevelDataDependent.LevelData.AttackInProgress = this;

        var targets = FindTargetsAndScheduleDamage();
        var animationTime = 0f;
        // The delay is 40% of the animation length, so a 2 second animation gives 0.8 seconds;
        // without an animator or active weapon the delay is zero.
        if (LevelDataDependent.LevelData.ManeuverAnimator && LevelDataDependent.LevelData.ActiveWeapon)
            animationTime = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, LevelDataDependent.LevelData.ActiveWeapon)*0.4f;

        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(animationTime, targets));

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            // Only characters are moved, and only when a landing block was found; every target
            // still takes its scheduled damage.
            if (target as Character != null)
            {
                if (_bumpTargetBlock)
                {
                    // Bump
                    target.ForcedHitAnimation = true;
                    target.SmoothingEnabled = true;
                    target.AnimatePosition = true;
                    target.SetTargetPosition(_bumpTargetBlock.GetCenterPosition(true, target));
                }
            }
            target.HandleScheduledDamage();
        }

        // Waits the same delay a second time before the turn is finished.
        yield return new WaitForSeconds(actionDelay);

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn(1f);
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
    }

    #endregion
}
