/*
 * An enemy that never fights directly: it clears any fight target on each update, cannot hit
 * anything and sends incoming damage back to its attacker. It treats only the feeding blocks of
 * open glowing sphere spears as safe, so FindSafeDistance sends it to the nearest such block
 * within SpearsRange. IsBlockSafe also records the spear under its current block. Once there and
 * facing that spear it triggers Attack, and Eat closes the spear. Results of IsBlockSafe are
 * cached per block in CachedSafeBlocks.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu ("Seven Mages/Game/Medusa")]
public class Medusa : Enemy
{
	public int SpearsRange = 10;
	/// <summary>
	/// Reflected damage is ScheduledDamage times this value; the default 2 turns 7 into 14.
	/// </summary>
	public float BackfireMultiplier = 2;

	private GlowingSphereSpear _currentSpear;

	public override void ManualUpdate()
	{
		if(FightTarget)
		{
			// Cleared before the base update so the base logic always runs with no fight target.
			FightTarget = null;
		}

		base.ManualUpdate();
	}

	public override bool CanExecuteSpecialAction()
	{
		// _currentSpear is the spear whose feeding block is the current block, as set by
		// IsBlockSafe.
		return IsInSafeDistance() && LevelData.IsInFrontOfMe(transform, _currentSpear.transform.position);
	}

	protected override void ExecuteSpecialAction()
	{
		// Skips the attack if the spear was closed after the Medusa reached it.
		if (!_currentSpear.IsOpenOrMoved)
		{
			return;
		}

		TriggerAnimator("Attack");
	}

	public void Eat()
	{
		if (!_currentSpear)
		{
			return;
		}

		// IsBlockSafe counts only open spears' blocks as safe, so a closed spear no longer marks
		// its block as safe.
		_currentSpear.IsOpenOrMoved = false;
		_currentSpear.FixOpenOrMoved();
	}

	public override void FindFightTarget(bool overrideTimeout)
	{
	}

	public override bool CanHitAnyTarget()
	{
		return false;
	}

	public override bool CanHitFightTarget(bool requireFacing)
	{
		return false;
	}

	protected override bool CanHitChosenTarget(Attackable target, bool requireFacing)
	{
		return false;
	}

	protected override void DistributeDamage()
	{
	}

	protected override void ScheduleTargetDamage(Attackable fightTarget)
	{
	}

	protected override void React()
	{
	}

	public override bool HandleScheduledDamage()
	{
		if (LastAttacker != null)
		{
			// The attacker takes the multiplied damage and handles it at once, while this enemy's
			// own scheduled damage is dropped and false is returned.
			LastAttacker.SetScheduledDamage(this, Mathf.RoundToInt(ScheduledDamage * BackfireMultiplier));
			LastAttacker.HandleScheduledDamage();
		}
		ScheduledDamage = 0;
		return false;
	}

	protected override bool IsBlockSafe(BuildingBlock buildingBlock, bool mustBeEmpty, bool validatePath)
	{
		if (!buildingBlock)
		{
			return false;
		}

		bool cachedSafe;
		// Every outcome below is stored, so a block is evaluated at most once while the cache
		// holds it.
		if (CachedSafeBlocks.TryGetValue(buildingBlock, out cachedSafe))
		{
			return cachedSafe;
		}
		bool safeArea = false;

		// If it's not the case that a glowing sphere stands on that block, return unsafe
		for (int i = 0; i < LevelData.Spears.Count; i++)
		{
			GlowingSphereSpear spear = LevelData.Spears[i];
			if (!spear)
			{
				continue;
			}

			spear.CheckDependencies();
			// The loop continues after a match, so if several open spears feed the current block,
			// the last one becomes _currentSpear.
			if (spear.IsOpenOrMoved && buildingBlock == spear.FeedingBlock)
			{
				if (buildingBlock == _currentBlock)
				{
					_currentSpear = spear;
				}

				safeArea = true;
			}
		}
		if (!safeArea)
		{
			CachedSafeBlocks.Add(buildingBlock, false);
			return false;
		}

		// The block must be free of walkers, claims, enemies and players, ignoring the Medusa
		// itself; open trapdoors count only when it can neither fly nor swim.
		if (mustBeEmpty && buildingBlock.GetObstruction(new BuildingBlock.ObstructionRequest()
		{
			WalkingObstructions = true,
			UseClaims = true,
			IncludeEnemies = true,
			IncludePlayers = true,
			IncludeOpenTrapdoors = !CanFly && !CanSwim,
			ItemsToExclude = new HashSet<EnvironmentItem>(){ this }
		}))
		{
			CachedSafeBlocks.Add(buildingBlock, false);
			return false;
		}

		if (validatePath)
		{
			// Fast safe-check for current block
			if (_currentBlock == buildingBlock)
			{
				CachedSafeBlocks.Add(buildingBlock, true);
				return true;
			}

			if (_safeBlockPathMap == null)
			{
				_safeBlockPathMap = new PathMap() { Owner = this, PenalizeWalls = CanFly };
			}
			// Reuses the last path when it ends at this block and is still valid from the current
			// position, lowered by the ceiling height when upside down.
			if (_safeBlockPathMap.TargetBlock == buildingBlock && _safeBlockPathMap.IsStillValid(LevelData, transform.position - (IsUpsideDown ? (Vector3.up * LevelData.LevelCeilingHeight) : Vector3.zero)))
			{
				CachedSafeBlocks.Add(buildingBlock, true);
				return true;
			}

			// Any route within LongestPathDistance counts, and the result stays in
			// _safeBlockPathMap for reuse.
			LevelData.FindPath(_currentBlock, buildingBlock, _safeBlockPathMap, LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest() { Requester = this, WalkingObstructions = true, IncludeOpenTrapdoors = !CanFly && !CanSwim, AvoidDrySpots = AvoidsDrySpots }, false, false, LongestPathDistance);

			if (_safeBlockPathMap.PathFound)
			{
				CachedSafeBlocks.Add(buildingBlock, true);
				return true;
			}
			CachedSafeBlocks.Add(buildingBlock, false);
			return false;
		}

		CachedSafeBlocks.Add(buildingBlock, true);
		return true;
	}

	protected override bool ShouldGetToSafeDistance()
	{
		return !IsInSafeDistance();
	}

	protected override BuildingBlock FindSafeDistance()
	{
		// Runs only on this enemy's frame batch and only once per frame, and otherwise returns the
		// previous answer.
		if (LevelData.CurrentFrameBatch != ExpensiveCheckBatch)
		{
			// Another one got to find it first, don't recalculate :)
			return LastSafeBlock;
		}

		if (CheckedSafeDistanceThisFrame)
		{
			return LastSafeBlock;
		}
		CheckedSafeDistanceThisFrame = true;

		// Okay, then check the last safe block first as it is fastest (in general)
		if (IsBlockSafe(LastSafeBlock, true, true))
		{
			return LastSafeBlock;
		}

		// Then check all glowing spheres
		List<SummonerBase.TargetEntry> safeTargets = new List<SummonerBase.TargetEntry>();
		HashSet<BuildingBlock> checkedBlocks = new HashSet<BuildingBlock>();
		for (int i = 0; i < LevelData.Spears.Count; i++)
		{
			GlowingSphereSpear spear = LevelData.Spears[i];
			// Example: with SpearsRange 10, spears more than 10.5 squares away are ignored.
			if (!spear || !spear.IsOpenOrMoved || Vector3.Distance(transform.position, spear.transform.position) > (SpearsRange + 0.5f) * LevelData.SquareSize)
			{
				continue;
			}

			spear.CheckDependencies();
			BuildingBlock block = spear.FeedingBlock;
			// Spears that share a feeding block are evaluated only once.
			if (!block || checkedBlocks.Contains(block))
			{
				continue;
			}
			if (IsBlockSafe(block, true, true))
			{
				safeTargets.Add(new SummonerBase.TargetEntry() { Block = block });
			}
			checkedBlocks.Add(block);
		}

		// Sorting by straight-line distance to each block centre makes the nearest safe block win,
		// and LastSafeBlock becomes null when none is found.
		safeTargets.Sort(
			delegate (SummonerBase.TargetEntry c1, SummonerBase.TargetEntry c2)
			{
				if (c1 == null || c2 == null)
				{
					return 0;
				}
				return Vector3.Distance(c1.Block.GetCenterPosition(false, null), transform.position).CompareTo(Vector3.Distance(c2.Block.GetCenterPosition(false, null), transform.position));
			}
		);
		BuildingBlock safeBlock = (safeTargets.Count > 0 ? safeTargets[0].Block : null);
		LastSafeBlock = safeBlock;
		return safeBlock;
	}

	public override bool IsAffectedBySpell(Attack spell)
	{
		// Immune to bumps and pulls, and to every water spell.
		if (spell is Bump || spell is SwirlBump || spell is LongStabAndPull || spell is SwirlPull)
		{
			return false;
		}

		if (spell && spell.Element == Attack.ElementType.Water)
		{
			return false;
		}

		return base.IsAffectedBySpell(spell);
	}

	public override bool IsFriendly(EnvironmentItem requester)
	{
		return false;
	}
}
