/*
 * Spins the party, and each strike drags a character from two squares ahead into the free square
 * just in front. GetAllTargets looks up to two squares forward, filters what it finds, and records
 * the pull destination in _pullTargetBlock. DoVisibleActionLater detaches the weapons and blocks
 * input first. For each facing it zooms the camera toward the square ahead, plays the animation,
 * damages the first target and starts the pull, then resets the camera and turns the group. After
 * all strikes it restores input and ends the turn or clears the attack in progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Swirl pull", 1)]
public class SwirlPull : Attack
{
    public string AnimationName;
    public AudioClip Sound = null;
	
    /// <summary>
    /// The square one ahead where a pulled character lands; it stays null unless square two exists
    /// and nothing blocks walking from square two into square one.
    /// </summary>
    private BuildingBlock _pullTargetBlock = null;

	public override List<Attackable> GetAllTargets()
	{
        List<Attackable> newObstructions = new List<Attackable>();
        
        _pullTargetBlock = null;

        BuildingBlock targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);

	    // At i = 1 the adjacent square is checked and at i = 2 the next one; targetBlock moves
	    // forward each time, so every check starts from the previous square.
	    for (int i = 1; i <= 2; i++)
	    {
		    BuildingBlock projectileBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));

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

		        // Only non-character attackables are taken from the obstruction check; characters
		        // can only come from the square's attackables further down.
		        if (oItem is Attackable && !(oItem is Character) && oItem.IsAffectedBySpell(this))
			        AddObstructionIfPossible(newObstructions, oItem);

                // By this point targetBlock is square one, so this is a reverse walking check from
                // square two into square one that counts claims, enemies and players.
                if (i == 2)
		        {
			        EnvironmentItem nextItem = targetBlock.GetObstructionFrom(projectileBlock, new BuildingBlock.ObstructionRequest
			        {
				        Requester = this,
				        WalkingObstructions = true,
				        UseClaims = true,
				        IncludeEnemies = true,
                        IncludePlayers = true,
				        DelayBasicObstructions = true
			        });

			        if (nextItem == null)
				        _pullTargetBlock = targetBlock;
		        }
		
				// Wall may be hidden by other wall on the way so if there is one on the way, clear all other obstructions:
				
		        bool wallFound = false;
		
		        // Example: if a wall and a non-wall item were both collected, only the wall is
		        // kept.
		        for (int j = 0; j < newObstructions.Count; j++)
		        {
			        Attackable wallObstruction = newObstructions[j];
			
			        if (wallObstruction.Type == EnvironmentItem.ItemType.Wall)
			        {
						wallFound = true;
						
				        break;
			        }
		        }
		
		        if (wallFound)
		        {
			        for (int j = newObstructions.Count - 1; j >= 0; j--)
			        {
				        Attackable nonWallObstruction = newObstructions[j];
				
				        if (nonWallObstruction.Type != EnvironmentItem.ItemType.Wall)
					        newObstructions.RemoveAt(j);
			        }
		        }
		
		        // This fallback runs only while nothing has been collected and adds the first
		        // affected attackable in this square. Anything found at i = 1 blocks the fallback
		        // at i = 2, so a character two squares away is targeted only when square one
		        // yields nothing.
		        if (newObstructions.Count <= 0)
		        {
			        List<Attackable> attackables = LevelDataDependent.LevelData.GetBlockAttackables(projectileBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y, false, false);
			
			        for (int j = 0; j < attackables.Count; j++)
			        {
				        Attackable obstruction = attackables[j];
				
				        if (newObstructions.Contains(obstruction))
					        continue;
					
				        if (obstruction && obstruction.IsAffectedBySpell(this))
				        {
					        newObstructions.Add(obstruction);
						
					        break;
				        }
			        }
		        }

		        targetBlock = projectileBlock;

		        continue;
		    }

		    // With no block at this distance, the only candidate is a wall item of the last square
		    // reached on the facing side, and the walk ends.
		    EnvironmentItem wallItem = targetBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest
		    {
			    Requester = this,
			    WalkingObstructions = true,
			    ThrowingObstructions = true,
			    DelayBasicObstructions = true
		    });

		    if (wallItem && wallItem.IsAffectedBySpell(this))
			    AddObstructionIfPossible(newObstructions, wallItem);
				
			break;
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
	    // The weapons are detached once, before the loop, for the whole spin.
	    if (LevelDataDependent.LevelData.ManeuverAnimator)
		    LevelDataDependent.LevelData.ManeuverAnimator.DetachWeapons();

        LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;

        for (int i = 0; i <= LevelDataDependent.LevelData.ChosenLevel + 1; i++)
        {
            Vector3 forwardPosition = LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize);
			BuildingBlock nextBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(forwardPosition);
			
			// The dolly zoom aims at the centre of the square ahead, or at the raw point one
			// square forward when no block is there.
			LevelDataDependent.LevelData.GroupControls.DollyZoom.DoDollyZoom(nextBlock == null ? forwardPosition : nextBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer));
			
			LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.SetTargetPosition(LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.TargetTransform.TransformPoint(Vector3.forward * LevelData.SquareSize));

			float realActionDelay = 0f;

            if (LevelDataDependent.LevelData.ManeuverAnimator && LevelDataDependent.LevelData.ActiveWeapon)
                realActionDelay = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationName, Sound, LevelDataDependent.LevelData.ActiveWeapon, new Vector3(2f, 1f, 1f))*0.5f;
			
			yield return new WaitForSeconds(realActionDelay);

            Attackable target = GetFirstTarget();

            if (target)
            {
                target.SetScheduledDamage(LevelDataDependent.LevelData.ActivePlayer, GetDamageForTarget(target));

                // The pull relies on _pullTargetBlock matching the current facing, so it has to
                // come from a target search made after the last turn.
                if (target is Character && _pullTargetBlock)
                {
	                bool isEnemyHidden = false;
					
	                // Enemies whose PersistentData marks them as hidden still take damage but are
	                // never moved.
	                if (target is Enemy)
	                {
		                Enemy enemy = (Enemy)target;
						
		                if (enemy.PersistentData.Hidden)
			                isEnemyHidden = true;
	                }

	                if (!isEnemyHidden)
	                {
		                target.ForcedHitAnimation = true;
						
		                target.SmoothingEnabled = true;
		                target.AnimatePosition = true;
		                target.SetTargetPosition(_pullTargetBlock.GetCenterPosition(true, target));
	                }
                }

                target.HandleScheduledDamage();
            }
			
			// The camera is reset after each strike and before the 0.75 s pause, which undoes the
			// zoom and the forward shift set above.
			LevelDataDependent.LevelData.GroupControls.ResetCameraPosition(true);
            yield return new WaitForSeconds(0.75f);

            // Same turn pattern as the other swirl spells: ChosenLevel + 2 strikes, and at level 1
            // the second turn is -180.
            if (i <= LevelDataDependent.LevelData.ChosenLevel)
            {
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
		
		// The camera is reset once more after the last strike, whose reset came before its final
		// waits.
		LevelDataDependent.LevelData.GroupControls.ResetCameraPosition(true);

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn();
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
	}
}
