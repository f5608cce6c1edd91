/*
 * Throws a copy of the wielder's active weapon forward along a straight line and brings it back.
 * GetAllTargets walks up to ten squares ahead and leaves the landing square in
 * _projectileTargetBlock. UseBy collects the targets and starts DoVisibleActionLater, which clones
 * the weapon onto a projectile wrapper. The nested ImpactListener handles two impacts: the
 * outbound one applies the scheduled damage and sends the projectile back, and the return one ends
 * the turn or clears LevelData.AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Living weapon", 1)]
public class LivingWeapon : Attack
{
  public Projectile ProjectileWrapperPrefab;

  /// <summary>
  /// Square where the throw lands. GetAllTargets writes it, and DoVisibleActionLater reads it as
  /// the aim point when there are no targets, so it reflects the latest search.
  /// </summary>
  private BuildingBlock _projectileTargetBlock;

  public override List<Attackable> GetAllTargets()
  {
    List<Attackable> allTargets = new List<Attackable>();

    // The walk starts from the group's own square; each step checks for obstructions from the
    // square reached so far to the next one.
    _projectileTargetBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);

    // Distance is capped at ten squares; if all ten are open, the throw lands on the tenth.
    for (int distanceMultiplier = 1; distanceMultiplier <= 10; ++distanceMultiplier)
    {
      BuildingBlock blockInDirection = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * distanceMultiplier * LevelData.SquareSize));
      if (blockInDirection)
      {
        EnvironmentItem obstructingItem = blockInDirection.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest {Requester = this, ThrowingObstructions = true, IncludeEnemies = true, IncludePlayers = true, DelayBasicObstructions = true});
        if (obstructingItem)
        {
          // Characters in the way are not added here; they can only be chosen by the attackable
          // lookup below, on the square where the walk stops.
          if (!(obstructingItem is Character) && obstructingItem.IsAffectedBySpell(this))
          {
            AddObstructionIfPossible(allTargets, obstructingItem);
          }

          // A Middle obstruction sits inside the square, so the throw lands on it. Any other
          // direction leaves the landing square at the last open square; for example, an
          // obstruction on entering square 3 keeps the landing on square 2.
          if (obstructingItem.Direction == EnvironmentItem.CompassDirection.Middle)
          {
            _projectileTargetBlock = blockInDirection;
          }

          break;
        }

        _projectileTargetBlock = blockInDirection;
      }
      else
      {
        // Off the map, only a wall item on the far side of the last square, in the facing
        // direction, can be hit.
        EnvironmentItem obstructingItem = _projectileTargetBlock.CheckWallItems(LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest {WalkingObstructions = true, ThrowingObstructions = true, DelayBasicObstructions = true});
        AddObstructionIfPossible(allTargets, obstructingItem);
        break;
      }
    }

    // Nothing was struck on the way, so the first attackable on the landing square, at the
    // player's height and affected by the spell, becomes the single target.
    if (allTargets.Count <= 0)
    {
      List<Attackable> attackables = LevelData.GetBlockAttackables(_projectileTargetBlock, LevelData.ActivePlayer.GetRealPosition().y, false, false);
      for (int i = 0; i < attackables.Count; ++i)
      {
        Attackable attackable = attackables[i];
        if (!allTargets.Contains(attackable) && attackable && attackable.IsAffectedBySpell(this))
        {
          allTargets.Add(attackable);
          break;
        }
      }
    }

    // Still nothing: fall back to a wall item on the landing square's side in the facing
    // direction.
    if (allTargets.Count <= 0)
    {
      AddObstructionIfPossible(allTargets, _projectileTargetBlock.CheckWallItems(LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest {Requester = this, WalkingObstructions = true, ThrowingObstructions = true, DelayBasicObstructions = true}));
    }

    return allTargets;
  }

  public override int GetDamageForTarget(Attackable target)
  {
    return CalculatePhysicalDamage(target) + GetAdditionalDamage(target);
  }

  public override bool UseBy(PlayerCharacter player)
  {
    if (!base.UseBy(player)) return false;
    // This stays set until the ImpactListener sees the return impact.
    LevelData.AttackInProgress = this;

    // The same list is later handed to the impact listener, which applies the damage on the
    // outbound hit.
    List<Attackable> targets = FindTargetsAndScheduleDamage();

    LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, targets));

    return true;
  }

  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    yield return new WaitForSeconds(actionDelay);

    // The equipped weapon's visibility is saved, forced on while it is cloned, then restored, so
    // only the copy keeps the changed state.
    bool originalVisibility = LevelData.ActiveWeapon.CurrentVisibility;
    LevelData.ActiveWeapon.ToggleRenderers(true);
    InventoryItem itemCopy = Instantiate(LevelData.ActiveWeapon);
    // The clone is detached from the inventory (not equipped, no owner) and disabled as a
    // behaviour; it is then shown and parented to the projectile below.
    itemCopy.PersistentData.Equipped = false;
    itemCopy.PersistentData.OwnerId = null;
    itemCopy.Renderers = null;
    itemCopy.ToggleRenderers(true);
    itemCopy.enabled = false;
    LevelData.ActiveWeapon.ToggleRenderers(originalVisibility);

    Vector3 targetPosition;
    // With no targets, aim one unit above the landing square's center; otherwise aim at the first
    // target's hit position.
    if (targets == null || targets.Count <= 0)
    {
      targetPosition = _projectileTargetBlock.GetCenterPosition(true, LevelData.ActivePlayer) + Vector3.up;
    }
    else
    {
      targetPosition = targets[0].GetHitPosition();
    }

    Projectile projectile = ((SmoothTools) Instantiate(ProjectileWrapperPrefab, LevelData.GetProjectileSourcePosition(), LevelData.GetProjectileSourceRotation(targetPosition))).GetComponent<Projectile>();
    Transform projectileBone = LevelData.FindChildByName(projectile.transform, "Bone001");

    itemCopy.transform.SetParent(projectileBone);
    // The copy sits at the bone's origin with the group's pitch and roll, and its yaw turned by
    // -90 degrees.
    itemCopy.transform.localRotation = Quaternion.Euler(LevelData.GroupControls.transform.rotation.eulerAngles.x, LevelData.GroupControls.transform.rotation.eulerAngles.y - 90f, LevelData.GroupControls.transform.rotation.eulerAngles.z);
    itemCopy.transform.localPosition = Vector3.zero;
    itemCopy.transform.localScale = new Vector3(1f, 1f, 1f);
    itemCopy.ToggleRenderers(true);

    projectile.transform.SetParent(null);
    // Keeping the projectile alive after the first impact lets it fly back. The listener flips
    // this flag on that impact, so the flag tells the two impacts apart.
    projectile.DestroyOnImpact = false;
    projectile.SetTargetPosition(targetPosition);
    projectile.AddImpactListener(new ImpactListener(LevelData, projectile, targets));
  }

  /// <summary>
  /// Receives both impacts of one throw and holds the targets that UseBy collected.
  /// </summary>
  public class ImpactListener : Projectile.IImpactListener
  {
    private LevelData LevelData;
    private List<Attackable> _targets;
    private Projectile _projectile;

    public ImpactListener(LevelData levelData, Projectile projectile, List<Attackable> targets)
    {
      LevelData = levelData;
      _projectile = projectile;
      _targets = targets;
    }

    public void OnImpact()
    {
      if (_projectile.DestroyOnImpact)
      {
        // Return impact: in fight mode the turn ends; otherwise the attack is only marked as over.
        if (LevelData.CastedInFightMode)
        {
          LevelData.FinishTurn(1);
        }
        else
        {
          LevelData.AttackInProgress = null;
        }
      }
      else
      {
        // Outbound impact: every target takes its scheduled damage, then the projectile is sent
        // back to the source point and will be destroyed on the next impact.
        for (int i = 0; i < _targets.Count; ++i)
        {
          Attackable target = _targets[i];
          target.HandleScheduledDamage();
        }
        _projectile.SetTargetPosition(LevelData.GetProjectileSourcePosition());
        _projectile.DestroyOnImpact = true;
      }
    }
  }
}
