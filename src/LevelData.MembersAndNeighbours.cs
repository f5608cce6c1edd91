/*
 * Answers questions about who stands where on the level grid and keeps the HUD in step with that
 * state. Group queries scan the Players list and keep only Available entries. Block queries either
 * scan Players (GetBlockMembers) or the block's ClaimedBy list (GetBlockCharacters), and both
 * store their result on the block as CachedBlockMembers or CachedBlockCharacters, which later
 * calls on single-level blocks return as-is. Neighbour lookups turn a floor and grid position into
 * lists of blocks through GetBlockByAnchor, and those lists may hold null entries. ShakeGroupsDown
 * renumbers groups and then refreshes the HUD, while UpdateButtons toggles HUD widgets from the
 * overlay and fight flags and can call GameOver.
 */
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 108

public partial class LevelData : MonoBehaviour {
	////////////////////////////////////////////////////////////////
	// Convenience Methods
	////////////////////////////////////////////////////////////////

	public void ShowFlashMessage(string text, float timeInSeconds, FlashMessageMode mode) {
		// A message sent while the image is missing, an overlay is up or a configurator canvas
		// exists is dropped, not queued.
		if (this.FlashMessageImage == null || this.OverlayShown || this.ConfiguratorCanvas != null) return;
		float height = 0.0f;
		// Each mode swaps the sprite, sizes the text box to a share of the image height and shifts
		// it vertically; with an image 400 units tall, FightStart gives a 112-unit box moved to
		// -50.4, while NewRound gives 120 units moved up to 10.8. A mode not listed keeps the
		// previous sprite and layout.
		switch(mode) {
		case FlashMessageMode.FightStart:
			this.FlashMessageImage.sprite = this.FightStartBackground;
			height = this.FlashMessageImage.rectTransform.sizeDelta.y * 0.28f;
			this.FlashMessageText.rectTransform.sizeDelta = new Vector2(this.FlashMessageText.rectTransform.sizeDelta.x, height);
			this.FlashMessageText.rectTransform.anchoredPosition = new Vector2(this.FlashMessageText.rectTransform.anchoredPosition.x, -height * 0.45f);
			break;
		case FlashMessageMode.FightEnd:
			this.FlashMessageImage.sprite = this.FightEndBackground;
			height = this.FlashMessageImage.rectTransform.sizeDelta.y * 0.28f;
			this.FlashMessageText.rectTransform.sizeDelta = new Vector2(this.FlashMessageText.rectTransform.sizeDelta.x, height);
			this.FlashMessageText.rectTransform.anchoredPosition = new Vector2(this.FlashMessageText.rectTransform.anchoredPosition.x, -height * 0.45f);
			break;
		case FlashMessageMode.NewRound:
			this.FlashMessageImage.sprite = this.NewRoundBackground;
			height = this.FlashMessageImage.rectTransform.sizeDelta.y * 0.30f;
			this.FlashMessageText.rectTransform.sizeDelta = new Vector2(this.FlashMessageText.rectTransform.sizeDelta.x, height);
			this.FlashMessageText.rectTransform.anchoredPosition = new Vector2(this.FlashMessageText.rectTransform.anchoredPosition.x, height * 0.09f);
			break;
		case FlashMessageMode.GameOver:
			this.FlashMessageImage.sprite = this.GameOverBackground;
			height = this.FlashMessageImage.rectTransform.sizeDelta.y * 0.32f;
			this.FlashMessageText.rectTransform.sizeDelta = new Vector2(this.FlashMessageText.rectTransform.sizeDelta.x, height);
			this.FlashMessageText.rectTransform.anchoredPosition = new Vector2(this.FlashMessageText.rectTransform.anchoredPosition.x, -height * 0.42f);
			break;
		}
		this.FlashMessageText.text = text;
		// The timer fields are read elsewhere in the class; any negative time, such as -1, sets
		// the indeterminate flag.
		this.FlashMessageSmoothTools.SetTargetFade(1.0f);
		this._flashMessageShown = true;
		this._flashMessageRemainingTime = timeInSeconds;
		this._flashMessageIndeterminate = timeInSeconds < 0.0f;
	}

	public void HideFlashMessage() {
		// Only the fade target and the two flags change; text, sprite and remaining time keep
		// their last values until the next ShowFlashMessage.
		this.FlashMessageSmoothTools.SetTargetFade(0.0f);
		this._flashMessageShown = false;
		this._flashMessageIndeterminate = false;
	}

	// returns which groups are available for this player
	public List<int> GetAvailableGroups(PlayerCharacter playerToCheck, bool preferMaxGroup) {
		List<int> groups = new List<int>(); // could replace with array but I see no advantage
		// max ends one above the highest group of any other Available player, and is at least 1;
		// successor and predecessor start at the int extremes so any real group number replaces
		// them.
		int max = 1;
		int successor = int.MaxValue;
		int predecessor = int.MinValue;
		// The player's own group goes in first, so the result is never empty.
		groups.Add(playerToCheck.PersistentData.GroupNumber);
		// GetBlockMembers counts only living players on the block, the requester included, so a
		// count of one or zero means the player is alone.
		if(this.GetBlockMembers(this.GetBlockByCoordinates(playerToCheck.GetRealPosition()), playerToCheck).Count <= 1) {
			// if you're alone on your block, don't allow splitting
			return groups;
		}
		for(int c=0; c<this.Players.Count; c++) {
			PlayerCharacter character = this.Players[c];
			if(character == null || character.PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available) {
				continue;
			}
			// max is raised before the duplicate check below, so players in the checked player's
			// own group still count towards it.
			if(character != playerToCheck && character.PersistentData.GroupNumber >= max) {
				max = character.PersistentData.GroupNumber + 1; // max will be used if no suitable groups are found
			}
			if(groups.Contains(character.PersistentData.GroupNumber)) {
				continue;
			}
			// Among players sharing the block, successor tracks the nearest group above the
			// player's own and predecessor the nearest below; same-group players were skipped just
			// above.
			if(playerToCheck.SharesBlockWith(character)) {
				if(character.PersistentData.GroupNumber > playerToCheck.PersistentData.GroupNumber) {
					if(character.PersistentData.GroupNumber < successor) {
						successor = character.PersistentData.GroupNumber;
					}
				} else if(character.PersistentData.GroupNumber < playerToCheck.PersistentData.GroupNumber) {
					if(character.PersistentData.GroupNumber > predecessor) {
						predecessor = character.PersistentData.GroupNumber;
					}
				}
			}
		} // eo loop over players
		// successor falls back to max when asked to, or when no higher group shares the block.
		// Example: a player in group 2 shares the block with groups 0 and 3, and other players
		// reach group 4: successor 3, predecessor 0, result [0, 2, 3]; with preferMaxGroup,
		// successor becomes 5 and the result is [0, 2, 5].
		if(preferMaxGroup || successor <= playerToCheck.PersistentData.GroupNumber || successor >= int.MaxValue) {
			successor = max; // pick max
		}
		// A successor of 7 or more is dropped, leaving only the own group and any predecessor.
		if(successor < 7 && !groups.Contains(successor)) {
			groups.Add(successor);
		}
		// predecessor is still int.MinValue when no lower group shares the block, and is then
		// skipped.
		if(predecessor >= 0 && !groups.Contains(predecessor)) {
			groups.Add(predecessor);
		}
		// After sorting, the own group sits in numeric order rather than first.
		groups.Sort();
		return groups;
	} // eo method GetAvailableGroups

	// returns all members of groups out of player list, including the dead and the clones
	public List<PlayerCharacter> GetAllGroupMembers(int groupNumber) {
		List<PlayerCharacter> allGroupMembers = new List<PlayerCharacter>();
		for(int c=0; c<this.Players.Count; c++) {
			PlayerCharacter character = this.Players[c];
			// Health is not checked, so dead players are kept; only Availability Available and an
			// exact group match qualify.
			if(character != null && character.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available && character.PersistentData.GroupNumber == groupNumber) {
				allGroupMembers.Add(character);
			}
		}
		return allGroupMembers;
	} // eo method GetAllGroupMembers

	public List<PlayerCharacter> GetLivingGroupMembers(int groupNumber) {
		List<PlayerCharacter> livingGroupMembers = this.GetAllGroupMembers(groupNumber);
		// The list is walked backwards so RemoveAt does not shift entries still to be visited; it
		// is the fresh list built by GetAllGroupMembers.
		for(int c=livingGroupMembers.Count-1; c>=0; c--) {
			PlayerCharacter character = livingGroupMembers[c];
			if(character.GetHealth() <= 0) {
				livingGroupMembers.RemoveAt(c);
			}
		}
		return livingGroupMembers;
	} // eo method GetLivingGroupMembers

	public List<PlayerCharacter> GetBlockMembers(BuildingBlock block, MonoBehaviour requester) {
		// -1 means no group is excluded, which is also the only case in which the cache is read or
		// written.
		return this.GetBlockMembers(block, requester, -1);
	}

	public List<PlayerCharacter> GetBlockMembers(BuildingBlock block, MonoBehaviour requester, int groupToExclude) {
		return this.GetBlockMembers(block, requester, groupToExclude, false);
	}

	public List<PlayerCharacter> GetBlockMembers(BuildingBlock block, MonoBehaviour requester, int groupToExclude, bool includeJustVisible) {
		// The cached list object itself is returned, so changing it changes what later callers on
		// the same block see.
		if(groupToExclude < 0 && block && !block.HasTwoLevels && block.CachedBlockMembers != null) {
			return block.CachedBlockMembers;
		}
		List<PlayerCharacter> blockMembers = new List<PlayerCharacter>();
		// A null block gets a new empty list and nothing is cached.
		if(block == null) {
			return blockMembers;
		}
		// A block with no claims caches an empty list without scanning Players.
		if(block.ClaimedBy.Count <= 0) {
			block.CachedBlockMembers = blockMembers;
			return blockMembers;
		}
		for(int c=0; c<this.Players.Count; c++) {
			PlayerCharacter character = this.Players[c];
			// A player counts when alive, Available (or JustVisible if asked), outside the
			// excluded group and sharing the block; on a two-level block with a requester, only
			// players within 2 units of the requester's height count, so one 3 units above is left
			// out.
			if(
				character != null && character.GetHealth() > 0 &&
				(
					character.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available ||
					(includeJustVisible && character.PersistentData.Availability == PlayerCharacter.PlayerAvailability.JustVisible)
				) &&
				character.PersistentData.GroupNumber != groupToExclude &&
				character.SharesBlockWith(block) &&
				(!requester || !block.HasTwoLevels || Mathf.Abs(character.transform.position.y - requester.transform.position.y) < 2.0f)
			) {
				blockMembers.Add(character);
			}
		}
		if(groupToExclude < 0) { // cache only when it's standard scenario
			block.CachedBlockMembers = blockMembers;
		}
		return blockMembers;
	} // eo method GetBlockMembers

	public List<Character> GetBlockCharacters(BuildingBlock block, MonoBehaviour requester) {
		// With no requester, the height passed on is -1.7014117e+38, which the main overload
		// treats as no height filter.
		return this.GetBlockCharacters(block, requester ? requester.transform.position.y : -1.7014117e+38f, true, false);
	}
	public List<Character> GetBlockCharacters(BuildingBlock block, float height) {
		return this.GetBlockCharacters(block, height, true, false);
	}
	public List<Character> GetBlockCharacters(BuildingBlock block, MonoBehaviour requester, bool includeHiddenEnemies) {
		return this.GetBlockCharacters(block, requester ? requester.transform.position.y : -1.7014117e+38f, includeHiddenEnemies, false);
	}
	public List<Character> GetBlockCharacters(BuildingBlock block, MonoBehaviour requester, bool includeHiddenEnemies, bool claimsOnly) {
		return this.GetBlockCharacters(block, requester ? requester.transform.position.y : -1.7014117e+38f, includeHiddenEnemies, claimsOnly);
	}
	public List<Character> GetBlockCharacters(BuildingBlock block, float height, bool includeHiddenEnemies) {
		return this.GetBlockCharacters(block, height, includeHiddenEnemies, false);
	}

	public List<Character> GetBlockCharacters(BuildingBlock block, float height, bool includeHiddenEnemies, bool claimsOnly) {
		// On a single-level block with a cached list, that list is returned whatever height,
		// includeHiddenEnemies or claimsOnly are.
		if(block && !block.HasTwoLevels && block.CachedBlockCharacters != null) {
			return block.CachedBlockCharacters;
		}
		List<Character> blockCharacters = new List<Character>();
		if(block == null) {
			return blockCharacters;
		}
		if(block.ClaimedBy.Count <= 0) {
			block.CachedBlockCharacters = blockCharacters;
			return blockCharacters;
		}
		// The scan covers the block's ClaimedBy list, so enemies are found as well as players,
		// unlike GetBlockMembers.
		for(int c=0; c<block.ClaimedBy.Count; c++) {
			EnvironmentItem item = block.ClaimedBy[c];
			Character character = item as Character;
			if(character == null || character.GetHealth() <= 0) {
				continue;
			}
			PlayerCharacter player = item as PlayerCharacter;
			Enemy enemy = item as Enemy;
			if((player != null && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available) || (enemy != null && (includeHiddenEnemies || !enemy.PersistentData.Hidden))) {
				// Coordinates are refreshed first so the floor and grid checks use the current
				// position; claimsOnly skips only the grid X/Z check, never the floor check.
				character.UpdateCoordinates();
				if(character.FloorNumber == block.FloorNumber) { // double-check height
					if(claimsOnly || (character.GridX == block.GridX && character.GridZ == block.GridZ)) { // double-check coords
						// The height filter applies only on two-level blocks given a real height:
						// a character 1.5 units away passes, one 2.0 away does not.
						if(!block.HasTwoLevels || height <= -1.7014117e+38f || Mathf.Abs(character.transform.position.y - height) < 2.0f) {
							blockCharacters.Add(character);
						}
					}
				}
			}
		}
		// The result is stored even on two-level blocks, although the cache check above never
		// reads it back for them.
		block.CachedBlockCharacters = blockCharacters;
		return blockCharacters;
	} // eo method GetBlockCharacters

	/// <summary>
	/// Attackable children of the block come first and the characters from GetBlockCharacters
	/// follow; the Contains checks keep an object found both ways from appearing twice. Children
	/// are filtered by health here, while characters arrive already filtered.
	/// </summary>
	public List<Attackable> GetBlockAttackables(BuildingBlock block, float height, bool includeHiddenEnemies = false, bool claimsOnly = false) {
		List<Attackable> blockAttackables = new List<Attackable>();
		if(block == null) {
			return blockAttackables;
		}
		List<Attackable> attackables = block.GetChildrenOfType<Attackable>();
		for(int c=0; c<attackables.Count; c++) {
			Attackable attackable = attackables[c];
			if(attackable.GetHealth() > 0 && !blockAttackables.Contains(attackable)) {
				blockAttackables.Add(attackable);
			}
		}
		List<Character> blockCharacters = this.GetBlockCharacters(block, height, includeHiddenEnemies, claimsOnly);
		for(int c=0; c<blockCharacters.Count; c++) {
			Character blockCharacter = blockCharacters[c];
			if(!blockAttackables.Contains(blockCharacter)) {
				blockAttackables.Add(blockCharacter);
			}
		}
		return blockAttackables;
	}

	public void ShakeGroupsDown() {
		bool somethingShifted = false;
		if(this.Players != null && this.Players.Count > 0) {
			// c runs from Players.Count-1 down to 1; group numbers at or above Players.Count are
			// not examined. Because c falls, a group moved to c-1 is tested again on the next
			// step, so one pass can close several gaps. Example with four players in groups 0 and
			// 3: c=3 moves group 3 to 2, c=2 moves it to 1, c=1 finds group 0 occupied. The
			// recursion repeats until a pass moves nothing, and only that last call refreshes the
			// HUD with forced set.
			for(int c=this.Players.Count-1; c>0; c--) {
				List<PlayerCharacter> nextUp = this.GetAllGroupMembers(c);
				List<PlayerCharacter> nextDown = this.GetAllGroupMembers(c-1);
				// if there's a token with the next number in list but none with the current number
				if(nextUp.Count > 0 && nextDown.Count <= 0) {
					for(int d=0; d<nextUp.Count; d++) {
						PlayerCharacter player = nextUp[d];
						player.PersistentData.GroupNumber = c-1;
						somethingShifted = true;
					}
				}
			}
		}
		if(somethingShifted) {
			this.ShakeGroupsDown(); // execute the small movements triggered above ASAP because of HUD bug
		} else {
			this.UpdateHUD(true);
		}
	} // eo method ShakeGroupsDown

	public void UpdateHUD(bool forced = false) {
		// forced is passed unchanged to every HUD's UpdateSlider.
		for(int c=0; c<this.Huds.Count; c++) {
			HUD hud = this.Huds[c];
			hud.UpdateSlider(forced);
		}
	} // eo method UpdateHUD

	public void UpdateButtons() {
		// Visibility changes are animated by default.
		this.UpdateButtons(true);
	}// eo method UpdateButtons

	public void UpdateButtons(bool animate) {
		if(this.GroupControls == null) {
			return; // we're suspended
		}
		// fightMode covers both automatic and manual fights; fightMovementEnabled holds the
		// negation of GroupControls.FightMovementEnabled, so in a fight the arrows hide exactly
		// when that flag is false.
		bool fightMode = this.FightMode || this.ManualFightMode;
		bool fightMovementEnabled = !this.GroupControls.FightMovementEnabled;
		
		if(!fightMode && this.ButtonHighlight != null) {
			// the fight start effect must be cancelled now, regardless of whether
			// the stronghold tutorial is even being played
			this.ButtonHighlight.gameObject.SetActive(false);
		}
		if(this.ControlArrows != null) {
			// activeSelf is checked before each SetActive so the arrows are toggled only on a
			// change.
			if(!this.UserSettings.ControlArrows || (fightMode && fightMovementEnabled) || this.OverlayShown) {
				if(this.ControlArrows.gameObject.activeSelf) {
					this.ControlArrows.gameObject.SetActive(false);
				}
			} else if(this.UserSettings.ControlArrows && !this.ControlArrows.gameObject.activeSelf) {
				this.ControlArrows.gameObject.SetActive(true);
			}
		}
		
		for(int c=0; c<this.Buttons.Count; c++) {
			ResizeAndAlignButton button = this.Buttons[c];
			button.UpdateVisibility(animate);
		}
		// The menu button, close button and money box are handled only when all three exist.
		if(this.MenuButton != null && this.CloseButton != null && this.MoneyBox != null) {
			bool showMenuButton = (!this.ConfiguratorCanvas && !this.OverlayShown) ? true : false;
			if(this.MenuButton.gameObject.activeSelf != showMenuButton) {
				this.MenuButton.gameObject.SetActive(showMenuButton);
			}
			
			// The close button shows for an active configurator, any overlay, or the main menu on
			// a computer; when its state changes, FixHudElementsPosition runs before the toggle.
			bool showCloseButton = (this.ConfiguratorCanvas && this.ConfiguratorCanvas.gameObject.activeSelf) || (this.OverlayShown || (this.MainMenuCanvas && this.MainMenuCanvas.gameObject.activeSelf && this.IsComputer())) ? true : false;
			if(this.CloseButton.gameObject.activeSelf != showCloseButton) {
				this.FixHudElementsPosition();
				this.CloseButton.gameObject.SetActive(showCloseButton);
			}
			
			// The money box hides whenever a configurator canvas exists, and behind an overlay
			// stays only for the inventory in Merchant mode.
			bool showMoneyBox = !this.ConfiguratorCanvas && (!this.OverlayShown || (this.InventoryShown && this.Inventory != null && this.Inventory.Mode == Inventory.InventoryMode.Merchant)) ? true : false;
			if(this.MoneyBox.gameObject.activeSelf != showMoneyBox) {
				this.MoneyBox.gameObject.SetActive(showMoneyBox);
			}
		}
		if(this.Compass) {
			this.Compass.gameObject.SetActive(
				!this.OverlayShown && ( // not if something overlays
					(!this.FightMode && !this.ManualFightMode) || // or if we're out of fight or non-fights
					this.GetCurrentFighter() != this.ActivePlayer // OR if the active player is not the one who's fighting (otherwise compass present only in the last round)
				)
			);
		}
		// While loading, the game-over and tutorial steps are skipped; the widget updates above
		// still run.
		if(GlobalData.Instance.IsLoading) {
			return;
		}
		// When GetLivingPlayersCount reports zero or less, GameOver is called from here, after the
		// widgets are updated.
		if(this.GetLivingPlayersCount() <= 0) {
			this.GameOver();
		}
		if(this.Tutorial) {
			this.Tutorial.UpdateMessage();
		}
	} // eo method UpdateButtons

	public void FixHudElementsPosition() {
		// The first shown canvas in this fixed order gets the call, inventory first and main menu
		// last; with none shown, positions are reset. Settings and save/load have no null check,
		// so their shown flags must be set only while the canvas exists.
		if(this.Inventory != null && this.InventoryShown) {
			this.Inventory.FixHudElementsPosition();
		} else if(this.Library != null && this.LibraryShown) {
			this.Library.FixHudElementsPosition();
		} else if(this.SettingsShown) {
			this.SettingsCanvas.FixHudElementsPosition();
		} else if(this.SaveLoadShown) {
			this.SaveLoadCanvas.FixHudElementsPosition();
		} else if(this.DialogueCanvas != null && this.DialogueShown) {
			this.DialogueCanvas.FixHudElementsPosition();
		} else if(this.CreditsCanvas != null && this.CreditsShown) {
			this.CreditsCanvas.FixHudElementsPosition();
		} else if(this.PurchaseCanvas != null && this.PurchaseShown) {
			this.PurchaseCanvas.FixHudElementsPosition();
		} else if(this.ConfiguratorCanvas != null && this.ConfiguratorCanvas.gameObject.activeSelf) {
			this.ConfiguratorCanvas.FixHudElementsPosition();
		} else if(this.MainMenuCanvas != null && this.MainMenuCanvas.gameObject.activeSelf && this.IsComputer()) {
			this.MainMenuCanvas.FixHudElementsPosition();
		} else {
			this.ResetHudElementsPosition();
		}
	}

	// Misc utility methods

	public BuildingBlock GetWestNeighbour(int floor, int x, int z) {
		// Returns the block at x-1 on the same floor and z, or null when z is 0 or less.
		if(z > 0) {
			return this.GetBlockByAnchor(floor, x-1, z);
		} else {
			return null;
		}
	}
	public BuildingBlock GetEastNeighbour(int floor, int x, int z) {
		// Returns the block at x+1, or null when z is 99 or more.
		if(z < 99) {
			return this.GetBlockByAnchor(floor, x+1, z);
		} else {
			return null;
		}
	}

	public BuildingBlock GetNorthNeighbour(int floor, int x, int z) {
		// Returns the block at z+1, or null when x is 0 or less.
		if(x > 0) {
			return this.GetBlockByAnchor(floor, x, z+1);
		} else {
			return null;
		}
	}
	public BuildingBlock GetSouthNeighbour(int floor, int x, int z) {
		// Returns the block at z-1, or null when x is 199 or more.
		if(x < 199) {
			return this.GetBlockByAnchor(floor, x, z-1);
		} else {
			return null;
		}
	}

	public BuildingBlock GetNorthWestNeighbour(int floor, int x, int z) {
		// The four diagonal lookups share the guard z > 0 and return null when z is 0 or less.
		if(z > 0) {
			return this.GetBlockByAnchor(floor, x-1, z+1);
		} else {
			return null;
		}
	}
	public BuildingBlock GetSouthWestNeighbour(int floor, int x, int z) {
		if(z > 0) {
			return this.GetBlockByAnchor(floor, x-1, z-1);
		} else {
			return null;
		}
	}
	public BuildingBlock GetNorthEastNeighbour(int floor, int x, int z) {
		if(z > 0) {
			return this.GetBlockByAnchor(floor, x+1, z+1);
		} else {
			return null;
		}
	}
	public BuildingBlock GetSouthEastNeighbour(int floor, int x, int z) {
		if(z > 0) {
			return this.GetBlockByAnchor(floor, x+1, z-1);
		} else {
			return null;
		}
	}

	public List<BuildingBlock> GetFarNeighbours(int floor, int x, int z) {
		// Collects the ring at distance two: the plus-two cross, the four distance-one diagonals
		// and the four distance-two corners. Out-of-grid corners are left out, while diagonal
		// entries can be null.
		List<BuildingBlock> neighbours = new List<BuildingBlock>();
		neighbours.AddRange(
			this.GetPlusTwoNeighbours(floor, x, z)
		);
		neighbours.Add(this.GetNorthEastNeighbour(floor, x, z));
		neighbours.Add(this.GetNorthWestNeighbour(floor, x, z));
		neighbours.Add(this.GetSouthEastNeighbour(floor, x, z));
		neighbours.Add(this.GetSouthWestNeighbour(floor, x, z));
		if(x > 1 && z > 1) neighbours.Add(this.GetBlockByAnchor(floor, x-2, z-2));
		if(x > 1 && z < 98) neighbours.Add(this.GetBlockByAnchor(floor, x-2, z+2));
		if(x < 198 && z > 1) neighbours.Add(this.GetBlockByAnchor(floor, x+2, z-2));
		if(x < 198 && z < 98) neighbours.Add(this.GetBlockByAnchor(floor, x+2, z+2));
		return neighbours;
	}
	public List<BuildingBlock> GetPlusTwoNeighbours(int floor, int x, int z) {
		List<BuildingBlock> neighbours = new List<BuildingBlock>();
		// Each guard keeps the offset coordinate within 0 to 99 on z and 0 to 199 on x.
		if(z > 1) neighbours.Add(this.GetBlockByAnchor(floor, x, z-2));
		if(z < 98) neighbours.Add(this.GetBlockByAnchor(floor, x, z+2));
		if(x > 1) neighbours.Add(this.GetBlockByAnchor(floor, x-2, z));
		if(x < 198) neighbours.Add(this.GetBlockByAnchor(floor, x+2, z));
		return neighbours;
	}
	public List<BuildingBlock> GetDirectNeighbours(int floor, int x, int z) {
		// Always four entries in west, east, north, south order; a missing neighbour stays in as
		// null.
		return new List<BuildingBlock>() {
			this.GetWestNeighbour(floor, x, z),
			this.GetEastNeighbour(floor, x, z),
			this.GetNorthNeighbour(floor, x, z),
			this.GetSouthNeighbour(floor, x, z)
		};
	}

	public List<BuildingBlock> GetCloseNeighbours(int floor, int x, int z) {
		// Eight entries: the four direct ones, then the four diagonals.
		List<BuildingBlock> neighbours = new List<BuildingBlock>();
		neighbours.AddRange(this.GetDirectNeighbours(floor, x, z));
		neighbours.Add(this.GetSouthEastNeighbour(floor, x, z));
		neighbours.Add(this.GetSouthWestNeighbour(floor, x, z));
		neighbours.Add(this.GetNorthEastNeighbour(floor, x, z));
		neighbours.Add(this.GetNorthWestNeighbour(floor, x, z));
		return neighbours;
	}

	public List<BuildingBlock> GetExtendedNeighbours(int floor, int x, int z) {
		List<BuildingBlock> neighbours = new List<BuildingBlock>();
		// Direct, diagonal and plus-two blocks, so up to 12 entries.
		neighbours.AddRange(this.GetCloseNeighbours(floor, x, z));
		neighbours.AddRange(this.GetPlusTwoNeighbours(floor, x, z));
		return neighbours;
	}

	public List<BuildingBlock> GetAllNeighbours(int floor, int x, int z) {
		// The far ring plus the direct four makes 16 entries: the 5 by 5 square without its centre
		// and without the eight positions such as (x+1, z+2).
		List<BuildingBlock> neighbours = this.GetFarNeighbours(floor, x, z);
		neighbours.AddRange(this.GetDirectNeighbours(floor, x, z));
		return neighbours;
	}

	public List<BuildingBlock> GetAllNeighbours(AnchoredItem buildingBlock) {
		// Coordinates pass through Mathf.Floor before the cast to int.
		int currentFloor = (int)Mathf.Floor(buildingBlock.FloorNumber);
		int currentX = (int)Mathf.Floor(buildingBlock.GridX);
		int currentZ = (int)Mathf.Floor(buildingBlock.GridZ);
		return this.GetAllNeighbours(currentFloor, currentX, currentZ);
	}

	// returns the range indicated aroudnd the position, in all directions (8 plus self, 25 if range 2, etc.)
	public List<BuildingBlock> GetSquareRangeFrom(BuildingBlock blockData, int range) {
		// A null block yields an empty list.
		if(blockData == null) {
			return new List<BuildingBlock>();
		}
		int currentFloor = blockData.FloorNumber;
		int currentX = blockData.GridX;
		int currentZ = blockData.GridZ;
		return this.GetSquareRangeFrom(currentFloor, currentX, currentZ, range);
	}

	public List<BuildingBlock> GetSquareRangeFrom(int floor, int x, int z, int range) {
		List<BuildingBlock> blocks = new List<BuildingBlock>();
		// Scans the square of side 2*range+1 centred on x and z on one floor, skipping positions
		// outside the grid and anchors with no block. Example: range 1 at x=0, z=0 tests only 4
		// in-grid positions; a negative range returns an empty list.
		for(int c=x-range; c<=x+range; c++) {
			for(int d=z-range; d<=z+range; d++) {
				if(c < GridSizeX && c >= 0 && d < GridSizeZ && d >= 0) { // block within limits
					BuildingBlock tempBlock = this.GetBlockByAnchor(floor, c, d);
					if(tempBlock) {
						blocks.Add(tempBlock);
					}
				}
			}
		}
		return blocks;
	}
}
