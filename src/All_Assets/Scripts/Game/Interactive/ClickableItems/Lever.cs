/*
 * A lever with a down and an up state that runs one of two event lists when clicked and animates
 * between the states. CheckDependencies runs once per instance: it finds the "click" mesh and an
 * optional child "synced" Animation, registers the down and up clips under the names "down" and
 * "up" on both animations, and checks each event target's dependencies. OnItemClicked runs
 * LeverDownEvents while the lever is not open and LeverUpEvents while it is, then plays the
 * matching clip and flips IsOpenOrMoved. If a target blocks the switch, the clip plays briefly and
 * reverses, and the state stays as it was. The Invoke*Frame methods snap the lever straight to its
 * final pose without playing the motion.
 */
using Newtonsoft.Json;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

[AddComponentMenu("Seven Mages/Game/Lever")]
public class Lever : ClickableEnvironmentItem {
	public AnimationEntry DownAnimation;
	public AnimationEntry UpAnimation;

	/// <summary>
	/// Kept out of serialization so each loaded instance registers its clips in CheckDependencies
	/// once.
	/// </summary>
	[NonSerialized]
	private bool _dependenciesChecked;

	/// <summary>
	/// The mesh of the clickable button.
	/// </summary>
	private Transform _clickMesh;

	#region Points of Interest

	/// <summary>
	/// The list of events to be triggered when the lever is down.
	/// </summary>
	public List<InteractionEvent> LeverDownEvents = new List<InteractionEvent>();

	/// <summary>
	/// The list of events to be triggered when the lever is up.
	/// </summary>
	public List<InteractionEvent> LeverUpEvents = new List<InteractionEvent>();
	/// <summary>
	/// Mirrors the main Animation: every time and speed set on a "down" or "up" clip is copied here
	/// before playing.
	/// </summary>
	private Animation _syncedAnimation;


	#endregion

	#region Placement methods

	/// <summary>
	/// Places the level item (the lever) in either the opened or the closed state.
	/// </summary>
	public override void InvokeOpenOrMovedFrame()
	{
		base.InvokeOpenOrMovedFrame();

		CheckDependencies();
		// The "down" state exists only after CheckDependencies added the clip, so clip is null
		// when Animation is missing or no DownAnimation.Clip was assigned.
		AnimationState clip = (Animation == null) ? null : Animation["down"];
		if (clip)
		{
			// Jumps to the clip's end pose, which is time 0 for a reversed clip and clip.length
			// otherwise, and speed 0 holds it there.
			clip.time = DownAnimation.ReverseAnimation ? 0 : clip.length;
			clip.speed = 0.0f;

			Animation.Play("down");
			if (_syncedAnimation) {
				AnimationState syncedClip = _syncedAnimation["down"];
				syncedClip.time = clip.time;
				syncedClip.speed = clip.speed;

				_syncedAnimation.Play("down");
			}

			LevelData.StartCoroutine(StopAnimationLater());
		}
		
		// The collider is switched off in the down (open) pose and on in the up pose, as in
		// InvokeClosedOrReturnedFrame.
		SwitchCollider(false);
	}

	/// <summary>
	/// Closes or returns the item based on its behaviour type.
	/// </summary>
	public override void InvokeClosedOrReturnedFrame()
	{
		base.InvokeClosedOrReturnedFrame();
		
		CheckDependencies();
		AnimationState clip = (Animation == null) ? null : Animation["up"];
		if (clip)
		{
			clip.time = UpAnimation.ReverseAnimation ? 0 : clip.length;
			clip.speed = 0.0f;

			Animation.Play("up");
			if (_syncedAnimation) {
				AnimationState syncedClip = _syncedAnimation["up"];
				syncedClip.time = clip.time;
				syncedClip.speed = clip.speed;
				
				_syncedAnimation.Play("up");
			}

			LevelData.StartCoroutine(StopAnimationLater());
		}
		
		SwitchCollider(true);
	}

	/// <summary>
	/// Stops the Animation.
	/// </summary>
	public override IEnumerator StopAnimationLater()
	{
		// Waits for the base coroutine to finish before also stopping the synced animation.
		yield return base.StopAnimationLater();

		if (_syncedAnimation) {
			_syncedAnimation.Stop();
		}
	}

	#endregion

	#region Unity methods and pick and throw aside

	/// <summary>
	/// Called when the item is being initialized.
	/// </summary>
	public override void OnEnable()
	{
		base.OnEnable();

		CheckDependencies();

		// The click mesh is hidden here and shown only for 1.5 seconds after each click.
		if (_clickMesh)
		{
			_clickMesh.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Checks whether all required references are assigned and logs warning messages if not.
	/// Should be called on Start because some items may not be created at the time OnEnable is called.
	/// </summary>
	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (_dependenciesChecked)
		{
			return;
		}

		_clickMesh = transform.FindChild("click");

		if (!_syncedAnimation) {
			Transform syncedTransform = transform.FindChild("synced");

			if (syncedTransform) {
				_syncedAnimation = syncedTransform.GetComponent<Animation>();
			}
		}

		if (Animation) {
			if (DownAnimation.Clip) {
				if (_syncedAnimation) {
					_syncedAnimation.AddClip(DownAnimation.Clip, "down");
				}	
				Animation.AddClip(DownAnimation.Clip, "down");

				// Clearing the reference keeps the clip from being added a second time if this
				// block runs again.
				DownAnimation.Clip = null;
			}
			
			if (UpAnimation.Clip) {
				if (_syncedAnimation) {
					_syncedAnimation.AddClip(UpAnimation.Clip, "up");
				}
				Animation.AddClip(UpAnimation.Clip, "up");

				UpAnimation.Clip = null;
			}
		}

		// Targets are prepared now so that their CanOpen and IsOpenOrMoved values are ready when
		// the lever is first clicked.
		for (int i = 0; i < LeverDownEvents.Count; i++)
		{
			InteractionEvent downEvent = LeverDownEvents[i];
			if (downEvent.Target)
			{
				downEvent.Target.CheckDependencies();
			}
		}
		
		for (int i = 0; i < LeverUpEvents.Count; i++)
		{
			InteractionEvent upEvent = LeverUpEvents[i];
			if (upEvent.Target)
			{
				upEvent.Target.CheckDependencies();
			}
		}
		
		_dependenciesChecked = true;
	}

	#endregion
	
	public override void OnItemClicked()
	{
		CheckDependencies();
		
		if (_clickMesh)
		{
			_clickMesh.gameObject.SetActive(true);
			StartCoroutine(DisableClickMeshLater());
		}

		bool skipSwitching = false;

		if (IsOpenOrMoved)
		{
			for (int i = 0; i < LeverUpEvents.Count; i++)
			{
				InteractionEvent upEvent = LeverUpEvents[i];
				
				if (!upEvent.Target)
				{
					continue;
				}
				
				// A target that cannot open and is not already open stops the loop. Events earlier
				// in the list have already run, and the lever state will not flip.
				if (!upEvent.Target.CanOpen() && !upEvent.Target.IsOpenOrMoved)
				{
					skipSwitching = true;
					break;
				}

				switch (upEvent.Action)
				{
				case InteractionEvent.EventAction.OpenOrMove:
					upEvent.Target.OpenOrMove();
					break;
				case InteractionEvent.EventAction.CloseOrReturn:
					upEvent.Target.CloseOrReturn();
					break;
				case InteractionEvent.EventAction.Toggle:
					upEvent.Target.Toggle();
					break;
				case InteractionEvent.EventAction.SetFlag:
					upEvent.Target.SetFlag(upEvent.Flag);
					break;
				case InteractionEvent.EventAction.RemoveFlag:
					upEvent.Target.RemoveFlag(upEvent.Flag);
					break;
				case InteractionEvent.EventAction.ToggleFlag:
					upEvent.Target.ToggleFlag(upEvent.Flag);
					break;
				case InteractionEvent.EventAction.ClearFlags:
					upEvent.Target.ClearFlags();
					break;
				}
			}
		}
		else
		{
			for (int i = 0; i < LeverDownEvents.Count; i++)
			{
				InteractionEvent downEvent = LeverDownEvents[i];
				
				if (!downEvent.Target)
				{
					continue;
				}

				if (!downEvent.Target.CanOpen() && !downEvent.Target.IsOpenOrMoved)
				{
					skipSwitching = true;
					break;
				}
				
				switch (downEvent.Action)
				{
				case InteractionEvent.EventAction.OpenOrMove:
					downEvent.Target.OpenOrMove();
					break;
				case InteractionEvent.EventAction.CloseOrReturn:
					downEvent.Target.CloseOrReturn();
					break;
				case InteractionEvent.EventAction.Toggle:
					downEvent.Target.Toggle();
					break;
				case InteractionEvent.EventAction.SetFlag:
					downEvent.Target.SetFlag(downEvent.Flag);
					break;
				case InteractionEvent.EventAction.RemoveFlag:
					downEvent.Target.RemoveFlag(downEvent.Flag);
					break;
				case InteractionEvent.EventAction.ToggleFlag:
					downEvent.Target.ToggleFlag(downEvent.Flag);
					break;
				case InteractionEvent.EventAction.ClearFlags:
					downEvent.Target.ClearFlags();
					break;
				}
			}
		}

		if (Animation)
		{
			// The fraction of the current clip still left to play. For example, a 2 s clip at time
			// 0.5 gives animTime 0.75, so the new clip starts 75% in, or at 25% when only one of
			// the two clips is reversed. A clip that has finished gives 0 and restarts from its
			// beginning.
			float animTime = 0;
			if (Animation.isPlaying) {
				string currClipName = GetCurrentPlayingAnimationClipName(Animation);
				AnimationState currClip = Animation[currClipName];
				if (currClip) {
					animTime = 1 - currClip.time / currClip.length;
				}
			}
			if (IsOpenOrMoved)
			{
				AnimationState upClip = Animation["up"];
				// A speed of -1 plays a reversed clip backwards from its length.
				upClip.speed = UpAnimation.ReverseAnimation ? -1 : 1;

				if (animTime > 0) {
					upClip.time = UpAnimation.ReverseAnimation != DownAnimation.ReverseAnimation ? upClip.length - animTime * upClip.length : animTime * upClip.length;
				} else {
					upClip.time = UpAnimation.ReverseAnimation ? upClip.length : 0;
				}

				if (_syncedAnimation) {
					AnimationState syncedClip = _syncedAnimation["up"];
					syncedClip.time = upClip.time;
					syncedClip.speed = upClip.speed;
					_syncedAnimation.Play("up");
				}

				Animation.Play("up");
				
				if (UpAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled) {
					AudioSource.clip = UpAnimation.Sound;
					// The sound starts at the same fraction as the animation. It is skipped only
					// when animTime reaches 1, which happens when the interrupted clip was still
					// at time 0.
					if (animTime * UpAnimation.Sound.length < UpAnimation.Sound.length) {
						AudioSource.time = animTime * UpAnimation.Sound.length;
						AudioSource.Play();
					}
				}
			}
			else
			{
				AnimationState downClip = Animation["down"];
				downClip.speed = DownAnimation.ReverseAnimation ? -1 : 1;
				
				if (animTime > 0) {
					downClip.time = UpAnimation.ReverseAnimation != DownAnimation.ReverseAnimation ? downClip.length - animTime * downClip.length : animTime * downClip.length;
				} else {
					downClip.time = DownAnimation.ReverseAnimation ? downClip.length : 0;
				}

				if (_syncedAnimation) {
					AnimationState syncedClip = _syncedAnimation["down"];
					syncedClip.time = downClip.time;
					syncedClip.speed = downClip.speed;
					_syncedAnimation.Play("down");
				}

				Animation.Play("down");
				
				if (DownAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
				{
					AudioSource.clip = DownAnimation.Sound;
					if (animTime * DownAnimation.Sound.length < DownAnimation.Sound.length) {
						AudioSource.time = animTime * DownAnimation.Sound.length;
						AudioSource.Play();
					}
				}
			}
			
			// The lever moves for 0.25 s and then plays back to where it was, showing that the
			// switch was refused.
			if (skipSwitching)
			{
				StartCoroutine(ReturnAnimationLater());
			}
		}

		// The state flips only when no target blocked it, so the next click picks the event list
		// for the new state.
		if (!skipSwitching)
		{
			IsOpenOrMoved = !IsOpenOrMoved;
		}
	}
	
	private IEnumerator DisableClickMeshLater()
	{
		yield return new WaitForSeconds(1.5f);
		
		if (_clickMesh)
		{
			_clickMesh.gameObject.SetActive(false);
		}
	}
	
	private IEnumerator ReturnAnimationLater()
	{
		yield return new WaitForSeconds(0.25f);

		// Reverses whichever clip is playing by then and cuts off its sound.
		string currentClipName = GetCurrentPlayingAnimationClipName(Animation);
		
		AnimationState currentClip = Animation[currentClipName];
		
		if (currentClip)
		{
			currentClip.speed *= -1;
		}

		if (AudioSource)
		{
			AudioSource.Stop();
		}
	}
}
