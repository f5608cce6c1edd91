/*
 * Makes its assigned target count as friendly while rounds remain, and reaches positions within
 * 2.75 units of that target. On destroy it stops its attached effect and resets an Enemy target's
 * fight target and friendly flags.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Control Buff", 1)]
public class ControlBuff : Buff
{
	public ControlBuff () {}

	[HideInInspector] public ParticleSystemStopAndDestroy FxInstance;

	public override bool IsInRange (Vector3 position)
	{
		if (AssignedTarget == null)
		{
			return false;
		}
		return Vector3.Distance(position, AssignedTarget.GetRealPosition()) <= 2.75f;
	}

	// The controlled enemy fights on the side of the players
	public override bool IsFriendly (EnvironmentItem requester, Attackable target)
	{
		// The requester is ignored; only the target decides.
		return PersistentData.RemainingRounds > 0 && target == AssignedTarget;
	}

	public override void OnDestroy ()
	{
		if (FxInstance)
		{
			FxInstance.StopAndDestroy();
		}

		Enemy enemy = AssignedTarget as Enemy;
		if (enemy)
		{
			enemy.FightTarget = null;
			enemy.FriendlyCheckedThisFrame = false;
			enemy.ForceFriendly = true;
		}

		base.OnDestroy();
	}
}
