/*
 * An enemy that can fly, taking TurnsInAir turns and being hit one unit higher while not ground
 * bound.
 */
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Flying Enemy")]
public class FlyingEnemy : Enemy
{
	public int TurnsInAir = 1;

	public override void OnEnable()
	{
		// Set before base.OnEnable so the base setup already sees the enemy as flying.
		CanFly = true;

		base.OnEnable();
	}

	public override int GetTurns()
	{
		return IsGroundBound ? Turns : TurnsInAir;
	}

	public override Vector3 GetHitPosition(bool elevate)
	{
		Vector3 position = base.GetHitPosition(elevate);
		if (!IsGroundBound)
		{
			position = new Vector3(position.x, position.y + 1, position.z);
		}
		return position;
	}
}
