/*
 * Throws a copy of the active weapon at the first thing in front of the group and brings it back.
 * GetAllTargets scans up to ten squares ahead and stores the last block the throw can reach in
 * _projectileTargetBlock. UseBy finds the targets, schedules their damage and starts
 * DoVisibleActionLater, which clones the weapon, turns the clone into a projectile and aims it at
 * the first target or at that block. The projectile's DestroyOnImpact flag marks the leg of the
 * flight: false going out, true coming back. So the ImpactListener applies damage and sends the
 * projectile home on the first impact, then ends the turn or the attack on the second.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Throws an item in front of it and comes back
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Throw and return", 1)]
public class ThrowAndReturn : Attack {
    /// <summary>
    /// Last block the throw can reach. GetAllTargets writes it, and DoVisibleActionLater reads it
    /// as the destination when there are no targets, so targets must be found before the visible
    /// action runs.
    /// </summary>
    private BuildingBlock _projectileTargetBlock;

    public AudioClip Sound;
    public ParticleSystemAutoDestroy ImpactFxPrefab;
    public AudioClip ImpactSound;

    public override List<Attackable> GetAllTargets() {
        List<Attackable> result = new List<Attackable>();

        // The scan starts from the group's own block, which is the first "from" block for the
        // obstruction checks.
        _projectileTargetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        for (int i = 1; i <= 10; ++i) {
            // The sample point is i squares ahead along the group's forward axis. For example, i =
            // 3 samples 3 × SquareSize in front of the group.
            BuildingBlock frontBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));
            if (frontBlock) {
                // Obstructions are checked between the previous reachable block and this one, so
                // an item on the edge between them also counts.
                EnvironmentItem obstruction = frontBlock.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest {
                    Requester = this,
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    DelayBasicObstructions = true
                });

                if (obstruction) {
                    // Characters are not added here, but they still end the scan. If such an
                    // obstruction's Direction is Middle, its block becomes the destination and the
                    // block-attackables pass below can pick it up.
                    if (!(obstruction is Character) && obstruction.IsAffectedBySpell(this)) {
                        AddObstructionIfPossible(result, obstruction);
                    }

                    // A Middle obstruction stands in the block itself, so the projectile flies
                    // into that block. Any other direction blocks the edge, so the projectile
                    // stops in the previous block.
                    if (obstruction.Direction == AnchoredItem.CompassDirection.Middle) {
                        _projectileTargetBlock = frontBlock;
                    }
                    break;
                } else {
                    _projectileTargetBlock = frontBlock;
                }
            } else {
                // When no block lies ahead, the wall items on the current block's side facing the
                // group's heading are checked instead.
                EnvironmentItem frontItem = _projectileTargetBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y),
                    new BuildingBlock.ObstructionRequest {
                        WalkingObstructions = true,
                        ThrowingObstructions = true,
                        DelayBasicObstructions = true
                    });
                AddObstructionIfPossible(result, frontItem);
                break;
            }
        }

        // This step looks at whatever stands on the destination block at the active player's
        // height.
        if (result.Count <= 0) {
            // If the loop above did not return a target, check for any obstruction onto the destination
            List<Attackable> blockAttackables = LevelDataDependent.LevelData.GetBlockAttackables(_projectileTargetBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y, false, false);
            for (int i = 0; i < blockAttackables.Count; ++i) {
                Attackable blockAttackable = blockAttackables[i];
                if (result.Contains(blockAttackable)) {
                    continue;
                }

                if (blockAttackable && blockAttackable.IsAffectedBySpell(this)) {
                    result.Add(blockAttackable);
                    // Only the first affected attackable is taken.
                    break;
                }
            }
        }

        // As a last fallback, a wall item on the destination block's facing side can become the
        // target.
        if (result.Count <= 0) {
            AddObstructionIfPossible(result, _projectileTargetBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y),
                new BuildingBlock.ObstructionRequest { Requester = this, WalkingObstructions = true, ThrowingObstructions = true, DelayBasicObstructions = true }));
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

        // AttackInProgress stays set until the ImpactListener clears it or finishes the turn on
        // the projectile's return.
        LevelDataDependent.LevelData.AttackInProgress = this;

        // Damage is only scheduled here. The ImpactListener applies it when the outbound
        // projectile hits.
        List<Attackable> targets = FindTargetsAndScheduleDamage();
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, targets));
        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets) {
        yield return new WaitForSeconds(actionDelay);


        // Only the launch point uses this captured position. The return leg reads the group's live
        // position in OnImpact.
        Vector3 groupControlsPosition = LevelDataDependent.LevelData.GroupControls.transform.position;

        // Keep the state of the weapon renderers
        bool originalVisibility = LevelDataDependent.LevelData.ActiveWeapon.CurrentVisibility;

        // Activate weapon to fire
        LevelDataDependent.LevelData.ActiveWeapon.ToggleRenderers(true);
        // The thrown object is a clone, so the equipped weapon stays where it is. The original is
        // made visible just long enough to be copied and is then set back to its earlier
        // visibility.
        InventoryItem itemCopy = Instantiate(LevelDataDependent.LevelData.ActiveWeapon);

        // Revert weapon states from original
        itemCopy.PersistentData.Equipped = false;
        // The clone is marked as neither equipped nor owned.
        itemCopy.PersistentData.OwnerId = null;

        // Force the copy renderer and disable InventoryItem's movement BS
        itemCopy.Renderers = null;
        itemCopy.ToggleRenderers(true);
        // Turning off the InventoryItem component stops it from running its own per-frame logic on
        // the flying copy.
        itemCopy.enabled = false;

        // Revert original visibility
        LevelDataDependent.LevelData.ActiveWeapon.ToggleRenderers(originalVisibility);

        // Make the pitchfork fire sound
        AudioSource audioSource = itemCopy.gameObject.AddComponent<AudioSource>();
        // The sound is fully 3D and fades out over a 20-unit maximum distance.
        audioSource.spatialBlend = 1f;
        audioSource.playOnAwake = false;
        audioSource.maxDistance = 20f;

        // Start pitchfork projectile
        Projectile projectile = itemCopy.gameObject.AddComponent<Projectile>();
        projectile.Sound = Sound;
        projectile.ImpactFxPrefab = ImpactFxPrefab;
        projectile.ImpactSound = ImpactSound;

        // OnEnable is called again here, after the sound and impact fields have been assigned.
        projectile.OnEnable();
        // Without a parent, the rotation and position set below are in world space.
        projectile.transform.SetParent(null);
        // The projectile keeps the group's pitch and roll but turns its yaw 90 degrees less. For
        // example, a group yaw of 180 gives the projectile a yaw of 90.
        projectile.transform.rotation = Quaternion.Euler(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.x, LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y - 90, LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.z);
        // False marks the outbound leg, so the first impact sends the projectile back instead of
        // ending the attack.
        projectile.DestroyOnImpact = false;
        // The throw starts one unit above the group's position.
        projectile.transform.position = new Vector3(groupControlsPosition.x, groupControlsPosition.y + 1f, groupControlsPosition.z);
        Vector3 targetPosition;
        // With no targets, the projectile flies to the centre of the last reachable block, raised
        // by one unit.
        if(targets == null || targets.Count <= 0) {
            targetPosition = _projectileTargetBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer) + Vector3.up;
        } else {
            // Only the first target sets the aim point, but every target in the list takes damage
            // on impact.
            targetPosition = targets[0].GetHitPosition();
        }
        projectile.SetTargetPosition(targetPosition);
        projectile.AddImpactListener(new ImpactListener(LevelDataDependent.LevelData, projectile, targets));
    }

    /// <summary>
    /// Handles both impacts of one throw. Which leg has ended is decided by the projectile's
    /// DestroyOnImpact flag.
    /// </summary>
    public class ImpactListener : Projectile.IImpactListener {
        private LevelData LevelData;
        private Projectile _projectile;
        private List<Attackable> _targets;

        public ImpactListener(LevelData levelData, Projectile projectile, List<Attackable> targets) {
            LevelData = levelData;
            _projectile = projectile;
            _targets = targets;
        }

        public void OnImpact() {
            // True means this is the return impact at the group.
            if (_projectile.DestroyOnImpact) {
                // In fight mode the turn ends. Otherwise only the attack-in-progress marker is
                // cleared.
                if (LevelData.CastedInFightMode) {
                    LevelData.FinishTurn();
                } else {
                    LevelData.AttackInProgress = null;
                }
            } else {
                // Outbound impact: the damage scheduled in UseBy is applied to every target.
                for (int i = 0; i < _targets.Count; ++i) {
                    Attackable target = _targets[i];
                    target.HandleScheduledDamage();
                }

                Vector3 groupControlsPosition = LevelData.GroupControls.transform.position;
                // The projectile is re-aimed at the group's current position, one unit up to match
                // the launch height.
                _projectile.SetTargetPosition(new Vector3(groupControlsPosition.x, groupControlsPosition.y + 1f, groupControlsPosition.z));
                // Setting the flag makes the next impact take the ending branch above.
                _projectile.DestroyOnImpact = true;
            }
        }
    }
}
