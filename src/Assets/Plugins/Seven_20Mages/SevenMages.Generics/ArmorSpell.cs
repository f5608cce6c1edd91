using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Magical attack to create a temporary armor shield against physical damage
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Armor Spell", 1)]
public class ArmorSpell : Attack
{
	/// <summary>
	/// Magical attack to create a temporary armor shield against physical damage
	/// </summary>
	/// <seealso cref="Attack" />
	public ArmorSpell () {}

	/// <summary>
	/// The fx to show when this attack is used
	/// </summary>
	public ParticleSystemAutoDestroy FxPrefab;

	/// <summary>
	/// The fx to show on the portrait, when this attack is used
	/// </summary>
	public ParticleSystemAutoDestroy FxPrefabPortrait;
	
	/// <summary>
	/// The buff this attack attaches to its target
	/// </summary>
	public ArmorBuff AttachedBuff;
	/// <summary>
	/// Returns the damage value
	/// </summary>
	public override int GetDamageForTarget(Attackable target)
	{
		// Armor deals no damage of its own; only the additional damage from GetAdditionalDamage
		// counts.
		return 0 + GetAdditionalDamage(target);
	}

	/// <summary>
	/// Uses this attack by the passed player character
	/// </summary>
	/// <param name="player">The player character that initiates this attack</param>
	/// <returns>Flag indicating wheter the attack was used sucessfully or not</returns>
	public override bool UseBy(PlayerCharacter player)
	{
		if (!base.UseBy(player))
		{
			return false;
		}
		
		// The attack is marked in progress before selection starts, because the target character
		// is picked afterwards and the visible action runs only then.
		LevelDataDependent.LevelData.AttackInProgress = this;
		LevelDataDependent.LevelData.WaitForCharacterSelection(this, null);
		
		return true;
	}

	public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
	{
		yield return new WaitForSeconds(actionDelay);

		// Only the first target is used; a null or empty list, or a first target that is not a
		// Character, skips the buff and goes straight to ending the action.
		Character target = targets != null && targets.Count > 0 ? targets[0] as Character : null;

		if (target)
		{
			// Removes an existing armor buff on the same target so armor never stacks; the break
			// stops after the first match.
			for (int i = 0; i < LevelDataDependent.LevelData.Buffs.Count; i++)
			{
				Buff buff = LevelDataDependent.LevelData.Buffs[i];
				ArmorBuff armorBuff = buff as ArmorBuff;
				if (armorBuff && armorBuff.AssignedTarget == target)
				{
					// Destroyed immediately so the old buff is gone before the new one is created
					// below.
					DestroyImmediate(armorBuff.gameObject);
					break;
				}
			}

			// The world effect is skipped when the target is the active player or stands on the
			// active player's block.
			if (FxPrefab && target != LevelDataDependent.LevelData.ActivePlayer && !target.SharesBlockWith(LevelDataDependent.LevelData.ActivePlayer))
			{
				ParticleSystemAutoDestroy blockEffect = Instantiate(FxPrefab, target.GetHitPosition(), target.GetRealRotation()) as ParticleSystemAutoDestroy;
				blockEffect.Trigger();
			}

			if (FxPrefabPortrait)
			{
				PlayerCharacter player = target as PlayerCharacter;
				if (player)
				{
					ParticleSystemAutoDestroy portraitEffect = Instantiate(FxPrefabPortrait, player.Hud.Portrait.transform.position, Quaternion.identity) as ParticleSystemAutoDestroy;
					portraitEffect.transform.SetParent(player.Hud.Portrait.transform);
					portraitEffect.transform.localRotation = Quaternion.identity;
					portraitEffect.transform.localScale = Vector3.one;
					// Offset from the portrait's pivot by half its width and minus half its
					// height; a 100x80 portrait gives (50, -40).
					portraitEffect.transform.localPosition = new Vector3(player.Hud.Portrait.rectTransform.rect.width / 2f, -player.Hud.Portrait.rectTransform.rect.height / 2f, 0f);
					portraitEffect.Trigger();
				}
			}

			if (FxPrefab || FxPrefabPortrait)
			{
				// Gives the effects one second to play before the buff is applied.
				yield return new WaitForSeconds(1f);
			}

			// The caster is the active player, not the player passed to UseBy.
			InstantiateBuff(LevelDataDependent.LevelData.ChosenLevel, LevelDataDependent.LevelData.ActivePlayer, target);
			LevelDataDependent.LevelData.UpdateHUD(false);
		}
		
		// In fight mode the turn ends after one second; otherwise only the in-progress attack is
		// cleared.
		if (LevelDataDependent.LevelData.CastedInFightMode)
		{
			LevelDataDependent.LevelData.FinishTurn(1f);
		}
		else
		{
			LevelDataDependent.LevelData.AttackInProgress = null;
		}
	}

	/// <summary>
	/// Indexed by level, so only levels 0 to 2 are valid; a higher level throws.
	/// </summary>
	public int[] PhysicalDefenseBoost = new[] { 5, 10, 15 };
	public override Buff InstantiateBuff (int level, Character caster, Attackable target, InventoryItem item = null)
	{
		ArmorBuff buff = Instantiate(AttachedBuff) as ArmorBuff;
		// Permanent with the largest round count, so the buff lasts until it is replaced or
		// destroyed.
		buff.PersistentData.RemainingRounds = int.MaxValue;
		buff.PersistentData.Permanent = true;
		buff.AssignedItem = null;
		buff.PersistentData.Level = level;
		buff.Caster = caster;
		buff.PersistentData.LevelMultipliers = LevelMultipliers;
		buff.Element = Element;
		buff.FriendlyFire = FriendlyFire;
		buff.CastingSpell = this;
		buff.AssignedTarget = target;
		// Level 1 with an element bonus of 2 gives 10 + 2 = 12.
		buff.PhysicalDefense = PhysicalDefenseBoost[level] + caster.GetElementBonus(Element);

		if (buff.AssignedTarget)
		{
			buff.transform.SetParent(target.transform);
			buff.transform.localPosition = Vector3.zero;
		}
		
		return buff;
	}
}
