/*
 * An enemy that can cross water, with the flag set before the base setup runs.
 */
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Hovering Enemy")]
public class HoveringEnemy : Enemy
{
	public override void OnEnable()
	{
		CanSwim = true;

		base.OnEnable();
	}
}
