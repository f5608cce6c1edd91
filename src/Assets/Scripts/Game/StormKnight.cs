/*
 * Makes an enemy whose attack chains lightning from its main target to characters on directly
 * neighbouring blocks. DistributeDamage picks the characters to damage and fills _lightningTargets
 * and _originalTarget. DealDamage reads both to draw one bolt per chained target, so it must run
 * after DistributeDamage. Walls and blocked lines of fire fall back to the plain base attack,
 * though a bolt to the main target is still drawn.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Storm Knight")]


public class StormKnight : Enemy {
	public EffectSettings ProjectilePrefab;
	public GameObject InnerLightningBone;

	private List<Attackable> _lightningTargets;
	private Vector3 _originalTarget;


	protected override void DistributeDamage() {
		// Reset on every attack, so the base fallbacks below leave the main target as the only
		// bolt target.
		_lightningTargets = new List<Attackable> { FightTarget };
		_originalTarget = FightTarget.transform.position + Vector3.up * 1.25f;

		if (FightTarget.Type == ItemType.Wall) {
			base.DistributeDamage();
			return;
		}

		bool pathFree = LevelData.IsPathClear(_currentBlock, LevelData.GetBlockByCoordinates(FightTarget.transform.position), new BuildingBlock.ObstructionRequest {
			Requester = this,
			WalkingObstructions = true,
			ThrowingObstructions = true,
			IncludeEnemies = true,
			UseClaims = true,
			ItemsToExclude = new HashSet<EnvironmentItem> { this, FightTarget as Character }
		});
		if (!pathFree) {
			base.DistributeDamage();
			return;
		}

		List<Character> targets = AttacksEntireSquare && FightTarget.Type != ItemType.Wall ? LevelData.GetBlockCharacters(LevelData.GetBlockByCoordinates(FightTarget.transform.position), FightTarget) : new List<Character> { FightTarget as Character };
		// From here the arcs to neighbours start at the group controls' position, raised by 1.25
		// units.
		_originalTarget = LevelData.GroupControls.transform.position + Vector3.up * 1.25f;

		BuildingBlock fightTargetBlock = LevelData.GetBlockByCoordinates(FightTarget.transform.position);
		HashSet<BuildingBlock> directNeighbours = new HashSet<BuildingBlock> { fightTargetBlock };
		List<BuildingBlock> neighbourBlocks = LevelData.GetDirectNeighbours(fightTargetBlock.FloorNumber, fightTargetBlock.GridX, fightTargetBlock.GridZ);
		// Each direct neighbour with a clear line from the knight adds its first character as a
		// bolt target. Characters there that pass the health and friendliness checks become damage
		// targets: all of them, or only the first when AttacksEntireSquare is off.
		for (int i = 0; i < neighbourBlocks.Count; i++) {
			BuildingBlock neighbourBlock = neighbourBlocks[i];
			bool pathToNeighbour = LevelData.IsPathClear(_currentBlock, neighbourBlock, new BuildingBlock.ObstructionRequest {
				Requester = this,
				WalkingObstructions = true,
				ThrowingObstructions = true,
				IncludeEnemies = true,
				UseClaims = true,
				ItemsToExclude = new HashSet<EnvironmentItem> { this, FightTarget as Character }
			});
			if (!pathToNeighbour) continue;
			
			List<Character> neighbourTargets = LevelData.GetBlockCharacters(neighbourBlock, FightTarget);
			if (neighbourTargets.Count <= 0) continue;
			if (!directNeighbours.Contains(neighbourBlock)) directNeighbours.Add(neighbourBlock);

			_lightningTargets.Add(neighbourTargets[0]);
			for (int j = 0; j < neighbourTargets.Count; j++) {
				Character target = neighbourTargets[j];
				if (!target) continue;
				if (target.GetHealth() <= 0) continue;
				if (target.IsFriendly(this) == IsFriendly(this)) continue;

				targets.Add(target);
				if (!AttacksEntireSquare) break;
			}
		}

		for (int i = 0; i < targets.Count; i++) {
			Character character = targets[i];
			ScheduleTargetDamage(character);
		}
	}


	public override void DealDamage(int effectType) {
		base.DealDamage(effectType);

		for (int i = 0; i < _lightningTargets.Count; i++) {
			Attackable target = _lightningTargets[i];
			if (target == null) continue;

			Vector3 startPosition = _originalTarget;
			// The main target's bolt starts at the inner lightning bone, or at the knight's hit
			// position if there is none; the other bolts start at _originalTarget, forming the
			// chain.
			if (FightTarget == target) {
				if (InnerLightningBone) startPosition = InnerLightningBone.transform.position;
				else startPosition = GetHitPosition();
			}

			ShootLightningFromTo(startPosition, target.gameObject);
		}
	}


	private void ShootLightningFromTo(Vector3 from, GameObject to) {
		if (ProjectilePrefab) {
			SwitchCollider(true);

			EffectSettings lightningInstance = Instantiate(ProjectilePrefab, from, Quaternion.identity) as EffectSettings;
			if (!lightningInstance) return;
			// The main bolt is aimed at _originalTarget instead of at the target object's own
			// position.
			if (to == FightTarget.gameObject) lightningInstance.OverrideTargetPosition(_originalTarget);
			lightningInstance.Target = to;
		}
	}
}
