/*
 * Puts one enemy under a control buff for a number of rounds. UseBy marks the attack in progress
 * and asks LevelData for a block. DoVisibleActionLater then takes the nearest suitable enemy to
 * that block, removes any control buff already on it, plays an effect and calls InstantiateBuff.
 * InstantiateBuff attaches the buff and its ongoing effect to the enemy and starts
 * ReleaseTargetLater, which clears fight targets in two passes a frame apart.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Control Spell")]
public class ControlSpell : Attack
{
    public ControlBuff AttachedBuff;
    public ParticleSystemAutoDestroy FxPrefab;
    public ParticleSystemStopAndDestroy OngoingFxPrefab;

    /// <summary>
    /// Indexed by spell level, so levels 0 to 2 give 2, 3 or 4 base rounds before the element
    /// bonus.
    /// </summary>
    public int[] ValidForRounds = {2, 3, 4};
    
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
        // The target block is chosen by the player; TargetBlock is cleared first so a block from
        // an earlier cast is not picked up if none is chosen.
        LevelData.WaitForBlockSelection(this);
        return true;
    }
    
    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);
        if (TargetBlock)
        {
            Enemy target = null;
            // Distances are measured from the block center as LevelData reports it for the active
            // player.
            Vector3 blockCoordinates = TargetBlock.GetCenterPosition(true, LevelData.ActivePlayer);
            double smallestDistance = double.MaxValue;
            for (int i = 0; i < LevelData.Characters.Count; i++)
            {
                Character character = LevelData.Characters[i];
                // Only enemies on the active player's floor are considered.
                if (!(character is Enemy) || character.FloorNumber != LevelData.ActivePlayer.FloorNumber)
                {
                    continue;
                }
                
                float distance = Vector3.Distance(blockCoordinates, character.transform.position);
                if (distance < smallestDistance)
                {
                    // The minimap and spell-affect checks come after the distance test, so a
                    // closer enemy that fails them is skipped and the search keeps the nearest one
                    // that passes.
                    if (!LevelData.IsOnMinimap(character))
                    {
                        continue;
                    }
                    
                    Enemy enemy = (character as Enemy);
                    if (!enemy.IsAffectedBySpell(this))
                    {
                        continue;
                    }
                    
                    target = enemy;
                    smallestDistance = distance;
                }
            }

            if (target)
            {
                #region Find and remove any already existing control spell
                // Only the first control buff found on this enemy is removed, and it is destroyed
                // immediately so it is gone before the new buff is created.
                for (int i = 0; i < LevelData.Buffs.Count; i++)
                {
                    Buff buff = LevelData.Buffs[i];
                    if (!(buff is ControlBuff))
                    {
                        continue;
                    }

                    ControlBuff controlBuff = buff as ControlBuff;
                    if (controlBuff && controlBuff.AssignedTarget == target)
                    {
                        DestroyImmediate(controlBuff.gameObject);
                        break;
                    }
                }
                #endregion
            
                if (FxPrefab)
                {
                    // The effect plays on the enemy's own block, which need not be the block the
                    // player selected.
                    BuildingBlock currentBlock = LevelData.GetBlockByCoordinates(target.transform.position);
                    if (currentBlock)
                    {
                        ParticleSystemAutoDestroy blockEffect = Instantiate(FxPrefab, currentBlock.GetCenterPosition(true, LevelData.ActivePlayer), Quaternion.identity) as ParticleSystemAutoDestroy;
                        if (blockEffect)
                        {
                            blockEffect.Trigger();
                        }
                    }
                }
                
                InstantiateBuff(LevelData.ChosenLevel, LevelData.ActivePlayer, target, null);
                // Fight mode is checked again once the buff is in place.
                LevelData.CheckFightMode();
                yield return new WaitForSeconds(1f);
            }
            else
            {
                // Shown only when a block was selected but no enemy qualified; a null TargetBlock
                // skips straight to ending the turn.
                LevelData.ShowToast(LevelData.GetText("dialogue_spell_failed"), 3);
            }
        }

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
        ControlBuff buff = Instantiate(AttachedBuff);
        // For example level 1 with an element bonus of 2 gives 3 + 2 = 5 rounds; a level outside
        // the array's range throws.
        buff.PersistentData.RemainingRounds = ValidForRounds[level] + caster.GetElementBonus(Element);
        buff.PersistentData.Level = level;
        buff.Caster = caster;
        buff.PersistentData.LevelMultipliers = LevelMultipliers;
        buff.Element = Element;
        buff.FriendlyFire = FriendlyFire;
        buff.CastingSpell = this;
        buff.AssignedTarget = target;
        // Parenting the buff to the target with a zero local offset makes it follow the enemy.
        buff.transform.SetParent(target.transform);
        buff.transform.localPosition = Vector3.zero;

        if (OngoingFxPrefab)
        {
            // The ongoing effect is also parented to the target so it moves with it, and the buff
            // keeps a reference to it in FxInstance.
            buff.FxInstance = Instantiate(OngoingFxPrefab, target.GetHitPosition(), target.GetRealRotation()) as ParticleSystemStopAndDestroy;
            if (buff.FxInstance)
            {
                buff.FxInstance.transform.SetParent(target.transform);
            }
        }
        
        // OnEnable is called directly once all fields are set.
        buff.OnEnable();
        // Started on LevelData rather than on this component.
        LevelData.StartCoroutine(ReleaseTargetLater(target));
        return buff;
    }

    private IEnumerator ReleaseTargetLater(Attackable target)
    {
        // Targets that are not enemies need no release.
        Enemy enemy = target as Enemy;
        if (enemy == null)
        {
            yield break;
        }
        
        // Take the current fight target away so others may be attacked again
        enemy.FightTarget = null;
        enemy.FriendlyCheckedThisFrame = false;
        enemy.ForceFriendly = true;
        
        // Waiting until the end of the frame lets this frame's updates run before the second pass
        // over all enemies.
        yield return new WaitForEndOfFrame();
        
        // Now take all other enemies fight targets away so the one turned friendly is definitely not attacked
        for (int i = 0; i < LevelData.Enemies.Count; i++)
        {
            Enemy otherEnemy = LevelData.Enemies[i];
            // Every enemy, the controlled one included, has its fight target cleared and
            // ForceFriendly set.
            otherEnemy.FightTarget = null;
            otherEnemy.FriendlyCheckedThisFrame = false;
            otherEnemy.ForceFriendly = true;
        }
    }
}
