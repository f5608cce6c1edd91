/*
 * Adds a knockback to an enemy's damage. After the base damage, the fight target, or every
 * character in its block when AttacksEntireSquare is set, is pushed one square behind the first
 * target. The active group moves as a whole; other characters have their positions animated.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Game/Mountain Pig")]
public class MountainPig : Enemy {
  public override void DealDamage(int effectType) {
    base.DealDamage(effectType);

    if (FightTarget == null) return;

    var targets = new List<Attackable>();
    var containsPlayer = false;
    if (AttacksEntireSquare) {
      var characters = LevelDataDependent.LevelData.GetBlockCharacters(LevelDataDependent.LevelData.GetBlockByCoordinates(FightTarget.transform.position), FightTarget);
      for (var i = 0; i < characters.Count; i++) {
        var character = characters[i];
        if (character is PlayerCharacter) containsPlayer = true;
        targets.Add(character);
      }
    }
    else {
      if (FightTarget is PlayerCharacter) containsPlayer = true;
      targets.Add(FightTarget);
    }

    // Behind means one square along the first target's local backward axis, so the push direction
    // follows that target's facing.
    var destinationBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(targets[0].transform.TransformPoint(Vector3.back * LevelData.SquareSize));
    // There is no push if the block is missing or obstructed from the pig's block; players count
    // as obstructions only when no player is being pushed.
    if (!destinationBlock || destinationBlock.GetObstructionFrom(_currentBlock, new BuildingBlock.ObstructionRequest { Requester = this, WalkingObstructions = true, UseClaims = true, IncludeEnemies = true, IncludePlayers = !containsPlayer })) {
      return;
    }

    if (targets.Contains(LevelDataDependent.LevelData.ActivePlayer)) {
      LevelDataDependent.LevelData.GroupControls.MoveTo(destinationBlock, LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup()), true);
    }

    for (var i = 0; i < targets.Count; i++) {
      var character = targets[i];
      if (character == this) continue;
      // Active group members already moved with the group above, so they are skipped here.
      if (character is PlayerCharacter && (character as PlayerCharacter).PersistentData.GroupNumber == LevelDataDependent.LevelData.GetActiveGroup()) continue;

      character.SmoothingEnabled = true;
      character.AnimatePosition = true;
      character.SetTargetPosition(destinationBlock.GetCenterPosition(true, this));
    }
  }
}
