/*
 * Grants PhysicalDefense as both the minimum and the maximum extra defense, but only to its
 * assigned target; anyone else gets 0, and without a target the buff reaches no position.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Armor Buff", 1)]
public class ArmorBuff : Buff
{
	public ArmorBuff () {}

	// Additional physical defense points for the target
	[HideInInspector] public int PhysicalDefense;

	public override bool IsInRange (Vector3 position)
	{
		if (AssignedTarget == null)
		{
			return false;
		}
		return Vector3.Distance(position, AssignedTarget.GetRealPosition()) <= 2.75f;
	}

	public override int GetMinPhysicalDefense (Attackable character)
	{
		return AssignedTarget && character == AssignedTarget ? PhysicalDefense : 0;
	}

	public override int GetMaxPhysicalDefense (Attackable character)
	{
		return AssignedTarget && character == AssignedTarget ? PhysicalDefense : 0;
	}
}
