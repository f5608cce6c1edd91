using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Spell that can hit multiple targets, not necessarily in a straight line.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Wandering Shot", 1)]
public class WanderingShot : Attack
{
	public SmoothTools ProjectilePrefab;
	/// <summary>
	/// Indexed by LevelData.ChosenLevel. It caps the number of distinct targets per cast: level 0
	/// hits 2. A level past the end of the array throws.
	/// </summary>
	public int[] TargetsToHit = {2, 3, 4};
	
	private BuildingBlock _projectileTargetBlock;
	/// <summary>
	/// Set in DoVisibleActionLater and cleared after the first NavigateToNextTarget. While set, the
	/// leg aims at the square ahead of the group.
	/// </summary>
	private bool _firstTarget = true;
	
	[HideInInspector]
	public Projectile Projectile;
	
	#region EnemiesInfo
	private List<Enemy> _sortedEnemies = new List<Enemy>();
	/// <summary>
	/// Each item is hit at most once per cast. The list is cleared in UseBy.
	/// </summary>
	private HashSet<EnvironmentItem> _hitList = new HashSet<EnvironmentItem>();
	private ImpactListener _impactListener;
	private int _enemiesIndex;
	#endregion EnemiesInfo
	
	public override List<Attackable> GetAllTargets()
	{
		var result = new List<Attackable>();
		
		// The projectile's current block. If no new target block is found this stays unchanged and
		// the projectile is marked to be destroyed.
		_projectileTargetBlock = LevelData.GetBlockByCoordinates(Projectile.transform.position);
		var previousBlock = _projectileTargetBlock;
		BuildingBlock nextBlock = null;
		
		// First, the block in front of the group.
		if (_firstTarget)
		{
			// Something between corridors and rooms, so that we have a decent pathfinding for displaced players.
			// Since we test ahead of time, it shouldn't really matter.
			nextBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
		}
		// Then, get based on the target we identified.
		else
		{
			// On later legs the enemies are re-sorted by distance from the projectile. The first
			// leg uses the list sorted in UseBy.
			_sortedEnemies.Clear();
			for (var i = 0; i < LevelData.Enemies.Count; i++)
			{
				var enemy = LevelData.Enemies[i];
				// Only enemies on the active player's floor are candidates.
				if (!enemy || enemy.FloorNumber != LevelData.ActivePlayer.FloorNumber)
				{
					continue;
				}
				_sortedEnemies.Add(enemy);
			}
			_sortedEnemies.Sort((c1, c2) => {
				if (c1 == null || c2 == null)
				{
					return 0;
				}
				return Vector3.Distance(c1.transform.position, Projectile.transform.position).CompareTo(Vector3.Distance(c2.transform.position, Projectile.transform.position));
			});
			_enemiesIndex = 0;
		}
		
		var finished = false;
		while (!finished)
		{
			// We try to find the path, and use the parameter #4 to tell the programm that we are just projecting spells.
			if (nextBlock && nextBlock.FloorNumber == LevelData.ActivePlayer.FloorNumber)
			{
				EnvironmentItem target = nextBlock.GetObstruction(new BuildingBlock.ObstructionRequest {
				    Requester = this,
				    ThrowingObstructions = true,
				    IncludeEnemies = true,
				    IncludePlayers = true,
				    IncludeHiddenEnemies = true,
				    DelayBasicObstructions = true
				});
				
				// The target must be new to this cast and affected by the spell.
				if (target && !_hitList.Contains(target) && target.IsAffectedBySpell(this))
				{
					// We test this in a cheap way.
					// The AI is the only one to actually locate the path properly (performance issues though).
					LevelData.FindPath(previousBlock, nextBlock, Projectile.PathMap, LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest {
					    Requester = this,
					    ThrowingObstructions = true,
					    DelayBasicObstructions = true
					}, true, false, 6);
					
					if (Projectile.PathMap.PathFound)
					{
						AddObstructionIfPossible(result, target);
						_hitList.Add(target);
						finished = true;
						_projectileTargetBlock = nextBlock;
					}
				}
			}
			
			// We aren't done yet, and only if we have targets to hit then.
			// We also store the target block, so that we know where to stop once no more targets are left.
			if (!finished && _hitList.Count < TargetsToHit[LevelData.ChosenLevel])
			{
				// Advances through the sorted enemies in order and stops once the list is
				// exhausted.
				if (_enemiesIndex < _sortedEnemies.Count)
				{
					// Get the next target.
					var enemy = _sortedEnemies[_enemiesIndex];
					if (enemy)
					{
						nextBlock = LevelData.GetBlockByCoordinates(enemy.transform.position);
					}
					_enemiesIndex++;
				}
				else
				{
					break;
				}
			}
		}
		
		// We stop once we hit our target.
		Projectile.DestroyOnImpact = (previousBlock == _projectileTargetBlock || result.Count <= 0 || !(_hitList.Count < TargetsToHit[LevelData.ChosenLevel]));
		
		return result;
	}
	
	public override int GetDamageForTarget(Attackable target)
	{
		return CalculatePhysicalDamage(target) + GetAdditionalDamage(target);
	}
	
	public override bool UseBy(PlayerCharacter player)
	{
		if (!base.UseBy(player))
		{
			return false;
		}
		
		// The first GetAllTargets call does not re-sort, so this ordering from the square ahead of
		// the group drives the first leg.
		_sortedEnemies.Clear();
		for (var i = 0; i < LevelData.Enemies.Count; i++)
		{
			var enemy = LevelData.Enemies[i];
			if (!enemy || enemy.FloorNumber != LevelData.ActivePlayer.FloorNumber)
			{
				continue;
			}
			_sortedEnemies.Add(enemy);
		}
		var forwardCoordinates = LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize);
		_sortedEnemies.Sort((c1, c2) => {
			if (c1 == null || c2 == null)
			{
				return 0;
			}
			return Vector3.Distance(c1.transform.position, forwardCoordinates).CompareTo(Vector3.Distance(c2.transform.position, forwardCoordinates));
		});
		_hitList.Clear();
		_enemiesIndex = 0;
		
		// Cleared in OnImpact when the cast ends outside fight mode. In fight mode FinishTurn is
		// called instead.
		LevelData.AttackInProgress = this;
		LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, null));
		
		return true;
	}
	
	public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
	{
		yield return new WaitForSeconds(actionDelay);
		
		// Since this attack is done through singularly accessible moves, it only makes sense to remove the previous projectile as soon as another one appears.
		if (Projectile)
		{
			Destroy(Projectile.gameObject);
		}
		
		// Create it, and track it.
		Projectile = ((SmoothTools) Instantiate(ProjectilePrefab, LevelData.GetProjectileSourcePosition(), LevelData.GroupControls.transform.rotation)).GetComponent<Projectile>();
		Projectile.transform.SetParent(null);
		LevelData.FlameProjectileIfPossible(Projectile);
		_impactListener = new ImpactListener(LevelData, this);
		Projectile.AddImpactListener(_impactListener);
		// Must be set before NavigateToNextTarget, which reads it to aim ahead of the group and to
		// snap the rotation.
		_firstTarget = true;
		
		// And refresh the navigation.
		NavigateToNextTarget();
	}
	
	// Since we need to reevaluate the targets after each impact, and also reevaluate the movement, we put it in a separate method.
	private void NavigateToNextTarget()
	{
		var targets = FindTargetsAndScheduleDamage();
		
		// Final destination in case there is no block in between.
		Vector3 blockPosition;
		// Considered as empty.
		if (targets == null || targets.Count <= 0)
		{
			// Stuff already hit can be considered as empty, we don't display any special effect for it.
			if (_firstTarget)
			{
				blockPosition = LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize) + Vector3.up;
			}
			// Show where the projectile actually hits, if nothing else it's hit and nothing special is related to it then.
			else
			{
				blockPosition = _projectileTargetBlock.GetCenterPosition(true, LevelData.ActivePlayer) + Vector3.up;
			}
		}
		// Show where the projectile actually hits, if nothing else it's hit and nothing special is related to it then.
		else
		{
			blockPosition = targets[0].GetHitPosition();
		}
		
		// As usual, track down the path.
		Projectile.UpdateCoordinates();
		// The path map is indexed by the projectile's grid cell. Each step targets the next path
		// block at the hit height.
		var pathBlock = Projectile.PathMap.Blocks[Projectile.GridX, Projectile.GridZ];
		var nextBlock = pathBlock == null ? null : pathBlock.NextBlockOnPath;
		if (nextBlock != null)
		{
			var nextPosition = LevelData.GetBlockByAnchor(Projectile.FloorNumber, nextBlock.GridX, nextBlock.GridZ).GetCenterPosition(true, LevelData.ActivePlayer);
			Projectile.SetTargetPosition(new Vector3(nextPosition.x, blockPosition.y, nextPosition.z));
		}
		else
		{
			Projectile.SetTargetPosition(blockPosition);
		}
		
		// In both cases we need to update the rotation, each and every time.
		var targetRotation = Quaternion.LookRotation(Projectile.transform.position - Projectile.TargetTransform.position);
		Projectile.SetTargetRotation(targetRotation);
		
		// And the first calculation must be immediate, of course.
		if (_firstTarget)
		{
			// The first leg starts already facing its target rotation.
			Projectile.transform.rotation = Projectile.TargetTransform.rotation;
			_firstTarget = false;
		}
		
		// Hits are reevaluated.
		_impactListener.UpdateTargets(targets);
	}
	
	// For when the projectile hits.
	public class ImpactListener : Projectile.IImpactListener
	{
		private LevelData LevelData;
		private WanderingShot _wanderingShot;
		private List<Attackable> _targets = new List<Attackable>();
		
		public ImpactListener(LevelData levelData, WanderingShot wanderingShot)
		{
			LevelData = levelData;
			_wanderingShot = wanderingShot;
		}
		
		public void UpdateTargets(List<Attackable> targets)
		{
			_targets.Clear();
			_targets.AddRange(targets);
		}
		
		public void OnImpact()
		{
			// We simulate the whole spell at the same time, only depending on the exact impact position of the projectile.
			for (var i = 0; i < _targets.Count; i++)
			{
				var target = _targets[i];
				// Damage scheduled for this leg is applied at impact.
				target.HandleScheduledDamage();
			}
			
			// Either ends the cast or flies on to the next target.
			if (_wanderingShot.Projectile.DestroyOnImpact)
			{
				// Wrap up the turn if needed.
				if (LevelData.CastedInFightMode)
				{
					LevelData.FinishTurn(1);
				}
				else
				{
					LevelData.AttackInProgress = null;
				}
			}
			else
			{
				// We continue our route.
				_wanderingShot.NavigateToNextTarget();
			}
		}
	}
}
