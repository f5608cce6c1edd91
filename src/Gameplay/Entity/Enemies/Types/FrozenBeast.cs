/*
 * An enemy that, when it unhides to act, shoves the characters on its block onto nearby free
 * blocks after a one second pause. The push runs as a coroutine with user input disabled
 * throughout, and RemoveTakenBlocks filters the candidate blocks. A beast that is enabled in the
 * not-hidden state sends its Unhide trigger once the first frame has ended.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu ("Seven Mages/Game/Frozen Beast")]
public class FrozenBeast : Enemy
{
	public override void OnEnable()
	{
		base.OnEnable();
		StartCoroutine(FixHiddenLater());
	}

	private IEnumerator FixHiddenLater()
	{
		yield return new WaitForEndOfFrame();
		if (!PersistentData.Hidden)
		{
			TriggerAnimator("Unhide");
		}
	}

	public override bool UnhideBeforeAction()
	{
		bool result = base.UnhideBeforeAction();
		if (!result)
		{
			return false;
		}

		BuildingBlock currentBlock = LevelData.GetBlockByCoordinates(transform.position);
		// Started on LevelData, so the push keeps running even if this beast is disabled or
		// destroyed.
		LevelData.StartCoroutine(PushCharactersLater(currentBlock));
		return true;
	}

	private IEnumerator PushCharactersLater(BuildingBlock currentBlock)
	{
		LevelData.GroupControls.DisableUserInput = true;
		yield return new WaitForSeconds(1);

		List<BuildingBlock> neighbours = LevelData.GetDirectNeighbours(currentBlock.FloorNumber, currentBlock.GridX, currentBlock.GridZ);
		// Direct neighbours are first checked for obstructions as seen from the beast's block; if
		// all are taken, every neighbour is tried with a plain obstruction check.
		RemoveTakenBlocks(currentBlock, neighbours);
		if (neighbours.Count <= 0)
		{
			neighbours = LevelData.GetAllNeighbours(currentBlock);
			RemoveTakenBlocks(null, neighbours);
		}

		// With nowhere to push, input is restored before leaving.
		if (neighbours.Count <= 0)
		{
			LevelData.GroupControls.DisableUserInput = false;
			yield break;
		}

		List<Character> targets = LevelData.GetBlockCharacters(currentBlock, this);
		// If the active player stands here, the whole living active group moves together to one
		// random free neighbour through GroupControls.
		if(targets.Contains(LevelData.ActivePlayer))
		{
			BuildingBlock targetBlock = neighbours[LevelData.Random.Next(0, neighbours.Count)];
			LevelData.GroupControls.MoveTo(targetBlock, LevelData.GetLivingGroupMembers(LevelData.GetActiveGroup()), true);
		}

		for (int i = 0; i < targets.Count; i++)
		{
			Character character = targets[i];
			PlayerCharacter player = character as PlayerCharacter;
			// Active-group players are skipped here because the group move already covers them.
			if (character == this || (player && player.PersistentData.GroupNumber == LevelData.GetActiveGroup()))
			{
				continue;
			}

			// Each other character picks its own random neighbour, which may match another's, and
			// keeps its offset from the block centre.
			Vector3 currentBlockDifference = character.TargetTransform.position - currentBlock.GetCenterPosition(true, character);
			BuildingBlock targetBlock = neighbours[LevelData.Random.Next(0, neighbours.Count)];
			character.SmoothingEnabled = true;
			character.AnimatePosition = true;
			character.SetTargetPosition(targetBlock.GetCenterPosition(true, this) + currentBlockDifference);
			if(player)
			{
				player.ToggleRenderersOnSkip = true;
			}
		}
		LevelData.GroupControls.DisableUserInput = false;
	}

	private void RemoveTakenBlocks(BuildingBlock currentBlock, List<BuildingBlock> neighbours)
	{
		// Remove taken blocks
		for (int j = neighbours.Count - 1; j >= 0; j--)
		{
			BuildingBlock neighbour = neighbours[j];
			if (!neighbour)
			{
				neighbours.RemoveAt(j);
				continue;
			}

			BuildingBlock.ObstructionRequest request = new BuildingBlock.ObstructionRequest()
			{
				Requester = this,
				WalkingObstructions = true
			};
			EnvironmentItem obstruction = currentBlock ?
				neighbour.GetObstructionFrom(currentBlock, request) : neighbour.GetObstruction(request);
			if (obstruction)
			{
				neighbours.RemoveAt(j);
			}
		}
	}
}
