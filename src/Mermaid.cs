/*
 * Drives a swimming enemy that sings instead of attacking when a trapdoor lies on the straight
 * line between it and its fight target, pulling opposing characters one block toward itself.
 * CanExecuteSpecialAction gates the song on fight mode and the trapdoor check.
 * ExecuteSpecialAction picks the lured characters at once, and the AttractLater coroutine moves
 * them two seconds later after checking the trapdoor again. The trapdoor result is cached and
 * cleared at the end of every ManualUpdate, so all checks between two updates share one result.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Game/Mermaid")]
public class Mermaid : Enemy {
  /// <summary>
  /// Used by GetTurns whenever the mermaid is not ground bound.
  /// </summary>
  public int TurnsWhileSwimming = 3;
  public float AttractChance = 0.9f;
  /// <summary>
  /// True while _hasTrapdoorInbetween holds a result computed since the last ManualUpdate.
  /// </summary>
  private bool _hasTrapdoorInbetweenCached;
  private bool _hasTrapdoorInbetween;

  public override int GetTurns() {
    return IsGroundBound ? Turns : TurnsWhileSwimming;
  }

  public override void OnEnable() {
    // Both flags are set before base.OnEnable so the base setup already sees a creature that can
    // swim and fall.
    CanSwim = true;
    CanFall = true;

    base.OnEnable();
  }

  public override bool CanExecuteSpecialAction() {
    if (PersistentData.Passive) return false;
    if (!(FightTarget is Character) || !LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode) return false;
    // Retreating takes precedence: the song is skipped when the mermaid wants a safe distance and
    // can reach one.
    if (ShouldGetToSafeDistance() && CanGetToSafeDistance()) return false;
    var inbetween = HasTrapdoorInbetween(this);
    return inbetween;
  }

  protected override void ExecuteSpecialAction() {
    if (ActionInProgress || !FightTarget) return;

    var angle = LevelDataDependent.LevelData.TargetAngleOf(FightTarget, this);
    if (FightTarget is PlayerCharacter) {
      var player = FightTarget as PlayerCharacter;
      LevelDataDependent.LevelData.ActivatePlayer(player);
      LevelDataDependent.LevelData.GroupControls.RotateTo(angle);
    }

    // FightTarget is checked again after the player activation and group rotation, before any
    // state is committed.
    if (!FightTarget) return;

    LevelDataDependent.LevelData.FightMode = true;
    ActionInProgress = true;
    TriggerAnimator("Sing");

    FightActionUsed = true;

    // If the target shares the mermaid's GridX, the lure works along that column, otherwise along
    // the mermaid's GridZ row; e.g. mermaid at (3,5) and target at (3,9) give sameLine true, so
    // only characters with GridX 3 are considered.
    var sameLine = FightTarget.GridX == GridX;
    var targets = new List<Character>();
    for (var i = 0; i < LevelDataDependent.LevelData.Characters.Count; i++) {
      var character = LevelDataDependent.LevelData.Characters[i];
      // Keeps characters whose friendliness toward the mermaid differs from the mermaid's own, so
      // only the opposing side is lured.
      if (character.IsFriendly(this) != IsFriendly(this)) {
        if (sameLine && character.GridX == GridX || !sameLine && character.GridZ == GridZ) {
          // Each candidate in front of the mermaid is rolled separately; with AttractChance 0.9, a
          // roll of 0.95 leaves that character in place.
          if (LevelDataDependent.LevelData.IsInFrontOfMe(transform, character.transform.position) && LevelDataDependent.LevelData.Random.NextDouble() <= AttractChance) {
            targets.Add(character);
          }
        }
      }
    }

    StartCoroutine(AttractLater(targets, Quaternion.Euler(0f, angle, 0f)));
  }

  private IEnumerator AttractLater(List<Character> targets, Quaternion desiredRotation) {
    yield return new WaitForSeconds(2f);
    // Rechecked after the delay; if the trapdoor line no longer holds, nothing moves and input was
    // never disabled, so there is nothing to restore.
    var standsOnSingingPosition = HasTrapdoorInbetween(this);
    if (!standsOnSingingPosition) yield break;

    LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;

    // The active player is moved as the whole living active group, one block from the group's
    // position toward the mermaid.
    if (targets.Contains(LevelDataDependent.LevelData.ActivePlayer)) {
      var currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.GetRealPosition());
      var targetBlock = currentBlock.GetNeighbourByDirection(LevelDataDependent.LevelData.MovementToDirection(LevelDataDependent.LevelData.GroupControls.GetRealPosition(), GetRealPosition()));
      if (targetBlock) {
        LevelDataDependent.LevelData.GroupControls.MoveTo(targetBlock, LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup()), true);
      }
    }

    for (var i = 0; i < targets.Count; i++) {
      var character = targets[i];
      if (character == this) continue;
      // Members of the active group already moved with the group above, so they are skipped here.
      if (character is PlayerCharacter && (character as PlayerCharacter).PersistentData.GroupNumber == LevelDataDependent.LevelData.GetActiveGroup()) continue;
      var currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(character.GetRealPosition());
      var targetBlock = currentBlock.GetNeighbourByDirection(LevelDataDependent.LevelData.MovementToDirection(character.GetRealPosition(), GetRealPosition()));
      if (!targetBlock) continue;

      character.SmoothingEnabled = true;
      character.AnimatePosition = true;
      character.SetTargetPosition(targetBlock.GetCenterPosition(true, this));
    }

    // Input stays disabled for two more seconds while the pulled characters animate; then a new
    // fight target is chosen.
    yield return new WaitForSeconds(2f);
    FindFightTarget(true);
    LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;
  }

  /// <summary>
  /// Returns true when a trapdoor on the same floor and within sight range of the mermaid lies
  /// strictly between standingPosition and FightTarget on a shared row or column, and LevelData
  /// allows a throw across that rectangle. The cached value does not depend on standingPosition;
  /// every call here passes this.
  /// </summary>
  private bool HasTrapdoorInbetween(AnchoredItem standingPosition) {
    if (FightTarget == null) return false;
    if (_hasTrapdoorInbetweenCached) return _hasTrapdoorInbetween;

    for (var i = 0; i < LevelDataDependent.LevelData.Trapdoors.Count; i++) {
      var trapdoor = LevelDataDependent.LevelData.Trapdoors[i];
      if (FightTarget.FloorNumber != standingPosition.FloorNumber || trapdoor.FloorNumber != standingPosition.FloorNumber) continue;
      if (Vector3.Distance(trapdoor.transform.position, transform.position) > SightDistance * LevelData.SquareSize) continue;
      var minX = Mathf.Min(FightTarget.GridX, standingPosition.GridX);
      var maxX = Mathf.Max(FightTarget.GridX, standingPosition.GridX);
      var minZ = Mathf.Min(FightTarget.GridZ, standingPosition.GridZ);
      var maxZ = Mathf.Max(FightTarget.GridZ, standingPosition.GridZ);
      // The absolute-difference sums are zero only when the trapdoor's GridZ (or GridX) equals
      // both ends'. Example: mermaid (2,5), target (6,5), trapdoor (4,5) gives 2<4<6 and 0+0 = 0,
      // so it matches; a trapdoor at (6,5) fails because the bounds are strict.
      if (trapdoor.GridX > minX && trapdoor.GridX < maxX && Mathf.Abs(trapdoor.GridZ - FightTarget.GridZ) + Mathf.Abs(trapdoor.GridZ - standingPosition.GridZ) <= 0 ||
        trapdoor.GridZ > minZ && trapdoor.GridZ < maxZ && Mathf.Abs(trapdoor.GridX - FightTarget.GridX) + Mathf.Abs(trapdoor.GridX - standingPosition.GridX) <= 0) {
        if (LevelDataDependent.LevelData.CanThrowBetween(standingPosition.FloorNumber, minX, minZ, maxX, maxZ)) {
          _hasTrapdoorInbetween = true;
          _hasTrapdoorInbetweenCached = true;
          return _hasTrapdoorInbetween;
        }
      }
    }

    // No trapdoor qualified; false is cached too, so the loop runs at most once per update.
    _hasTrapdoorInbetween = false;
    _hasTrapdoorInbetweenCached = true;
    return _hasTrapdoorInbetween;
  }

  public override void ManualUpdate() {
    base.ManualUpdate();
    // Cleared after base.ManualUpdate so the next check recomputes against current positions.
    _hasTrapdoorInbetweenCached = false;
  }

  public override Vector3 GetHitPosition(bool elevate) {
    // When grounded, elevated hit positions are lowered by 1.5 units.
    if (IsGroundBound && elevate) return base.GetHitPosition(true) + Vector3.down * 1.5f;
    return base.GetHitPosition(elevate);
  }
}
