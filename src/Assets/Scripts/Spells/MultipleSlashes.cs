/*
 * A melee combo of ChosenLevel + 2 slashes at the square directly ahead. Each slash plays the next
 * animation from AnimationNames and waits half the value PlayAnimationWithItem returns. It then
 * looks up the first target anew and applies damage at once, so UseBy schedules nothing. After the
 * last slash, the turn ends in fight mode or LevelData.AttackInProgress is cleared.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Multiple Slashes", 1)]
public class MultipleSlashes : Attack
{
  /// <summary>
  /// Needs at least ChosenLevel + 2 entries, one per slash; the constructor argument 4 is only a
  /// capacity.
  /// </summary>
  public List<string> AnimationNames = new List<string>(4);

  public AudioClip Sound;

  public override List<Attackable> GetAllTargets()
  {
    List<Attackable> allTargets = new List<Attackable>();

    BuildingBlock lastBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);
    BuildingBlock blockInDirection = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
    // One square only: the obstruction between the group's square and the one ahead, or, off the
    // map, the wall item on the facing side. Characters are not filtered out here.
    EnvironmentItem obstructingItem = blockInDirection ? blockInDirection.GetObstructionFrom(lastBlock, new BuildingBlock.ObstructionRequest {Requester = this, ThrowingObstructions = true, IncludeEnemies = true, IncludePlayers = true, DelayBasicObstructions = true}) : lastBlock.CheckWallItems(LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest {Requester = this, WalkingObstructions = true, ThrowingObstructions = true, DelayBasicObstructions = true});
    if (obstructingItem && obstructingItem.IsAffectedBySpell(this))
    {
      AddObstructionIfPossible(allTargets, obstructingItem);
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

    LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, null));

    return true;
  }

  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    for (int i = 0; i <= LevelData.ChosenLevel + 1; ++i)
    {
      float realDelay = 0;
      if (LevelData.ManeuverAnimator && LevelData.ActiveWeapon)
      {
        // Without an animator or weapon, the delay stays 0 and all slashes run back to back.
        realDelay = LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationNames[i], Sound, LevelData.ActiveWeapon);
      }

      // The hit lands mid-animation, then the code waits 0.8 of the value, so each slash takes 1.3
      // times it.
      yield return new WaitForSeconds(realDelay / 2f);

      Attackable target = GetFirstTarget();
      if (target)
      {
        // Damage is scheduled and applied on the spot for each slash, so the target can change
        // between slashes.
        target.SetScheduledDamage(LevelData.ActivePlayer, GetDamageForTarget(target));
        target.HandleScheduledDamage();
      }

      yield return new WaitForSeconds(realDelay * 0.8f);
    }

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
