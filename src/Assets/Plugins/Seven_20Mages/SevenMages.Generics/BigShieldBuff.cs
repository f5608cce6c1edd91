/*
 * Scales the physical defense of the caster's assigned shield item by the level multiplier, but
 * only while the caster still has that item equipped. The buff counts as in range everywhere as
 * long as rounds remain. The static animator shows the shield for the active caster, and drops the
 * weapons when the active player has no shield of their own up. Destroying the buff while the
 * caster is the active player also detaches the weapons.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Big Shield Buff", 1)]
public class BigShieldBuff : Buff
{
	public BigShieldBuff () {}

	// The shield is held up for the caster, whichever player is active
	public override bool IsInRange (Vector3 position)
	{
		return Caster && PersistentData.RemainingRounds > 0;
	}

	public override bool ShouldDestroyInLastTurn () { return true; }

	// The raised shield counts its defense multiplied instead of its own (the caller takes the item's own out)
	public override int GetMinPhysicalDefense (Attackable character)
	{
		// Example: an item minimum defense of 4 at a level multiplier of 1.5 gives RoundToInt(6) =
		// 6.
		return IsShielding(character) ? Mathf.RoundToInt(AssignedItem.GetMinPhysicalDefense() * PersistentData.LevelMultipliers[PersistentData.Level]) : 0;
	}

	public override int GetMaxPhysicalDefense (Attackable character)
	{
		return IsShielding(character) ? Mathf.RoundToInt(AssignedItem.GetMaxPhysicalDefense() * PersistentData.LevelMultipliers[PersistentData.Level]) : 0;
	}

	bool IsShielding (Attackable character)
	{
		PlayerCharacter player = character as PlayerCharacter;
		// Both the item reference and its presence in EquippedItems are checked, so unequipping
		// the shield ends the bonus before the buff expires.
		return player && player == Caster && AssignedItem && System.Array.IndexOf(player.EquippedItems, AssignedItem) >= 0;
	}

	public override void HandleStaticAnimation ()
	{
		ManeuverAnimator animator = LevelDataDependent.LevelData.StaticManeuverAnimator;
		if (!animator) return;

		BigShieldManeuver maneuver = CastingSpell as BigShieldManeuver;
		if (maneuver && AssignedItem && LevelDataDependent.LevelData.ActivePlayer == Caster)
		{
			animator.PlayAnimationWithItem(maneuver.AnimationName, null, AssignedItem);
		}
		else if (!IsShieldUpFor(LevelDataDependent.LevelData.ActivePlayer))
		{
			animator.DetachWeapons();
		}
	}

	static bool IsShieldUpFor (Character character)
	{
		for (int i = 0; i < LevelDataDependent.LevelData.Buffs.Count; i++)
		{
			// Any BigShieldBuff cast by that character counts, whatever its remaining rounds.
			if (LevelDataDependent.LevelData.Buffs[i] is BigShieldBuff && LevelDataDependent.LevelData.Buffs[i].Caster == character) return true;
		}
		return false;
	}

	public override void OnDestroy ()
	{
		if (LevelDataDependent.LevelData && LevelDataDependent.LevelData.StaticManeuverAnimator && LevelDataDependent.LevelData.ActivePlayer == Caster)
		{
			LevelDataDependent.LevelData.StaticManeuverAnimator.DetachWeapons();
		}

		base.OnDestroy();
	}
}
