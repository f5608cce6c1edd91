/*
 * Runs the level's turn-based fights and the per-round and per-step world updates.
 * CalculateFightOrder builds FightOrderEntries, one entry per turn, sorted by a randomized speed
 * score. GetCurrentFighter reads the entry at FightOrderIndex and caches it for the frame.
 * FinishTurn and FinishTurnLater either advance the index or start a new round, then hand control
 * to HandleNewFighter and CheckFightMode. CheckFightMode ends fight mode only when
 * FindFightingEnemy fails twice, one second apart. The same class also places party members on a
 * block, refreshes step-triggered items, tracks enemy discovery levels and keeps music players in
 * sync.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class LevelData : MonoBehaviour
{
	// distributes the passed player members to distribution points around the passed block's center.
	public void DistributeBlockMembers(BuildingBlock block, MonoBehaviour requester, int groupToExclude)
	{
		// A null block leaves every member where it is.
		if (block == null)
		{
			return;
		}

		CheckDependencies();
		List<PlayerCharacter> blockMembers = GetBlockMembers(block, requester, groupToExclude, true);

		// With no members returned there is nothing to place.
		if (blockMembers.Count <= 0)
		{
			return;
		}

		// The shared _helperTransform serves as the reference point, taking the first member's
		// rotation and the block center computed for that member.
		_helperTransform.rotation = blockMembers[0].transform.rotation;
		_helperTransform.position = block.GetCenterPosition(true, blockMembers[0]);

		// When the first member is upside down, the center is lifted by LevelCeilingHeight so the
		// whole group is placed at ceiling height.
		if (blockMembers[0].IsUpsideDown)
		{
			_helperTransform.position += Vector3.up * LevelCeilingHeight;
		}

		// Up to four members go to fixed corners offset by 0.625 on X and Z. The first two take
		// opposite corners. With the center at (10, y, 10), member 0 lands at (9.375, y, 9.375)
		// and member 1 at (10.625, y, 10.625).
		if (blockMembers.Count <= 4)
		{
			for (int l = 0; l < blockMembers.Count; l++)
			{
				PlayerCharacter player = blockMembers[l];
				float futureX = _helperTransform.position.x;
				float futureZ = _helperTransform.position.z;

				switch (l)
				{
					case 0:
						futureX -= 0.625f;
						futureZ -= 0.625f;
						break;
					case 1:
						futureX += 0.625f;
						futureZ += 0.625f;
						break;
					case 2:
						futureX -= 0.625f;
						futureZ += 0.625f;
						break;
					case 3:
						futureX += 0.625f;
						futureZ -= 0.625f;
						break;
				}

				// Half-drowned members are placed one unit below the center height.
				if (player.PersistentData.HalfDrowned)
				{
					player.transform.position = new Vector3(futureX, _helperTransform.position.y - 1f, futureZ);
				}
				else
				{
					player.transform.position = new Vector3(futureX, _helperTransform.position.y, futureZ);
				}

				// The target is set to the new spot. CenterDifference records the offset from the
				// center so each member's place relative to the block is kept.
				player.SetTargetPosition(player.transform.position);
				player.CenterDifference = player.transform.position - _helperTransform.position;
			}
		}
		else
		{
			// For five or more members, an odd count puts member 0 on the center and the rest on a
			// circle. With 5 members, startIndex is 1 and four members sit on the circle.
			Vector3 originPosition = _helperTransform.position;
			int startIndex = blockMembers.Count % 2;

			if (startIndex > 0)
			{
				blockMembers[0].transform.position = originPosition;
				blockMembers[0].SetTargetPosition(blockMembers[0].transform.position);
				blockMembers[0].CenterDifference = blockMembers[0].transform.position - _helperTransform.position;
			}

			if (blockMembers.Count <= 1)
			{
				return;
			}

			// The circle has radius 5/7. The angle step is a full turn divided by the members on
			// the circle. For 5 members that is 2π/4, giving angles 0, π/2, π and 3π/2. For 6
			// members it is 2π/6, a 60° spacing.
			float radius = 5f / 7f;
			float maxRad = (float)(Math.PI * 2f) / (blockMembers.Count - startIndex);

			for (int m = startIndex; m < blockMembers.Count; m++)
			{
				PlayerCharacter player = blockMembers[m];
				double rad = (m - startIndex) * maxRad;
				float futureX = originPosition.x + (radius * (float)Math.Cos(rad));
				float futureZ = originPosition.z + (radius * (float)Math.Sin(rad));

				if (player.PersistentData.HalfDrowned)
				{
					player.transform.position = new Vector3(futureX, _helperTransform.position.y - 1f, futureZ);
				}
				else
				{
					player.transform.position = new Vector3(futureX, _helperTransform.position.y, futureZ);
				}

				player.SetTargetPosition(player.transform.position);
				player.CenterDifference = player.transform.position - _helperTransform.position;
			}
		}
	}

	/// <summary>
	/// Only raises _shouldUpdateSteps. The refresh itself is done by
	/// ActuallyUpdateStepSensitiveItems, which this method does not call.
	/// </summary>
	public void UpdateStepSensitiveItems()
	{
		_shouldUpdateSteps = true;
	}

	public void ActuallyUpdateStepSensitiveItems()
	{
		// Nothing is refreshed while loading or while an overlay is shown.
		if (GlobalData.Instance.IsLoading || OverlayShown)
		{
			return;
		}

		// The flags of platforms linked to automatic doors are cleared before any platform
		// updates. Each UpdatePlatform call then starts from a cleared state.
		for (int i = 0; i < AutomaticDoors.Count; i++)
		{
			AutomaticDoor automaticDoor = AutomaticDoors[i];

			if (automaticDoor.LinkedPlatform)
			{
				automaticDoor.LinkedPlatform.PersistentExtras.ActivatedLastTime = false;
				automaticDoor.LinkedPlatform.PersistentExtras.WeightedLastTime = false;
			}
		}

		for (int i = 0; i < Platforms.Count; i++)
		{
			Platform platform = Platforms[i];
			platform.UpdatePlatform();
		}

		for (int i = 0; i < Teleports.Count; i++)
		{
			Teleport teleport = Teleports[i];
			teleport.UpdateTeleport();
		}

		for (int i = 0; i < Trapdoors.Count; i++)
		{
			TrapDoor trapdoor = Trapdoors[i];

			// Only trapdoors on the group's floor within 10 grid cells on both axes are updated.
			// With the group at (20, 30), a trapdoor at (30, 25) updates but one at (31, 30) does
			// not. Spikes below use the same window.
			if (trapdoor.FloorNumber == GroupControls.FloorNumber
				&& Mathf.Abs(trapdoor.GridX - GroupControls.GridX) <= 10
				&& Mathf.Abs(trapdoor.GridZ - GroupControls.GridZ) <= 10)
			{
				trapdoor.UpdateTrapdoor(false);
			}
		}

		for (int j = 0; j < Buffs.Count; j++)
		{
			Buff buff = Buffs[j];

			// Destroyed buffs still listed are skipped rather than removed here.
			if (!buff)
			{
				continue;
			}

			buff.HandleStepAction();
		}

		for (int k = 0; k < Spikes.Count; k++)
		{
			BloodSpikes bloodSpike = Spikes[k];

			if (bloodSpike.FloorNumber == GroupControls.FloorNumber
				&& Mathf.Abs(bloodSpike.GridX - GroupControls.GridX) <= 10
				&& Mathf.Abs(bloodSpike.GridZ - GroupControls.GridZ) <= 10)
			{
				bloodSpike.UpdateSpikes();
			}
		}

		for (int k = 0; k < DoorProjectors.Count; k++)
		{
			DoorProjector doorProjector = DoorProjectors[k];
			doorProjector.UpdateProjector();
		}

		if (GroupControls)
		{
			GroupControls.CheckCameraEffect();
		}
	}

	public void TogglePlayerColliders(bool colliderEnabled)
	{
		for (int i = 0; i < Players.Count; i++)
		{
			PlayerCharacter player = Players[i];

			if (player)
			{
				player.SwitchCollider(colliderEnabled);
			}
		}
	}

	/// <summary>
	/// _fightCheckInProgress keeps a second check from starting while the delayed recheck is
	/// pending. If a fighting enemy is found at once, the flag is cleared and nothing else happens.
	/// </summary>
	public void CheckFightMode()
	{
		if (_fightCheckInProgress)
		{
			return;
		}

		if (!FightMode)
		{
			return;
		}

		_fightCheckInProgress = true;

		if (FindFightingEnemy())
		{
			_fightCheckInProgress = false;
			return;
		}

		StartCoroutine(DoubleCheckFightMode());
	}

	private IEnumerator DoubleCheckFightMode()
	{
		// Waits one second through RealtimeWaitForSeconds, then searches again, so fight mode ends
		// only after two failed searches.
		yield return StartCoroutine(RealtimeWaitForSeconds(1f));

		if (!FindFightingEnemy())
		{
			FightMode = false;
			// GetCurrentFighter is called right after FightMode is cleared for its effect on the
			// fight order and cached fighter. Its return value is not used.
			GetCurrentFighter();
			KeepPlaying(false);
		}

		_fightCheckInProgress = false;
	}

	private bool FindFightingEnemy()
	{
		return FindFightingEnemy(false);
	}

	private bool FindFightingEnemy(bool strictMode)
	{
		// A living enemy whose turn it currently is counts as fighting straight away.
		Enemy overridingEnemy = GetCurrentFighter() as Enemy;

		if (overridingEnemy && overridingEnemy.GetHealth() > 0)
		{
			return true;
		}

		// Enemies are collected from the fight order without duplicates, since one enemy can hold
		// several entries. Entries friendly to ActivePlayer are skipped.
		List<Enemy> enemies = new List<Enemy>();

		for (int k = 0; k < FightOrderEntries.Count; k++)
		{
			FightOrderEntry entry = FightOrderEntries[k];

			if (entry == null || entry.Fighter == null || entry.Fighter.IsFriendly(ActivePlayer))
			{
				continue;
			}

			Enemy enemy = entry.Fighter as Enemy;

			if (!enemy)
			{
				continue;
			}

			if (!enemies.Contains(enemy))
			{
				enemies.Add(enemy);
			}
		}

		bool result = false;

		// search in fight mode
		for (int i = 0; i < enemies.Count; i++)
		{
			Enemy enemy = enemies[i];

			// Passive enemies never count. Among living ones, an enemy still in a fight animation
			// counts even when off the minimap. The remaining tests apply only to enemies on the
			// minimap.
			if (enemy.PersistentData.Passive)
			{
				continue;
			}

			if (enemy.GetHealth() > 0)
			{
				if (enemy.IsInFightAnimation())
				{
					result = true;
					break;
				}

				if (!IsOnMinimap(enemy))
				{
					continue;
				}

				if (enemy.CanHitAnyTarget()
					|| enemy.CanExecuteSpecialAction()
					|| enemy.IsTargetAvailable())
				{
					result = true;
					break;
				}

				for (int j = 0; j < Attackables.Count; j++)
				{
					Attackable attackable = Attackables[j];

					// Strict mode measures from FightStartDistance, otherwise from
					// LongestPathDistance, plus half a square, scaled by SquareSize. For example,
					// LongestPathDistance 6 and SquareSize 2 give 13 world units.
					float dueDistance = strictMode ? (enemy.FightStartDistance + 0.5f) * SquareSize : (enemy.LongestPathDistance + 0.5f) * SquareSize;

					// An attackable qualifies when its friendliness toward the enemy differs from
					// the enemy's friendliness toward itself, it lies within dueDistance, and the
					// enemy can walk to it.
					if (attackable.IsFriendly(enemy) != enemy.IsFriendly(enemy)
						&& Vector3.Distance(attackable.transform.position, enemy.transform.position) <= dueDistance
						&& enemy.CanWalkToTheTarget(attackable, false))
					{
						result = true;
						break;
					}
				}
			}

			if (result)
			{
				break;
			}
		}

		// Outside strict mode, any enemy in the whole Enemies list that is on the minimap and
		// CanPotentiallyFight keeps the fight alive, even one with no fight order entry.
		if (!result && !strictMode)
		{
			for (int i = 0; i < Enemies.Count; i++)
			{
				Enemy enemy = Enemies[i];

				if (!enemy || !IsOnMinimap(enemy) || !enemy.CanPotentiallyFight())
				{
					continue;
				}

				result = true;
				break;
			}
		}

		return result;
	}

	/// <summary>
	/// Returns true when any available, living player on the item's floor is within
	/// Minimap.Distance grid cells on both X and Z. The area is a square, not a circle. With a
	/// distance of 8 and a player at (5, 5), an item at (13, 0) counts and one at (14, 0) does not.
	/// UpdateCoordinates runs first so the grid values are current.
	/// </summary>
	public bool IsOnMinimap(AnchoredItem item)
	{
		item.UpdateCoordinates();

		for (int i = 0; i < Players.Count; i++)
		{
			PlayerCharacter player = Players[i];

			if (player.PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available)
			{
				continue;
			}

			if (player.GetHealth() <= 0)
			{
				continue;
			}

			if (player.FloorNumber != item.FloorNumber)
			{
				continue;
			}

			if (Mathf.Abs(player.GridX - item.GridX) <= Minimap.Distance
				&& Mathf.Abs(player.GridZ - item.GridZ) <= Minimap.Distance)
			{
				return true;
			}
		}

		return false;
	}

	public void CalculateFightOrder(bool isFirst)
	{
		// PaidForMusicThisRound is emptied at every recalculation. A round that is not the first
		// also runs DoRoundActions first, so a new fight order marks the passing of a round.
		PaidForMusicThisRound.Clear();
		List<FightOrderEntry> tempEntries = new List<FightOrderEntry>();

		if (!isFirst)
		{
			DoRoundActions();
		}

		for (int i = 0; i < Characters.Count; i++)
		{
			Character character = Characters[i];

			if (character is Civillian || character is Medusa)
			{
				continue;
			}

			// Characters are left out when destroyed, when their health minus ScheduledDamage is
			// zero or less, or when they are players not marked Available.
			if (!character
				|| character.GetHealth() - character.ScheduledDamage <= 0
				|| character is PlayerCharacter && ((PlayerCharacter)character).PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available)
			{
				continue;
			}

			Enemy asEnemy = character as Enemy;

			if (asEnemy)
			{
				// Enemies also need to be on the minimap, within game range, not passive and able
				// to fight.
				if (!IsOnMinimap(asEnemy)
					|| !asEnemy.CheckGameRange(true)
					|| asEnemy.PersistentData.Passive)
				{
					continue;
				}

				if (!asEnemy.CanPotentiallyFight())
				{
					continue;
				}
			}

			// A character gets one entry per turn from GetTurns. Each score is its speed plus a
			// rounded random value from URand.Range(0, GridSizeX). For example, speed 12 and a
			// roll of 7.4 give 19. The enemy bookkeeping below runs once per entry, so two turns
			// raise MoveCounter by two.
			for (int k = 0; k < character.GetTurns(); k++)
			{
				FightOrderEntry entry = new FightOrderEntry { Fighter = character, Score = character.GetSpeed() + Mathf.RoundToInt(URand.Range(0, GridSizeX)) };
				tempEntries.Add(entry);

				if (!asEnemy)
				{
					continue;
				}

				asEnemy.PersistentData.MoveCounter++;
				UpdateEnemyDiscovery(asEnemy, 0);

				if (asEnemy.PersistentData.Guard == Enemy.GuardMode.Waiting)
				{
					asEnemy.PersistentData.Guard = Enemy.GuardMode.Patrol;
				}
			}
		}

		// Sorts by descending score. List.Sort is not stable, so equal scores have no fixed order.
		tempEntries.Sort(delegate(FightOrderEntry c1, FightOrderEntry c2) { return c2.Score.CompareTo(c1.Score); });

		FightOrderEntries = tempEntries;
		// The index restarts at 0, so the highest score acts first.
		FightOrderIndex = 0;
		UpdateHUD(false);

		// The first-fight dialogue starts only once: when Morighael first shows up in a fight
		// order with an active player, outside loading. FirstFightStarted then blocks later runs.
		if (ActivePlayer && !GlobalData.Instance.IsLoading && Morighael && Morighael.Dialogue && !Morighael.PersistentBossExtras.FirstFightStarted)
		{
			// check if first fight of the game
			for (int i = 0; i < FightOrderEntries.Count; i++)
			{
				FightOrderEntry fightOrderEntry = FightOrderEntries[i];

				if (fightOrderEntry.Fighter is Morighael)
				{
					Morighael.PersistentBossExtras.FirstFightStarted = true;
					Morighael.Dialogue.StartFromAnchor(Morighael.FirstFightAnchor);
					return;
				}
			}
		}
	}

	/// <summary>
	/// Stores the highest level seen per prefab path. If the stored value is 2, a new level of 1
	/// leaves it unchanged. If the stored value is 0, a new level of 3 replaces it.
	/// </summary>
	public void UpdateEnemyDiscovery(Enemy enemy, int level)
	{
		int existingLevel = 0;
		bool contains = DiscoveredEnemies.TryGetValue(enemy.PersistentData.PrefabPath, out existingLevel);

		if (!contains)
		{
			DiscoveredEnemies.Add(enemy.PersistentData.PrefabPath, level);
		}
		else if (existingLevel < level)
		{
			DiscoveredEnemies.Remove(enemy.PersistentData.PrefabPath);
			DiscoveredEnemies.Add(enemy.PersistentData.PrefabPath, level);
		}
	}

	public int GetEnemyDiscovery(string prefabPath)
	{
		int result = 0;
		bool contains = DiscoveredEnemies.TryGetValue(prefabPath, out result);

		if (!contains)
		{
			// -1 marks a prefab never seen, distinct from a recorded level of 0.
			return -1;
		}

		return result;
	}

	public void DoRoundActions()
	{
		if (GlobalData.Instance.IsLoading)
		{
			return;
		}

		// Periodic effects use RoundCounter modulo their frequency. A frequency of 3 fires on
		// rounds 3, 6, 9 and so on. Each frequency must be nonzero, since % by zero throws.
		RoundCounter++;

		for (int i = 0; i < Players.Count; i++)
		{
			PlayerCharacter player = Players[i];

			if (!player)
			{
				continue;
			}

			// While Sleeping, energy, hunger and starvation are all skipped, but the HUD slider is
			// still refreshed.
			bool shouldUpdateHud = Sleeping;

			if (!Sleeping)
			{
				if (RoundCounter % GroupControls.EnergyRegenFrequency == 0)
				{
					// Energy is capped at the maximum and satiation is floored at 0. Starvation
					// damage applies only on its own frequency once satiation reaches zero.
					player.PersistentData.Energy = Mathf.Min(player.GetEnergy() + GroupControls.EnergyRegenAmount, player.GetMaxEnergy());
					shouldUpdateHud = true;
				}

				if (RoundCounter % GroupControls.StarvationFrequency == 0)
				{
					player.PersistentData.Satiation = Mathf.Max(player.GetSatiation() - GroupControls.StarvationAmount, 0);
					shouldUpdateHud = true;
				}

				if (player.GetSatiation() <= 0 && RoundCounter % GroupControls.StarvationDamageFrequency == 0)
				{
					player.SetScheduledDamage(null, GroupControls.StarvationDamageAmount);
					player.HandleScheduledDamage();
					shouldUpdateHud = true;
				}
			}

			if (ActiveEnvironmentDamage)
			{
				ActiveEnvironmentDamage.DealDamageIfApplicable(player);
			}

			if (shouldUpdateHud)
			{
				player.Hud.UpdateSlider(false);
			}
		}

		for (int k = 0; k < Attackables.Count; k++)
		{
			Attackable attackable = Attackables[k];

			if (!attackable)
			{
				continue;
			}

			// These round counters are decremented with no lower bound, so they keep falling below
			// zero.
			attackable.UncoveredForRounds--;
		}

		for (int k = 0; k < Characters.Count; k++)
		{
			Character character = Characters[k];

			if (!character)
			{
				continue;
			}

			character.EyeForEyeRounds--;
		}

		for (int i = 0; i < Enemies.Count; i++)
		{
			Enemy enemy = Enemies[i];

			if (!enemy)
			{
				continue;
			}

			// An enemy drops a fight target that has become invisible.
			if (enemy.FightTarget && enemy.FightTarget.IsInvisible())
			{
				enemy.FightTarget = null;
			}

			if (Sleeping)
			{
				enemy.PersistentData.MoveCounter++;
			}

			enemy.UpdateStats();
		}

		// The list is walked backwards so RemoveAt on destroyed entries does not skip any. WebTrap
		// and Stun buffs are not counted down here; they count down on their target's turn in
		// FinishTurnLater. Permanent buffs are never counted down. A buff at zero or fewer rounds
		// is destroyed immediately instead of acting.
		for (int i = Buffs.Count - 1; i >= 0; i--)
		{
			Buff buff = Buffs[i];

			if (!buff)
			{
				Buffs.RemoveAt(i);
				continue;
			}

			if (!(buff is WebTrapBuff) && !(buff is StunBuff) && !buff.PersistentData.Permanent)
			{
				buff.PersistentData.RemainingRounds--;
			}

			if (buff.PersistentData.RemainingRounds <= 0)
			{
				DestroyImmediate(buff.gameObject);
			}
			else
			{
				buff.DoRoundAction();
			}
		}

		for (int i = InventoryItems.Count - 1; i >= 0; i--)
		{
			InventoryItem inventoryItem = InventoryItems[i];

			if (!inventoryItem)
			{
				continue;
			}

			// Only expirable items lose a round, but DoRoundAction runs for every item still
			// present.
			if (inventoryItem && inventoryItem.PersistentData.Expirable)
			{
				inventoryItem.PersistentData.RemainingRounds--;
			}

			inventoryItem.DoRoundAction();
		}

		for (int i = RoundActionReceivers.Count - 1; i >= 0; i--)
		{
			EnvironmentItem item = RoundActionReceivers[i];
			item.DoRoundAction();
		}

		// Each cage group gets its gemstone check once per round. Music sync runs after everything
		// else.
		for (int i = 0; i < CageGroups.Count; i++)
		{
			int group = CageGroups[i];
			CheckGemstoneCages(group, true);
		}

		SyncMusic();
	}

	public void CheckFightOrder()
	{
		// Without a FightOrderText there is nothing to show or lay out.
		if (!FightOrderText)
		{
			return;
		}

		MusicAttack currentAttack = GetLocalMusicAttack(ActivePlayer.GetRealPosition());

		// The list is visible only when a music attack at the active player's position allows it.
		if (currentAttack)
		{
			FightOrderText.gameObject.SetActive(currentAttack.ShowFightOrder());
		}
		else
		{
			FightOrderText.gameObject.SetActive(false);
		}

		StringBuilder textBuilder = new StringBuilder();

		// Lists the remaining turns from the current index on. Players and friendly enemies share
		// one color tag and hostile enemies get another. Scores are appended only in debug builds
		// or the editor.
		for (int i = FightOrderIndex; i < FightOrderEntries.Count; i++)
		{
			FightOrderEntry entry = FightOrderEntries[i];

			if (entry == null || !entry.Fighter)
			{
				continue;
			}

			PlayerCharacter playerFighter = entry.Fighter as PlayerCharacter;
			Enemy enemyFighter = entry.Fighter as Enemy;

			if (playerFighter == null && enemyFighter == null)
			{
				continue;
			}

			if (playerFighter)
			{
				textBuilder.Append("<color=#A4CE6BFF>");
				textBuilder.Append(playerFighter.GetName());
				textBuilder.Append("</color>");
			}

			if (enemyFighter)
			{
				if (enemyFighter.IsFriendly(ActivePlayer))
				{
					textBuilder.Append("<color=#A4CE6BFF>");
				}
				else
				{
					textBuilder.Append("<color=#E07F5CFF>");
				}

				textBuilder.Append(GetText(enemyFighter.DisplayName));
				textBuilder.Append("</color>");
			}

			if (Debug.isDebugBuild || Application.isEditor)
			{
				textBuilder.Append(" (" + entry.Score + ")");
			}

			if (i < FightOrderEntries.Count - 1)
			{
				textBuilder.Append("\n");
			}
		}

		// Layout follows the screen height. At 1080 pixels the font size is 43, and the top edge
		// sits 86.4 pixels down.
		FightOrderText.fontSize = Mathf.RoundToInt(Screen.height * 0.04f);
		FightOrderText.rectTransform.offsetMin = new Vector2(HudHandleSize.x, ButtonSize);
		FightOrderText.rectTransform.offsetMax = new Vector2(-ButtonSize, -Screen.height * 0.08f);
		FightOrderText.text = textBuilder.ToString();
	}

	public Character GetCurrentFighter()
	{
		return GetCurrentFighter(false);
	}

	public Character GetCurrentFighter(bool overrideCache)
	{
		// Outside fight mode the order list is emptied. The result is ActivePlayer in manual fight
		// mode, otherwise null. It is cached for the frame unless overrideCache is set.
		if (!_fightMode)
		{
			if (!overrideCache && _fighterCachedThisFrame)
			{
				return _cachedCurrentFighter;
			}

			if (FightOrderText && FightOrderText.gameObject.activeSelf)
			{
				FightOrderText.text = string.Empty;
			}

			FightOrderEntries.Clear();

			if (_manualFightMode)
			{
				_cachedCurrentFighter = ActivePlayer;
				_fighterCachedThisFrame = true;
				return _cachedCurrentFighter;
			}

			_cachedCurrentFighter = null;
			_fighterCachedThisFrame = true;
			return _cachedCurrentFighter;
		}

		// In fight mode overrideCache is not consulted. The cached fighter is reused while the
		// flag is set and the index has not moved.
		if (_fighterCachedThisFrame && FightOrderIndex == _fighterCachedAtIndex)
		{
			return _cachedCurrentFighter;
		}

		if (FightOrderIndex < FightOrderEntries.Count)
		{
			Character fighter = FightOrderEntries[FightOrderIndex].Fighter;
			PlayerCharacter player = fighter as PlayerCharacter;

			// When the turn belongs to a player other than the active one and the inventory is
			// closed, a dead player's turn is finished. A living one is activated, with its
			// renderers, HUD and buttons refreshed.
			if (fighter is PlayerCharacter && ActivePlayer != player && !InventoryShown)
			{
				if (fighter.GetHealth() <= 0)
				{
					FinishTurn(0);
				}
				else
				{
					if (ActivePlayer != player)
					{
						ActivatePlayer(player);
					}

					player.ToggleRenderers();
					UpdateHUD(false);
					UpdateButtons();
				}
			}

			// The highlight requested by HandleNewFighter is applied once, at the end of the
			// frame, after the buttons are rebuilt.
			if (_willHighlightFirst)
			{
				if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf)
				{
					StartCoroutine(HighlightFirstLater());
				}

				_willHighlightFirst = false;
			}

			// A null entry ends the turn, yet null is still cached and returned for this index.
			if (fighter == null)
			{
				FinishTurn(0);
			}

			_cachedCurrentFighter = fighter;
			_fighterCachedThisFrame = true;
			_fighterCachedAtIndex = FightOrderIndex;
			return _cachedCurrentFighter;
		}
		else
		{
			_cachedCurrentFighter = null;
			_fighterCachedThisFrame = true;
			_fighterCachedAtIndex = FightOrderIndex;
			return _cachedCurrentFighter;
		}
	}

	private IEnumerator HighlightFirstLater()
	{
		yield return new WaitForEndOfFrame();
		UpdateButtons();
		ButtonHighlight.Default();
	}

	/// <summary>
	/// Counts the current fighter's entries from the current index on, including the current one.
	/// For entries [A, B, A, C] at index 0 with A acting, the result is 2.
	/// </summary>
	public int GetCurrentFighterSteps()
	{
		EnvironmentItem currentFighter = GetCurrentFighter();
		int result = 0;

		for (int i = FightOrderIndex; i < FightOrderEntries.Count; i++)
		{
			FightOrderEntry entry = FightOrderEntries[i];

			if (entry.Fighter == currentFighter)
			{
				result++;
			}
		}

		return result;
	}

	public void RemoveTurnFromStack()
	{
		EnvironmentItem currentFighter = GetCurrentFighter();

		// Searches from the end and removes only the last of the current fighter's remaining
		// entries. Nothing before FightOrderIndex is touched.
		for (int i = FightOrderEntries.Count - 1; i >= FightOrderIndex; i--)
		{
			FightOrderEntry entry = FightOrderEntries[i];

			if (entry.Fighter == currentFighter)
			{
				FightOrderEntries.RemoveAt(i);
				break;
			}
		}

		GetCurrentFighter();
	}

	public void FinishTurn(float delay = 0f)
	{
		// _finishingTurn blocks re-entry until FinishTurnLater completes.
		if (_finishingTurn)
		{
			return;
		}

		GroupControls.ResetArrows();
		PreventHudInteractions = false;

		FinishOnCancel = false;

		// Other-hand attacks exist only in automatic fight mode.
		if (!FightMode || ManualFightMode)
		{
			AllowOtherHand = false;
		}

		// An allowed other-hand attack keeps the turn open. Repeat mode repeats the secondary
		// attack; otherwise the other hand's attack slot is selected, 1 after the right hand and 0
		// after the left. AllowOtherHand is cleared each time, so the next FinishTurn call really
		// ends the turn.
		if (AllowOtherHand)
		{
			if (ActivePlayer.InRepeatMode)
			{
				FinishOnCancel = true;
				SecondaryAttack = true;
				GroupControls.FightButtonsEnabled = true;
				AttackInProgress = null;

				ActivePlayer.RepeatSecondaryAttack();
				AllowOtherHand = false;
				return;
			}
			else
			{
				if (ActiveHand == LevelData.Hand.Right)
				{
					FinishOnCancel = true;
					SecondaryAttack = true;
					GroupControls.FightButtonsEnabled = true;
					AttackInProgress = null;
					AttackSelection(1);

					if (ActiveWeapon)
					{
						ShowToast(String.Format(GetText("choose_other_hand_attack"), GetText(ActiveWeapon.DisplayName)), 1f);
					}

					AllowOtherHand = false;
					return;
				}
				else if (ActiveHand == LevelData.Hand.Left)
				{
					FinishOnCancel = true;
					SecondaryAttack = true;
					GroupControls.FightButtonsEnabled = true;
					AttackInProgress = null;
					AttackSelection(0);

					if (ActiveWeapon)
					{
						ShowToast(String.Format(GetText("choose_other_hand_attack"), GetText(ActiveWeapon.DisplayName)), 1f);
					}

					AllowOtherHand = false;
					return;
				}
				else
				{
					AllowOtherHand = false;
				}
			}
		}

		SecondaryAttack = false;
		_finishingTurn = true;
		_manualFightMode = false;
		StartCoroutine(FinishTurnLater(delay));
	}

	private IEnumerator FinishTurnLater(float delay)
	{
		// Delays strictly between 0 and 1 are raised to 1. A delay of 0.3 becomes 1, while 0 and
		// 2.5 stay as they are.
		if (delay > 0 && delay < 1)
		{
			delay = 1;
		}

		yield return StartCoroutine(RealtimeWaitForSeconds(delay));

		// The turn does not advance while a visual effect or a floor switch is running.
		while (VisualEffectInProgress || _switchingFloor)
		{
			yield return new WaitForEndOfFrame();
		}

		if (FightMode && !ManualFightMode)
		{
			Character currentFighter = GetCurrentFighter();

			if (currentFighter is PlayerCharacter)
			{
				IsFirstTurn = false;
			}

			// WebTrap and Stun buffs on the fighter whose turn is ending lose one round here, per
			// turn of their target. This is the counterpart to DoRoundActions skipping them.
			for (int i = Buffs.Count - 1; i >= 0; i--)
			{
				Buff buff = Buffs[i];

				if (buff.AssignedTarget != currentFighter)
				{
					continue;
				}

				if (!(buff is WebTrapBuff) && !(buff is StunBuff))
				{
					continue;
				}

				buff.PersistentData.RemainingRounds--;

				if (buff.PersistentData.RemainingRounds <= 0)
				{
					Destroy(buff.gameObject);
				}
				else
				{
					buff.DoRoundAction();
				}
			}

			// With three entries, index 1 moves to 2. At index 2 a new round starts: music round,
			// then a new fight order (which runs DoRoundActions), a defense-boost reset and a
			// one-second pause after the round message.
			if (FightOrderIndex < FightOrderEntries.Count - 1)
			{
				FightOrderIndex++;
				CheckMusicPlayers(ActivePlayer);
			}
			else
			{
				HandleMusicRound();
				CalculateFightOrder(false);

				for (int i = 0; i < Players.Count; i++)
				{
					PlayerCharacter player = Players[i];
					player.BoostDefense = false;
				}

				ShowFlashMessage(GetText("fight_new_round"), 2f, FlashMessageMode.NewRound);
				yield return StartCoroutine(RealtimeWaitForSeconds(1f));
			}

			HandleNewFighter();
		}

		// This cleanup runs whether or not automatic fight mode was active.
		ManeuverAnimator.DetachWeapons();

		_finishingTurn = false;
		AttackInProgress = null;
		// Whether the fight should go on is checked after every finished turn.
		CheckFightMode();
		UpdateButtons();
		UpdateHUD(false);
	}

	public void HandleNewFighter()
	{
		ShuffleAttackables();
		Character currentFighter = GetCurrentFighter();

		// A missing fighter, or one whose health minus ScheduledDamage is zero or less, has its
		// turn finished. When reached from FinishTurnLater, _finishingTurn is still set, so these
		// FinishTurn calls return at its guard.
		if (currentFighter == null || currentFighter.GetHealth() - currentFighter.ScheduledDamage <= 0)
		{
			FinishTurn(0);
			return;
		}

		CheckCrawlInEnemies();

		// Enemies start their turn with no fight action used and TurnStartedAt at -1, at the saved
		// game speed.
		if (currentFighter is Enemy)
		{
			((Enemy)currentFighter).FightActionUsed = false;
			((Enemy)currentFighter).TurnStartedAt = -1;
			SetTargetSpeed(_savedSpeed, false);
		}
		else if (currentFighter is PlayerCharacter)
		{
			PlayerCharacter player = currentFighter as PlayerCharacter;
			player.BoostDefense = false;

			// In automatic fight mode, a player's own music player is marked to stop when that
			// player's turn begins.
			if (FightMode && !_manualFightMode)
			{
				MusicPlayer musicPlayer = GetMusicPlayerOfCharacter((PlayerCharacter)currentFighter);

				if (musicPlayer)
				{
					musicPlayer.PersistentData.WillStop = true;
				}
			}

			// Player turns start with movement off, fight buttons on, step counters at zero and
			// normal speed.
			GroupControls.FightMovementEnabled = false;
			GroupControls.FightButtonsEnabled = true;
			GroupControls.FightMovementStepsRemaining = 0;
			GroupControls.FightMovementStepsDone = 0;

			SetTargetSpeed(1f, false);

			Tutorial.FireEvent("fight_mode");

			if (currentFighter.GetHealth() - currentFighter.ScheduledDamage > 0)
			{
				player.Hud.Highlight();
				_willHighlightFirst = true;
			}
		}

		// Buffs that end in their caster's last turn are destroyed at the start of the caster's
		// turn once one round or less remains.
		for (int i = 0; i < Buffs.Count; i++)
		{
			Buff buff = Buffs[i];

			if (buff.ShouldDestroyInLastTurn()
				&& buff.Caster == currentFighter
				&& buff.PersistentData.RemainingRounds <= 1)
			{
				Destroy(buff.gameObject);
			}
		}

		// Health is checked again, but the updates below still run after this FinishTurn call.
		if (currentFighter.GetHealth() - currentFighter.ScheduledDamage <= 0)
		{
			FinishTurn(0);
		}

		UpdateButtons();
		CheckFightOrder();

		if (currentFighter is Enemy && ButtonHighlight && ButtonHighlight.gameObject.activeSelf)
		{
			ButtonHighlight.Default();
		}

		UpdateStepSensitiveItems();
	}

	/// <summary>
	/// Every enemy in the list gets CrawlInAndEndFight at each new fighter, with no null check.
	/// </summary>
	public void CheckCrawlInEnemies()
	{
		for (int i = 0; i < Enemies.Count; i++)
		{
			Enemy enemy = Enemies[i];
			enemy.CrawlInAndEndFight();
		}
	}

	public void HandleMusicRound()
	{
		List<MusicAttack> activeMusicAttacks = GetAllActiveMusicAttacks();

		// Every active music attack acts once and advances its StepCount.
		for (int i = 0; i < activeMusicAttacks.Count; i++)
		{
			MusicAttack activeMusicAttack = activeMusicAttacks[i];
			activeMusicAttack.DoRoundAction();
			activeMusicAttack.StepCount++;
		}

		for (int i = 0; i < Players.Count; i++)
		{
			PlayerCharacter player = Players[i];
			CheckMusicPlayers(player);

			// Outside automatic fight mode, each player's music player replays its attack at its
			// stored level when that attack can still be used. Otherwise the player is marked to
			// stop.
			if (!FightMode || _manualFightMode)
			{
				MusicPlayer musicPlayer = GetMusicPlayerOfCharacter(player);

				if (musicPlayer)
				{
					if (musicPlayer.Attack && musicPlayer.Attack.CanUse(player, musicPlayer.PersistentData.Level))
					{
						ChosenLevel = musicPlayer.PersistentData.Level;
						musicPlayer.Attack.UseBy(player);
					}
					else
					{
						musicPlayer.PersistentData.WillStop = true;
					}
				}
			}
		}
	}

	/// <summary>
	/// Stopping removes the owner from PaidForMusicThisRound, optionally destroys the player at
	/// once, and refreshes visuals at the end of the frame.
	/// </summary>
	public void StopMusicPlayer(MusicPlayer musicPlayer, bool destroy)
	{
		if (!musicPlayer)
		{
			return;
		}

		if (musicPlayer.FadeVolume.AudioSource)
		{
			musicPlayer.FadeVolume.AudioSource.Stop();
		}

		if (musicPlayer.Player && PaidForMusicThisRound.Contains(musicPlayer.Player))
		{
			PaidForMusicThisRound.Remove(musicPlayer.Player);
		}

		if (destroy)
		{
			DestroyImmediate(musicPlayer.gameObject);
		}

		UpdateHUD(false);
		StartCoroutine(HandleVisualEffectLater());
	}

	private IEnumerator HandleVisualEffectLater()
	{
		yield return new WaitForEndOfFrame();

		for (int i = 0; i < GetAllActiveMusicAttacks().Count; i++)
		{
			MusicAttack musicAttack = GetAllActiveMusicAttacks()[i];

			if (!musicAttack)
			{
				continue;
			}

			musicAttack.HandleVisualEffect();
		}
	}

	public int FindMusicSyncPoint(MusicAttack attack)
	{
		MusicPlayer originPlayer;
		return FindMusicSyncPoint(attack, out originPlayer);
	}

	/// <summary>
	/// Returns the sample position of the first playing music player whose attack has the same
	/// DisplayName, and sets originPlayer to that player. A null attack or no match returns 0 with
	/// originPlayer null. A match at its very start also returns 0.
	/// </summary>
	public int FindMusicSyncPoint(MusicAttack attack, out MusicPlayer originPlayer)
	{
		originPlayer = null;

		if (attack == null)
		{
			return 0;
		}

		for (int i = 0; i < MusicPlayers.Count; i++)
		{
			MusicPlayer musicPlayer = MusicPlayers[i];

			if (musicPlayer.FadeVolume.AudioSource.isPlaying
				&& musicPlayer.Attack
				&& musicPlayer.Attack.DisplayName == attack.DisplayName
				)
			{
				originPlayer = musicPlayer;
				return musicPlayer.FadeVolume.AudioSource.timeSamples;
			}
		}

		return 0;
	}

	public void CheckAllMusicPlayers()
	{
		for (int i = 0; i < Players.Count; i++)
		{
			PlayerCharacter player = Players[i];
			CheckMusicPlayers(player);
		}
	}
}
