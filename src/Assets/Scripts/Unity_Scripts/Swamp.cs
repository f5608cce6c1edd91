/*
 * A trap door variant that counts the party members standing on its block. It re-runs the trap
 * door update only when that count changes or when CheckInventoryItems is set. Subjects that fall
 * in either sink one unit and stop, or sink three units and are teleported.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("Seven Mages/Game/Swamp")]
public class Swamp : TrapDoor
{
	[HideInInspector]
	public int LastBlockMembers = -1;
		
	public override void OnEnable()
	{
		base.OnEnable();
		
		int members = 0;
		if (ParentBlock.ClaimedBy.Count > 0)
		{
			BlockMembers = LevelData.GetBlockMembers(ParentBlock, this);
			members = BlockMembers.Count;
		}
		else
		{
			BlockMembers = null;
			members = 0;
		}
		
		LastBlockMembers = members;
	}
	
	public override void UpdateTrapdoor(bool skipCharacters)
	{
		int members = 0;
		if (ParentBlock.ClaimedBy.Count > 0)
		{
			BlockMembers = LevelData.GetBlockMembers(ParentBlock, this);
			members = BlockMembers.Count;
		}
		else
		{
			BlockMembers = null;
			members = 0;
		}
		
		// With no change in count, only CheckInventoryItems reaches the base update.
		if (LastBlockMembers != members || CheckInventoryItems) {
			// skipCharacters is true when the block is unclaimed or the count is unchanged. For
			// example, going from 0 to 2 members passes false; staying at 2 with
			// CheckInventoryItems passes true.
			base.UpdateTrapdoor(BlockMembers == null || LastBlockMembers == members);
		}

		LastBlockMembers = members;
	}
	
	public override IEnumerator WaitAndFallDown(SmoothTools subject, float waitTime)
	{
		yield return new WaitForSeconds(waitTime);
		
		// Damage applies only when DamageOnImpact is positive and the prevent-damage item is not
		// on the target block; the result chooses the sink depth below.
		bool justDrop = StagedFallDown(subject, DamageOnImpact > 0 && (ItemToPreventDamage == null || !TargetBlock.ContainsItem(ItemToPreventDamage)), false);
		if (justDrop) {
			subject.TargetTransform.Translate(Vector3.down * 1);
			subject.InvalidatePosition();
			
			StartCoroutine(StopFalling(subject, 0.5f));
		} else {
			subject.TargetTransform.Translate(Vector3.down * 3);
			subject.InvalidatePosition();
			
			StartCoroutine(WaitAndTeleportSubject(subject, 0.5f));
		}
	}
}
