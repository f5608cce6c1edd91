/*
 * Spins the party in place and strikes the square ahead once per facing. GetAllTargets looks one
 * square forward, or at a wall on the facing side when that square has no block. UseBy starts
 * DoVisibleActionLater with no targets. Each strike plays the weapon animation, asks
 * GetFirstTarget under the current rotation, applies damage at once and then turns the group. User
 * input stays blocked for the whole spin.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Swirl", 1)]
public class Swirl : Attack
{
    public AudioClip Sound = null;

    /// <summary>
    /// Indexed by strike number, so it needs at least ChosenLevel + 2 names (four for level 2).
    /// </summary>
    public List<string> AnimationNames = new List<string>(4);
    
	public override List<Attackable> GetAllTargets()
	{
        List<Attackable> newObstructions = new List<Attackable>();
        
        BuildingBlock targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        BuildingBlock projectileBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));

        // When a block lies ahead, this asks what obstructs a throw into it from the party's
        // square; otherwise it checks the party block's wall item on the facing side.
        EnvironmentItem obstruction = projectileBlock ? projectileBlock.GetObstructionFrom(targetBlock, new BuildingBlock.ObstructionRequest
        {
	        Requester = this,
	        ThrowingObstructions = true,
	        IncludeEnemies = true,
            IncludePlayers = true,
            DelayBasicObstructions = true
        }) : targetBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest
        {
	        Requester = this,
	        WalkingObstructions = true,
	        ThrowingObstructions = true,
            DelayBasicObstructions = true
        });

        if (obstruction && obstruction.IsAffectedBySpell(this))
            AddObstructionIfPossible(newObstructions, obstruction);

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

        // Runs ChosenLevel + 2 strikes, and the turns after strikes 0 to ChosenLevel give these
        // facings: level 0 strikes at 0 and -90; level 1 at 0, -90 and -270, because the -180 turn
        // skips the rear; level 2 at 0, -90, -180 and -270.
        for (int i = 0; i <= LevelDataDependent.LevelData.ChosenLevel + 1; i++)
        {
            float realDelay = 0f;

            if (LevelDataDependent.LevelData.ManeuverAnimator && LevelDataDependent.LevelData.ActiveWeapon)
                realDelay = LevelDataDependent.LevelData.ManeuverAnimator.PlayAnimationWithItem(AnimationNames[i], Sound, LevelDataDependent.LevelData.ActiveWeapon)*0.4f;
			
			yield return new WaitForSeconds(realDelay);

            Attackable target = GetFirstTarget();

            if (target)
            {
                // Damage is scheduled and handled straight away, with no projectile in between.
                target.SetScheduledDamage(LevelDataDependent.LevelData.ActivePlayer, GetDamageForTarget(target));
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
