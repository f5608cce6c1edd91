/*
 * Fires one projectile straight ahead of the party and applies its damage when it lands.
 * GetAllTargets walks forward square by square and stores the square where the shot stops in
 * _projectileTargetBlock. UseBy marks the attack in progress, takes the targets from
 * FindTargetsAndScheduleDamage, and starts DoVisibleActionLater on GroupControls. That coroutine
 * aims at the first target or, when there is none, at a point above the stop square. The nested
 * ImpactListener applies the scheduled damage on impact and then ends the turn or clears the
 * attack in progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Single Shot", 1)]
public class SingleShot : Attack
{
    public SmoothTools ProjectilePrefab = null;
	
    /// <summary>
    /// Written by GetAllTargets and read by DoVisibleActionLater, so a target search must run
    /// before the visible action.
    /// </summary>
    private BuildingBlock _projectileTargetBlock = null;

	public override List<Attackable> GetAllTargets()
	{
		List<Attackable> newObstructions = new List<Attackable>();
		
		_projectileTargetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);

	    // The walk covers at most ten squares; a square with no block ends it at the last square
	    // reached.
	    for (int i = 1; i <= 10; i++)
	    {
	        BuildingBlock projectileBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));

            if (projectileBlock)
	        {
	            // Checks what stops a thrown item moving from the previous square into this one,
	            // with enemies and players included.
	            EnvironmentItem obstruction = projectileBlock.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest
	            {
	                Requester = this,
	                ThrowingObstructions = true,
	                IncludeEnemies = true,
                    IncludePlayers = true,
	                DelayBasicObstructions = true
	            });

	            if (obstruction)
	            {
	                // Characters are not added here; the fallback below can still pick them from
	                // the stop square's attackables.
	                if (!(obstruction is Character) && obstruction.IsAffectedBySpell(this))
	                    AddObstructionIfPossible(newObstructions, obstruction);

	                // A Middle obstruction stands inside this square, so the shot stops there; an
	                // edge obstruction keeps the previous square. Example: with squares 1 and 2
	                // clear and an obstruction on square 3, the stop square is 3 if it is Middle
	                // and 2 otherwise.
	                if (obstruction.Direction == AnchoredItem.CompassDirection.Middle)
                        _projectileTargetBlock = projectileBlock;

	                break;
	            }

	            _projectileTargetBlock = projectileBlock;

	            continue;
            }

	        break;
	    }

	    // If nothing was added, the first affected attackable in the stop square at the active
	    // player's height becomes the only target.
	    if (newObstructions.Count <= 0)
	    {
	        List<Attackable> attackables = LevelDataDependent.LevelData.GetBlockAttackables(_projectileTargetBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y, false, false);

	        for (int i = 0; i < attackables.Count; i++)
	        {
	            Attackable obstruction = attackables[i];

	            if (newObstructions.Contains(obstruction))
	                continue;

	            if (obstruction && obstruction.IsAffectedBySpell(this))
	            {
	                newObstructions.Add(obstruction);
	                break;
	            }
	        }
        }

	    // Last fallback: the stop square's wall item on the side the party faces, with the side
	    // derived from the party's yaw.
	    if (newObstructions.Count <= 0)
	        AddObstructionIfPossible(newObstructions, _projectileTargetBlock.CheckWallItems(LevelDataDependent.LevelData.AngleToDirection(LevelDataDependent.LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest
	        {
	            Requester = this,
	            WalkingObstructions = true,
	            ThrowingObstructions = true,
                DelayBasicObstructions = true
	        }));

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

        List<Attackable> attackTargets = FindTargetsAndScheduleDamage();

        // Damage is only scheduled at this point; the impact listener applies it when the
        // projectile lands.
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, attackTargets));

		return true;
	}

	public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
	{
		yield return new WaitForSeconds(actionDelay);
		
		Vector3 targetPosition;

	    if (targets == null || targets.Count <= 0)
	        targetPosition = _projectileTargetBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer) + Vector3.up;
	    else
	        targetPosition = targets[0].GetHitPosition();

		Projectile projectile = ((SmoothTools)Instantiate(ProjectilePrefab, LevelDataDependent.LevelData.GetProjectileSourcePosition(), LevelDataDependent.LevelData.GetProjectileSourceRotation(targetPosition))).GetComponent<Projectile>();
		projectile.transform.SetParent(null);
		
		projectile.SetTargetPosition(targetPosition);
		LevelDataDependent.LevelData.FlameProjectileIfPossible(projectile);

		projectile.AddImpactListener(new ImpactListener(LevelDataDependent.LevelData, targets));
	}

    /// <summary>
    /// Applies each stored target's scheduled damage, then calls FinishTurn in fight mode or clears
    /// AttackInProgress otherwise.
    /// </summary>
    public class ImpactListener : Projectile.IImpactListener
    {
        private LevelData LevelData = null;

        private List<Attackable> _targets = null;

        public ImpactListener(LevelData levelData, List<Attackable> targets)
        {
            LevelData = levelData;
            _targets = targets;
        }

        public void OnImpact()
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                Attackable target = _targets[i];
                target.HandleScheduledDamage();
            }

            if (LevelData.CastedInFightMode)
                LevelData.FinishTurn();
            else
                LevelData.AttackInProgress = null;
        }
    }
}
