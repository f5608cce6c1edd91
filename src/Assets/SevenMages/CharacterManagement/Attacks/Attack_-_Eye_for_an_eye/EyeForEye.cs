/*
 * Applies an eye-for-eye effect to the one thing straight ahead of the group: a block's
 * obstruction, or a wall item when no block lies ahead. Using it schedules only the additional
 * damage and waits for 40% of the weapon animation. It then gives character targets two rounds of
 * the effect with the multiplier for the chosen level, waits again, and ends the turn or clears
 * the attack in progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Eye for an eye")]
public class EyeForEye : Attack
{
    #region Inspector fields

    public string AnimationName;
    public AudioClip Sound;

    #endregion

    #region Public methods

    public override List<Attackable> GetAllTargets()
    {
        var objectsToDamage = new List<Attackable>();

        var currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        var adjacentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward*LevelData.SquareSize));

        // If a block lies ahead, its obstruction as seen from the current block is used; otherwise
        // the wall item on the current block in the facing direction. At most one target is
        // returned.
        var obstruction = adjacentBlock ? adjacentBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest
            {
                Requester = this, 
                ThrowingObstructions = true,
                IncludeEnemies = true,
                IncludePlayers = true,
                DelayBasicObstructions = true
            }
            ) :
                                 currentBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y),
                                                             new BuildingBlock.ObstructionRequest
                                                                 {   
                                                                     Requester = this,
                                                                     WalkingObstructions = true,
                                                                     ThrowingObstructions = true,
                                                                     DelayBasicObstructions = true
                                                                 });

        // The spell must affect the obstruction, or the list stays empty.
        if (obstruction && obstruction.IsAffectedBySpell(this))
            AddObstructionIfPossible(objectsToDamage, obstruction);

        return objectsToDamage;
    }

    /// <summary>
    /// No base damage; only the additional damage counts.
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
        var animationTime = 0f;
        // The animation plays only with an animator, a non-empty name and an active weapon;
        // otherwise the delay stays zero.
        if (LevelDataDependent.LevelData.ManeuverAnimator && string.IsNullOrEmpty(AnimationName) == false &&
            LevelDataDependent.LevelData.ActiveWeapon)
        {
            animationTime = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, 
                LevelDataDependent.LevelData.ActiveWeapon) * 0.4f;
        }
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(animationTime, targets));

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            // Non-characters are skipped; only characters carry the eye-for-eye rounds and the
            // multiplier, which is read from LevelMultipliers at ChosenLevel.
            if (target as Character == null)
                continue;
            ((Character)target).EyeForEyeRounds = 2;
            ((Character) target).EyeForEyeMultiplier = LevelMultipliers[LevelDataDependent.LevelData.ChosenLevel];
        }

        // Waits the same delay again before the turn is finished.
        yield return new WaitForSeconds(actionDelay);

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn(1f);
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
    }

    #endregion
}
