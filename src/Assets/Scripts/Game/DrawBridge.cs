/*
 * Makes a drawbridge door drive a trapdoor on the block to its right into the opposite state: the
 * bridge open closes the trapdoor, and the bridge closed or returned opens it.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Game/Draw Bridge")]
public class DrawBridge : Door {
	public override void InvokeOpenOrMovedFrame () {
		base.InvokeOpenOrMovedFrame ();
		SwitchTrapdoor(true);
	}
	
	/// <summary>
	/// After the delay the bridge becomes walkable exactly when open, and its collider is enabled
	/// only while it is not.
	/// </summary>
	protected override IEnumerator WaitForOpen(float waitingTime) {
		yield return new WaitForSeconds(waitingTime);
		WalkThrough = IsOpenOrMoved;
		SwitchCollider(!WalkThrough);
		SwitchTrapdoor(IsOpenOrMoved);
	}

	public override void InvokeClosedOrReturnedFrame () {
		base.InvokeClosedOrReturnedFrame ();
		SwitchTrapdoor(false);
	}

	public override void CloseOrReturn () {
		base.CloseOrReturn();
		SwitchTrapdoor(false);
	}

	/// <summary>
	/// The passed flag is inverted, so true sets the trapdoor's IsOpenOrMoved to false; without a
	/// trapdoor there, nothing happens.
	/// </summary>
	void SwitchTrapdoor(bool trapdoorOpen) {
		var blockOnTheRight = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.right * (LevelData.SquareSize / 2)));
		if (blockOnTheRight != null && blockOnTheRight.GetChildOfType<TrapDoor>() != null) {
			blockOnTheRight.GetChildOfType<TrapDoor>().IsOpenOrMoved = !trapdoorOpen;
		}
	}
}
