/*
 * CanUse tries each level against the player's energy and the required weapon type. UseBy repeats
 * that check for LevelData.ChosenLevel, spends the energy and grants mastery experience. Damage
 * runs in two steps: FindTargetsAndScheduleDamage asks GetAllTargets for targets and stores
 * GetDamageForTarget on each, then DoVisibleActionLater waits, applies the stored damage and ends
 * the turn. All calculations read shared LevelData state (ActivePlayer, ActiveWeapon, ChosenLevel)
 * rather than parameters, so that state must be set before they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Base of every maneuver, spell and melody: costs, requirements, targeting and damage.
[AddComponentMenu("Seven Mages/Internal/Attack", 1)]
public class Attack : LevelDataDependent
{
    public enum ElementType
    {
        None,
        Fire,
        Water,
        Earth,
        Air,
        Mind
    }

    public enum WeaponType
    {
        None,
        Blades,
        Blunt,
        Bows,
        Pikes,
        Shields
    }

    public enum InstrumentType
    {
        None,
        Percussion,
        String,
        Brass,
        Bowed,
        Woodwind
    }

    public string DisplayName;
    public Sprite Icon;
    public Sprite BookIcon;
    public ElementType Element;
    public WeaponType SupportedWeapon;
    public InstrumentType[] SupportedInstruments = new InstrumentType[0];
    public bool FriendlyFire;
    /// <summary>
    /// One entry per level. Its length sets how many levels CanUse tries, and LevelMultipliers must
    /// cover the same indices because CalculatePhysicalDamage indexes it by ChosenLevel.
    /// </summary>
    public int[] EnergyConsumption = { 0, 0, 0 };
    public float[] LevelMultipliers = { 1f, 1.5f, 2f };

    [NonSerialized] [HideInInspector] public BuildingBlock TargetBlock;
    [NonSerialized] [HideInInspector] public int StepCount;
    [NonSerialized] [HideInInspector] public bool SkipVisualEffect;

    public bool CanUse(PlayerCharacter player)
    {
        // Example: with energy 5 and consumption {3, 6, 9}, level 0 already passes, so the attack
        // counts as usable.
        for (var level = 0; level < EnergyConsumption.Length; level++)
        {
            if (CanUse(player, level))
            {
                return true;
            }
        }

        return false;
    }

    public virtual bool CanUse(PlayerCharacter player, int level)
    {
        // The range checks come before EnergyConsumption[level], so a bad level returns false
        // instead of throwing.
        if (!player || level < 0 || level >= EnergyConsumption.Length || player.GetEnergy() < EnergyConsumption[level])
        {
            return false;
        }

        if (SupportedWeapon == WeaponType.None)
        {
            return true;
        }

        // Empty slots are skipped; any one equipped item of the supported type is enough.
        for (var i = 0; i < player.EquippedItems.Length; i++)
        {
            if (player.EquippedItems[i] && player.EquippedItems[i].WeaponType == SupportedWeapon)
            {
                return true;
            }
        }

        return false;
    }

    public virtual bool UseBy(PlayerCharacter player)
    {
        if (!CanUse(player, LevelData.ChosenLevel))
        {
            return false;
        }

        player.PersistentData.Energy -= EnergyConsumption[LevelData.ChosenLevel];

        // Using an attack trains the mastery of its weapon, element or instrument: the level's base experience, more for a higher level.
        if (SupportedWeapon != WeaponType.None)
        {
            // Example: a base of 10, a multiplier of 5 and chosen level 2 give RoundToInt(10 + 10)
            // = 20 weapon experience.
            player.GatherWeaponExperience(SupportedWeapon, Mathf.RoundToInt(LevelData.ManeuverXpBase + LevelData.ManeuverXpMultiplier * LevelData.ChosenLevel));
        }
        if (Element != ElementType.None)
        {
            player.GatherElementExperience(Element, Mathf.RoundToInt(LevelData.MagicXpBase + LevelData.MagicXpMultiplier * LevelData.ChosenLevel));
        }
        // The experience goes to the instrument the player holds, without checking it against
        // SupportedInstruments.
        if (SupportedInstruments.Length > 0 && player.GetInstrumentType() != InstrumentType.None)
        {
            player.GatherInstrumentExperience(player.GetInstrumentType(), Mathf.RoundToInt(LevelData.MusicXpBase + LevelData.MusicXpMultiplier * LevelData.ChosenLevel));
        }
        return true;
    }

    public virtual IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        // Damage stored earlier by FindTargetsAndScheduleDamage is applied only after the delay.
        yield return new WaitForSeconds(actionDelay);

        if (targets != null)
        {
            for (var i = 0; i < targets.Count; i++)
            {
                targets[i].HandleScheduledDamage();
            }
        }

        // In fight mode the turn is finished; outside fight mode only the in-progress marker is
        // cleared.
        if (LevelData.CastedInFightMode)
        {
            LevelData.FinishTurn(1f);
        }
        else
        {
            LevelData.AttackInProgress = null;
        }
    }

    // Attacks without own aiming (self buffs, block spells) hit nothing.
    public virtual List<Attackable> GetAllTargets()
    {
        return new List<Attackable>();
    }

    public Attackable GetFirstTarget()
    {
        var targets = GetAllTargets();
        return targets.Count > 0 ? targets[0] : null;
    }

    public List<Attackable> FindTargetsAndScheduleDamage()
    {
        var targets = GetAllTargets();
        for (var i = 0; i < targets.Count; i++)
        {
            // Damage is computed per target, so each target gets its own random roll.
            targets[i].SetScheduledDamage(LevelData.ActivePlayer, GetDamageForTarget(targets[i]));
        }

        return targets;
    }

    public void AddObstructionIfPossible(List<Attackable> targets, EnvironmentItem obstruction)
    {
        var attackable = obstruction as Attackable;
        // Adds only attackables that are not yet listed and are affected by this attack; anything
        // else is ignored.
        if (attackable && !targets.Contains(attackable) && attackable.IsAffectedBySpell(this))
        {
            targets.Add(attackable);
        }
    }

    public virtual int GetDamageForTarget(Attackable target)
    {
        return CalculatePhysicalDamage(target) + GetAdditionalDamage(target);
    }

    // Attack number of the user within its min..max, raised by the level and the weapon bonus, minus the target's physical defense.
    public int CalculatePhysicalDamage(Attackable target)
    {
        var player = LevelData.ActivePlayer;
        // Example: a roll of 14 at multiplier 1.5 gives 21, a weapon bonus of 3 makes 24, and a
        // defense of 5 leaves 19. A defense above the attack gives 0, not a negative value.
        var attack = LevelData.URand.Range(player.GetMinAttack(), player.GetMaxAttack()) * LevelMultipliers[LevelData.ChosenLevel];
        if (SupportedWeapon != WeaponType.None)
        {
            attack += player.GetWeaponBonus(SupportedWeapon);
        }

        return Mathf.Max(0, Mathf.RoundToInt(attack) - target.GetPhysicalDefense());
    }

    // Magical damage of the active weapon and of the buffs on it, against the target's magical defense.
    public int GetAdditionalDamage(Attackable target)
    {
        var enemy = target as Enemy;
        var magicalAttack = 0;
        var weapon = LevelData.ActiveWeapon;
        // Immunity is only tested for Enemy targets; other targets take the full magical attack.
        if (weapon && !IsImmune(enemy, weapon.MagicalElement))
        {
            magicalAttack += weapon.MagicalAttack;
        }

        // Buffs are gathered around the active player's position, not the target's.
        var buffs = LevelData.GetLocalBuffs(LevelData.ActivePlayer.GetRealPosition());
        for (var i = 0; i < buffs.Count; i++)
        {
            if (!IsImmune(enemy, buffs[i].Element))
            {
                magicalAttack += buffs[i].GetMagicalAttack();
            }
        }

        // Example: a magical attack of 10 against a magical defense of 0.25 gives 7.5, which
        // RoundToInt makes 8; a defense of 1 or more yields 0.
        return Mathf.Max(0, Mathf.RoundToInt(magicalAttack * (1f - target.GetMagicalDefense())));
    }

    private static bool IsImmune(Enemy enemy, ElementType element)
    {
        return enemy && element != ElementType.None && enemy.ElementImmunity.Contains(element);
    }

    public Buff InstantiateBuff(int level, Character caster, Attackable target)
    {
        return InstantiateBuff(level, caster, target, null);
    }

    public virtual Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        return null;
    }

    public bool IsCompatibleWithInstrument(InstrumentType instrumentType)
    {
        return Array.IndexOf(SupportedInstruments, instrumentType) >= 0;
    }

    public string GetRequirementsString()
    {
        return SupportedWeapon == WeaponType.None ? null : LevelData.GetWeaponTypeName(SupportedWeapon);
    }
}
