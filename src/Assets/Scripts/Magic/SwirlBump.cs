/*
 * Spins the party and hits everything in the square ahead on each facing. A hit character is
 * knocked one square further back when that square is free. GetAllTargets collects the targets of
 * the current facing and records the knock-back destination in _bumpTargetBlock.
 * DoVisibleActionLater runs GetAllTargets again after every turn, so each facing gets fresh
 * targets and a fresh destination. It applies damage at once and turns the group between strikes
 * while input is blocked.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Swirl bump", 1)]
public class SwirlBump : Attack
{
    public string AnimationName;
    public AudioClip Sound = null;
    
    /// <summary>
    /// The square two ahead that hit characters are pushed into; it is null when that square is
    /// blocked or missing, which turns the push off.
    /// </summary>
    private BuildingBlock _bumpTargetBlock = null;

	public override List<Attackable> GetAllTargets()
	{
        List<Attackable> newObstructions = new List<Attackable>();
        
        // Reset on every call, so a destination found on an earlier facing never carries over.
        _bumpTargetBlock = null;

        BuildingBlock targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        BuildingBlock projectileBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
        BuildingBlock futureBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * 2f * LevelData.SquareSize));

        if (projectileBlock)
        {
	        EnvironmentItem oItem = projectileBlock.GetObstructionFrom(targetBlock, new BuildingBlock.ObstructionRequest
	        {
		        Requester = this,
		        ThrowingObstructions = true,
		        IncludeEnemies = true,
                IncludePlayers = true,
		        DelayBasicObstructions = true
	        });

            if (oItem && oItem.IsAffectedBySpell(this))
	            AddObstructionIfPossible(newObstructions, oItem);

	        // Every affected attackable in the square at the player's height is added, not just
	        // the first; Contains skips the one already added from the obstruction check.
	        List<Attackable> attackables = LevelDataDependent.LevelData.GetBlockAttackables(projectileBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y, false, false);

	        for (int i = 0; i < attackables.Count; i++)
	        {
	            Attackable obstruction = attackables[i];

	            if (newObstructions.Contains(obstruction))
	                continue;

	            if (obstruction && obstruction.IsAffectedBySpell(this))
	                newObstructions.Add(obstruction);
	        }

	        if (futureBlock)
	        {
		        // A walking check from square one into square two that counts claims, enemies and
		        // players; only a free path makes square two the destination.
		        EnvironmentItem nextItem = futureBlock.GetObstructionFrom(projectileBlock, new BuildingBlock.ObstructionRequest
		        {
			        Requester = this,
			        WalkingObstructions = true,
			        UseClaims = true,
			        IncludeEnemies = true,
                    IncludePlayers = true,
			        DelayBasicObstructions = true
		        });

		        if (nextItem == null)
			        _bumpTargetBlock = futureBlock;
	        }
        }
        else
        {
	        // With no block ahead, only a wall item of the party's own block on the facing side
	        // can be hit, and nothing is pushed.
	        EnvironmentItem wallItem = targetBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest
	        {
		        WalkingObstructions = true,
		        ThrowingObstructions = true,
		        DelayBasicObstructions = true
	        });

	        if (wallItem && wallItem.IsAffectedBySpell(this))
		        AddObstructionIfPossible(newObstructions, wallItem);
        }

        return newObstructions;
    }

    public override int GetDamageForTarget(Attackable target)
    {
        return CalculatePhysicalDamage(target) + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
	    if (!base.UseBy(player))
		    return false;

	    LevelDataDependent.LevelData.AttackInProgress = this;
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, null));
		
		return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;

        // Runs ChosenLevel + 2 strikes with the same turn pattern as Swirl; at level 1 the turns
        // are -90 and then -180, so the rear facing is skipped.
        for (int i = 0; i <= LevelDataDependent.LevelData.ChosenLevel + 1; i++)
        {
            float realDelay = 0f;

            if (LevelDataDependent.LevelData.ManeuverAnimator && LevelDataDependent.LevelData.ActiveWeapon)
                realDelay = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, LevelDataDependent.LevelData.ActiveWeapon)*0.4f;
			
			yield return new WaitForSeconds(realDelay);

            // Targets are recomputed after each rotation instead of coming from the parameter,
            // which UseBy passes as null.
            List<Attackable> localTargets = GetAllTargets();

            for (int j = 0; j < localTargets.Count; j++)
            {
                Attackable target = localTargets[j];

                if (!target)
                    continue;

                target.SetScheduledDamage(LevelDataDependent.LevelData.ActivePlayer, GetDamageForTarget(target));

                // Characters get a forced hit animation and slide to the centre of the bump
                // square, while other targets only take damage; every character in the list is
                // sent to the same square.
                if (target is Character && _bumpTargetBlock)
                {
	                target.ForcedHitAnimation = true;
					
	                target.SmoothingEnabled = true;
	                target.AnimatePosition = true;
	                target.SetTargetPosition(_bumpTargetBlock.GetCenterPosition(true, target));
                }

                // Damage is handled after the slide has been started.
                target.HandleScheduledDamage();
            }

            if (i <= LevelDataDependent.LevelData.ChosenLevel)
            {
				yield return new WaitForSeconds(0.2f);

                switch (i)
                {
                    case 0:
                    case 2:
                        LevelDataDependent.LevelData.GroupControls.RotateBy(-90f);
						
						break;
					
                    case 1:
						if (LevelDataDependent.LevelData.ChosenLevel == 1)
							LevelDataDependent.LevelData.GroupControls.RotateBy(-180f);
						else
							LevelDataDependent.LevelData.GroupControls.RotateBy(-90f);
						
						break;
				}
            }

            yield return new WaitForSeconds(0.5f);
        }

        LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn();
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
	}
}
