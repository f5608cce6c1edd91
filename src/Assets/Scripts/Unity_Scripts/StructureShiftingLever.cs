/*
 * A clickable lever that, once its required story event is recorded and LevelData.HasMoreGroups()
 * is false, plays a pull animation. It then deals every enemy damage equal to its health, pushes
 * every movable structure and shakes the camera. Clicks that are refused play a stuck animation
 * and show a toast instead. The frame-restore methods freeze the pull clip on its pulled or
 * unpulled pose. CheckDependencies must run before any clip lookup, because on its first call it
 * registers the inspector clips under the names "pull" and "stuck".
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("Seven Mages/Game/Structure Shifting Lever")]
public class StructureShiftingLever : ClickableEnvironmentItem
{
	public AnimationEntry PullAnimation;
	public AnimationEntry StuckAnimation;
	
	public string RequiredStoryEvent;
	public string OnPullStoryEvent;
	public string DisableLevelOnPull;
	public string MechanismBrokenText;
	public string RegroupText;
		
	/// <summary>
	/// Not saved, so clip registration runs once per loaded instance; once true, later
	/// CheckDependencies calls skip it.
	/// </summary>
	[System.NonSerialized]
	private bool _dependenciesChecked = false;
		
	public override void InvokeOpenOrMovedFrame() {
		base.InvokeOpenOrMovedFrame();
		
		CheckDependencies();
		
		// Restores the pulled look: speed 0 freezes the clip on its end, or on its start when the
		// pull animation is reversed.
		AnimationState pullState = Animation == null ? null : Animation["pull"];
		if (pullState) {
			pullState.time = PullAnimation.ReverseAnimation ? 0f : pullState.length;
			pullState.speed = 0f;
		
			Animation.Play("pull");
			
			// The stop coroutine is hosted by LevelData rather than by this component.
			LevelData.StartCoroutine(StopAnimationLater());
		}
	}
	
	public override void InvokeClosedOrReturnedFrame() {
		base.InvokeClosedOrReturnedFrame();
		
		CheckDependencies();
		
		AnimationState pullState = Animation == null ? null : Animation["pull"];
		if (pullState) {
			// Mirror of the pulled pose: the unpulled look is the clip start, or its end when
			// reversed.
			pullState.time = PullAnimation.ReverseAnimation ? pullState.length : 0f;
			pullState.speed = 0f;
		
			Animation.Play("pull");
			
			LevelData.StartCoroutine(StopAnimationLater());
		}
	}
	
	public override void OnItemClicked() {
		base.OnItemClicked();
		
		// A lever that is already pulled ignores further clicks.
		if (IsOpenOrMoved) {
			return;
		}
		
		// An empty RequiredStoryEvent means there is no requirement; otherwise the lever stays
		// stuck until the event is recorded.
		if (!string.IsNullOrEmpty(RequiredStoryEvent) && !LevelData.StoryEvents.Contains(RequiredStoryEvent)) {
			AnimationState stuckState = Animation == null ? null : Animation["stuck"];
			if (stuckState) {
				// Reverse playback starts at the clip end with speed -1, and forward playback
				// starts at 0 with speed 1.
				stuckState.speed = StuckAnimation.ReverseAnimation ? -1 : 1;
				stuckState.time = StuckAnimation.ReverseAnimation ? stuckState.length : 0f;
			
				Animation.Play("stuck");
				
				if (StuckAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled) {
					AudioSource.clip = StuckAnimation.Sound;
					AudioSource.time = 0f;
					AudioSource.Play();
				}
			}
			
			if (!string.IsNullOrEmpty(MechanismBrokenText)) {
				// MechanismBrokenText is a key resolved through GetText, whereas RegroupText below
				// is shown as it stands.
				LevelData.ShowToast(LevelData.GetText(MechanismBrokenText), 3f);
			}
			
			return;
		}
		
		// Second gate: the lever gives the same stuck feedback while HasMoreGroups reports true.
		if (LevelData.HasMoreGroups()) {
			AnimationState stuckState = Animation == null ? null : Animation["stuck"];
			if (stuckState) {
				stuckState.speed = StuckAnimation.ReverseAnimation ? -1 : 1;
				stuckState.time = StuckAnimation.ReverseAnimation ? stuckState.length : 0f;
			
				Animation.Play("stuck");
				
				if (StuckAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled) {
					AudioSource.clip = StuckAnimation.Sound;
					AudioSource.time = 0f;
					AudioSource.Play();
				}
			}
			
			if (!string.IsNullOrEmpty(RegroupText)) {
				LevelData.ShowToast(RegroupText, 3f);
			}
			
			return;
		}
		
		// Without an Animation component or a "pull" clip, the move happens at once with zero
		// delay.
		if (!Animation) {
			StartCoroutine(ActuallyMoveLater(0f));
			return;
		}
		
		AnimationState pullState = Animation["pull"];
		if (!pullState) {
			StartCoroutine(ActuallyMoveLater(0f));
			return;
		}
		pullState.speed = PullAnimation.ReverseAnimation ? -1 : 1;
		pullState.time = PullAnimation.ReverseAnimation ? pullState.length : 0f;
		
		Animation.Play("pull");
		
		if (PullAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled) {
			AudioSource.clip = PullAnimation.Sound;
			AudioSource.time = 0f;
			AudioSource.Play();
		}
		
		// The move waits for the clip length, so its effects land when the pull animation ends.
		StartCoroutine(ActuallyMoveLater(pullState.length));
	}
	
	private IEnumerator ActuallyMoveLater(float delay) {
		LevelData.GroupControls.DisableUserInput = true;
		// Input is released at delay + 6.5 s, which is 6.5 s after the move and matches the shake
		// length; for example, a 1.2 s pull clip keeps input off for 7.7 s.
		StartCoroutine(ReleaseInputLater(delay + 6.5f));
		
		yield return new WaitForSeconds(delay);
		
		for (int i = 0; i < LevelData.Enemies.Count; i++) {
			Enemy enemy = LevelData.Enemies[i];
			// Scheduling damage equal to current health and applying it at once brings each
			// enemy's health to zero.
			enemy.SetScheduledDamage(null, enemy.GetHealth());
			enemy.HandleScheduledDamage();
		}
		
		for (int i = 0; i < LevelData.MovableStructures.Count; i++) {
			MovableStructure structure = LevelData.MovableStructures[i];
			structure.Push();
		}
		
		LevelData.GroupControls.Shake(6.5f, 0.1f);
		
		// Marks the lever as pulled, so later clicks return early.
		IsOpenOrMoved = true;
		
		// The story event is added at most once.
		if (!string.IsNullOrEmpty(OnPullStoryEvent)) {
			if (!LevelData.StoryEvents.Contains(OnPullStoryEvent)) {
				LevelData.StoryEvents.Add(OnPullStoryEvent);
			}
		}
		
		// Removes the named level from the global list of available levels; a name that is not in
		// the list is ignored.
		if (!string.IsNullOrEmpty(DisableLevelOnPull) && GlobalData.Instance.AvailableLevels.Contains(DisableLevelOnPull)) {
			GlobalData.Instance.AvailableLevels.Remove(DisableLevelOnPull);
		}
	}
	
	private IEnumerator ReleaseInputLater(float delay) {
		yield return new WaitForSeconds(delay);
		
		LevelData.GroupControls.DisableUserInput = false;
	}
	
	/// <summary>
	/// Each clip is moved into the Animation component and its entry field is cleared, so it is
	/// added only once. If Animation is missing, the clips stay in place but the flag is still set.
	/// </summary>
	public override void CheckDependencies() {
		base.CheckDependencies();
		
		if (_dependenciesChecked) {
			return;
		}
		
		if (Animation) {
			if (PullAnimation.Clip) {
				Animation.AddClip(PullAnimation.Clip, "pull");
				PullAnimation.Clip = null;
			}
			
			if (StuckAnimation.Clip) {
				Animation.AddClip(StuckAnimation.Clip, "stuck");
				StuckAnimation.Clip = null;
			}
		}
		
		_dependenciesChecked = true;
	}
	
}
