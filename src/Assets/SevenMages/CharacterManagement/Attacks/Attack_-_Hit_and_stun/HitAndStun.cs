/*
 * Strikes the one thing straight ahead with physical plus additional damage and may stun character
 * targets, with a chance that rises with the chosen level. UseBy schedules damage and starts the
 * coroutine with no delay. The coroutine times itself from the weapon animation and moves the head
 * and camera through reach and impact and back to straight. It applies the damage and then rolls
 * for a stun on each character. A stun is a copy of AttachedBuff attached to the target for
 * StunForTurns rounds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Hit and stun")]
public class HitAndStun : Attack
{
    #region Inspector fields

    public string AnimationName;
    public AudioClip Sound;
    public StunBuff AttachedBuff;
    /// <summary>
    /// Copied into the stun buff's remaining rounds.
    /// </summary>
    public int StunForTurns = 2;

    #endregion

    #region Public methods

    public override List<Attackable> GetAllTargets()
    {
        var objectsToDamage = new List<Attackable>();

        var currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        var adjacentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));

        // Same choice as the other front-facing attacks: a block's obstruction, or a wall item on
        // the current block when no block lies ahead.
        var obstruction = adjacentBlock
                              ? adjacentBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest
                                                                                   {
                                                                                       Requester = this,
                                                                                       ThrowingObstructions = true,
                                                                                       IncludeEnemies = true,
                                                                                       IncludePlayers = true,
                                                                                       DelayBasicObstructions = true
                                                                                   }
                                  )
                              : currentBlock.CheckWallItems(
                                  LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y),
                                  new BuildingBlock.ObstructionRequest
                                      {
                                            WalkingObstructions = true,
                                            ThrowingObstructions =  true,
                                            DelayBasicObstructions = true
                                      });

        if (obstruction && obstruction.IsAffectedBySpell(this))
            AddObstructionIfPossible(objectsToDamage, obstruction);

        return objectsToDamage;
    }

    public override int GetDamageForTarget(Attackable target)
    {
        var damage = 0;
        // Base damage comes from CalculatePhysicalDamage, and additional damage is added on top.
        damage += CalculatePhysicalDamage(target);
        return damage + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (base.UseBy(player) == false)
            return false;

        LevelDataDependent.LevelData.AttackInProgress = this;

        var targets = FindTargetsAndScheduleDamage();
        // The delay passed here is zero and the coroutine ignores it, timing itself from the
        // animation instead.
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, targets));

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        // The full animation length, or zero without an animator or active weapon; in that case
        // only the final 0.3 second wait remains.
        var realActionDelay = 0f;
        if (LevelDataDependent.LevelData.ManeuverAnimator && LevelDataDependent.LevelData.ActiveWeapon)
            realActionDelay = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, 
                LevelDataDependent.LevelData.ActiveWeapon);

        LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.RotationSpeedCoefficient = 0.3f;
        LevelDataDependent.LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Reach, true);

        // Impact comes after 60% of the animation and the hit after another 10%; for a 1 second
        // animation that is at 0.6 and 0.7 seconds.
        yield return new WaitForSeconds(realActionDelay * 0.6f);

        LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.RotationSpeedCoefficient = 1.5f;
        LevelDataDependent.LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Impact, true);

        yield return new WaitForSeconds(realActionDelay * 0.1f);

        LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.Shake(0.5f, 0.05f);

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            // Damage is applied before the stun roll, so a target is hit whether or not it is
            // stunned.
            target.HandleScheduledDamage();
            if ((target as Character) != null)
            {
                // A random value rounded to a whole number. Level 0 stuns when it is at least 2,
                // level 1 when it is at least 1, level 2 always, and any other level never.
                var random = Mathf.RoundToInt(LevelDataDependent.LevelData.URand.Range(0, 3));
                switch (LevelDataDependent.LevelData.ChosenLevel)
                {
                    case 0:                             // 33% chance of stunning
                        if (random >= 2)
                            StunTarget(target);
                        break;
                    case 1:                             // 66% chance of stunning
                        if (random >= 1)
                            StunTarget(target);
                        break;
                    case 2:
                        StunTarget(target);             // 100% chance of stunning
                        break;
                }
            }
        }

        yield return new WaitForSeconds(0.3f);

        // Camera speed and head state go back to normal before the turn ends.
        LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.RotationSpeedCoefficient = 1f;
        LevelDataDependent.LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Straight, true);

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn(1f);
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
    }

    private void StunTarget(Attackable target)
    {
        if (target == null)
            return;

        InstantiateBuff(LevelDataDependent.LevelData.ChosenLevel, LevelDataDependent.LevelData.ActivePlayer, target, null);
    }

    /// <summary>
    /// Ignores the item argument and parents the buff to the target rather than to the caster.
    /// </summary>
    public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        var buff = Instantiate(AttachedBuff);
        buff.PersistentData.RemainingRounds = StunForTurns;
        buff.AssignedItem = null; // Spell or instant effect
        buff.PersistentData.Level = level;
        buff.Caster = caster;
        buff.PersistentData.LevelMultipliers = LevelMultipliers;
        buff.Element = Element;
        buff.FriendlyFire = FriendlyFire;
        buff.CastingSpell = this;
        buff.AssignedTarget = target; // Store target to remove stun, when attacked
        // Parenting at zero offset keeps the stun attached to that target.
        buff.transform.SetParent(target.transform);
        buff.transform.localPosition = Vector3.zero;

        // If the target is player, we should adjust music
        var playerTarget = target as PlayerCharacter;
        // When a player character is stunned, that character's music is stopped.
        if (playerTarget)
            LevelDataDependent.LevelData.StopMusicOfCharacter(playerTarget);

        return buff;
    }

    #endregion
}
