/*
 * Carryable bridge item that makes a trapdoor block walkable while it lies on that block. Putting
 * it on a block with a trapdoor marks the trapdoor walk-through and closed. When it expires, the
 * trapdoor opens again, and the bridge either fades or sinks away in the world or, if owned, is
 * swapped for a destroyed version in the same inventory slot. A character on the bridge block
 * makes it expire the next round.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Mobile Bridge")]
public class MobileBridge:InventoryItem
{
	private BuildingBlock _block;
	private Dissolver _dissolver;
	public InventoryItem DestroyedPrefab;
	public bool AlreadyDestroyed;

	public override void OnEnable()
	{
		base.OnEnable();

		// A bridge without an owner lies in the world, so it is put on the block at its position.
		if (PersistentData.OwnerId == null)
		{
			OnPut(LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position));
		}
		StartCoroutine(CheckTrapdoorLater());
	}
	
	private IEnumerator CheckTrapdoorLater()
	{
		// Only unowned bridges check again, and the check waits until the end of the current
		// frame.
		if (!string.IsNullOrEmpty(PersistentData.OwnerId)) yield break;
		yield return new WaitForEndOfFrame();
		
		BuildingBlock block = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
		if (!block)
		{
			yield break;
		}
		if (!block.TrapDoor) 
		{
			yield break;
		}
		block.TrapDoor.InvokeOpenOrMovedFrame();
		OnPut(block);

	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();
		if (!_dissolver)
		{
			_dissolver = GetComponentInChildren<Dissolver>();
		}
	}

	public override bool OnPut(BuildingBlock block)
	{
		// An intact bridge takes over the trapdoor; an already destroyed one fades or sinks once
		// dropped.
		if (!AlreadyDestroyed)
		{
			if (block && block.GetChildOfType<TrapDoor>())
			{
				_block = block;
				block.GetChildOfType<TrapDoor>().WalkThrough = true;
				block.GetChildOfType<TrapDoor>().IsOpenOrMoved = false;
			}
			return true;
		}
		// torn down bridge vanishes when dropped
		if (_dissolver)
		{
			_dissolver.DestroyOnSkip = true;
			_dissolver.SetTargetFade(0.2f);
		}
		else
		{
			// Without a dissolver the bridge is moved 2 units down and destroyed on skip.
			SetTargetPosition(new Vector3(TargetTransform.position.x, TargetTransform.position.y - 2f, TargetTransform.position.z));
			DestroyOnSkip = true;
		}
		return true;
	}

	public override bool OnPick(BuildingBlock block)
	{
		// Picking up is refused while the bridge lies on a floor block with a trapdoor.
		if (block && block.Floor && block.GetChildOfType<TrapDoor>())
		{
			return false;
		}
		return true;
    }


	public override void DoRoundAction()
	{
		if (PersistentData.Expirable)
		{
			// Expires when its rounds run out or an earlier round flagged it.
			if (PersistentData.RemainingRounds <= 0 || PersistentData.DestroyInNextTurn)
			{
				if (_block && _block.Floor && _block.GetChildOfType<TrapDoor>())
				{
					_block.GetChildOfType<TrapDoor>().IsOpenOrMoved = true;
				}
				// An active, unowned bridge fades out in place; otherwise it is replaced by
				// DestroyedPrefab in the owner's inventory slot and destroyed.
				if (gameObject.activeSelf && string.IsNullOrEmpty(PersistentData.OwnerId))
				{
					if (_dissolver)
					{
						_dissolver.DestroyOnSkip = true;
						_dissolver.SetTargetFade(0.2f);
					}
					else
					{
						SetTargetPosition(new Vector3(TargetTransform.position.x, TargetTransform.position.y - 2f , TargetTransform.position.z));
						DestroyOnSkip = true;
					}
				}
				else
				{
					if (DestroyedPrefab)
					{
						InventoryItem displayDestroyed = Instantiate<InventoryItem>(DestroyedPrefab);
						LevelDataDependent.LevelData.Inventory.PutItemToInventory(displayDestroyed, PersistentData.InventoryX, PersistentData.InventoryY, LevelDataDependent.LevelData.GetPlayerById(PersistentData.OwnerId));
					}
					Destroy(gameObject);
				}
			}
		}
		// Runs after the expiry check, so a character on the bridge now makes it expire only in
		// the following round.
		if (PersistentData.Expirable && _block && LevelDataDependent.LevelData.GetBlockCharacters(_block, this, false, true).Count > 0)
		{
			PersistentData.DestroyInNextTurn = true;
		}
	}

	public override void OnDestroy()
	{
		// Destroying an expirable bridge opens its trapdoor again.
		if (PersistentData.Expirable && _block && _block.Floor && _block.GetChildOfType<TrapDoor>())
		{
			_block.GetChildOfType<TrapDoor>().IsOpenOrMoved = true;
		}
		base.OnDestroy();
	}
}
