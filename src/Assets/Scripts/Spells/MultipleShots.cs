/*
 * Fires a volley of ChosenLevel + 2 projectiles along the group's facing. GetAllTargets traces a
 * line of up to ten squares, passing over characters whose scheduled damage already covers their
 * health. It leaves the landing square in _projectileTargetBlock. DoVisibleActionLater calls
 * FindTargetsAndScheduleDamage again for every shot and spawns slightly scattered projectiles 0.1
 * s apart. Each projectile gets an ImpactListener that applies that shot's damage, and the last
 * shot's impact ends the turn in fight mode.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Multiple shots", 1)]
public class MultipleShots : Attack
{
  public SmoothTools ProjectilePrefab;

  /// <summary>
  /// Landing square of the current shot. DoVisibleActionLater reads it right after each search to
  /// aim a shot that has no target.
  /// </summary>
  private BuildingBlock _projectileTargetBlock;

  public override List<Attackable> GetAllTargets()
  {
    List<Attackable> allTargets = new List<Attackable>();

    _projectileTargetBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);

    for (int distanceMultiplier = 1; distanceMultiplier <= 10; ++distanceMultiplier)
    {
      BuildingBlock blockInDirection = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * distanceMultiplier * LevelData.SquareSize));
      if (blockInDirection)
      {
        EnvironmentItem obstructingItem = blockInDirection.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest {Requester = this, ThrowingObstructions = true, IncludeEnemies = true, IncludePlayers = true, DelayBasicObstructions = true});
        if (obstructingItem)
        {
          // A non-character the spell affects stops the shot and becomes its target; the landing
          // square stays at the last open square.
          if (!(obstructingItem is Character) && obstructingItem.IsAffectedBySpell(this))
          {
            AddObstructionIfPossible(allTargets, obstructingItem);
            break;
          }

          if (obstructingItem is Character)
          {
            Character hitCharacter = (Character) obstructingItem;
            // A character still alive after its scheduled damage stops the shot on its square. One
            // with health 5 and 5 damage scheduled scores 0, so the shot flies on past it.
            if (hitCharacter.GetHealth() - hitCharacter.ScheduledDamage > 0)
            {
              _projectileTargetBlock = blockInDirection;
              break;
            }
          }
          else
          {
            // A non-character the spell ignores stops the shot: it lands inside the square for a
            // Middle item, and in front of it otherwise.
            if (obstructingItem.Direction == EnvironmentItem.CompassDirection.Middle)
            {
              _projectileTargetBlock = blockInDirection;
              break;
            }

            break;
          }
        }

        _projectileTargetBlock = blockInDirection;
      }
      else
      {
        // Off the map the line just ends; the wall check below covers the last square's far side.
        break;
      }
    }

    if (allTargets.Count <= 0)
    {
      // No direct hit: take the first affected attackable on the landing square at the player's
      // height, such as a character that stopped the shot.
      List<Attackable> attackables = LevelData.GetBlockAttackables(_projectileTargetBlock, LevelData.ActivePlayer.GetRealPosition().y, false, false);
      for (int i = 0; i < attackables.Count; ++i)
      {
        Attackable attackable = attackables[i];
        if (allTargets.Contains(attackable))
        {
          continue;
        }
        if (attackable && attackable.IsAffectedBySpell(this))
        {
          allTargets.Add(attackable);
          break;
        }
      }
    }

    if (allTargets.Count <= 0)
    {
      // Last fallback: a wall item on the landing square's facing side.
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
    LevelData.AttackInProgress = this;

    // Passes no targets; each shot finds its own inside DoVisibleActionLater.
    LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, null));

    return true;
  }

  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    yield return new WaitForSeconds(actionDelay);

    // Runs ChosenLevel + 2 times; for example, ChosenLevel 1 gives shots i = 0, 1 and 2.
    for (int i = 0; i <= LevelData.ChosenLevel + 1; ++i)
    {
      // Searching again per shot means each shot's targets and landing square reflect the state
      // left by the shots before it.
      targets = FindTargetsAndScheduleDamage();

      Vector3 targetPosition;
      if (targets == null || targets.Count <= 0)
      {
        targetPosition = _projectileTargetBlock.GetCenterPosition(true, LevelData.ActivePlayer) + Vector3.up;
        // Shots are stacked 0.1 apart in height: i = 0 aims 0.1 below, i = 1 level, and i = 2 0.1
        // above.
        targetPosition = new Vector3(targetPosition.x, targetPosition.y + (i - 1) * 0.1f, targetPosition.z);
      }
      else
      {
        targetPosition = targets[0].GetHitPosition();
        targetPosition = new Vector3(targetPosition.x, targetPosition.y + (i - 1) * 0.1f, targetPosition.z);
      }

      Vector3 sourcePosition = LevelData.GetProjectileSourcePosition();
      // The source gets the same height step, plus a random x and z shift in [-0.25, 0.25), since
      // NextDouble returns values in [0, 1).
      sourcePosition = new Vector3(sourcePosition.x + (float) LevelData.Random.NextDouble() * 0.5f - 0.25f, sourcePosition.y + (i - 1) * 0.1f, sourcePosition.z + (float) LevelData.Random.NextDouble() * 0.5f - 0.25f);

      Projectile projectile = ((SmoothTools) Instantiate(ProjectilePrefab, sourcePosition, LevelData.GetProjectileSourceRotation(sourcePosition, targetPosition))).GetComponent<Projectile>();
      projectile.transform.SetParent(null);
      projectile.SetTargetPosition(targetPosition);
      LevelData.FlameProjectileIfPossible(projectile);
      // Only the shot with i = ChosenLevel + 1, the last one, finishes the attack on impact.
      projectile.AddImpactListener(new ImpactListener(LevelData, i > LevelData.ChosenLevel, targets));

      yield return new WaitForSeconds(0.1f);
    }

    // Outside fight mode, the marker is cleared once all shots are fired, without waiting for
    // their impacts.
    if (!LevelData.CastedInFightMode)
    {
      LevelData.AttackInProgress = null;
    }
  }

  public class ImpactListener : Projectile.IImpactListener
  {
    private LevelData LevelData;
    /// <summary>
    /// True only for the volley's last projectile.
    /// </summary>
    private bool _finishOnImpact;
    private List<Attackable> _targets;

    public ImpactListener(LevelData levelData, bool finishOnImpact, List<Attackable> targets)
    {
      LevelData = levelData;
      _finishOnImpact = finishOnImpact;
      _targets = targets;
    }

    public void OnImpact()
    {
      for (int i = 0; i < _targets.Count; ++i)
      {
        Attackable target = _targets[i];
        // Targets whose Unity object no longer exists test false and are skipped.
        if (!target)
        {
          continue;
        }

        target.HandleScheduledDamage();
      }

      // Only the final shot ends the turn or clears the marker.
      if (_finishOnImpact)
      {
        if (LevelData.CastedInFightMode)
        {
          LevelData.FinishTurn(1);
        }
        else
        {
          LevelData.AttackInProgress = null;
        }
      }
    }
  }
}
