/*
 * Charges the active player's group forward through a row of attackable obstructions, hitting each
 * one on the way. The charge happens only if a free block lies beyond the row within ten squares.
 * EvaluateRoute counts the row into _blocksToAttack, or sets it to zero when the row ends at a
 * non-attackable obstruction or at the edge of the map. DoVisibleActionLater then takes
 * _blocksToAttack + 1 steps. Each step calls GetAllTargets for the one adjacent block, applies
 * damage at once, moves the group, hides the targets just struck and shows the previous step's
 * targets again. Clip mode and disabled input are turned off before the turn is finished or
 * AttackInProgress is cleared, even when nothing is attacked.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Damages all damageable characters in front of the character, while charging towards them.
/// Stopped by walls and characters immovable.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Unstoppable Attack", 1)]
public class UnstoppableAttack : Attack {
    public AudioClip Sound;
    /// <summary>
    /// Animations are picked by step index modulo the list length, so two names alternate from step
    /// to step.
    /// </summary>
    public List<string> AnimationNames = new List<string>(2);

    /// <summary>
    /// Number of attackable obstructions in a row that end at a free block. EvaluateRoute sets it,
    /// and it is zero when no such row exists.
    /// </summary>
    private int _blocksToAttack;

    /// <summary>
    /// Looks only one square ahead, because the charge calls it again after each move.
    /// </summary>
    public override List<Attackable> GetAllTargets() {
        List<Attackable> result = new List<Attackable>();

        BuildingBlock positionBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        BuildingBlock frontBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
        if (frontBlock) {
            // Players are included only when FriendlyFire is set.
            EnvironmentItem obstruction = frontBlock.GetObstructionFrom(positionBlock, new BuildingBlock.ObstructionRequest {
                Requester = this,
                ThrowingObstructions = true,
                IncludeEnemies = true,
                IncludePlayers = FriendlyFire,
                DelayBasicObstructions = true
            });
            if (obstruction && obstruction.IsAffectedBySpell(this)) {
                AddObstructionIfPossible(result, obstruction);
            }
        }

        return result;
    }

    public override int GetDamageForTarget(Attackable target) {
        return CalculatePhysicalDamage(target) + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player) {
        if (!base.UseBy(player)) {
            return false;
        }

        LevelDataDependent.LevelData.AttackInProgress = this;
        // No targets are passed in, because the charge finds them step by step.
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, null));
        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets) {
        // Clip mode stays on for the whole action, charge or not, and is turned off at the end of
        // the coroutine.
        LevelDataDependent.LevelData.GroupControls.ClipMode = true;

        // The route must be known before any movement, since it decides whether the charge happens
        // at all.
        EvaluateRoute();

        if (_blocksToAttack > 0) {
            // Ensure the player is the group that would face all other frontal enemies first
            List<int> availableGroups = LevelDataDependent.LevelData.GetAvailableGroups(LevelDataDependent.LevelData.ActivePlayer, true);
            // This uses the last entry of the available groups, so the list must not be empty.
            LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber = availableGroups[availableGroups.Count - 1];
            // The groups are regrouped and the HUD and buttons are refreshed so they match the new
            // group number.
            LevelDataDependent.LevelData.ShakeGroupsDown();
            LevelDataDependent.LevelData.ActivatePlayer(LevelDataDependent.LevelData.ActivePlayer);
            LevelDataDependent.LevelData.UpdateHUD(false);
            LevelDataDependent.LevelData.UpdateButtons();

            // Targets hidden on the previous step. They are shown again one step later, once the
            // group has moved past them.
            List<Attackable> previousTargets = new List<Attackable>();

            // All good, replay the start of the solo attack animation
            LevelDataDependent.LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Right, true);
            yield return new WaitForSeconds(0.3f);

            LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;
            // The loop bound is inclusive. For example, with _blocksToAttack = 2, steps 0 and 1
            // attack and move, and step 2 only moves onto the free block EvaluateRoute found.
            for (int block = 0; block <= _blocksToAttack; ++block) {
                // Targets are recomputed from the group's current position. On the final step they
                // are not damaged or hidden.
                List<Attackable> realTargets = GetAllTargets();
                if(block < _blocksToAttack) {
                    float realDelay = 0;
                    if (LevelDataDependent.LevelData.ManeuverAnimator && LevelDataDependent.LevelData.ActiveWeapon) {
                        // The wait before damage is 40% of the animation length, or zero when
                        // there is no animator or no active weapon.
                        realDelay = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationNames[block % AnimationNames.Count], Sound, LevelDataDependent.LevelData.ActiveWeapon) * 0.4f;
                    }
                    yield return new WaitForSeconds(realDelay);

                    for (int j = 0; j < realTargets.Count; ++j) {
                        Attackable target = realTargets[j];

                        // Destroyed Unity objects test as false and are skipped.
                        if (!target) {
                            continue;
                        }

                        // Unlike a projectile attack, damage is scheduled and applied at once.
                        target.SetScheduledDamage(LevelDataDependent.LevelData.ActivePlayer, GetDamageForTarget(target));
                        target.HandleScheduledDamage();
                        // Below ChosenLevel 1, only the first valid target of each step takes
                        // damage.
                        if (LevelDataDependent.LevelData.ChosenLevel < 1) {
                            break;
                        }
                    }
                }
                yield return new WaitForSeconds(0.2f);
                
                LevelDataDependent.LevelData.GroupControls.MoveBy(Vector3.forward);

                // The head turns Left on even steps and Right on odd steps, and faces straight for
                // the last two moves. For example, with _blocksToAttack = 3: step 0 Left, step 1
                // Right, steps 2 and 3 Straight.
                if (block < _blocksToAttack - 1) {
                    if (block % 2 == 0) {
                        LevelDataDependent.LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Left, true);
                    } else {
                        LevelDataDependent.LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Right, true);
                    }
                } else {
                    LevelDataDependent.LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Straight, true);
                }

                yield return new WaitForSeconds(0.1f);

                // Targets struck on this step are hidden once the group has moved into their
                // square.
                if(block < _blocksToAttack) {
                    for (int i = 0; i < realTargets.Count; ++i) {
                        Attackable target = realTargets[i];
                        if (target) {
                            target.ToggleRenderers(false);
                        }
                    }
                }

                yield return new WaitForSeconds(0.4f);

                // Shows the targets hidden on the previous step. On the final step this shows the
                // last ones struck, so every hidden target becomes visible again.
                for (int i = 0; i < previousTargets.Count; ++i) {
                    Attackable target = previousTargets[i];
                    if (target) {
                        target.ToggleRenderers(true);
                    }
                }
                previousTargets = realTargets;
            }
        }
        // Input and clip mode are restored whether or not a charge happened.
        LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;
        LevelDataDependent.LevelData.GroupControls.ClipMode = false;

        if (LevelDataDependent.LevelData.CastedInFightMode) {
            LevelDataDependent.LevelData.FinishTurn();
        } else {
            LevelDataDependent.LevelData.AttackInProgress = null;
        }
    }

    /// <summary>
    /// Evaluate the route until something avoid the character to carry on traveling
    /// </summary>
    private void EvaluateRoute() {
        // lastBlock is the "from" block for each edge check, and it advances only past attackable
        // obstructions.
        BuildingBlock lastBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        bool success = false;
        _blocksToAttack = 0;
        for(int i = 1; i <= 10; ++i) {
            BuildingBlock frontBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));
            if (frontBlock) {
                // Walking obstructions and open trapdoors are used here, while target search uses
                // throwing obstructions. A route can therefore fail even where a target is found.
                EnvironmentItem obstruction = frontBlock.GetObstructionFrom(lastBlock, new BuildingBlock.ObstructionRequest {
                    Requester = this,
                    WalkingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = FriendlyFire,
                    IncludeOpenTrapdoors = true,
                    DelayBasicObstructions = true
                });
                if (obstruction) {
                    // An attackable obstruction is counted and the charge continues past it.
                    if(obstruction is Attackable) {
                        ++_blocksToAttack;
                        lastBlock = frontBlock;
                    } else {
                        break;
                    }
                } else {
                    // A free block ends the row and allows the charge.
                    success = true;
                    break;
                }
            } else {
                break;
            }
        }

        // For example, two enemies then a free block gives 2, but two enemies then a wall gives 0.
        // Ten attackables with no free block also give 0.
        if (!success) {
            _blocksToAttack = 0;
        }
    }
}
