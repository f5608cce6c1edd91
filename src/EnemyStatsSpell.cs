/*
 * Replaces the single enemy stats buff with a fresh one that builds stats for every enemy. UseBy
 * collects targets through FindTargetsAndScheduleDamage and starts DoVisibleActionLater. That
 * coroutine destroys the first existing EnemyStatsBuff, creates a new one through InstantiateBuff,
 * waits a second and then ends the turn or clears AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Enemy Stats Spell")]
public class EnemyStatsSpell : Attack
{
    public EnemyStatsBuff AttachedBuff;
    public EnemyStats StatsPrefab;

    /// <summary>
    /// Every enemy in LevelData is a target, with no range or affect check.
    /// </summary>
    public override List<Attackable> GetAllTargets()
    {
        List<Attackable> result = new List<Attackable>();
        
        for (int i = 0; i < LevelData.Enemies.Count; i++)
        {
            Enemy currentEnemy = LevelData.Enemies[i];
            result.Add(currentEnemy);
        }
        return result;
    }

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
        List<Attackable> targets = FindTargetsAndScheduleDamage();
        LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, targets));
        return true;
    }
    
    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);
        
        // Only the first match is destroyed, and immediately, so the old buff is gone before the
        // new one is built.
        for (int i = 0; i < LevelData.Buffs.Count; i++)
        {
            Buff buff = LevelData.Buffs[i];
            if (!(buff is EnemyStatsBuff))
            {
                continue;
            }

            EnemyStatsBuff enemyStatsBuff = buff as EnemyStatsBuff;
            if (enemyStatsBuff)
            {
                DestroyImmediate(enemyStatsBuff.gameObject);
                break;
            }
        }
        
        InstantiateBuff(LevelData.ChosenLevel, LevelData.ActivePlayer, null, null);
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
    
    public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        EnemyStatsBuff buff = Instantiate(AttachedBuff);
        // Lasts 100 rounds plus the active player's element bonus, for example 100 + 2 = 102; the
        // bonus is read from ActivePlayer, not from the caster argument.
        buff.PersistentData.RemainingRounds = 100 + LevelData.ActivePlayer.GetElementBonus(Element);
        buff.PersistentData.Level = level;
        buff.Caster = caster;
        buff.PersistentData.LevelMultipliers = LevelMultipliers;
        buff.Element = Element;
        buff.FriendlyFire = FriendlyFire;
        buff.CastingSpell = this;
        

        // One stats entry is created for each enemy present at cast time.
        for (int i = 0; i < LevelData.Enemies.Count; i++)
        {
            Enemy enemy = LevelData.Enemies[i];
            buff.CreateStatsForEnemy(enemy, StatsPrefab, LevelData);
        }
        // The buff sits on the caster rather than on any enemy.
        buff.transform.SetParent(caster.transform);
        buff.transform.localPosition = Vector3.zero;
        return buff;
    }
}
