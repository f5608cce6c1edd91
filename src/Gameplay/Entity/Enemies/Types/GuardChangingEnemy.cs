/*
 * Switches a Fixed guard to TargetGuardMode once the enemy has a fight target.
 */
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Guard Changing Enemy")]
public class GuardChangingEnemy : Enemy
{
	public GuardMode TargetGuardMode;

	public override void ManualUpdate()
	{
		base.ManualUpdate();

		if(PersistentData.Guard == GuardMode.Fixed && FightTarget)
		{
			PersistentData.Guard = TargetGuardMode;
		}
	}
}
