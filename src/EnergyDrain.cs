/*
 * Hits the first attackable in a straight line ahead of the group and returns energy to the
 * caster. GetAllTargets walks forward up to ten squares to find the last reachable block and picks
 * one target there. UseBy schedules the damage and starts DoVisibleActionLater, which applies it
 * at once and sends a projectile from the target back to the caster. The nested ImpactListener
 * adds the energy and ends the turn or clears AttackInProgress when that projectile arrives.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Energy drain")]
public class EnergyDrain : Attack
{
    /// <summary>
    /// Both arrays are indexed by LevelData.ChosenLevel, so they need an entry for every level that
    /// can be chosen.
    /// </summary>
    public int[] DamageCaused = { 10, 15, 20 };
    public int[] EnergyGained = { 20, 40, 60 };
    public GameObject ProjectilePrefab;    

    /// <summary>
    /// Set by GetAllTargets to the last block the walk reached.
    /// </summary>
    private BuildingBlock _projectileSourceBlock;

    public override List<Attackable> GetAllTargets()
    {
        List<Attackable> result = new List<Attackable>();
        _projectileSourceBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);
        
        // Each step moves one square along the group's forward direction; the walk ends at the
        // first missing block or the first obstruction.
        for (int i = 1; i <= 10; i++)
        {
            BuildingBlock ahead = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));
            if (ahead)
            {
                EnvironmentItem obstruction = ahead.GetObstructionFrom(_projectileSourceBlock, new BuildingBlock.ObstructionRequest {
                    Requester = this,
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    DelayBasicObstructions = true
                });
                if (obstruction)
                {
                    // An obstruction in the middle of a block lets the walk end inside that block,
                    // while one on an edge stops it on the block before.
                    if (obstruction.Direction == AnchoredItem.CompassDirection.Middle)
                    {
                        _projectileSourceBlock = ahead;
                    }
                    break;
                }
                _projectileSourceBlock = ahead;

            }
            else
            {
                break;
            }
        }
        
        // Only the first attackable on the reached block that the spell affects is taken, looked
        // up at the active player's height.
        if (result.Count <= 0)
        {
            List<Attackable> blockAttackables = LevelData.GetBlockAttackables(_projectileSourceBlock, LevelData.ActivePlayer.GetRealPosition().y);
            for (int i = 0; i < blockAttackables.Count; i++)
            {
                Attackable attackable = blockAttackables[i];
                if (result.Contains(attackable))
                {
                    continue;
                }
                if (attackable && attackable.IsAffectedBySpell(this))
                {
                    result.Add(attackable);
                    break;
                }
            }
        }
        return result;
    }

    public override int GetDamageForTarget(Attackable target)
    {
        // For example at level 2 with an element bonus of 3 and no additional damage the target
        // takes 20 + 3 = 23.
        return DamageCaused[LevelData.ChosenLevel] + GetAdditionalDamage(target) + LevelData.ActivePlayer.GetElementBonus(Element); 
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

        if (targets != null && targets.Count > 0)
        {
            Vector3 sourcePosition = targets[0].GetHitPosition();
            // The projectile starts at the target and flies back toward the projectile source
            // position at half speed.
            Quaternion sourceRotation = Quaternion.Euler(0, LevelData.TargetAngleOf(targets[0], LevelData.GroupControls), 0);
            Projectile projectile = ((GameObject) Instantiate(ProjectilePrefab, sourcePosition, sourceRotation)).GetComponent<Projectile>();
            projectile.MovementSpeedCoefficient = 0.5f;
            projectile.transform.position = sourcePosition;
            projectile.transform.SetParent(null);
            projectile.SetTargetPosition(LevelData.GetProjectileSourcePosition());
        
            ParticleSystemAutoDestroy autoDestroy = projectile.GetComponent<ParticleSystemAutoDestroy>();
            if (autoDestroy)
            {
                autoDestroy.Trigger();
            }
        
            // Damage lands as the projectile leaves, not on impact, and only for Character
            // targets.
            for (int i = 0; i < targets.Count; i++)
            {
                Attackable target = targets[i];
                if (target is Character)
                {
                    target.HandleScheduledDamage();   
                }
            }
        
            // Turn ending is left to the impact listener when there is a target; with none it
            // happens right below.
            projectile.AddImpactListener(new ImpactListener(LevelData,LevelData.ActivePlayer, EnergyGained[LevelData.ChosenLevel]));
        }
        else
        {
            if (LevelData.CastedInFightMode)
            {
                LevelData.FinishTurn(1f);
            }
            else
            {
                LevelData.AttackInProgress = null;
            }
        }
    }

    public class ImpactListener : Projectile.IImpactListener
    {
        private LevelData LevelData;
        private PlayerCharacter _caster;
        private int _energyGained;

        /// <summary>
        /// The caster and the energy amount are captured at cast time.
        /// </summary>
        public ImpactListener(LevelData levelData, PlayerCharacter caster, int energyGained)
        {
            LevelData = levelData;
            _caster = caster;
            _energyGained = energyGained;
        }
        
        public void OnImpact()
        {
            // Energy is capped at the maximum, for example 90 + 40 with a maximum of 100 gives
            // 100.
            _caster.PersistentData.Energy = Mathf.Min(_caster.GetMaxEnergy(), _caster.GetEnergy() + _energyGained);
            if (LevelData.CastedInFightMode)
            {
                LevelData.FinishTurn(1f);
            }
            else
            {
                LevelData.AttackInProgress = null;
            }
        }
    }
}
