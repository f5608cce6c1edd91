using UnityEngine;
using System;


using System.Collections.Generic;

/**
 * <p>A dispenser throws a new item onto a free block next to it when clicked.</p>
 */
[AddComponentMenu("AlvaNex/Game/Dispenser")]
public class Dispenser : ClickableEnvironmentItem
{
	/**
	 * <p>The prefab of the item to dispense.</p>
	 */
	public InventoryItem ItemPrefab;

	public override void OnItemClicked()
	{
		base.OnItemClicked();

		BuildingBlock sourceBlock = LevelData.GetBlockByCoordinates(transform.position);
		List<BuildingBlock> targetBlocks = new List<BuildingBlock>();
		// A block must exist at the dispenser's position, since sourceBlock is used unchecked here
		// and below.
		List<BuildingBlock> neighbours = LevelData.GetCloseNeighbours(sourceBlock.FloorNumber, sourceBlock.GridX, sourceBlock.GridZ);
		for(int i = 0; i < neighbours.Count; i ++)
		{
			BuildingBlock neighbour = neighbours[i];
			LevelData.CheckAndAddTargetBlock(neighbour, ref targetBlocks);
		}

		// Fall back to the dispenser's own block when no neighbour is available.
		if(targetBlocks.Count <= 0)
		{
			LevelData.CheckAndAddTargetBlock(sourceBlock, ref targetBlocks);
		}

		if(targetBlocks.Count > 0)
		{
			InventoryItem item = Instantiate<InventoryItem>(ItemPrefab);
			// Each dispensed copy gets its own id instead of sharing one taken from the prefab.
			item.UniqueObjectId = Guid.NewGuid().ToString();
			item.OnEnable();
			item.SmoothingEnabled = true;
			item.AnimatePosition = true;
			item.AnimateRotation = true;
			item.ThrowingMode = false;
			item.BallisticMode = true;

			Vector3 startPosition = sourceBlock.GetCenterPosition(true, LevelData.ActivePlayer);
			// The start position is set before InitTransforms so the throw begins at the source
			// block centre.
			item.transform.position = startPosition;

			// Throw the item onto a random floor segment of a random target block.
			BuildingBlock targetBlock = targetBlocks[Mathf.RoundToInt(LevelData.URand.Range(0, targetBlocks.Count - 1))];
			Vector3 targetPosition = LevelData.ChooseRandomFloorSegmentAndElevate(targetBlock);
			item.InitTransforms();
			item.SetTargetPosition(targetPosition);
			item.SetTargetRotation(transform.rotation);
			item.CalculateBallisticVelocity(1.1f);
		}
	}
}
