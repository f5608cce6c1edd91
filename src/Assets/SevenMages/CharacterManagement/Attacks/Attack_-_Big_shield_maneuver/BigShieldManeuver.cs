/*
 * A shield maneuver that deals no base damage and instead gives the active player a copy of
 * AttachedBuff. Using it makes it the attack in progress and schedules damage for the targets it
 * finds. It then starts a coroutine with no delay that creates the buff and either finishes the
 * fight turn or clears the attack in progress.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Big shield maneuver")]
public class BigShieldManeuver : Attack
{
    #region Inspector fields

    public string AnimationName;
    public AudioClip Sound;
    public BigShieldBuff AttachedBuff;

    #endregion

    #region Public methods

    /// <summary>
    /// The base damage is zero, so the result is only what GetAdditionalDamage returns for the
    /// target.
    /// </summary>
    public override int GetDamageForTarget(Attackable target)
    {
        var damage = 0;

        return damage + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (base.UseBy(player) == false)
            return false;

        LevelDataDependent.LevelData.AttackInProgress = this;

        var targets = FindTargetsAndScheduleDamage();
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, targets));

        return true;
    }

    public override System.Collections.IEnumerator DoVisibleActionLater(float actionDelay, System.Collections.Generic.List<Attackable> targets)
    {
        // The buff goes to the active player with the active weapon as its item; the target
        // argument is null because the buff sits on the caster.
        InstantiateBuff(LevelDataDependent.LevelData.ChosenLevel, LevelDataDependent.LevelData.ActivePlayer, null, LevelDataDependent.LevelData.ActiveWeapon);

        yield return new WaitForSeconds(actionDelay);

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn(1f);
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
    }

    public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        // The animation needs an animator, a non-empty name and an item; without them the buff is
        // still created, just with no animation.
        if (LevelDataDependent.LevelData.ManeuverAnimator && string.IsNullOrEmpty(AnimationName) == false && item)
            LevelDataDependent.LevelData.StaticManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, item);

        var buff = Instantiate(AttachedBuff);
        // Lasts two rounds; level, multipliers, element and friendly fire are all taken from this
        // maneuver.
        buff.PersistentData.RemainingRounds = 2;
        buff.AssignedItem = item;
        buff.PersistentData.Level = level;
        buff.Caster = caster;
        buff.PersistentData.LevelMultipliers = LevelMultipliers;
        buff.Element = Element;
        buff.FriendlyFire = FriendlyFire;
        buff.CastingSpell = this;
        // Parented to the caster at zero local offset so it stays with that character.
        buff.transform.SetParent(caster.transform);
        buff.transform.localPosition = Vector3.zero;

        return buff;
    }

    #endregion
}
