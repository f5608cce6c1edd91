/*
 * Provides shared summoning for enemies: a special action limited by cooldown and minion cap picks
 * a free block, plays a summon animation and spawns minions over time in a coroutine.
 * ExecuteSpecialAction sets ActionInProgress and SummonInProgress, and SummonLater clears them
 * when it ends. Spawned minions are kept in AttachedMinions and saved as ids through CreateExtras
 * and ParseExtras. When the cooldown, the cap or a lack of free blocks stops a summon, the action
 * attacks instead if it can.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Summoner Base - Use Generic Summoner instead!", 1)]


public class SummonerBase : Enemy {
	public class TargetEntry {
		public BuildingBlock Block;
		public int DesiredAngle;
	}

	[Serializable]
	public class PersistentEnemyExtras {
		[HideInInspector] public List<string> AttachedMinionsIds = new List<string>();
	}

	[HideInInspector] public PersistentEnemyExtras PersistentExtras;

	public Enemy MinionPrefab;
	/// <summary>
	/// Starts far in the past, so the cooldown check passes on the first round: RoundCounter minus
	/// -32768 exceeds any usual cooldown.
	/// </summary>
	[HideInInspector] public long LastSummonRound = short.MinValue;
	public int MaxMinions = 3;
	public int SummoningCooldown = 3;
	public int SummoningRange = 3;
	public bool SummonInFightModeOnly = true;

	public List<Enemy> AttachedMinions = new List<Enemy>();


	public List<ParticleSystemAutoDestroy> SummonerFxPrefabs = new List<ParticleSystemAutoDestroy>();
	public List<ParticleSystemAutoDestroy> SummonFxPrefabs = new List<ParticleSystemAutoDestroy>();


	public override bool CanExecuteSpecialAction() {
		if (PersistentData.Passive) return false;
		// Reads as: no target, or (SummonInFightModeOnly and not in automatic fight mode).
		if (!FightTarget || (!LevelData.FightMode || LevelData.ManualFightMode) && SummonInFightModeOnly) return false;
		// With cooldown 3, a summon in round 3 blocks rounds 4 and 5 and allows round 6.
		if (LevelData.RoundCounter - LastSummonRound < SummoningCooldown) return false;
		if (GetLivingMinionsCount() >= MaxMinions) return false;

		// Summons only from a safe distance, unless no safe spot can be reached.
		return IsInSafeDistance() || !CanGetToSafeDistance();
	}


	public override string CreateExtras() {
		// Rebuilt from the live list on each save; null or destroyed minions are dropped.
		PersistentExtras.AttachedMinionsIds.Clear();
		for (int i = 0; i < AttachedMinions.Count; i++) {
			Enemy attachedMinion = AttachedMinions[i];
			if (attachedMinion == null) continue;
			PersistentExtras.AttachedMinionsIds.Add(attachedMinion.UniqueObjectId);
		}

		return JsonConvert.SerializeObject(PersistentExtras);
	}


	public override void ParseExtras(string extras) {
		PersistentEnemyExtras deserialized = JsonConvert.DeserializeObject<PersistentEnemyExtras>(extras);
		// A payload that deserializes to null leaves the current state untouched.
		if (deserialized == null) return;
		PersistentExtras = deserialized;

		AttachedMinions.Clear();
		for (int i = 0; i < deserialized.AttachedMinionsIds.Count; i++) {
			string minionId = deserialized.AttachedMinionsIds[i];
			// Minions are resolved by id from the level, so they must already be loaded; unknown
			// ids are skipped.
			Enemy enemy = LevelData.GetAttackableById(minionId) as Enemy;
			if (enemy == null) continue;
			if (!AttachedMinions.Contains(enemy)) AttachedMinions.Add(enemy);
		}
	}


	protected int GetLivingMinionsCount() {
		int aliveMinions = 0;
		// Walks backwards so dead or destroyed minions can be removed in place while counting; the
		// list is pruned as a side effect.
		for (int i = AttachedMinions.Count - 1; i >= 0; i--) {
			Enemy minion = AttachedMinions[i];
			if (minion && minion.GetHealth() > 0) {
				aliveMinions++;
			}
			else AttachedMinions.RemoveAt(i);
		}

		return aliveMinions;
	}


	protected override void ExecuteSpecialAction() {
		if (!FightTarget) return;
		if (SummonInFightModeOnly && (!LevelData.FightMode || LevelData.ManualFightMode)) return;
		if (LevelData.RoundCounter - LastSummonRound < SummoningCooldown) {
			if (CanHitAnyTarget()) AttackFightTarget();
			return;
		}

		if (GetLivingMinionsCount() >= MaxMinions) {
			if (CanHitAnyTarget()) AttackFightTarget();
			return;
		}


		TargetEntry targetEntry = FindSummonTargetBlock();
		if (targetEntry != null) {
			// Both flags are set before the coroutine starts and cleared at its end.
			ActionInProgress = true;
			SummonInProgress = true;
			
			TriggerAnimator("Summon");
			LastSummonRound = LevelData.RoundCounter;
			FightActionUsed = true;
			StartCoroutine(SummonLater());
			LevelData.FightMode = true;
		}
		else if (CanHitAnyTarget()) {
			AttackFightTarget();
		}
	}


	protected virtual TargetEntry FindSummonTargetBlock() {
		List<TargetEntry> safeTargets = new List<TargetEntry>();
		HashSet<BuildingBlock> checkedBlocks = new HashSet<BuildingBlock>();

		List<BuildingBlock> checkBlocks = LevelData.GetSquareRangeFrom(_currentBlock, SummoningRange);
		for (int index = 0; index < checkBlocks.Count; index++) {
			BuildingBlock rangeBlock = checkBlocks[index];
			if (rangeBlock == null) continue;
			if (rangeBlock.IsAbbys) continue;
			if (checkedBlocks.Contains(rangeBlock)) continue;

			if (!rangeBlock.GetObstruction(new BuildingBlock.ObstructionRequest {
				WalkingObstructions = true,
				UseClaims = true,
				IncludeEnemies = true,
				IncludePlayers = true,
				IncludeOpenTrapdoors = !CanFly && !CanSwim
			})) {
				safeTargets.Add(new TargetEntry {
					Block = rangeBlock,
					DesiredAngle = Mathf.RoundToInt((float)LevelData.Random.Next(0, 4)) * 90
				});
			}

			checkedBlocks.Add(rangeBlock);
		}

		Vector3 targetPosition = FightTarget ? FightTarget.transform.position : LevelData.ActivePlayer.GetRealPosition();
		// Same ordering as in Slaver: the block with the lowest summed distance to the target and
		// to the summoner comes first.
		safeTargets.Sort(delegate(TargetEntry c1, TargetEntry c2) {
			if (c1 == null || c2 == null) return 0;
			float dist1 = Vector3.Distance(c1.Block.GetCenterPosition(), targetPosition) + Vector3.Distance(c1.Block.GetCenterPosition(), transform.position);
			float dist2 = Vector3.Distance(c2.Block.GetCenterPosition(), targetPosition) + Vector3.Distance(c2.Block.GetCenterPosition(), transform.position);
			return dist1.CompareTo(dist2);
		});

		return safeTargets.Count > 0 ? safeTargets[0] : null;
	}


	protected virtual IEnumerator SummonLater() {
		// Recounted here because minions may have died since the check in ExecuteSpecialAction.
		int maxToSummon = MaxMinions - GetLivingMinionsCount();
		if (maxToSummon > 0) {
			for (int i = 0; i < SummonerFxPrefabs.Count; i++) {
				ParticleSystemAutoDestroy fxPrefab = SummonerFxPrefabs[i];
				if (!fxPrefab) {
					continue;
				}

				ParticleSystemAutoDestroy fxInstance = Instantiate(fxPrefab, transform.position, transform.rotation) as ParticleSystemAutoDestroy;
				fxInstance.Trigger();
			}

			yield return new WaitForSeconds(2f);

			// Next(1, maxToSummon + 1) draws 1 to maxToSummon; with two free slots, one or two
			// minions are summoned.
			int summonTargetCount = Mathf.RoundToInt((float)LevelData.Random.Next(1, maxToSummon + 1));
			int summonCount = 0;
			while (summonCount < summonTargetCount) {
				// A fresh block is searched for each minion; if none is free, the loop ends early
				// with fewer minions.
				TargetEntry targetEntry = FindSummonTargetBlock();
				if (targetEntry == null) {
					break;
				}

				for (int i = 0; i < SummonFxPrefabs.Count; i++) {
					ParticleSystemAutoDestroy fxPrefab = SummonFxPrefabs[i];
					if (!fxPrefab) {
						continue;
					}

					ParticleSystemAutoDestroy fxInstance = Instantiate(fxPrefab, targetEntry.Block.GetCenterPosition(true, this), Quaternion.Euler(0f, targetEntry.DesiredAngle, 0f)) as ParticleSystemAutoDestroy;
					fxInstance.Trigger();
				}

				Enemy summon = Instantiate(MinionPrefab, targetEntry.Block.GetCenterPosition(true, this), LevelData.GroupControls.transform.rotation);
				summon.transform.rotation = Quaternion.Euler(0f, targetEntry.DesiredAngle, 0f);
				summon.SetTargetRotation(summon.transform.rotation);
				summon.UniqueObjectId = Guid.NewGuid().ToString();
				summon.OnEnable();
				summon.FixForcedMovement();
				if (!AttachedMinions.Contains(summon)) AttachedMinions.Add(summon);

				summon.name += "_" + summonCount;
				// The minion inherits the summoner's move counter, then gains one fight-order
				// entry and one counter step for each of its turns.
				summon.PersistentData.MoveCounter = PersistentData.MoveCounter;
				// Renderers stay hidden for one frame after spawning, then are shown again.
				summon.ToggleRenderers(false);
				yield return new WaitForEndOfFrame();
				summon.ToggleRenderers(true);
				for (int i = 0; i < summon.Turns; i++) {
					LevelData.FightOrderEntries.Add(new FightOrderEntry {
						Fighter = summon
					});
					summon.PersistentData.MoveCounter++;
				}

				LevelData.CheckFightOrder();
				LevelData.UpdateButtons();

				if (LevelData && LevelData.VillageSiege) {
					LevelData.VillageSiege.OnEnemyAdded(summon);
				}

				summonCount++;
			}
		}

		// Also reached when no slot was free, so the flags are released in that case too.
		SummonInProgress = false;
		ActionInProgress = false;
	}


	protected override bool AvoidsCloseAttack() {
		return true;
	}
}
