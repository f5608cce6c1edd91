/*
 * Fires a projectile that hops from target to target along the group's heading. GetAllTargets
 * scans up to ten blocks ahead of the projectile itself and sets Projectile.DestroyOnImpact when
 * the projectile cannot advance or finds nothing. NavigateToNextTarget finds and schedules
 * targets, aims the projectile and hands the list to the ImpactListener. On each impact the
 * listener applies the damage and then either navigates again or, if the flag is set, ends the
 * turn or the attack. A FrozenWall among the targets sets _interrupted, so the next navigation
 * finds nothing and the chain ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Unstoppable Shot", 1)]
public class UnstoppableShot : Attack {
    /// <summary>
    /// The instance is cast to SmoothTools and its Projectile component becomes the live
    /// projectile.
    /// </summary>
    public SmoothTools ProjectilePrefab;

    /// <summary>
    /// The live projectile. GetAllTargets reads its position, so it must exist before targets are
    /// searched.
    /// </summary>
    [HideInInspector]
    public Projectile Projectile;

    private BuildingBlock _projectileTargetBlock;

    private ImpactListener _impactListener;
    /// <summary>
    /// Set on hitting a FrozenWall, which makes the next navigation use an empty target list.
    /// </summary>
    private bool _interrupted;

    /// <summary>
    /// True until the first aim, when the projectile's rotation is snapped instead of turned.
    /// </summary>
    private bool _firstTarget = true;

    public override List<Attackable> GetAllTargets() {
        List<Attackable> result = new List<Attackable>();

        // The search starts from the projectile's current block, not from the group.
        _projectileTargetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(Projectile.transform.position);

        // Kept to tell, once the scan is done, whether the projectile could advance at all.
        BuildingBlock prevTransformBlock = _projectileTargetBlock;

        Quaternion originalProjectileRotation = Projectile.transform.rotation;
        // The projectile is temporarily turned to the group's heading so the forward sampling
        // follows that heading. Its real rotation, which NavigateToNextTarget sets, is put back
        // below.
        Projectile.transform.rotation = LevelDataDependent.LevelData.GroupControls.transform.rotation;
        for (int i = 1; i <= 10; ++i) {
            BuildingBlock frontBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(Projectile.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));
            if (frontBlock) {
                EnvironmentItem obstruction = frontBlock.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest {
                    Requester = this,
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = FriendlyFire,
                    DelayBasicObstructions = true
                });

                if (obstruction) {
                    // Characters are not added here, but they still end the scan. A Middle
                    // obstruction's block becomes the destination, where the block-attackables
                    // pass can pick it up.
                    if(!(obstruction is Character) && obstruction.IsAffectedBySpell(this)) {
                        AddObstructionIfPossible(result, obstruction);
                    }

                    // Middle obstructions sit inside the block, so the projectile moves into it.
                    // Edge obstructions stop it in the previous block.
                    if(obstruction.Direction == AnchoredItem.CompassDirection.Middle) {
                        _projectileTargetBlock = frontBlock;
                    }
                    break;
                } else {
                    _projectileTargetBlock = frontBlock;
                }
            } else {
                // Past the edge of the map the scan stops at the last reachable block, with no
                // wall-item check in this loop.
                break;
            }
        }

        if(result.Count <= 0) {
            // If the loop above did not return a target, check for any obstruction onto the destination
            List<Attackable> blockAttackables = LevelDataDependent.LevelData.GetBlockAttackables(_projectileTargetBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y, false, false);
            for (int i = 0; i < blockAttackables.Count; ++i) {
                Attackable blockAttackable = blockAttackables[i];
                if (result.Contains(blockAttackable)) {
                    continue;
                }

                if (blockAttackable && blockAttackable.IsAffectedBySpell(this)) {
                    result.Add(blockAttackable);
                    break;
                }
            }
        }

        // The null check covers a projectile that is not over any block.
        if(result.Count <= 0 && _projectileTargetBlock) {
            // If the loop above did not return a target, check for any interactables onto the destination
            AddObstructionIfPossible(result, _projectileTargetBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y),
                new BuildingBlock.ObstructionRequest { Requester = this, WalkingObstructions = true, ThrowingObstructions = true, DelayBasicObstructions = true }));
        }

        // The chain continues only if the projectile moved and found a target. For example, an
        // edge obstruction directly ahead leaves the block unchanged, so this impact ends the
        // shot.
        Projectile.DestroyOnImpact = _projectileTargetBlock == prevTransformBlock || !(result.Count > 0);
        Projectile.transform.rotation = originalProjectileRotation;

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
        // No targets are passed in, because each hop finds its own.
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, null));
        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets) {
        yield return new WaitForSeconds(actionDelay);

        _interrupted = false;
        // Any projectile left from an earlier use is destroyed before a new one is made.
        if (Projectile) {
            Destroy(Projectile.gameObject);
        }
        // Spawned at the level's projectile source point with the group's rotation, then detached
        // so it moves in world space.
        Projectile = ((SmoothTools)Instantiate(ProjectilePrefab, LevelDataDependent.LevelData.GetProjectileSourcePosition(), LevelDataDependent.LevelData.GroupControls.transform.rotation)).GetComponent<Projectile>();
        Projectile.transform.SetParent(null);

        LevelDataDependent.LevelData.FlameProjectileIfPossible(Projectile);

        // One listener per shot. It is kept so that each hop can replace its target list.
        _impactListener = new ImpactListener(LevelDataDependent.LevelData, this);
        Projectile.AddImpactListener(_impactListener);
        _firstTarget = true;

        NavigateToNextTarget();
    }

    private void NavigateToNextTarget() {
        // When interrupted, no search runs and no damage is scheduled. The empty list then leads
        // to the ending branch below.
        List<Attackable> targets = _interrupted ? new List<Attackable>() : FindTargetsAndScheduleDamage();
        Vector3 position;
        if(targets == null || targets.Count <= 0) {
            // With no targets the projectile goes to the centre of the last reachable block,
            // raised by one unit. With no such block it goes to its current target position.
            if (_projectileTargetBlock) {
                position = _projectileTargetBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer) + Vector3.up;
            } else {
                position = Projectile.TargetTransform.position;
            }
            // This leg is the last one: its impact ends the turn or the attack.
            Projectile.DestroyOnImpact = true;
        } else {
            // Only the first target sets the aim point, but all of them are damaged on impact.
            position = targets[0].GetHitPosition();
        }
        Projectile.SetTargetPosition(position);

        // Update rotation of the projectile
        Vector3 dir = Projectile.transform.position - position;
        if (dir != Vector3.zero) {
            Projectile.SetTargetRotation(Quaternion.LookRotation(dir));
        }
        // The first hop snaps straight to the target rotation, while later hops turn toward it.
        if (_firstTarget) {
            // On the first pass, lock rotation to prevent straight arrows
            Projectile.transform.rotation = Projectile.TargetTransform.rotation;
            _firstTarget = false;
        }

        _impactListener.UpdateTargets(targets);
    }

    public class ImpactListener : Projectile.IImpactListener {
        private LevelData LevelData;
        private UnstoppableShot _unstoppableShot;
        private List<Attackable> _targets = new List<Attackable>();

        public ImpactListener(LevelData levelData, UnstoppableShot unstoppableShot) {
            LevelData = levelData;
            _unstoppableShot = unstoppableShot;
        }

        /// <summary>
        /// Reports all potential targets on impact
        /// </summary>
        /// <param name="targets"></param>
        public void UpdateTargets(List<Attackable> targets) {
            // The list is copied, so later changes to the caller's list do not affect what is
            // damaged on impact.
            _targets.Clear();
            _targets.AddRange(targets);
        }

        public void OnImpact() {
            for (int i = 0; i < _targets.Count; ++i) {
                Attackable target = _targets[i];

                // The wall still takes its damage, but the shot does not search beyond it.
                if (target is FrozenWall) {
                    _unstoppableShot._interrupted = true;
                }

                target.HandleScheduledDamage();
            }

            // The flag was set by the latest GetAllTargets or NavigateToNextTarget call.
            if (_unstoppableShot.Projectile.DestroyOnImpact) {
                if (LevelData.CastedInFightMode) {
                    LevelData.FinishTurn();
                } else {
                    LevelData.AttackInProgress = null;
                }
            } else {
                // The next search starts from wherever the projectile landed.
                _unstoppableShot.NavigateToNextTarget();
            }
        }
    }
}
