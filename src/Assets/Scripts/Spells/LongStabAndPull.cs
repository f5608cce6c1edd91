/*
 * A two-square thrust that also drags struck characters one square toward the group. GetAllTargets
 * works like the plain long stab, but it also decides _pullTargetBlock, the square in front that a
 * pulled character moves to. UseBy schedules damage and starts DoVisibleActionLater. That
 * coroutine zooms the camera and plays the animation. Halfway through, it moves each pullable
 * character and applies all damage, then ends the turn or clears LevelData.AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Long stab and pull", 1)]
public class LongStabAndPull : Attack
{
  public string AnimationName;

  public AudioClip Sound;

  /// <summary>
  /// Square a pulled character ends on; null when no pull is possible. GetAllTargets writes it and
  /// DoVisibleActionLater reads it.
  /// </summary>
  private BuildingBlock _pullTargetBlock;

  public override List<Attackable> GetAllTargets()
  {
    List<Attackable> allTargets = new List<Attackable>();

    // Reset on each search, so it stays null unless square 2 exists and the step back into square
    // 1 is open.
    _pullTargetBlock = null;

    BuildingBlock lastBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);

    for (int distanceMultiplier = 1; distanceMultiplier <= 2; ++distanceMultiplier)
    {
      BuildingBlock blockInDirection = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * distanceMultiplier * LevelData.SquareSize));
      if (blockInDirection)
      {
        EnvironmentItem obstructingItem = blockInDirection.GetObstructionFrom(lastBlock, new BuildingBlock.ObstructionRequest {Requester = this, WalkingObstructions = true, ThrowingObstructions = true, IncludeEnemies = true, IncludePlayers = true, DelayBasicObstructions = true});
        // Non-character attackables in the way are added directly; characters only come from the
        // per-square lookup.
        if (obstructingItem is Attackable && !(obstructingItem is Character) && obstructingItem.IsAffectedBySpell(this))
        {
          AddObstructionIfPossible(allTargets, obstructingItem);
        }

        // On the second square, the reverse step from square 2 into square 1 is checked for
        // walking obstructions with claims on. If nothing blocks it, square 1 becomes the pull
        // destination.
        if (distanceMultiplier == 2)
        {
          // Reusing obstructingItem does not change the wall check below, which only looks at
          // allTargets.
          obstructingItem = lastBlock.GetObstructionFrom(blockInDirection, new BuildingBlock.ObstructionRequest {Requester = this, WalkingObstructions = true, UseClaims = true, IncludeEnemies = true, IncludePlayers = true, DelayBasicObstructions = true});
          if (obstructingItem == null)
          {
            _pullTargetBlock = lastBlock;
          }
        }

        // Walls override everything: any listed wall removes all non-wall targets and skips the
        // attackable lookup.
        bool hasWall = false;
        for (int i = 0; i < allTargets.Count; ++i)
        {
          Attackable target = allTargets[i];
          if (target.Type == EnvironmentItem.ItemType.Wall)
          {
            hasWall = true;
            break;
          }
        }

        if (hasWall)
        {
          for (int i = allTargets.Count - 1; i >= 0; --i)
          {
            Attackable target = allTargets[i];
            if (target.Type != EnvironmentItem.ItemType.Wall)
            {
              allTargets.RemoveAt(i);
            }
          }
        }
        else
        {
          // No wall: add the first affected attackable on this square, at the player's height,
          // that is not already listed.
          List<Attackable> attackables = LevelData.GetBlockAttackables(blockInDirection, LevelData.ActivePlayer.GetRealPosition().y, false, false);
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

        lastBlock = blockInDirection;
      }
      else
      {
        // Past the map edge, only a wall item on the last square's facing side can be hit.
        // _pullTargetBlock stays null because square 2 was never reached as a block.
        EnvironmentItem obstructingItem = lastBlock.CheckWallItems(LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest {Requester = this, WalkingObstructions = true, ThrowingObstructions = true, DelayBasicObstructions = true});
        if (obstructingItem && obstructingItem.IsAffectedBySpell(this))
        {
          AddObstructionIfPossible(allTargets, obstructingItem);
        }
        break;
      }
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

    List<Attackable> targets = FindTargetsAndScheduleDamage();

    LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, targets));

    return true;
  }

  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    if (LevelData.ManeuverAnimator)
    {
      LevelData.ManeuverAnimator.DetachWeapons();
    }

    Vector3 forwardPosition = LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize);
    BuildingBlock nextBlock = LevelData.GetBlockByCoordinates(forwardPosition);
    // Same camera move as the plain thrust: zoom on the square ahead (or the raw point off the
    // map) and shift the camera one square forward until ResetCameraPosition.
    LevelData.GroupControls.DollyZoom.DoDollyZoom(nextBlock == null ? forwardPosition : nextBlock.GetCenterPosition(true, LevelData.ActivePlayer));
    LevelData.GroupControls.CameraSmoothTools.SetTargetPosition(LevelData.GroupControls.CameraSmoothTools.TargetTransform.TransformPoint(Vector3.forward * LevelData.SquareSize));

    float realActionDelay = 0f;
    if (LevelData.ManeuverAnimator && LevelData.ActiveWeapon)
    {
      // Halving the animation value puts the pull and damage at its midpoint; without an animator
      // or weapon there is no wait.
      realActionDelay = LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, LevelData.ActiveWeapon, new Vector3(2f, 1f, 1f)) * 0.5f;
    }

    yield return new WaitForSeconds(realActionDelay);

    // Pull

    for (int i = 0; i < targets.Count; ++i)
    {
      Attackable target = targets[i];
      // Only characters are pulled, and only when a pull square was found. Hidden enemies stay put
      // but still take damage.
      if (target is Character && _pullTargetBlock)
      {
        if (!(target is Enemy) || !((Enemy)target).PersistentData.Hidden)
        {
          target.ForcedHitAnimation = true;
          target.SmoothingEnabled = true;
          target.AnimatePosition = true;
          // A target already standing on square 1 is sent to that same square's center.
          target.SetTargetPosition(_pullTargetBlock.GetCenterPosition(true, target));
        }
      }

      // Damage applies to every target, pulled or not.
      target.HandleScheduledDamage();
    }

    LevelData.GroupControls.ResetCameraPosition(true);

    // Fight mode ends the turn; otherwise only the in-progress marker is cleared.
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
