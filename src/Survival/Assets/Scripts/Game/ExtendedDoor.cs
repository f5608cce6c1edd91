using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Extended Door Script: door size is longer than one building block.
/// </summary>
[AddComponentMenu("AlvaNex/Game/Extended Door")]
public class ExtendedDoor : Door
{
	/// <summary>
	/// IdleAnimation: if a door has hinges, we should use a lighter animation clip while the door is not moving,
	/// like a spring-hung door.
	/// </summary>
	public AnimationClip IdleAnimation;

	/// <summary>
	/// DoorLength: door length that'll be used in instantiating a door in BuildingManager, if the direction is horizontal door length will be used as Z size, 
	/// not X.
	/// </summary>
	public int DoorLength = 3;

	/// <summary>
	/// _otherBlocks: keeps currently claimed blocks except the base block.
	/// </summary>
	private List<BuildingBlock> _otherBlocks = new List<BuildingBlock>();

	/// <summary>
	/// OnEnable: find the other blocks the door spans.
	/// </summary>
	public override void OnEnable()
	{
		base.OnEnable();
		StartCoroutine(FindOtherBlocksLater());
	}

	/// <summary>
	/// InvokeOpenOrMovedFrame: when opening or returning after opening, we can play idle animation next.
	/// </summary>
	public override void InvokeOpenOrMovedFrame()
	{
		base.InvokeOpenOrMovedFrame();
		StartCoroutine(PlayIdleLater());
	}

	/// <summary>
	/// OpenOrMove: door opening action.
	/// </summary>
	public override void OpenOrMove()
	{
		base.OpenOrMove();
		if (Animation && IdleAnimation)
		{
			// Run on LevelData, so the coroutine keeps going if this door's object is deactivated.
			LevelData.StartCoroutine(PlayIdleLater());
		}
	}

	private IEnumerator PlayIdleLater()
	{
		// Waits until no clip is playing, then plays idle only if the door is still open.
		yield return new WaitForEndOfFrame();
		while (!string.IsNullOrEmpty(GetCurrentPlayingAnimationClipName(Animation)))
		{
			yield return new WaitForEndOfFrame();
		}

		if (IsOpenOrMoved)
		{
			var clip = Animation == null ? null : Animation["idle"];
			if (clip)
			{
				clip.time = 0;
				clip.speed = 1f;
				Animation.Play("idle");
			}
		}
	}

	private IEnumerator FindOtherBlocksLater()
	{
		// Deferred one frame so the level's blocks and this transform are settled before lookup.
		yield return new WaitForEndOfFrame();
		_otherBlocks.Clear();
		if (Mathf.Abs(DoorLength) > 1)
		{
			for (var i = 1; i < Mathf.Abs(DoorLength); i++)
			{
				// Samples block centres along local X. Example: DoorLength 3 with SquareSize 2
				// samples 3 and 5; a negative length samples the opposite side, and a length of 1
				// or less adds no blocks.
				var wayVector = Vector3.right * LevelData.SquareSize * (i + 0.5f);
				if (DoorLength < 0)
				{
					wayVector *= -1;
				}
				var block = LevelData.GetBlockByCoordinates(transform.TransformPoint(wayVector));
				if (block
					&& !block.AllChildren.Contains(this))
				{
					block.AllChildren.Add(this);
					_otherBlocks.Add(block);
				}
			}
		}
	}

	public override void OnDestroy()
	{
		// Removes the door from each extra block it added itself to.
		for (var i = 0; i < _otherBlocks.Count; i++)
		{
			var block = _otherBlocks[i];
			block.AllChildren.Remove(this);
		}
		base.OnDestroy();
	}

	/// <summary>
	/// Check dependencies to see if all dependent components are found or not and add/remove components
	/// if necessary. For example, upside down characters must have round action receiver.
	/// LevelData might be null.
	/// </summary>
	public override void CheckDependencies()
	{
		base.CheckDependencies();
		// Runs on every call, outside the base once-only guard, so the idle clip is added each
		// time.
		if (Animation && IdleAnimation)
		{
			Animation.AddClip(IdleAnimation, "idle");
		}
	}
}
