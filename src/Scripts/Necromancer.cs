/*
 * Chooses free tiles near a summoner and spawns minions on them over several frames.
 * FindSummonTargetBlock scans blocks within a square range. It keeps those that are unobstructed
 * and have one edge opening onto abyss or nothing, reserves that neighbour anchor with a facing
 * angle, and returns the best-scored candidate. SummonLater is a coroutine that plays charge
 * effects, waits, and then calls the finder once per minion. For each minion it spawns it,
 * registers it in AttachedMinions and adds fight-order entries, and it clears SummonInProgress and
 * ActionInProgress at the end.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Game/Necromancer")]
public class Necromancer : SummonerBase
{
	protected override TargetEntry FindSummonTargetBlock()
	{
		List<TargetEntry> result = new List<TargetEntry>();
		// Both sets are local, so blocks and reserved anchors are tracked only within a single
		// call and are rebuilt on every call.
		HashSet<BuildingBlock> processedBlocks = new HashSet<BuildingBlock>();
		List<AnchoredItem.Anchor> targetedAnchors = new List<AnchoredItem.Anchor>();
		
		List<BuildingBlock> allBlocksInRange = LevelData.GetSquareRangeFrom(_currentBlock, SummoningRange);
		for (int i = 0; i < allBlocksInRange.Count; ++i)
		{
			BuildingBlock currentBlock = allBlocksInRange[i];
			if (currentBlock == null || currentBlock.IsAbbys || processedBlocks.Contains(currentBlock))
				continue;
			
			// Skips a block whose own anchor was already reserved as the open edge of an earlier
			// candidate.
			if (targetedAnchors.Contains(AnchoredItem.Anchor.PositionToAnchor(currentBlock.transform.position)))
				continue;
			
			// Open trapdoors count as obstructions only for minions that neither fly nor swim.
			if (currentBlock.GetObstruction(new BuildingBlock.ObstructionRequest() { WalkingObstructions = true, UseClaims = true, IncludeEnemies = true, IncludePlayers = true,
													IncludeOpenTrapdoors = !CanFly && !CanSwim}))
			{
				processedBlocks.Add(currentBlock);
				continue;
			}
			
			// Stays -1 when no side qualifies, and the block is then dropped.
			int allowedAngle = -1;
			AnchoredItem.Anchor northAnchor = new AnchoredItem.Anchor() { FloorNumber = currentBlock.FloorNumber, GridX = currentBlock.GridX, GridZ = currentBlock.GridZ+1 };
			AnchoredItem.Anchor southAnchor = new AnchoredItem.Anchor() { FloorNumber = currentBlock.FloorNumber, GridX = currentBlock.GridX, GridZ = currentBlock.GridZ-1 };
			AnchoredItem.Anchor eastAnchor = new AnchoredItem.Anchor() { FloorNumber = currentBlock.FloorNumber, GridX = currentBlock.GridX+1, GridZ = currentBlock.GridZ };
			AnchoredItem.Anchor westAnchor = new AnchoredItem.Anchor() { FloorNumber = currentBlock.FloorNumber, GridX = currentBlock.GridX-1, GridZ = currentBlock.GridZ };

			// Sides are tried in the order north, east, south, west, and the first free side wins.
			// That side's anchor is reserved so later blocks in this scan cannot claim it.
			if (!targetedAnchors.Contains(northAnchor) && LevelData.FindObstructionOnAnchor(northAnchor, true) == null &&
				(currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.North) == null || currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.North).IsAbbys))
			{
				allowedAngle = 180;
				targetedAnchors.Add(northAnchor);
			}
			else
				if (!targetedAnchors.Contains(eastAnchor) && LevelData.FindObstructionOnAnchor(eastAnchor, true) == null &&
					(currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.East) == null  || currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.East).IsAbbys))
				{
					allowedAngle = 270;
					targetedAnchors.Add(eastAnchor);
				}
				else
					if (!targetedAnchors.Contains(southAnchor) && LevelData.FindObstructionOnAnchor(southAnchor, true) == null &&
						(currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.South) == null  || currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.South).IsAbbys))
					{
						allowedAngle = 0;
						targetedAnchors.Add(southAnchor);
					}
					else
						if (!targetedAnchors.Contains(westAnchor) && LevelData.FindObstructionOnAnchor(westAnchor, true) == null &&
							(currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.West) == null  || currentBlock.GetNeighbourByDirection(AnchoredItem.CompassDirection.West).IsAbbys))
						{
							allowedAngle = 90;
							targetedAnchors.Add(westAnchor);
						}

			if (allowedAngle >= 0)
			{
				result.Add(new TargetEntry() { Block = currentBlock, DesiredAngle = allowedAngle });
			}
			processedBlocks.Add(currentBlock);
		}
		// Falls back to the active player's position when there is no fight target.
		Vector3 targetPosition = (FightTarget != null) ? FightTarget.transform.position : LevelData.ActivePlayer.GetRealPosition();
		
		// Sort all into list: closest to target, then closest to summoner
		result.Sort(delegate(TargetEntry c1, TargetEntry c2) { 
			// The score is twice the distance to the target plus the distance to the summoner. For
			// example, a block 3 from the target and 5 from the summoner scores 11, and a block 4
			// and 2 away scores 10, so the second block sorts first. Null entries compare as
			// equal.
			if (c1 == null || c2 == null) return 0; 
			float distance1 = (Vector3.Distance(c1.Block.GetCenterPosition(false, null), targetPosition) * 2) + Vector3.Distance(c1.Block.GetCenterPosition(false, null), transform.position);
			float distance2 = (Vector3.Distance(c2.Block.GetCenterPosition(false, null), targetPosition) * 2) + Vector3.Distance(c2.Block.GetCenterPosition(false, null), transform.position);
			return (distance1).CompareTo(distance2); 
		});
		
		// Returns null when no block qualified, which ends the spawning loop in SummonLater.
		TargetEntry nearest = (result.Count > 0) ? result[0] : null;
		if (nearest != null)
			result.Remove(nearest);
		
		return nearest;
	}
	
	protected override IEnumerator SummonLater()
	{
		// Free minion slots. When this is zero or negative, nothing is summoned, but the flags at
		// the end are still cleared.
		int maxToSummon = MaxMinions - GetLivingMinionsCount();
		if (maxToSummon > 0)
		{
			for (int i = 0; i < SummonerFxPrefabs.Count; i++)
			{
				ParticleSystemAutoDestroy fxPrefab = SummonerFxPrefabs[i];
				if (fxPrefab != null)
				{
					ParticleSystemAutoDestroy fxInstance = Instantiate(fxPrefab, transform.position, transform.rotation) as ParticleSystemAutoDestroy;
					fxInstance.Trigger();
				}
			}
			
			// The upper bound is maxToSummon+1 so that maxToSummon itself can be drawn, given an
			// exclusive upper bound as in System.Random. For example, MaxMinions 4 with 1 living
			// gives a count from 1 to 3.
			int summonTargetCount = Mathf.RoundToInt(LevelData.Random.Next(1, maxToSummon+1));
			yield return new WaitForSeconds(2);
		
			int summonCount = 0;
			int orderEntriesCounter = 0;
			// The loop can end early, with fewer minions than drawn, if the finder runs out of
			// tiles.
			while (summonCount < summonTargetCount)
			{
				TargetEntry targetEntry = FindSummonTargetBlock();
				if (targetEntry == null)
					break;
				
				for (int i = 0; i < SummonFxPrefabs.Count; i++)
				{
					ParticleSystemAutoDestroy fxPrefab = SummonFxPrefabs[i];
					if (fxPrefab != null)
					{
						ParticleSystemAutoDestroy fxInstance = Instantiate(fxPrefab, targetEntry.Block.GetCenterPosition(true, this), Quaternion.Euler(0, targetEntry.DesiredAngle, 0)) as ParticleSystemAutoDestroy;
						fxInstance.Trigger();
					}
				}
				yield return new WaitForSeconds(1);
				
				Enemy summon = (Enemy)Instantiate(MinionPrefab, targetEntry.Block.GetCenterPosition(true, this), LevelData.GroupControls.transform.rotation);
				// Faces the minion toward the chosen angle and stores the same rotation as its
				// target rotation.
				summon.transform.rotation = Quaternion.Euler(0, targetEntry.DesiredAngle, 0);
				summon.SetTargetRotation(summon.transform.rotation);
				
				summon.UniqueObjectId = System.Guid.NewGuid().ToString();
				
				summon.OnEnable();
				summon.FixForcedMovement();
				summon.TriggerAnimator("StandUp");
				
				if (AttachedMinions.Contains(summon) == false)
					AttachedMinions.Add(summon);
				
				summon.name += "_" + summonCount;
				
				// The minion starts from the summoner's move counter.
				summon.PersistentData.MoveCounter = PersistentData.MoveCounter;
				
				summon.ToggleRenderers(false);
				yield return new WaitForEndOfFrame();
				summon.ToggleRenderers(true);

				// Adds one fight-order entry per turn and advances the move counter for each. For
				// example, with Turns 2 and a counter of 5, two entries are added and the counter
				// ends at 7.
				for (int i = 0; i < summon.Turns; i++) {
					LevelData.FightOrderEntries.Add(new FightOrderEntry() { 
						Fighter = summon
					});
					summon.PersistentData.MoveCounter += 1;
					orderEntriesCounter++;
				}
				
				LevelData.CheckFightOrder();
				LevelData.UpdateButtons();

				summonCount++;
			}
		}
		
		// Runs on every path out of the coroutine, including when no slots were free and when the
		// loop stopped early.
		SummonInProgress = false;
		ActionInProgress = false;
	}
}
