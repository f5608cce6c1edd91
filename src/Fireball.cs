/*
 * Fires a projectile along the group's facing that damages everything on the block it reaches.
 * GetAllTargets walks forward up to ten squares, gathering an affected non-character obstruction
 * and every affected attackable on the final block, with a wall item as a last resort. UseBy
 * schedules damage on these and starts DoVisibleActionLater, which launches the projectile. The
 * nested ImpactListener applies the scheduled damage on arrival and ends the turn or clears
 * AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Fireball")]
public class Fireball : Attack
{
    public SmoothTools ProjectilePrefab;
    public int[] MagicalAttack = { 10, 12, 15 };

    /// <summary>
    /// Last block the walk reached; DoVisibleActionLater aims at it when no target was found.
    /// </summary>
    private BuildingBlock _projectileTargetBlock;

    public override List<Attackable> GetAllTargets()
    {
        List<Attackable> result = new List<Attackable>();
        _projectileTargetBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);
        
        for (int i = 1; i <= 10; i++)
        {
            BuildingBlock ahead = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));
            if (ahead)
            {
                EnvironmentItem obstruction = ahead.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest {
                    Requester = this,
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    DelayBasicObstructions = true
                });
                if (obstruction)
                {
                    // A character obstruction is not added here; it only becomes a target if it is
                    // among the final block's attackables below.
                    if (!(obstruction is Character) && obstruction.IsAffectedBySpell(this))
                    {
                        AddObstructionIfPossible(result, obstruction);
                    }
                    // An obstruction in the middle of a block lets the walk end inside that block,
                    // while one on an edge stops it on the block before.
                    if (obstruction.Direction == AnchoredItem.CompassDirection.Middle)
                    {
                        _projectileTargetBlock = ahead;
                    }
                    break;
                }
                _projectileTargetBlock = ahead;

            }
            else
            {
                break;
            }
        }

        // All affected attackables on the final block at the active player's height are added,
        // skipping any already in the list.
        List<Attackable> blockAttackables = LevelData.GetBlockAttackables(_projectileTargetBlock, LevelData.ActivePlayer.GetRealPosition().y);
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
            }
        }

        // With nothing else found, the wall item on the final block's side facing the group's
        // direction becomes the target if AddObstructionIfPossible accepts it.
        if (result.Count <= 0)
        {
            EnvironmentItem wallItem = _projectileTargetBlock.CheckWallItems(LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest()
            {
                Requester = this,
                WalkingObstructions = true,
                ThrowingObstructions = true,
                DelayBasicObstructions = true
            });
            AddObstructionIfPossible(result, wallItem);
        } 
        return result;
    }

    public override int GetDamageForTarget(Attackable target)
    {
        // Base attack plus element bonus is scaled by one minus magical defense, rounded and
        // clamped at zero before additional damage is added; for example level 1 (12) with bonus 3
        // and defense 0.2 gives 15 × 0.8 = 12.
        return Mathf.Max(0, Mathf.RoundToInt((MagicalAttack[LevelData.ChosenLevel] + LevelData.ActivePlayer.GetElementBonus(Element))
                                             * (1 -target.GetMagicalDefense())))
               + GetAdditionalDamage(target); 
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
        Vector3 targetPosition;
        // Without targets the projectile aims one unit above the center of the reached block.
        if (targets == null || targets.Count <= 0)
        {
            targetPosition = _projectileTargetBlock.GetCenterPosition(true, LevelData.ActivePlayer);
            targetPosition.y += 1;
        }
        else
        {
            // With targets it aims at the first target's hit position; the others are all hit
            // together on impact.
            targetPosition = targets[0].GetHitPosition();
        }

        Projectile projectile = ((SmoothTools)Instantiate(ProjectilePrefab, LevelData.GetProjectileSourcePosition(), LevelData.GetProjectileSourceRotation(targetPosition))).GetComponent<Projectile>();
        projectile.transform.SetParent(null);
        projectile.SetTargetPosition(targetPosition);
        
        ParticleSystemAutoDestroy autoDestroy = projectile.GetComponent<ParticleSystemAutoDestroy>();
        if (autoDestroy)
        {
            autoDestroy.Trigger();
        }
        
        // The listener keeps the same list and ends the turn itself, so this coroutine does not.
        projectile.AddImpactListener(new ImpactListener(LevelData, targets));
    }

    public class ImpactListener : Projectile.IImpactListener
    {
        private LevelData LevelData;
        private List<Attackable> _targets;

        public ImpactListener(LevelData levelData, List<Attackable> targets)
        {
            LevelData = levelData;
            _targets = targets;
        }
        
        public void OnImpact()
        {
            // Each target's collider is switched off just before its scheduled damage is applied.
            for (int i = 0; i < _targets.Count; i++)
            {
                Attackable target = _targets[i];
                target.SwitchCollider(false);
                target.HandleScheduledDamage();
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
    }
}
