/*
 * A liana that swings the active group from one neighbouring block to the other when clicked while
 * the group stands on one of them. CheckDependencies finds the blocks one square left and right of
 * the liana along its own axis. SwingLater locks user input, turns the group to face the liana,
 * and plays the "Way1" or "Way2" clip and sound depending on which side the group is on. During
 * the move the camera is parented to "Cam_point". After 1.5 s the camera goes back to the group
 * controls, and input is unlocked once the camera is stable.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// An element that swings the player across to a neighbouring block.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Liana")]
public class Liana : ClickableEnvironmentItem {
	private Transform _camPoint;

	public AudioClip Way1Sound;
	public AudioClip Way2Sound;

	/// <summary>
	/// Holds at most two blocks, left first, then right.
	/// </summary>
	private List<BuildingBlock> _connectedBlocks = new List<BuildingBlock>();
	
	#region Unity methods

	/// <summary>
	/// Clicked, swings the player to the block on the other side.
	/// </summary>
	public override void OnItemClicked() {
		base.OnItemClicked();

		CheckDependencies();

		// The block under the group's target transform, which must be one of the two ends for the
		// swing to start.
		var currentBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.TargetTransform.position);

		if (_connectedBlocks.Contains(currentBlock)) {
			StartCoroutine(SwingLater(currentBlock));
		}
	}

	private IEnumerator SwingLater(BuildingBlock currentBlock) {
		LevelData.GroupControls.DisableUserInput = true;
		LevelData.GroupControls.SuppressCameraFix = true;

		int desiredRotation = LevelData.TargetAngleOf(LevelData.ActivePlayer, this);
		// Snaps the current yaw to a multiple of 90, so 268 degrees gives 268/90 ≈ 2.98, which
		// rounds to 3, and the result is 270.
		int realRotation = Mathf.RoundToInt(LevelData.GroupControls.TargetTransform.rotation.eulerAngles.y / 90) * 90;

		if (desiredRotation != realRotation) {
			LevelData.GroupControls.RotateTo(desiredRotation);
			yield return new WaitForSeconds(0.5f);
		}

		// The destination is the first connected block that is not the current one.
		var targetBlock = null as BuildingBlock;
		for (int i = 0; i < _connectedBlocks.Count; i++) {
			var block = _connectedBlocks[i];
			if (block != currentBlock) {
				targetBlock = block;
				break;
			}
		}

		if (targetBlock) {
			bool onRight = LevelData.IsOnSideOfMe(transform, LevelData.GroupControls.TargetTransform.position, transform.right);

			LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Straight, false);
			Animation.clip = Animation.GetClip(onRight ? "Way1" : "Way2");
			Animation.Play();
			AudioClip sound = onRight ? Way1Sound : Way2Sound;
			
			if (sound && AudioSource && AudioSource.isActiveAndEnabled) {
				AudioSource.clip = sound;
				AudioSource.time = 0;
				AudioSource.Play();
			}

			yield return new WaitForSeconds(0.1f);
			
			// The camera rides along with the swing at Cam_point, where it is pulled to local zero
			// while keeping its target rotation.
			LevelData.GroupControls.CameraSmoothTools.transform.SetParent(_camPoint);
			LevelData.GroupControls.CameraSmoothTools.SyncParents();
			LevelData.GroupControls.CameraSmoothTools.SetTargetLocalPosition(new Vector3(0, 0, 0));
			LevelData.GroupControls.CameraSmoothTools.SetTargetLocalRotation(LevelData.GroupControls.CameraSmoothTools.TargetTransform.localRotation);

			LevelData.GroupControls.MoveTo(targetBlock, LevelData.GetAllGroupMembers(LevelData.GetActiveGroup()), false);
			
			yield return new WaitForSeconds(1.5f);

			LevelData.GroupControls.CameraSmoothTools.transform.SetParent(LevelData.GroupControls.transform);
			LevelData.GroupControls.CameraSmoothTools.SyncParents();
			
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Straight, true);
		}

		while(!LevelData.GroupControls.CameraSmoothTools.IsStable()) yield return 0;

		LevelData.GroupControls.SuppressCameraFix = false;
		LevelData.GroupControls.DisableUserInput = false;
	}

	public override void CheckDependencies() {
		base.CheckDependencies();


		// Detection is repeated on every call until both neighbours are found, so a liana with
		// only one neighbouring block queries the level each time.
		if (_connectedBlocks.Count < 2) {
			_connectedBlocks.Clear();
			
			var leftBlock = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.left * LevelData.SquareSize));
			if (leftBlock) {
				_connectedBlocks.Add(leftBlock);
			}

			var rightBlock = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.right * LevelData.SquareSize));
			if (rightBlock) {
				_connectedBlocks.Add(rightBlock);
			}
		}

		if (_camPoint == null) {
			_camPoint = transform.FindChild("Cam_point");
		}
	}

	#endregion
}
