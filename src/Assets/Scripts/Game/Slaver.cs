/*
 * Makes a summoner that may summon only while standing on the block of a call point, and only onto
 * the spawn points assigned to that call point. StandsOnCallPoint answers that question and also
 * records the matching call point in _currentCallPoint, which FindSummonTargetBlock then reads.
 * Only blocks holding a call point count as safe, so retreat movement steers the slaver toward
 * them, and in automatic fight mode it stays there.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Slaver")]


public class Slaver : SummonerBase {
	/// <summary>
	/// Set only by StandsOnCallPoint as a side effect, and not cleared when the slaver walks off.
	/// </summary>
	private CallPoint _currentCallPoint;


	protected override bool ShouldGetToSafeDistance() {
		return FightTarget && !StandsOnCallPoint();
	}


	public override bool CanExecuteSpecialAction() {
		bool canExecute = base.CanExecuteSpecialAction();
		if (!canExecute) return false;

		return StandsOnCallPoint();
	}


	protected override TargetEntry FindSummonTargetBlock() {
		List<TargetEntry> safeTargets = new List<TargetEntry>();
		HashSet<BuildingBlock> checkedBlocks = new HashSet<BuildingBlock>();
		// This call refreshes _currentCallPoint, which the loop below reads; off a call point
		// nothing can be summoned.
		if (!StandsOnCallPoint()) return null;


		for (int i = 0; i < _currentCallPoint.AssignedSpawnPoints.Count; i++) {
			SpawnPoint spawnPoint = _currentCallPoint.AssignedSpawnPoints[i];
			if (spawnPoint == null) continue;

			BuildingBlock callPointBlock = LevelData.GetBlockByCoordinates(spawnPoint.transform.position);
			// Several spawn points can share one block, so each block is tested only once.
			if (!callPointBlock || checkedBlocks.Contains(callPointBlock)) continue;

			if (!callPointBlock.GetObstruction(new BuildingBlock.ObstructionRequest {
				WalkingObstructions = true,
				UseClaims = true,
				IncludeEnemies = true,
				IncludePlayers = true,
				IncludeOpenTrapdoors = !CanFly && !CanSwim
			})) {
				safeTargets.Add(new TargetEntry {
					Block = callPointBlock,
					DesiredAngle = Mathf.RoundToInt((float)LevelData.Random.Next(0, 4)) * 90
				});
			}

			checkedBlocks.Add(callPointBlock);
		}

		Vector3 targetPosition = FightTarget ? FightTarget.transform.position : LevelData.ActivePlayer.GetRealPosition();
		// Lowest summed distance comes first: a block 2 units from the target and 3 from the
		// slaver (5) beats one 1 and 6 away (7).
		safeTargets.Sort(delegate(TargetEntry c1, TargetEntry c2) {
			if (c1 == null || c2 == null) return 0;
			float dist1 = Vector3.Distance(c1.Block.GetCenterPosition(), targetPosition) + Vector3.Distance(c1.Block.GetCenterPosition(), transform.position);
			float dist2 = Vector3.Distance(c2.Block.GetCenterPosition(), targetPosition) + Vector3.Distance(c2.Block.GetCenterPosition(), transform.position);
			return dist1.CompareTo(dist2);
		});
		TargetEntry selectedEntry = safeTargets.Count > 0 ? safeTargets[0] : null;
		return selectedEntry;
	}


	private bool StandsOnCallPoint() {
		for (int i = 0; i < LevelData.CallPoints.Count; i++) {
			CallPoint callPoint = LevelData.CallPoints[i];
			// Block objects are compared, so the call point matches anywhere in the slaver's
			// current block; the first match in list order wins.
			if (_currentBlock == LevelData.GetBlockByCoordinates(callPoint.transform.position)) {
				_currentCallPoint = callPoint;
				return true;
			}
		}

		return false;
	}


	protected override bool IsBlockSafe(BuildingBlock buildingBlock, bool mustBeEmpty, bool validatePath) {
		if (!buildingBlock) return false;

		bool safe;
		// Answers are memoised per block, and every branch below stores its result before
		// returning.
		if (CachedSafeBlocks.TryGetValue(buildingBlock, out safe)) return safe;

		bool isOnCallPoint = false;
		for (int i = 0; i < LevelData.CallPoints.Count; i++) {
			CallPoint callPoint = LevelData.CallPoints[i];
			if (!callPoint.SharesBlockWith(buildingBlock)) continue;

			isOnCallPoint = true;
			break;
		}

		// A block that holds no call point is never safe for this type, whatever its emptiness or
		// path.
		if (!isOnCallPoint) {
			CachedSafeBlocks.Add(buildingBlock, false);
			return false;
		}

		if (mustBeEmpty && buildingBlock.GetObstruction(new BuildingBlock.ObstructionRequest {
			WalkingObstructions = true,
			UseClaims = true,
			IncludeEnemies = true,
			IncludePlayers = true,
			IncludeOpenTrapdoors = !CanFly && !CanSwim,
			ItemsToExclude = new HashSet<EnvironmentItem> { this }
		})) {
			CachedSafeBlocks.Add(buildingBlock, false);
			return false;
		}

		if (validatePath) {
			if (_currentBlock == buildingBlock) {
				CachedSafeBlocks.Add(buildingBlock, true);
				return true;
			}

			if (_safeBlockPathMap == null) _safeBlockPathMap = new PathMap {Owner = this, PenalizeWalls = CanFly};
			// Reuses the last path if it already ends at this block and still holds from the
			// current position, which is lowered by the ceiling height when upside down.
			if (_safeBlockPathMap.TargetBlock == buildingBlock) {
				if (_safeBlockPathMap.IsStillValid(LevelData, transform.position - Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f))) {
					CachedSafeBlocks.Add(buildingBlock, true);
					return true;
				}
			}

			LevelData.FindPath(_currentBlock, buildingBlock, _safeBlockPathMap, LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest() {
				Requester = this,
				WalkingObstructions = true,
				IncludeOpenTrapdoors = !CanFly && !CanSwim,
				AvoidDrySpots = AvoidsDrySpots
			}, false, false, LongestPathDistance);
			if (_safeBlockPathMap.PathFound) {
				CachedSafeBlocks.Add(buildingBlock, true);
				return true;
			}

			CachedSafeBlocks.Add(buildingBlock, false);
			return false;
		}

		CachedSafeBlocks.Add(buildingBlock, true);
		return true;
	}


	protected override bool CanStepToNextBlock(BuildingBlock nextBlock) {
		// During automatic fighting, a slaver on a call point holds its position.
		if (LevelData.FightMode && !LevelData.ManualFightMode && StandsOnCallPoint()) {
			return false;
		}

		return base.CanStepToNextBlock(nextBlock);
	}


	protected override bool AvoidsCloseAttack() {
		return false;
	}
}
