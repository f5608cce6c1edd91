/*
 * Implements a close-range physical strike against whatever is in front of the party.
 * GetAllTargets looks at the block one square ahead, or at wall items on the party's own block
 * when there is no block ahead, and passes the obstruction it finds to AddObstructionIfPossible.
 * UseBy schedules damage on those targets, may play a weapon animation, and starts
 * DoVisibleActionLater. After the delay, that coroutine applies the scheduled damage and then
 * either finishes the fight turn or clears LevelData.AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Basic Physical Attack", 1)]
public class BasicPhysicalAttack : Attack
{
    //*****************************ATTRIBUTES DECLARATION****************************//
    public string AnimationName;
    public AudioClip Sound;

    //*****************************FUNCTIONS DECLARATION****************************//

    #region INHERITED FUNCTIONS

    public override List<Attackable> GetAllTargets()
    {
        var list = new List<Attackable>();

        var origin = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);

        // The block ahead is found by moving a forward offset of SquareSize through the party
        // transform, so it follows the party's current facing.
        var thrown =
            LevelData.GetBlockByCoordinates(
                LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));

        // With a block ahead, the obstruction between the two blocks is queried, including enemies
        // and players. Without one, only wall items on the origin block are checked, in the
        // direction derived from the party's yaw angle.
        var obstruction = thrown
            ? thrown.GetObstructionFrom(
                origin,
                new BuildingBlock.ObstructionRequest
                {
                    Requester = this,
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    DelayBasicObstructions = true
                })
            : origin.CheckWallItems(
                LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y),
                new BuildingBlock.ObstructionRequest
                {
                    Requester = this,
                    WalkingObstructions = true,
                    ThrowingObstructions = true,
                    DelayBasicObstructions = true
                });

        // An obstruction is only added when IsAffectedBySpell accepts this attack; otherwise the
        // list stays empty.
        if (obstruction && obstruction.IsAffectedBySpell(this))
        {
            AddObstructionIfPossible(list, obstruction);
        }

        return list;
    }

    public override int GetDamageForTarget(Attackable target)
    {
        var damage = CalculatePhysicalDamage(target);

        var bonus = GetAdditionalDamage(target);

        return damage + bonus;
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }

        LevelData.AttackInProgress = this;

        var targets = FindTargetsAndScheduleDamage();

        // The 0.1 second fallback is used when there is no animator, animation name or active
        // weapon. With an animation, the delay is 40% of the value PlayAnimationWithItem returns;
        // for example, 1.5 gives 0.6 seconds before damage lands.
        var delay = 0.1f;

        if (LevelData.ManeuverAnimator && !string.IsNullOrEmpty(AnimationName) && LevelData.ActiveWeapon)
        {
            delay = LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, LevelData.ActiveWeapon) *
                    0.4f;
        }

        // The coroutine runs on GroupControls rather than on this component, using the target list
        // built above.
        LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(delay, targets));

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];

            target.HandleScheduledDamage();
        }

        // In fight mode FinishTurn is called with 1f; outside a fight only the in-progress attack
        // marker is cleared.
        if (LevelData.CastedInFightMode)
        {
            LevelData.FinishTurn(1f);
        }
        else
        {
            LevelData.AttackInProgress = null;
        }
    }

    #endregion
}
