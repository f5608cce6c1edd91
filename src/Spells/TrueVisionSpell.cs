/*
 * Gives the active player a true-vision buff that lasts a number of rounds. UseBy schedules damage
 * on any targets and starts DoVisibleActionLater with no delay. That coroutine removes the
 * player's existing true-vision buff, plays a camera effect, and creates a new buff through
 * InstantiateBuff. It then refreshes the HUD and finishes the turn, or clears the in-progress
 * attack outside fights.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/True vision Spell", 1)]
public class TrueVisionSpell : Attack
{
    //*****************************ATTRIBUTES DECLARATION****************************//
    public TrueVisionBuff AttachedBuff;

    public ParticleSystemAutoDestroy FxPrefab;

    /// <summary>
    /// Buff duration in rounds for each spell level, indexed by ChosenLevel.
    /// </summary>
    public int[] ValidForRounds = new int[] { 25, 50, 100 };

    //*****************************FUNCTIONS DECLARATION****************************//

    #region INHERITED FUNCTIONS

    public override int GetDamageForTarget(Attackable target)
    {
        return 0 + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }

        LevelData.AttackInProgress = this;

        var targets = FindTargetsAndScheduleDamage();

        LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, targets));

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        for (var i = 0;
            i < LevelData.Buffs.Count;
            i++)
        {
            var buff = LevelData.Buffs[i];

            var trueVisionBuff = buff as TrueVisionBuff;

            // Only the first true-vision buff assigned to the active player is destroyed before
            // the new one is made. DestroyImmediate removes it at once rather than at the end of
            // the frame.
            if (trueVisionBuff && trueVisionBuff.AssignedTarget == LevelData.ActivePlayer)
            {
                DestroyImmediate(trueVisionBuff.gameObject);
                break;
            }
        }

        ParticleSystemAutoDestroy blockEffect = null;

        var currentBlock = LevelData.GetBlockByCoordinates(LevelData.ActivePlayer.GetRealPosition());

        // The effect is spawned at the camera effect transform, but only when the player stands on
        // a block and a prefab is set.
        if (currentBlock && FxPrefab)
        {
            blockEffect = Instantiate(FxPrefab, LevelData.GroupControls.CameraEffectTransform.position,
                LevelData.GroupControls.CameraEffectTransform.rotation) as ParticleSystemAutoDestroy;

            blockEffect.Trigger();
        }

        // The 1 second pause only happens when an effect was actually spawned.
        if (blockEffect)
        {
            yield return new WaitForSeconds(1f);
        }

        InstantiateBuff(LevelData.ChosenLevel, LevelData.ActivePlayer, LevelData.ActivePlayer, null);

        LevelData.UpdateHUD(false);

        yield return new WaitForSeconds(1f);

        if (LevelData.CastedInFightMode)
        {
            LevelData.FinishTurn(1f);
        }
        else
        {
            LevelData.AttackInProgress = null;
        }
    }

    /// <summary>
    /// Ignores the level and target parameters and reads ChosenLevel and ActivePlayer instead;
    /// caster is used only as the transform parent.
    /// </summary>
    public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        var trueVisions = Instantiate(AttachedBuff);

        // For example, level 2 with an element bonus of 10 gives 100 + 10 = 110 rounds.
        trueVisions.PersistentData.RemainingRounds = ValidForRounds[LevelData.ChosenLevel] +
                                                     LevelData.ActivePlayer.GetElementBonus(Element, false);

        trueVisions.PersistentData.Level = LevelData.ChosenLevel;

        trueVisions.Caster = LevelData.ActivePlayer;

        trueVisions.PersistentData.LevelMultipliers = LevelMultipliers;

        trueVisions.Element = Element;

        trueVisions.FriendlyFire = FriendlyFire;

        trueVisions.CastingSpell = this;

        trueVisions.AssignedTarget = LevelData.ActivePlayer;

        trueVisions.transform.SetParent(caster.transform);

        trueVisions.transform.localPosition = Vector3.zero;

        // Called once right after setup, while the buff is parented to the caster.
        trueVisions.HandleStepAction();

        return trueVisions;
    }

    #endregion
}
