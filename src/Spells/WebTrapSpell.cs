/*
 * Traps the enemy closest to a selected block with a web buff. After UseBy waits for block
 * selection, DoVisibleActionLater scans LevelData.Characters for the nearest enemy on the player's
 * floor that is on the minimap and affected by the spell. It replaces any web buff already on that
 * enemy, creates a new one through InstantiateBuff, and rechecks fight mode. When no enemy
 * qualifies, a failure toast is shown instead. The turn is then finished in fight mode, or the
 * in-progress attack is cleared.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Web trap Spell", 1)]
public class WebTrapSpell : Attack
{
    //*****************************ATTRIBUTES DECLARATION****************************//
    public GameObject FxPrefab;

    public WebTrapBuff AttachedBuff;

    /// <summary>
    /// Buff duration for each spell level, indexed by the level argument of InstantiateBuff.
    /// </summary>
    public int[] ValidForTurns = new int[] { 1, 2, 3 };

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

        TargetBlock = null;

        LevelData.WaitForBlockSelection(this);

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        if (TargetBlock)
        {
            Enemy target = null;

            // Distances are measured from the chosen block's centre, even to enemies that are not
            // on that block.
            var blockCoordinates = TargetBlock.GetCenterPosition(true, LevelData.ActivePlayer);

            var smallestDistance = double.MaxValue;

            for (var i = 0; i < LevelData.Characters.Count; i++)
            {
                var character = LevelData.Characters[i];

                if (!(character is Enemy) || character.FloorNumber != LevelData.ActivePlayer.FloorNumber)
                {
                    continue;
                }

                var distance = Vector3.Distance(blockCoordinates, character.transform.position);

                // The distance test comes first, so the minimap and spell checks only run for
                // enemies closer than the best so far; on equal distance the earlier enemy is
                // kept.
                if (distance >= smallestDistance)
                {
                    continue;
                }

                if (!LevelData.IsOnMinimap(character))
                {
                    continue;
                }

                if (!((Enemy) character).IsAffectedBySpell(this))
                {
                    continue;
                }

                target = (Enemy) character;

                smallestDistance = distance;
            }

            if (target)
            {
                for (var i = 0;
                    i < LevelData.Buffs.Count;
                    i++)
                {
                    var buff = LevelData.Buffs[i];

                    var webTrapBuff = buff as WebTrapBuff;

                    // Only the first web buff already on this enemy is destroyed, so the new buff
                    // replaces it.
                    if (webTrapBuff && webTrapBuff.AssignedTarget == target)
                    {
                        DestroyImmediate(webTrapBuff.gameObject);
                        break;
                    }
                }

                InstantiateBuff(LevelData.ChosenLevel, LevelData.ActivePlayer, target, null);

                // Fight mode is rechecked once the buff exists.
                LevelData.CheckFightMode();

                yield return new WaitForSeconds(1f);
            }
            else
            {
                LevelData.ShowToast(LevelData.GetText("dialogue_spell_failed"), 3f);
            }
        }

        // Reached also when no block was chosen or the spell failed, so the turn always ends.
        if (LevelData.CastedInFightMode)
        {
            LevelData.FinishTurn(1f);
        }
        else
        {
            LevelData.AttackInProgress = null;
        }
    }

    public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        var webTrap = Instantiate(AttachedBuff);

        // Unlike TrueVisionSpell, this uses the level parameter; for example, level 0 with an
        // element bonus of 1 gives 1 + 1 = 2 rounds.
        webTrap.PersistentData.RemainingRounds = ValidForTurns[level] +
                                                 LevelData.ActivePlayer.GetElementBonus(Element, false);

        webTrap.AssignedItem = null;

        webTrap.PersistentData.Level = level;

        webTrap.Caster = LevelData.ActivePlayer;

        webTrap.PersistentData.LevelMultipliers = LevelMultipliers;

        webTrap.Element = Element;

        webTrap.FriendlyFire = FriendlyFire;

        webTrap.CastingSpell = this;

        webTrap.AssignedTarget = target;

        // The effect instance is set on the buff and moved to the centre of the target's block,
        // not parented to the target.
        webTrap.FxInstance = Instantiate(FxPrefab);

        if (webTrap.FxInstance)
        {
            webTrap.FxInstance.transform.position =
                LevelData
                    .GetBlockByCoordinates(target.transform.position).GetCenterPosition(true, target);
        }

        return webTrap;
    }

    #endregion
}
