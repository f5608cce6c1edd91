/*
 * A Swirl variant that spins the group in place, striking everything directly ahead on each spin.
 * The coroutine blocks user input, then for each spin plays that spin's animation, gathers fresh
 * targets, schedules and applies damage at once, and rotates the group before the next spin. After
 * ChosenLevel + 2 strikes, input comes back and the turn ends or the attack in progress is
 * cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

[AddComponentMenu("Seven Mages/Internal/Hurricane")]
public class Hurricane : Swirl
{
    #region Public methods

    /// <summary>
    /// Adds the block's obstruction and also every other attackable in the block ahead, at the
    /// active player's height, that the spell affects, skipping ones already listed.
    /// </summary>
    public override List<Attackable> GetAllTargets()
    {
        var objectsToDamage = new List<Attackable>();

        var currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        var adjacentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));

        if (adjacentBlock)
        {
            // Check the block's inner obstructions
            var obstruction = adjacentBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest
                {
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    DelayBasicObstructions = true
                });
            if (obstruction && obstruction.IsAffectedBySpell(this))
                AddObstructionIfPossible(objectsToDamage, obstruction);

            // Check if there's a character in the obstruction's place
            {
                var targets = LevelDataDependent.LevelData.GetBlockAttackables(adjacentBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y, false, false);
                for (var i = 0; i < targets.Count; i++)
                {
                    var target = targets[i];
                    if (objectsToDamage.Contains(target)) continue;
                    if (target && target.IsAffectedBySpell(this))
                        objectsToDamage.Add(target);
                }
            }
        }
        else
        {
            // With no block ahead, only a wall item in the facing direction can be hit.
            var obstruction = currentBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest
            {
                WalkingObstructions = true,
                ThrowingObstructions = true,
                DelayBasicObstructions = true
            });
            if (obstruction && obstruction.IsAffectedBySpell(this))
                AddObstructionIfPossible(objectsToDamage, obstruction);
        }

        return objectsToDamage;
    }

    /// <summary>
    /// The actionDelay and targets arguments are not used; targets are gathered again on every
    /// spin.
    /// </summary>
    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;

        // Spins run from 0 to ChosenLevel + 1, so level 0 strikes twice and level 2 four times;
        // AnimationNames needs an entry for each spin.
        for (var spin = 0; spin <= LevelDataDependent.LevelData.ChosenLevel + 1; spin++)
        {
            // Play animation, collapse targets, etc.
            var realDelay = 0f;
            if (LevelDataDependent.LevelData.ManeuverAnimator && LevelDataDependent.LevelData.ActiveWeapon)
                realDelay = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationNames[spin], Sound, LevelDataDependent.LevelData.ActiveWeapon) * 0.4f;

            yield return new WaitForSeconds(realDelay);

            // Targets are looked up again because the group may now face a new direction.
            var localTargets = GetAllTargets();
            for (var i = 0; i < localTargets.Count; i++)
            {
                var target = localTargets[i];
                if (target)
                {
                    target.SetScheduledDamage(LevelDataDependent.LevelData.ActivePlayer, GetDamageForTarget(target));
                    target.HandleScheduledDamage();
                }
            }

            // No rotation after the last spin. Level 0 turns -90 once; level 1 turns -90 then
            // -180; level 2 turns -90 three times.
            if (spin <= LevelDataDependent.LevelData.ChosenLevel)
            {
                yield return new WaitForSeconds(0.2f);

                switch (spin)
                {
                    case 0:
                    case 2:
                        LevelDataDependent.LevelData.GroupControls.RotateBy(-90f);
                        break;
                    case 1:
                        if (LevelDataDependent.LevelData.ChosenLevel == 1)
                            LevelDataDependent.LevelData.GroupControls.RotateBy(-180f);
                        else
                            LevelDataDependent.LevelData.GroupControls.RotateBy(-90f);
                        break;
                }
            }

            yield return new WaitForSeconds(0.5f);
        }
        // Input is re-enabled only after all spins finish.
        LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn(1f);
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
    }

    #endregion
}
