using UnityEngine;

/// <summary>
/// A buff to stun a character
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Stun Buff", 1)]
public class StunBuff : Buff
{
	/// <summary>
	/// A buff to stun a character
	/// </summary>
	/// <seealso cref="Buff" />
	public StunBuff () {}

	/// <summary>
	/// Evaluates if the buff is currently in range
	/// </summary>
	public override bool IsInRange(Vector3 position)
	{
		if (AssignedTarget == null)
		{
			return false;
		}
		// In range within 2.75 units of the target's real position.
		return Vector3.Distance(position, AssignedTarget.GetRealPosition()) <= 2.75f;
	}

	/// <summary>
	/// Returns a flag indicating,if the enemy is stunned
	/// </summary>
	public override bool IsStunned (Attackable target)
	{
		// Ends with the last round and applies only to the assigned target.
		return PersistentData.RemainingRounds > 0 && target == AssignedTarget;
	}
}
