using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Google2u;
using UnityEngine;
using UnityEngine.UI;

/**
 * Singleton containing the game level information
 **/
public partial class LevelData : MonoBehaviour {

	/**
	 * Handles a player pressing an inactive attack selection button
	 **/
	public void AttackSelection(int chosenHand) {
		if (Tutorial.ManualShown) {
			Tutorial.FireEvent("manual");
			return;
		}

		ActiveHand = (Hand) chosenHand;

		if (ActiveAttackMode != AttackMode.Magic) {
			FindActiveWeapon(ActiveAttackMode);
		} else {
			ActiveWeapon = null;
		}

		List <Attack> availableAttacks = new List<Attack>();

		if (!ActiveWeapon && ActiveAttackMode == AttackMode.Physical) {
			if (SpellsController.GetHandManeuver().CanUse(ActivePlayer)) {
				ChosenAttack = SpellsController.GetHandManeuver();
				AttackLevelSelection(true);
			} else {
				ActionSelection();
			}
			return;
		} 
		switch (ActiveAttackMode) {
			case AttackMode.Physical:
				switch (ActiveWeapon.WeaponType) {
					case Attack.WeaponType.Blades:
						availableAttacks.AddRange(SpellsController.GetBladeManeuvers());
						break;
					case Attack.WeaponType.Blunt:
						availableAttacks.AddRange(SpellsController.GetBluntManeuvers());
						break;
					case Attack.WeaponType.Bows:
						availableAttacks.AddRange(SpellsController.GetBowsManeuvers());
						break;
					case Attack.WeaponType.Pikes:
						availableAttacks.AddRange(SpellsController.GetPikesManeuvers());
						break;
					case Attack.WeaponType.Shields:
						availableAttacks.AddRange(SpellsController.GetShieldsManeuvers());
						break;
					default:
                        if (SpellsController.GetHandManeuver().CanUse(ActivePlayer))
                        {
                            ChosenAttack = SpellsController.GetHandManeuver();
                            AttackLevelSelection(true);
                        }
                        else {
                            ActionSelection();
                        }
						return;
				}
				break;
			case AttackMode.Magic:
				switch (ActiveElement) {
					case Attack.ElementType.Fire:
						availableAttacks.AddRange(SpellsController.GetFireSpells());
						break;
					case Attack.ElementType.Water:
						availableAttacks.AddRange(SpellsController.GetWaterSpells());
						break;
					case Attack.ElementType.Earth:
						availableAttacks.AddRange(SpellsController.GetEarthSpells());
						break;
					case Attack.ElementType.Air:
						availableAttacks.AddRange(SpellsController.GetAirSpells());
						break;
					case Attack.ElementType.Mind:
						availableAttacks.AddRange(SpellsController.GetMindSpells());
						break;
				}
				break;
			case AttackMode.Music:
				availableAttacks.AddRange(SpellsController.GetMusicSpellsForInstrumentType(ActiveWeapon == null ? Attack.InstrumentType.None : ActiveWeapon.InstrumentType));
				break;
		}

		//Don't show level selection if there are no attacks available for a core hand/element
		if (availableAttacks.Count <= 0) {
			ActionSelection();
			return;
		}
		
		for (int i = 0; i < AttackButtons.Count; ++i) {
			
			AttackButton button = AttackButtons[i];
			Image buttonImage = button.GetComponent<Image>();
			ResizeAndAlignButton resizeAndAlignButton = button.GetComponent<ResizeAndAlignButton>();

			if (i < availableAttacks.Count && availableAttacks[availableAttacks.Count - 1 - i]) {
				button.AssignedAttack = availableAttacks[availableAttacks.Count - 1 - i];
				button.interactable = button.AssignedAttack.CanUse(ActivePlayer);
				button.ResizeAndAlignButton.Visibility = ResizeAndAlignButton.ButtonVisibility.AttackSelection;
			
				if (LearnedSpells.Contains(button.AssignedAttack.DisplayName) || DiscoveredSpells.Contains(button.AssignedAttack.DisplayName)) {
					buttonImage.sprite = button.AssignedAttack.Icon;
				} else {
					buttonImage.sprite = UnknownAttackIcon;
				}
			} else {
				button.AssignedAttack = SpellsController.GetHandManeuver();
				button.ResizeAndAlignButton.Visibility = ResizeAndAlignButton.ButtonVisibility.Invisible;
				buttonImage.sprite = button.AssignedAttack.Icon;
			}
			
			resizeAndAlignButton.ExtraId = button.AssignedAttack ? button.AssignedAttack.DisplayName : null;
			
			button.VisualizeLevel();
		}

		ChoosingHand = false;
		ChoosingElement = false;
		ChoosingAttack = true;
		ChoosingAttackLevel = false;
		ConfirmingKeepPlayingAll = false;
		ConfirmingPassAllTurns = false;

		UpdateButtons();

		if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
			ButtonHighlight.Default();
		}
	}
		
	public void AttackLevelSelection(bool auto) {
		int highestLevel = -1;
		for (int i = 0; i < AttackLevelButtons.Count; ++i) {
			
			AttackLevelButton button = AttackLevelButtons[i];
			
			if ((button.interactable = ChosenAttack.CanUse(ActivePlayer, i))) {
				if (highestLevel < i) {
					highestLevel = i;
				}
			}
		}
		
		ChoosingHand = false;
		ChoosingElement = false;
		ChoosingAttack = false;
		ChoosingAttackLevel = true;
		ConfirmingKeepPlayingAll = false;
		ConfirmingPassAllTurns = false;

		if (!auto) {
			UpdateButtons();

			if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
				ButtonHighlight.Default();
			}
		} else {
			if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
				ButtonHighlight.Default();
			}
			if (highestLevel >= 0) {
				AttackLevelButtons[highestLevel].OnPointerClick(null);
			}
		}
	}

	public void KeepPlayingAllConfirmation () {
		ChoosingHand = false;
		ChoosingElement = false;
		ChoosingAttack = false;
		ChoosingAttackLevel = false;
		ConfirmingKeepPlayingAll = true;
		ConfirmingPassAllTurns = false;

		UpdateButtons();

		if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
			ButtonHighlight.Default();
		}
	}

	//A player has chosen to continue the music play instead of completing the selection
	public void KeepPlayingAll () {
		RemovePlayerTurns(ActivePlayer, true);
		KeepPlaying(true);
		ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.KeepPlayingAll;
	}
	
	public void PassAllTurnsConfirmation () {
		ChoosingHand = false;
		ChoosingElement = false;
		ChoosingAttack = false;
		ChoosingAttackLevel = false;
		ConfirmingKeepPlayingAll = false;
		ConfirmingPassAllTurns = true;

		UpdateButtons();

		if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
			ButtonHighlight.Default();
		}
	}
	
	public void PassAllTurns () {
		RemovePlayerTurns(ActivePlayer, true);
		GroupControls.EndTurn();
		ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.PassAllTurns;
	}
	
	public void PauseOrResumeMusic () {
		bool pause = (!FightMode || ManualFightMode) && MusicPlayers.Count > 0;
		bool resume = (!FightMode || ManualFightMode || IsFirstTurn) && MusicPlayers.Count <= 0 && PausedMusicPlayers.Count > 0;
		if (pause) {
			PauseMusic();
		} else if (resume) {
			ResumeMusic();
		}
	}
	
	public void PauseMusic () {
		if (Tutorial.ManualShown) {
			Tutorial.FireEvent("manual");
			return;
		}
		
		PausedMusicPlayers.Clear();
		
		for (int i = 0; i < MusicPlayers.Count; ++i) {
			MusicPlayer musicPlayer = MusicPlayers[i];
			if (musicPlayer && musicPlayer.FadeVolume.AudioSource.isPlaying) {
                PausedMusicPlayers.Add(new PausedMusicEntry {
					PlayerId = musicPlayer.Player.UniqueObjectId,
					AttackName = musicPlayer.Attack.DisplayName,
					Level = musicPlayer.PersistentData.Level
				});
                musicPlayer.PersistentData.WillStop = true;
				if (ResumeMusicButton) {
					ResumeMusicButton.image.sprite = musicPlayer.Attack.Icon;
				}
			}
		}
		
		HandleMusicRound();
		UpdateButtons();
	}
	
	public void ResumeMusic () {
		if (Tutorial.ManualShown) {
			Tutorial.FireEvent("manual");
			return;
		}
		
		for (int i = 0; i < PausedMusicPlayers.Count; ++i) {
			PausedMusicEntry entry = PausedMusicPlayers[i];
			Attack attack = SpellsController.GetAttackByName(entry.AttackName);
			PlayerCharacter player = GetPlayerById(entry.PlayerId);
			
			if (attack && player) {
				ChosenLevel = entry.Level;
				if (attack.CanUse(player, ChosenLevel)) {
					attack.UseBy(player);
				}
			}
		}
	}

	public void RemovePlayerTurns (PlayerCharacter player, bool keepFirst) {
		int playerRounds = GetRemainingRoundsOf(player);
		if (!keepFirst || playerRounds > 1) {
			int removedTurns = 0;
			for (int i = FightOrderEntries.Count - 1; i >= FightOrderIndex; --i) {
				FightOrderEntry entry = FightOrderEntries[i];
				if (entry.Fighter == player) {
					FightOrderEntries.RemoveAt(i);
					++removedTurns;
				}
				if (keepFirst && removedTurns >= playerRounds - 1) {
					break;
				}
			}
		}
	}

	public void PassAllPlayers () {
		if (Tutorial.ManualShown) {
			Tutorial.FireEvent("manual");
			return;
		}

		PlayerCharacter.MemorizedAction previousAction = ActivePlayer.PreviousAction;
		MusicPlayer activeMusicPlayer = GetMusicPlayerOfCharacter(ActivePlayer);
		if (activeMusicPlayer) {
			activeMusicPlayer.PersistentData.WillStop = false;
		}

		for (int i = 0; i < Players.Count; ++i) {
			PlayerCharacter player = Players[i];
			if (GetMusicPlayerOfCharacter(player)) {
				KeepPlaying(player, false);
			}
			RemovePlayerTurns(player, player == ActivePlayer);
		}

		if (activeMusicPlayer) {
			KeepPlaying(true);
		} else {
			GroupControls.EndTurn();
		}
		ActivePlayer.PreviousAction = previousAction;
	}

	//Toggles the renderers of all PlayerCharacters
	public void TogglePlayerRenderers (bool targetToggle) {
		
		for (int i = 0; i < Players.Count; ++i) {
			PlayerCharacter player = Players[i];
			if (player == null) {
				continue;
			}
			player.ToggleRenderers(targetToggle);
		}
	}
	
	//Toggles the renderers of all PlayerCharacters
	public void TogglePlayerRenderers () {
		for (int i = 0; i < Players.Count; ++i) {
			PlayerCharacter player = Players[i];
			if (player == null) {
				continue;
			}
			player.ToggleRenderers();
		}
	}
	
	public Transform FindChildByName (Transform parentTransform, string childName) {
		if (parentTransform.name == childName) {
			return parentTransform.transform;
		}
		
		foreach (Transform child in parentTransform) {
			Transform result = FindChildByName(child, childName);
			if (result) {
				return result;
			}
		}
		
		return null;
	}

	public MusicPlayer GetMusicPlayerOfCharacter (PlayerCharacter player) {
		for (int i = 0; i < MusicPlayers.Count; ++i) {
			MusicPlayer musicPlayer = MusicPlayers[i];
			if (musicPlayer.Player == player) {
				return musicPlayer;
			}
		}
		
		return null;
	}

	public List<MusicAttack> GetAllActiveMusicAttacks () {
		List<MusicAttack> resultList = new List <MusicAttack>();
		
		for (int i = 0; i < MusicPlayers.Count; ++i) {
			MusicPlayer musicPlayer = MusicPlayers[i];
			if (musicPlayer.Attack && !resultList.Contains(musicPlayer.Attack)) {
				resultList.Add(musicPlayer.Attack);
			}
		}
		
		return resultList;
	}
	
	public MusicAttack GetLocalMusicAttack (Vector3 position) {
		for (int i = 0; i < MusicPlayers.Count; ++i) {
			MusicPlayer musicPlayer = MusicPlayers[i];
			if (musicPlayer && musicPlayer.IsInRange(position)) {
				return musicPlayer.Attack;
			}
		}
		
		return null;
	}

	public List<MusicAttack> GetAllMusicAttacks () {

		if (CachedMusicAttacks.Count > 0 || MusicPlayers.Count <= 0) {
			return CachedMusicAttacks;
		}

		CachedMusicAttacks = new List<MusicAttack>();
		for (int i = 0; i < MusicPlayers.Count; ++i) {
			MusicPlayer musicPlayer = MusicPlayers[i];
			if (musicPlayer && !CachedMusicAttacks.Contains(musicPlayer.Attack)) {
				CachedMusicAttacks.Add(musicPlayer.Attack);
			}
		}

		return CachedMusicAttacks;
	}

	public List<Buff> GetLocalBuffs (Vector3 position) {

		List<Buff> localBuffs = new List<Buff>();

		for (int i = 0; i < Buffs.Count; ++i) {
			Buff buff = Buffs[i];
			if (buff && buff.IsInRange(position)) {
				localBuffs.Add(buff);
			}
		}

		return localBuffs;
	}

	public bool HasMoreGroups () {
		for (int i = 0; i < Players.Count; ++i) {
			PlayerCharacter player = Players[i];
			if (player.PersistentData.GroupNumber > 0 && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available && (player.GetHealth() - player.ScheduledDamage > 0)) {
				return true;
			}
		}

		return false;
	}

	public PlayerCharacter GetPlayerByPath (string prefabPath) {
		if (string.IsNullOrEmpty(prefabPath)) {
			return null;
		}
		
		for (int i = 0; i < Players.Count; ++i) {
			PlayerCharacter player = Players[i];
			if ((prefabPath == "player" && player.PersistentData.PrefabPath.Contains("male_player")) || prefabPath == player.PersistentData.PrefabPath) {
				return player;
			} 
		}
		
		return null;
	}

	public PlayerCharacter GetPlayerById (string playerId) {
		for (int i = 0; i < Players.Count; ++i) {
			PlayerCharacter player = Players[i];
			if (playerId == player.UniqueObjectId) {
				return player;
			}
		}

		return null;
	}

	public Character GetCharacterById (string characterId) {
		for (int i = 0; i < Characters.Count; ++i) {
			Character character = Characters[i];
			if (characterId == character.UniqueObjectId) {
				return character;
			}
		}
		
		return null;
	}

	public Attackable GetAttackableById (string attackableId) {
		for (int i = 0; i < Attackables.Count; ++i) {
			Attackable attackable = Attackables[i];
			if (attackableId == attackable.UniqueObjectId) {
				return attackable;
			}
		}
		
		return null;
	}
	
	public T GetItemById <T> (string itemId) {
		for (int i = 0; i < EnvironmentItems.Count; ++i) {
			EnvironmentItem item = EnvironmentItems[i];
			if (itemId == item.UniqueObjectId) {
				return item.GetComponent<T>();
			}
		}

		return default(T);
	}

	public string GetText (string name) {
		return GetText(name, false);
	}

	public string GetText (string name, bool strictMode) {
		string value = name;
		try {
			#if !(UNITY_ANDROID || UNITY_IOS)

			if (IsComputer()) {
				string potentialComputerName = name + "_PC_";
				object result = null;
				try {
					result = Enum.Parse(typeof(Texts.rowIds), potentialComputerName);
				} catch { }

				if (result != null) {
					name = potentialComputerName;
				} else {/*No computer-specific replacement found, take global*/}
			}
			#endif
			
			value = Texts.Instance.GetRow(name).GetStringData(LanguageCode);
			if (!strictMode && string.IsNullOrEmpty(value)) {
                value = Texts.Instance.GetRow(name).GetStringData("en");
				
				if (string.IsNullOrEmpty(value)) {
					return name;
				}
			}
		} catch { }
		
		return value;
	}

	public InventoryItem FindActiveWeapon (AttackMode desiredAttackMode) {
		ActiveWeapon = null;

		for (int i = 0; i < ActivePlayer.EquippedItems.Length; ++i) {
			InventoryItem item = ActivePlayer.EquippedItems[i];
			if (item.InstrumentType == Attack.InstrumentType.None && desiredAttackMode == AttackMode.Music) {
				continue;
			}
			if (item.WeaponType == Attack.WeaponType.None && desiredAttackMode == AttackMode.Physical) {
				continue;
			}
			if (item.Wearable != InventoryItem.Wearability.InOneHand && item.Wearable != InventoryItem.Wearability.InBothHands) {
				continue;
			}
			if (item.PersistentData.InHand != ActiveHand && item.Wearable != InventoryItem.Wearability.InBothHands) {
				continue;
			}
			ActiveWeapon = item;
			break;
		}

		return ActiveWeapon;
	}

	/**
	 * Helper method for throwing block items
	 * A little delay is needed after the destruction of a building, and it's cleaner to use IEnumerators for that
	 **/
	public IEnumerator WaitAndThrowItems (float delay, BuildingBlock currentBlock, List<BuildingBlock> availableTargets, List<EnvironmentItem> items, float looterMultiplier, Vector3 startingPosition) {
		yield return StartCoroutine(RealtimeWaitForSeconds(delay));

		for (int i = 0; i < items.Count; ++i) {
			EnvironmentItem item = items[i];
			EnvironmentItem itemInstance = Instantiate(item) as EnvironmentItem;
			itemInstance.UniqueObjectId = Guid.NewGuid().ToString();
			itemInstance.OnEnable();
			itemInstance.SmoothingEnabled = true;
			itemInstance.AnimatePosition = true;
			itemInstance.AnimateRotation = true;
			itemInstance.ThrowingMode = false;
			itemInstance.BallisticMode = true;

			Money money = itemInstance.GetComponent<Money>();
			if (money) {
				money.PersistentData.LooterMultiplier = looterMultiplier;
			}

			itemInstance.transform.position = startingPosition;
			BuildingBlock target = null;
			if (availableTargets.Count <= 0) {
				target = GetBlockByCoordinates(ActivePlayer.GetRealPosition());
			} else if (availableTargets.Count == 1) {
				target = availableTargets[0];
			} else {
				target = availableTargets[Mathf.RoundToInt(URand.Range(0, availableTargets.Count - 1))];
			}

			Vector3 globalTargetPosition = ChooseRandomFloorSegmentAndElevate(target);

			itemInstance.InitTransforms();
			itemInstance.SetTargetPosition(globalTargetPosition);
			itemInstance.SetTargetRotation(transform.rotation);
			itemInstance.CalculateBallisticVelocity(1.1f);
			itemInstance.OnEnable();
		}
	}

	/**
	 * Calculates the actual x and z values from the center position of a block, based on their floor segmentation scheme
	 **/
	public Vector3 ChooseRandomFloorSegmentAndElevate (BuildingBlock block) {
		if (!block) {
			block = GetBlockByCoordinates(GroupControls.GetRealPosition());
		}

		Vector3 blockPosition = block.GetCenterPosition(true, GroupControls);
		int randomX = Mathf.RoundToInt(Random.Next(6));
		Vector3 newPosition;
		switch (randomX) {
			default:
				newPosition = blockPosition;
				break;
			case 1:
				newPosition = new Vector3(blockPosition.x + 0.625f, blockPosition.y, blockPosition.z + 0.625f);
				break;
			case 2:
				newPosition = new Vector3(blockPosition.x + 0.625f, blockPosition.y, blockPosition.z - 0.625f);
				break;
			case 3:
				newPosition = new Vector3(blockPosition.x - 0.625f, blockPosition.y, blockPosition.z + 0.625f);
			break;
			case 4:
				newPosition = new Vector3(blockPosition.x - 0.625f, blockPosition.y, blockPosition.z - 0.625f);
				break;
		}
		
		return newPosition;
	}

	public void CheckAndAddTargetBlock (BuildingBlock block, ref List<BuildingBlock> availableTargets) {
		if (block && block.CanThrowThere()) {
			availableTargets.Add(block);
		}
	}

	public void FindPath (BuildingBlock startingBlock, BuildingBlock targetBlock, PathMap pathMap, PathFindingMode mode, BuildingBlock.ObstructionRequest request, bool evaluate, bool async) {
		FindPath(startingBlock, targetBlock, pathMap, mode, request, evaluate, async, 20000);
	}

	public void FindPath (BuildingBlock startingBlock, BuildingBlock targetBlock, PathMap pathMap, PathFindingMode mode, BuildingBlock.ObstructionRequest request, bool evaluate, bool async, int maxDistance) {
		
		if (pathMap == null || startingBlock == null || targetBlock == null || startingBlock == targetBlock || request == null) {
			return;
		}
		
		if (pathMap.LogCsv) {
			Debug.LogWarning("Warning! CSV Logging is enabled.");
		}
		
		for (int i = 0; i < pathMap.Markers.Count; ++i) {
			GameObject marker = pathMap.Markers[i];
			Destroy(marker);
		}
		
		if (pathMap.PenalizeDrySpots || pathMap.PenalizeWalls) {
			maxDistance = Mathf.RoundToInt(maxDistance + 3);
		}
		
		pathMap.Reset();
		pathMap.TargetDistance = maxDistance;
		pathMap.Request = request;
		pathMap.StartingBlock = startingBlock;
		pathMap.TargetBlock = targetBlock;
		pathMap.WorkInProgress = true;
		pathMap.Comparer = new PathMap.NeighboursComparer(targetBlock);
		
		PathMap.PathBlock startBlock = pathMap.Blocks[startingBlock.GridX, startingBlock.GridZ];
		startBlock.IsReset = false;
		startBlock.IsStart = true;
		startBlock.DistanceScore = 0;
		
		if (async) {
			StartCoroutine(FindPathAsync(pathMap, mode, evaluate));
		} else {
			FindPathSync(pathMap, mode, evaluate);
		}


	}

	private IEnumerator FindPathAsync (PathMap pathMap, PathFindingMode mode, bool evaluate) {
		
		pathMap.StartTime = Environment.TickCount;
		pathMap.LastYieldTime = Environment.TickCount;
		
		HashSet<EnvironmentItem> excludedItems = new HashSet<EnvironmentItem>();
		excludedItems.Add(pathMap.Owner);
		excludedItems.Add(pathMap.LookingFor as EnvironmentItem);

		if (pathMap.Owner is Enemy) {
			List<Character> blockCharacters = GetBlockCharacters(pathMap.TargetBlock, pathMap.Request.Requester);
			for (int i = 0; i < blockCharacters.Count; ++i) {
				Character blockCharacter = blockCharacters[i];
				excludedItems.Add(blockCharacter);
			}
		} else {
			for (int i = 0; i < Players.Count; ++i) {
				PlayerCharacter character = Players[i];
				excludedItems.Add(character);
			}
		}
		
		pathMap.Request.ItemsToExclude = excludedItems;
		
		if (mode == PathFindingMode.BalancedRoute) {
			pathMap.HeuristicsFinished = false;
			StartCoroutine(ScoreNeighboursAsync(pathMap.StartingBlock, null, pathMap, PathFindingMode.BalancedRoute, true));
		} else {
			pathMap.HeuristicsFinished = true;
		}
		
		while (!pathMap.HeuristicsFinished) {
			yield return new WaitForEndOfFrame();
		}
		
		if (mode == PathFindingMode.BalancedRoute) {
			pathMap.BlockCounter = 0;
			
			pathMap.ExcludedBlocks.Clear();
		}
		
		StartCoroutine(ScoreNeighboursAsync(pathMap.StartingBlock, null, pathMap, mode, false));
		while (!pathMap.ScoringFinished) {
			yield return new WaitForEndOfFrame();
		}
		
		if (pathMap.PathFound && evaluate) {
			PathMap.PathBlock targetInfo = pathMap.Blocks[pathMap.TargetBlock.GridX, pathMap.TargetBlock.GridZ];
			EvaluateNeighbours(targetInfo, pathMap);
		}
		
		pathMap.WorkInProgress = false;
		pathMap.EndTime = Environment.TickCount;
		
		if (evaluate && pathMap.LogCsv) {
			
			//DEBUG: Print information to text file
			StringBuilder fullBuilder = new StringBuilder();
			StringBuilder lineBuilder;
			
			for (int i = 0; i < pathMap.Blocks.GetLength(0); ++i) {
				lineBuilder = new StringBuilder();
				
				for (int j = 0; j < pathMap.Blocks.GetLength(1); ++j) {
					PathMap.PathBlock blockInfo = pathMap.Blocks[i, j];
					
					lineBuilder.Append(blockInfo.DistanceScore);
					
					if (blockInfo.InShortestPath) {
						lineBuilder.Append(" ");
						lineBuilder.Append(blockInfo.DesiredDirection);
					}
					
					if (j < pathMap.Blocks.GetLength(1) - 1) {
						lineBuilder.Append(";");
					}
				}
				
				fullBuilder.AppendLine(lineBuilder.ToString());
			}
			
			using (StreamWriter outfile = new StreamWriter(Application.persistentDataPath + @"\MyMap.csv")) {
				outfile.Write(fullBuilder.ToString());
				Debug.Log("Saved to " + Application.persistentDataPath + @"\MyMap.csv");
			}
		}
	}

	private IEnumerator ScoreNeighboursAsync (BuildingBlock parentBlock, BuildingBlock cameFromBlock, PathMap pathMap, PathFindingMode mode, bool heuristics) {

		pathMap.BlockCounter++;

		if (parentBlock != null && !pathMap.ExcludedBlocks.Contains(parentBlock)) {
			if (!pathMap.Request.IncludeOpenTrapdoors || !parentBlock.IsOpenAbbys()) {
				pathMap.ExcludedBlocks.Add(parentBlock);

				yield return new WaitForEndOfFrame();

				PathMap.PathBlock parentInfo = pathMap.Blocks[parentBlock.GridX, parentBlock.GridZ];
				
				List<BuildingBlock> neighbours = parentBlock.GetWalkableNeighbours(pathMap.ExcludedBlocks, pathMap.Request);
				neighbours.Sort(pathMap.Comparer);
				
				bool blocksReturnedOnce = false;
				for (int i = 0; i < neighbours.Count; i++) {
					BuildingBlock neighbour = neighbours[i];
					PathMap.PathBlock neighbourInfo = pathMap.Blocks[neighbour.GridX, neighbour.GridZ];
                    
					if (neighbour == cameFromBlock || (pathMap.Request.IncludeOpenTrapdoors && neighbour.IsOpenAbbys()) || pathMap.ExcludedBlocks.Contains(neighbour)
						|| parentInfo.DistanceScore >= pathMap.TargetDistance || parentInfo.DistanceScore >= neighbourInfo.DistanceScore || (mode == PathFindingMode.AnyRoute && neighbourInfo.DistanceScore < Int32.MaxValue)) {
						continue;
					}
					
					neighbourInfo.IsReset = false;
					
					int scoreIncrease = (pathMap.PenalizeWalls && neighbour.HasAnyWall()) || (pathMap.PenalizeDrySpots && IsInDrySpot(neighbour.GetCenterPosition(false, pathMap.Request.Requester))) ? 2 : 1;
					neighbourInfo.DistanceScore = parentInfo.DistanceScore + scoreIncrease;
					
					if (mode != PathFindingMode.AnyRoute) {
						if (!blocksReturnedOnce || mode == PathFindingMode.BalancedRoute) {
							//Not needed after the first return
							if (!blocksReturnedOnce) {
								pathMap.ExcludedBlocks.Remove(parentBlock);
							}

							if (mode == PathFindingMode.BalancedRoute) {
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetNorthNeighbour(neighbour.FloorNumber, neighbour.GridX, neighbour.GridZ), pathMap);
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetSouthNeighbour(neighbour.FloorNumber, neighbour.GridX, neighbour.GridZ), pathMap);
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetWestNeighbour(neighbour.FloorNumber, neighbour.GridX, neighbour.GridZ), pathMap);
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetEastNeighbour(neighbour.FloorNumber, neighbour.GridX, neighbour.GridZ), pathMap);
							} else {
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetSouthNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetNorthNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetEastNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
								CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetWestNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
							}
							
							blocksReturnedOnce = true;
						}
					}
					
					if (neighbour == pathMap.TargetBlock) {
						neighbourInfo.IsTarget = true;
						pathMap.PathFound = true;
						pathMap.TargetDistance = neighbourInfo.DistanceScore;
					}
					
					StartCoroutine(ScoreNeighboursAsync(neighbour, parentBlock, pathMap, mode, heuristics));
				}
			}
		}

		pathMap.BlockCounter--;

		if (pathMap.BlockCounter <= 0) {
			if (heuristics) {
				pathMap.HeuristicsFinished = true;
			} else {
				pathMap.ScoringFinished = true;
			}
		}

		yield return new WaitForEndOfFrame();
	}
}
