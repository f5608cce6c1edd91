using UnityEngine;
using System;

using System.Collections;

using System.Collections.Generic;

/**
 * <p>A door environment item opens or closes based on surrounding event conditions.</p>
 */
[AddComponentMenu("AlvaNex/Game/Door")]
public class Door : ClickableEnvironmentItem
{
	public AnimationEntry OpenAnimation;

	public AnimationEntry CloseAnimation;

	/// <summary>
	/// Not serialized, so every loaded instance moves its clips into the Animation component again.
	/// </summary>
	[NonSerialized]
	private bool _dependenciesChecked = false;

	/// <summary>
	/// Manual updates are registered only when this is true, and it defaults to false.
	/// </summary>
	protected bool ClickingEnabled = false;

	public override void OnEnable()
	{
		base.OnEnable();

		if(ClickingEnabled && !ManualUpdateReceiverAdded) {
			// Add this game object as a receiver for manual updates.
			ManualUpdateReceiverAdded = true;
			LevelData.ManualUpdateReceivers.Add(this);
		}
	}

	public override void InvokeOpenOrMovedFrame()
	{
		base.InvokeOpenOrMovedFrame();
		CheckDependencies();
		AnimationState openState = (Animation == null) ? null : Animation["open"];

		if(openState)
		{
			// Set the time & speed-properties to ensure that the animation goes to the end.
			openState.time = OpenAnimation.ReverseAnimation? 0 : openState.length;
			// A speed of 0 holds the pose at the final frame. With ReverseAnimation the final
			// frame is time 0.
			openState.speed = 0;
			Animation.Play("open");
			LevelData.StartCoroutine(StopAnimationLater());
		}

		// Enable walking through the door, and switch off the collider.
		WalkThrough = true;
		SwitchCollider(false);
	}

	public override void InvokeClosedOrReturnedFrame()
	{
		base.InvokeClosedOrReturnedFrame();
		CheckDependencies();
		AnimationState closeState = (Animation == null) ? null : Animation["close"];

		if(closeState)
		{
			// Set the time & speed-properties to ensure that the animation goes to the end.
			closeState.time = CloseAnimation.ReverseAnimation? 0 : closeState.length;
			closeState.speed = 0;
			Animation.Play("close");
			LevelData.StartCoroutine(StopAnimationLater());
		}

		// Disable walking through the door, and switch on the collider.
		WalkThrough = false;
		SwitchCollider(true);
	}

	public override void OpenOrMove()
	{
		// If the door is already opened, just check the animation status and set the close state accordingly.
		if(IsOpenOrMoved)
		{
			// An already open door whose open clip is not playing snaps straight to its open pose.
			if(!GetCurrentPlayingAnimationClipName(Animation).Contains("open"))
			{
				InvokeOpenOrMovedFrame();
			}
			return;
		}

		// Make sure the required animation is in place.
		CheckDependencies();

		AnimationState openState = null;
		if(Animation)
		{
			openState = Animation["open"];
		}

		// The state is set before playing, so a repeated call takes the early-return path above.
		IsOpenOrMoved = true;
		InventoryItem.LastActionTime = Time.realtimeSinceStartup;

		// Without an open clip the door becomes passable at once, with no waiting.
		if(openState == null)
		{
			WalkThrough = true;
			SwitchCollider(false);
			return;
		}

		float reverseTime = 0.0f;
		if(Animation && Animation.isPlaying)
		{
			string currentClipName = GetCurrentPlayingAnimationClipName(Animation);
			AnimationState currentState = Animation[currentClipName];

			if(currentState)
			{
				// This is the fraction of the interrupted clip still left to play. For example, a
				// 2 s clip at time 0.5 gives 0.75.
				reverseTime = 1.0f - currentState.time / currentState.length;
			}
		}

		// Resumes at the matching pose. With reverseTime 0.75 and length 2, directions that differ
		// give 2 - 1.5 = 0.5; the same direction gives 1.5.
		if(reverseTime > 0)
		{
			// Adjust the time to smoothly back out the door.
			openState.time = (CloseAnimation.ReverseAnimation != OpenAnimation.ReverseAnimation)? openState.length - reverseTime * openState.length : reverseTime * openState.length;
		}
		else
		{
			// Fix the animation time to either the beginning or end of the animation
			openState.time = OpenAnimation.ReverseAnimation? openState.length : 0;
		}
		openState.speed = OpenAnimation.ReverseAnimation? -1 : 1;

		// Play the animation in open state.
		Animation.Play("open");
		
		// Play open sound.
		if(OpenAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
		{
			AudioSource.clip = OpenAnimation.Sound;
			// Playback is skipped when the offset would reach the end of the sound, that is when
			// reverseTime is 1 or more.
			if(reverseTime * OpenAnimation.Sound.length < OpenAnimation.Sound.length)
			{
				AudioSource.time = reverseTime * OpenAnimation.Sound.length;
				AudioSource.Play();
			}
		}

		// This is the remaining play time in the clip's direction. For example, forward from 0.5
		// on a 2 s clip waits 1.5 s; reversed it waits 0.5 s.
		LevelData.StartCoroutine(WaitForOpen(OpenAnimation.ReverseAnimation? openState.time : openState.length - openState.time));
	}

	public override void CloseOrReturn()
	{
		// Check whether the door is opened when being asked to return it.
		if(!IsOpenOrMoved)
		{
			if(!GetCurrentPlayingAnimationClipName(Animation).Contains("close"))
			{
				InvokeClosedOrReturnedFrame();
			}
			return;
		}

		CheckDependencies();
		AnimationState closeState = null;
		if(Animation)
		{
			closeState = Animation["close"];
		}

		// Unlike opening, closing blocks passage immediately rather than after the animation.
		WalkThrough = false;
		IsOpenOrMoved = false;
		SwitchCollider(true);		

		if(closeState == null)
		{
			return;
		}

		float reverseTime = 0.0f;
		if(Animation.isPlaying)
		{
			string currentClipName = GetCurrentPlayingAnimationClipName(Animation);
			AnimationState currentState = Animation[currentClipName];

			if(currentState)
			{
				reverseTime = 1.0f - currentState.time / currentState.length;
			}
		}

		if(reverseTime > 0)
		{
			// Adjust the time to smoothly shut down the door.
			closeState.time = (CloseAnimation.ReverseAnimation != OpenAnimation.ReverseAnimation)? closeState.length - reverseTime * closeState.length : reverseTime * closeState.length;
		}
		else
		{
			// Fix the animation to the beginning
			closeState.time = CloseAnimation.ReverseAnimation? closeState.length : 0;
		}
		closeState.speed = CloseAnimation.ReverseAnimation? -1 : 1; // Not to stop the animation in the end.

		// Play the animation in close state.
		Animation.Play("close");

		// Play close sound.
		if(CloseAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
		{
			AudioSource.clip = CloseAnimation.Sound;
			if(reverseTime * CloseAnimation.Sound.length < CloseAnimation.Sound.length)
			{
				AudioSource.time = reverseTime * CloseAnimation.Sound.length;
				AudioSource.Play();
			}
		}
	}

	/**
	 * <p>Sets the state of the door to open, when the given time has passed.</p>
	 * 
	 * @param waitingTime	How long to wait.
	 * @return				The enumerator for the coroutine.
	 */
	protected virtual IEnumerator WaitForOpen(float waitingTime)
	{
		yield return new WaitForSeconds(waitingTime);
		// Reads the current state, so a close issued during the wait is not undone.
		WalkThrough = IsOpenOrMoved;
		SwitchCollider(!WalkThrough);
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if(_dependenciesChecked)
		{
			return;
		}

		if(Animation)
		{
			// Transfer legacy content.
			if(OpenAnimation.Clip)
			{
				if(!CloseAnimation.Clip)
				{
					// Legacy setup: a door with only an open clip closes by playing that clip in
					// the opposite direction.
					CloseAnimation.Clip = OpenAnimation.Clip;
					CloseAnimation.ReverseAnimation = !OpenAnimation.ReverseAnimation;
				}
				if(!CloseAnimation.Sound)
				{
					CloseAnimation.Sound = OpenAnimation.Sound;
				}
				Animation.AddClip(OpenAnimation.Clip, "open");
				// The field is cleared after the transfer so the clip is never added twice.
				OpenAnimation.Clip = null;
			}
			
			if(CloseAnimation.Clip)
			{
				Animation.AddClip(CloseAnimation.Clip, "close");
				CloseAnimation.Clip = null;
			}
		}

		_dependenciesChecked = true;
	}
}
