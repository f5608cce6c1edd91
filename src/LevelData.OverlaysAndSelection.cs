/*
 * Opens and closes the level's full-screen overlays (inventory, dialogue, map, credits, purchase,
 * library, settings, save/load and the in-game menu) and walks the fight UI through choosing an
 * action, a hand and an element. A typical Show method sets its *Shown flag, turns on its canvas,
 * hides the minimap and compass, refreshes the HUD and buttons and turns post-processing off. The
 * matching Hide method reverses this, unloads overlay textures, reactivates the active player and
 * turns post-processing back on. Most Show methods and most Hide methods set their flag and
 * background canvas before checking for a null canvas. HandSelection reads the active player's
 * equipped items to pick a hand and calls AttackSelection, or falls back to ActionSelection or
 * ElementSelection, which reset the Choosing* flags before calling UpdateButtons.
 */
using System;
using System.Collections;
using UnityEngine;

public partial class LevelData : MonoBehaviour
{
	/// <summary>
	/// Keeps music players in step with the music attack at the player's position. Matching players
	/// get the track for their own instrument, and players flagged WillStop are stopped.
	/// </summary>
	public void CheckMusicPlayers(PlayerCharacter player)
	{
		if (player == null) return;
		MusicAttack localMusicAttack = GetLocalMusicAttack(player.GetRealPosition());
		int syncPoint = FindMusicSyncPoint(localMusicAttack);
		// The loop runs backwards, so RemoveAt(i) only shifts entries that have already been
		// visited. When a destroyed entry is found, the method removes it and ends this pass.
		for (int i = MusicPlayers.Count - 1; i >= 0; i--)
		{
			MusicPlayer musicPlayer = MusicPlayers[i];
			// Unity's bool conversion is false for destroyed objects as well as for null
			// references.
			if (!musicPlayer)
			{
				MusicPlayers.RemoveAt(i);
				return;
			}
			else if (!musicPlayer.PersistentData.WillStop && localMusicAttack
				&& musicPlayer.Attack.DisplayName == localMusicAttack.DisplayName)
			{
				Attack.InstrumentType instrumentType = musicPlayer.Player.GetInstrumentType();
				AudioClip trackForInstrument = localMusicAttack.GetTrackForInstrument(instrumentType);
				// The player restarts only when the clip must change or playback has stopped, so a
				// running, correct track is not cut off on each call.
				if (musicPlayer.FadeVolume.AudioSource.clip != trackForInstrument || !musicPlayer.FadeVolume.AudioSource.isPlaying)
				{
					musicPlayer.FadeVolume.AudioSource.clip = trackForInstrument;
					// Seeking to the shared sync sample before Play starts the new clip in step
					// with the music already playing.
					musicPlayer.FadeVolume.AudioSource.timeSamples = syncPoint;
					musicPlayer.FadeVolume.AudioSource.Play();
				}
			}
			else if (musicPlayer.PersistentData.WillStop)
			{
				StopMusicPlayer(musicPlayer, true);
			}
		}
	}

	/// <summary>
	/// InventoryShown and the background canvas are set even when Inventory is null. With updateGui
	/// false, the minimap, compass, HUD and buttons are left as they are.
	/// </summary>
	public void ShowInventory(Inventory.InventoryMode inventoryMode, bool updateGui)
	{
		CheckDependencies();
		InventoryShown = true;
		BackgroundCanvas.gameObject.SetActive(true);
		if (Inventory == null)
		{
			return;
		}
		for (int i = 0; i < InventoryItems.Count; i++)
		{
			InventoryItem inventoryItem = InventoryItems[i];
			// Skip is called on every inventory item before the inventory mode changes.
			inventoryItem.Skip();
		}
		Inventory.SetMode(inventoryMode);
		DetachMusicPlayers();
		Inventory.gameObject.SetActive(true);
		if (updateGui)
		{
			Minimap.gameObject.SetActive(false);
			Compass.gameObject.SetActive(false);
			UpdateHUD(true);
			UpdateButtons();
		}
		TogglePlayerRenderers();
		Inventory.UpdateInventory();
		if (Tutorial)
		{
			Tutorial.UpdateMessage();
		}
		GroupControls.TogglePostProcess(false);
	}

	/// <summary>
	/// Flags, tutorial text and lights are reset before the null check on Inventory, so they are
	/// restored even without an inventory.
	/// </summary>
	public void HideInventory()
	{
		CheckDependencies();
		// The background stays up if a dialogue is still open underneath the inventory.
		if (!DialogueShown)
		{
			BackgroundCanvas.gameObject.SetActive(false);
		}
		if (Inventory)
		{
			Inventory.ClearMerchantInventory();
		}
		InventoryShown = false;
		InventoryShownBySystem = false;
		if (Tutorial)
		{
			Tutorial.UpdateMessage();
		}
		SwitchLights(true, _lastVisibleFloor);
		if (Inventory == null)
		{
			return;
		}
		
		// This stays true while the player is put back and the player or fighter is reactivated,
		// and it is cleared at the end. No early return sits between the two assignments.
		SuppressGroupControlsPosition = true;
		Inventory.PutPlayerBack();

		Inventory.gameObject.SetActive(false);
		if (!DialogueShown)
		{
			Minimap.gameObject.SetActive(true);
			Compass.gameObject.SetActive(true);
		}
		UpdateHUD(true);
		UpdateButtons(false);
		// Outside a fight the active player is reactivated here. In a fight the current fighter is
		// activated below if it is a PlayerCharacter, otherwise ActivePlayer is, and then the turn
		// is finished.
		if (!FightMode)
		{
			ActivatePlayer(ActivePlayer);
		}
		ActiveMerchant = null;
		UpdateStepSensitiveItems();
		
		if (FightMode)
		{
			Character currentFighter = GetCurrentFighter();
			if (currentFighter is PlayerCharacter)
			{
				ActivatePlayer(currentFighter as PlayerCharacter);
			}
			else
			{
				ActivatePlayer(ActivePlayer);
			}
			FinishTurn(0.0f);
		}
		AttachMusicPlayers();
		GroupControls.TogglePostProcess(true);

		SuppressGroupControlsPosition = false;
	}

	public void AttachMusicPlayers()
	{
	}

	public void DetachMusicPlayers()
	{
	}

	/// <summary>
	/// The overlay opens only if both the dialogue canvas and the dialogue exist. If either is
	/// missing, nothing changes.
	/// </summary>
	public void ShowDialogue(Dialogue dialogue)
	{
		if (!(DialogueCanvas == null) && !(dialogue == null))
		{
			DialogueShown = true;
			ActiveDialogue = dialogue;
			BackgroundCanvas.gameObject.SetActive(true);
			DialogueCanvas.gameObject.SetActive(true);
			Minimap.gameObject.SetActive(false);
			Compass.gameObject.SetActive(false);
			// Views are reset and the history is loaded before the replies are cleared and the
			// rows are requested.
			DialogueCanvas.ResetViews();
			ActiveDialogue.LoadHistory();
			DialogueCanvas.ClearReplies();
			ActiveDialogue.RequestRows();
			UpdateHUD(true);
			UpdateButtons(false);
			TogglePlayerRenderers();
			if (Tutorial)
			{
				Tutorial.UpdateMessage();
			}
			GroupControls.TogglePostProcess(false);
		}
	}

	public void ShowMap()
	{
		// While the tutorial manual is up, the call fires the "manual" event and the map stays
		// closed. The map is also blocked while an attack or an attack level is being chosen.
		if (Tutorial.ManualShown)
		{
			Tutorial.FireEvent("manual");
			return;
		}
		if (Map == null || ChoosingAttack || ChoosingAttackLevel)
		{
			return;
		}
		CheckLevelAvailability();
		MapShown = true;
		BackgroundCanvas.gameObject.SetActive(true);
		// The current level name and floor are handed to the map before it is activated.
		Map.CurrentLevelName = Application.loadedLevelName;
		Map.CurrentFloorNumber = GroupControls.FloorNumber;
		Map.gameObject.SetActive(true);
		Minimap.gameObject.SetActive(false);
		Compass.gameObject.SetActive(false);
		UpdateHUD(true);
		UpdateButtons();
		TogglePlayerRenderers();
		// An earlier "enough_map_revealed" event makes opening the map fire the follow-up event.
		if (FiredTutorialEvents.Contains("enough_map_revealed"))
		{
			Tutorial.FireEvent("enough_map_shown");
		}
		if (Tutorial)
		{
			Tutorial.UpdateMessage();
		}
		GroupControls.TogglePostProcess(false);
	}

	public void ShowCredits()
	{
		if (CreditsCanvas == null)
		{
			return;
		}
		CreditsShown = true;
		// The credits replace the background canvas instead of using it.
		BackgroundCanvas.gameObject.SetActive(false);
		CreditsCanvas.gameObject.SetActive(true);
		Minimap.gameObject.SetActive(false);
		Compass.gameObject.SetActive(false);
		UpdateHUD(true);
		UpdateButtons(false);
		TogglePlayerRenderers();
		// If a transfer is scheduled, the GUI and HUD are hidden, and HideCredits carries out the
		// transfer.
		if (_isTransferScheduled)
		{
			HideGui();
			HudCanvas.gameObject.SetActive(false);
		}
		// Credits music plays only outside the main menu. It loops on the camera's audio source
		// and fades in from 0 to 1 when a FadeVolume is present, otherwise it starts at full
		// volume.
		if (!MainMenuCanvas && GroupControls && GroupControls.CameraAudioSource && CreditsCanvas.Music)
		{
			GroupControls.CameraAudioSource.loop = true;
			GroupControls.CameraAudioSource.clip = CreditsCanvas.Music;
			GroupControls.CameraAudioSource.time = 0.0f;
			if (CreditsCanvas.FadeVolume)
			{
				CreditsCanvas.FadeVolume.AudioSource = GroupControls.CameraAudioSource;
				CreditsCanvas.FadeVolume.StopOnZeroSkip = true;
				CreditsCanvas.FadeVolume.AudioSource.outputAudioMixerGroup = AudioMusicGroup;
				CreditsCanvas.FadeVolume.AudioSource.volume = 0f;
				CreditsCanvas.FadeVolume.SetTargetVolume(1f);
			}
			else
			{
				GroupControls.CameraAudioSource.volume = 1f;
			}
			GroupControls.CameraAudioSource.Play();
		}
		if (Tutorial)
		{
			Tutorial.UpdateMessage();
		}
		GroupControls.TogglePostProcess(false);
	}

	public void HideCredits()
	{
		BackgroundCanvas.gameObject.SetActive(false);
		CreditsShown = false;
		if (CreditsCanvas == null)
		{
			return;
		}
		CreditsCanvas.gameObject.SetActive(false);
		Minimap.gameObject.SetActive(true);
		Compass.gameObject.SetActive(true);
		UpdateHUD(true);
		UpdateButtons(false);
		if (MainMenuCanvas)
		{
			MainMenuCanvas.gameObject.SetActive(true);
		}
		// A pending transfer is handed to GlobalData and its flag is cleared. Without one, the GUI
		// and HUD come back.
		if (_isTransferScheduled)
		{
			GlobalData.Instance.TransferBy(_scheduledTransfer, Vector3.zero);
			_isTransferScheduled = false;
		}
		else
		{
			ShowGui();
			if (HudCanvas)
			{
				HudCanvas.gameObject.SetActive(true);
			}
		}
		if (GroupControls && GroupControls.CameraAudioSource)
		{
			// With a FadeVolume the music fades out to 0; without one it stops at once.
			if (CreditsCanvas.FadeVolume)
			{
				CreditsCanvas.FadeVolume.StopOnZeroSkip = true;
				CreditsCanvas.FadeVolume.SetTargetVolume(0f);
			}
			else
			{
				GroupControls.CameraAudioSource.Stop();
			}
		}
		GroupControls.TogglePostProcess(true);
	}

	public void ShowPurchase()
	{
		// While PurchaseBlocked is set, the call returns at once. Opening the screen inside a
		// level (no main menu or configurator) sets the flag, so later calls are refused until
		// something clears it.
		if (PurchaseBlocked)
		{
			return;
		}
		if (!MainMenuCanvas && !ConfiguratorCanvas)
		{
			PurchaseBlocked = true;
		}
		if (PurchaseCanvas == null)
		{
			return;
		}
		PurchaseShown = true;
		BackgroundCanvas.gameObject.SetActive(false);
		PurchaseCanvas.gameObject.SetActive(true);
		Minimap.gameObject.SetActive(false);
		Compass.gameObject.SetActive(false);
		// All sub-view flags are cleared, so the screen opens on its default page.
		PurchaseCanvas.InRestore = false;
		PurchaseCanvas.InBuyLevel = false;
		PurchaseCanvas.InBuyFullGame = false;
		UpdateHUD(true);
		UpdateButtons(false);
		TogglePlayerRenderers();
		if (Tutorial)
		{
			Tutorial.UpdateMessage();
		}
		GroupControls.TogglePostProcess(false);
	}

	public void HidePurchase()
	{
		BackgroundCanvas.gameObject.SetActive(false);
		PurchaseShown = false;
		if (PurchaseCanvas == null)
		{
			return;
		}
		PurchaseCanvas.gameObject.SetActive(false);
		Minimap.gameObject.SetActive(true);
		Compass.gameObject.SetActive(true);
		UpdateHUD(true);
		UpdateButtons(false);
		if (MainMenuCanvas)
		{
			MainMenuCanvas.gameObject.SetActive(true);
			MainMenuCanvas.FixPositions();
		}
		// Closing the screen drops the stored level-exit data and transfer pack and gives input
		// back to the group controls.
		GlobalData.Instance.CtaLevelExitData = null;
		GlobalData.Instance.CtaTransferPack = null;
		if (GroupControls)
		{
			GroupControls.DisableUserInput = false;
		}
		// The loaded sprite is unloaded, and LevelArt's reference to it is cleared.
		if (PurchaseCanvas.LoadedSprite)
		{
			Resources.UnloadAsset(PurchaseCanvas.LoadedSprite);
			PurchaseCanvas.LevelArt.sprite = null;
		}
		SetTargetFade(Color.black, 0f);
        GroupControls.TogglePostProcess(true);
    }
    public void HideDialogue()
	{
		// The dialogue is marked as seen before any null check, so this happens even if the canvas
		// is missing.
		if (ActiveDialogue)
		{
			ActiveDialogue.PersistentData.NotFirst = true;
		}
		BackgroundCanvas.gameObject.SetActive(false);
		DialogueShown = false;
		if (DialogueCanvas == null)
		{
			return;
		}
		
		DialogueCanvas.gameObject.SetActive(false);
		Minimap.gameObject.SetActive(true);
		Compass.gameObject.SetActive(true);
		if (DialogueCanvas.BackgroundImage && DialogueCanvas.BackgroundImage.mainTexture)
		{
			Resources.UnloadAsset(DialogueCanvas.BackgroundImage.mainTexture);
		}
		if (DialogueCanvas.CoverImage && DialogueCanvas.CoverImage.mainTexture)
		{
			Resources.UnloadAsset(DialogueCanvas.CoverImage.mainTexture);
		}
		UpdateHUD(true);
		UpdateButtons(false);
		ActivatePlayer(ActivePlayer);
		// Scheduled close actions run last, after the HUD and the player have been restored.
		DialogueCanvas.HandleScheduledOnClose();
		GroupControls.TogglePostProcess(true);
	}

	public void HideMap()
	{
		BackgroundCanvas.gameObject.SetActive(false);
		MapShown = false;
		if (Map == null)
		{
			return;
		}
		Map.gameObject.SetActive(false);
		Minimap.gameObject.SetActive(true);
		Compass.gameObject.SetActive(true);
		UpdateHUD(true);
		UpdateButtons(false);
		ActivatePlayer(ActivePlayer);
		// The map's squares are cleared and memory is released one frame later, after the map has
		// been deactivated.
		StartCoroutine(ReleaseMapLater());
		GroupControls.TogglePostProcess(true);
	}

	private IEnumerator ReleaseMapLater()
	{
		// Waiting for the end of the frame lets the current frame finish with the map before its
		// data is cleared.
		yield return new WaitForEndOfFrame();
		Map.ClearSquares();
		ReleaseMemory(false);
	}

	public void ShowLibrary()
	{
		// An open tutorial manual blocks the library the same way it blocks the map.
		if (Tutorial && Tutorial.ManualShown)
		{
			Tutorial.FireEvent("manual");
		}
		else if (!(Library == null) && !ChoosingAttack && !ChoosingAttackLevel)
		{
			LibraryShown = true;
			BackgroundCanvas.gameObject.SetActive(true);
			Library.gameObject.SetActive(true);
			Minimap.gameObject.SetActive(false);
			Compass.gameObject.SetActive(false);
			UpdateHUD(true);
			UpdateButtons(false);
			// ActiveBook is cleared first, then the log book is opened, or the rules book if there
			// is no log book.
			ActiveBook = null;
			if (LogBook != null)
			{
				LogBook.OnClick();
			}
			else if (RulesBook != null)
			{
				RulesBook.OnClick();
			}
			if (ConfiguratorCanvas)
			{
				// The configurator is hidden while the library is open, and HideLibrary brings it
				// back.
				ConfiguratorCanvas.gameObject.SetActive(false);
			}
			if (FiredTutorialEvents.Contains("learn_spell"))
			{
				Tutorial.FireEvent("show_library_after_spell");
			}
			if (Tutorial)
			{
				Tutorial.UpdateMessage();
			}
			GroupControls.TogglePostProcess(false);
		}
	}

	public void HideLibrary()
	{
		BackgroundCanvas.gameObject.SetActive(false);
		LibraryShown = false;
		if (Library == null)
		{
			return;
		}
		Library.gameObject.SetActive(false);
		Minimap.gameObject.SetActive(true);
		Compass.gameObject.SetActive(true);
		UpdateHUD(true);
		UpdateButtons(false);
		ActivatePlayer(ActivePlayer);
		if (Library.BackgroundImage && Library.BackgroundImage.mainTexture)
		{
			Resources.UnloadAsset(Library.BackgroundImage.mainTexture);
		}
		Library.HighlightEnabled = false;
		// When a configurator exists, closing the library returns to it: the HUD is hidden, the
		// background is kept and OnEnable is called directly.
		if (ConfiguratorCanvas)
		{
			if (HudCanvas)
			{
				HudCanvas.gameObject.SetActive(false);
			}
			BackgroundCanvas.gameObject.SetActive(true);
			ConfiguratorCanvas.gameObject.SetActive(true);
			ConfiguratorCanvas.OnEnable();
			RectTransform component = Huds[0].GetComponent<RectTransform>();
			Vector3 anchoredPosition3D = component.anchoredPosition3D;
			// Setting Huds[0] to zero and then back to its old position makes a layout change
			// without moving it.
			component.anchoredPosition3D = Vector3.zero;
			component.anchoredPosition3D = anchoredPosition3D;
			UpdateButtons();
		}
		else
		{
			// Without a configurator, memory is released with true; closing the map uses false.
			ReleaseMemory(true);
		}
		GroupControls.TogglePostProcess(true);
	}

	public void ShowSettings()
	{
		if (SettingsCanvas == null)
		{
			return;
		}
		SettingsShown = true;
		BackgroundCanvas.gameObject.SetActive(true);
		SettingsCanvas.gameObject.SetActive(true);
		Minimap.gameObject.SetActive(false);
		Compass.gameObject.SetActive(false);
		UpdateHUD(true);
		UpdateButtons(false);
		// The in-game menu is closed when settings open over it.
		HideMenu();
		GroupControls.TogglePostProcess(false);
	}

	public void HideSettings()
	{
		BackgroundCanvas.gameObject.SetActive(false);
		SettingsShown = false;
		if (SettingsCanvas == null)
		{
			return;
		}
		SettingsCanvas.gameObject.SetActive(false);
		Minimap.gameObject.SetActive(true);
		Compass.gameObject.SetActive(true);
		if (SettingsCanvas.BackgroundImage && SettingsCanvas.BackgroundImage.mainTexture)
		{
			Resources.UnloadAsset(SettingsCanvas.BackgroundImage.mainTexture);
		}
		UpdateHUD(true);
		UpdateButtons(false);
		ActivatePlayer(ActivePlayer);
		// Quality settings are applied when the settings screen closes.
		SettingsCanvas.ApplyQuality();
		if (MainMenuCanvas)
		{
			MainMenuCanvas.gameObject.SetActive(true);
		}
		GroupControls.TogglePostProcess(true);
	}

	public void ShowSave()
	{
		ShowSaveLoad(SaveLoadCanvas.SaveLoadMode.Save);
	}

	public void ShowLoad()
	{
		ShowSaveLoad(SaveLoadCanvas.SaveLoadMode.Load);
	}

	public void ShowSaveLoad(SaveLoadCanvas.SaveLoadMode mode)
	{
		if (SaveLoadCanvas == null)
		{
			return;
		}
		SaveLoadShown = true;
		BackgroundCanvas.gameObject.SetActive(true);
		// The mode is set before the canvas is activated, so it is already in place when the
		// canvas enables.
		SaveLoadCanvas.Mode = mode;
		SaveLoadCanvas.gameObject.SetActive(true);
		Minimap.gameObject.SetActive(false);
		Compass.gameObject.SetActive(false);
		UpdateHUD(true);
		UpdateButtons();
		HideMenu();
		GroupControls.TogglePostProcess(false);
	}

	public void HideSaveLoad()
	{
		// Unlike the other Hide methods, this one returns before changing SaveLoadShown when there
		// is no background canvas.
		if(!BackgroundCanvas)
			return;
		
		BackgroundCanvas.gameObject.SetActive(false);
		SaveLoadShown = false;
		if (SaveLoadCanvas == null)
		{
			return;
		}
		SaveLoadCanvas.gameObject.SetActive(false);
		Minimap.gameObject.SetActive(true);
		Compass.gameObject.SetActive(true);
		if (SaveLoadCanvas.BackgroundImage && SaveLoadCanvas.BackgroundImage.mainTexture)
		{
			Resources.UnloadAsset(SaveLoadCanvas.BackgroundImage.mainTexture);
		}
		UpdateHUD(true);
		UpdateButtons();
		ActivatePlayer(ActivePlayer);
		if (MainMenuCanvas)
		{
			MainMenuCanvas.gameObject.SetActive(true);
		}
		GroupControls.TogglePostProcess(true);
	}

	public void ShowMainMenu()
	{
		// The scene changes only after the player confirms. The target is "MainMenu" when that
		// scene can be loaded, otherwise "DemoMenu".
		MessageBox.Show(string.Format(GetText("main_menu_confirmation")), delegate(DialogResult result)
		{
			if (result == DialogResult.Yes)
			{
				GlobalData.Instance.TransferBy(new Teleport.LevelExitData
				{
					TargetLevelName = (Application.CanStreamedLevelBeLoaded("MainMenu") ? "MainMenu" : "DemoMenu"),
					RetainScene = true,
					NotTransfer = true
				}, Vector3.zero);
			}
		}, MessageBoxButtons.YesNo);
	}

	public void QuickSave()
	{
		GlobalData.Instance.QuickSave(false);
		HideMenu();
	}

	public void QuickLoad()
	{
		GlobalData.Instance.QuickLoad();
		HideMenu();
	}

	public void ShowMenu()
	{
		// The menu cannot open while an attack or an attack level is being chosen.
		if (ChoosingAttack || ChoosingAttackLevel)
		{
			return;
		}
		MenuShown = true;
		IngameMenu.gameObject.SetActive(true);
		IngameMenu.UpdateSaveButton();
		HideFlashMessage();
		if (Tutorial)
		{
			Tutorial.UpdateMessage();
		}
	}

	public void HideMenu()
	{
		MenuShown = false;
		IngameMenu.gameObject.SetActive(false);
		UpdateButtons();
		// The menu's background texture is unloaded each time the menu closes.
		if (IngameMenu.BackgroundImage && IngameMenu.BackgroundImage.mainTexture)
		{
			Resources.UnloadAsset(IngameMenu.BackgroundImage.mainTexture);
		}
	}

	public void ActionSelection()
	{
		// Cancelling when FinishOnCancel is set ends the turn at once and clears the dual-wield
		// memory.
		if (FinishOnCancel)
		{
			FinishOnCancel = false;
			ActivePlayer.PreviouslyDualWielding = false;
			FinishTurn(0f);
		}
		ChoosingHand = false;
		ChoosingElement = false;
		ChoosingAttack = false;
		ChoosingAttackLevel = false;
		AllowOtherHand = false;
		ConfirmingKeepPlayingAll = false;
		ConfirmingPassAllTurns = false;
		UpdateButtons();
		if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf)
		{
			ButtonHighlight.Default();
		}
	}

	/// <summary>
	/// attackMode is cast to AttackMode and also saved as the player's previous mode.
	/// AttackSelection is called with 0 for the right hand, 1 for the left hand and 2 for both
	/// hands, whenever the hand can be deduced.
	/// </summary>
	public void HandSelection(int attackMode)
	{
		if (Tutorial.ManualShown)
		{
			Tutorial.FireEvent("manual");
			return;
		}
		ActiveAttackMode = (AttackMode)attackMode;
		ActivePlayer.PreviousAttackMode = ActiveAttackMode;
		ChoosingHand = true;
		ChoosingElement = false;
		ChoosingAttack = false;
		ChoosingAttackLevel = false;
		AllowOtherHand = false;
		ConfirmingKeepPlayingAll = false;
		ConfirmingPassAllTurns = false;
		HandChosenAutomatically = false;
		ActivePlayer.UpdateEquipment();
		// For music, a two-handed instrument selects both hands at once. A single one-handed
		// instrument selects its own hand. With no instrument, the UI goes back to action
		// selection. With one instrument in each hand, none of the three checks fires and the
		// player chooses the hand.
		if (ActiveAttackMode == AttackMode.Music)
		{
			InventoryItem rightInstrument = null;
			InventoryItem leftInstrument = null;
			for (int i = 0; i < ActivePlayer.EquippedItems.Length; i++)
			{
				InventoryItem instrument = ActivePlayer.EquippedItems[i];
				if (!instrument 
					|| instrument.InstrumentType == Attack.InstrumentType.None)
				{
					continue;
				}
				if (instrument.Wearable == InventoryItem.Wearability.InBothHands)
				{
					// The return skips the UpdateButtons call at the end of the method.
					HandChosenAutomatically = true;
					AttackSelection(2);
					return;
				}
				if (instrument.Wearable == InventoryItem.Wearability.InOneHand)
				{
					if (instrument.PersistentData.InHand == Hand.Left)
					{
						leftInstrument = instrument;
					}
					if (instrument.PersistentData.InHand == Hand.Right)
					{
						rightInstrument = instrument;
					}
					continue;
				}
			}
			if (rightInstrument && !leftInstrument)
			{
				HandChosenAutomatically = true;
				AttackSelection(0);
			}
			if (leftInstrument && !rightInstrument)
			{
				HandChosenAutomatically = true;
				AttackSelection(1);
			}
			if (!rightInstrument && !leftInstrument)
			{
				ActionSelection();
			}
		}
		else if (ActiveAttackMode == AttackMode.Magic)
		{
			ElementSelection();
		}
		else
		{
			// A werewolf uses the hand maneuver if it can, and returns either way without
			// refreshing the buttons.
			if (ActivePlayer.IsWerewolf())
			{
				if (SpellsController.GetHandManeuver().CanUse(ActivePlayer))
				{
					ChosenAttack = SpellsController.GetHandManeuver();
					AttackLevelSelection(true);
				}
				return;
			}
			InventoryItem rightItem = null;
			InventoryItem leftItem = null;
			for (int j = 0; j < ActivePlayer.EquippedItems.Length; j++)
			{
				InventoryItem item = ActivePlayer.EquippedItems[j];
				if (!item)
				{
					continue;
				}
				if (item.Wearable == InventoryItem.Wearability.InBothHands)
				{
					// A two-handed item that isn't a weapon sends the UI back to action selection
					// and stops the scan. The branch chain below still runs on the items found
					// before it.
					if (item.WeaponType == Attack.WeaponType.None)
					{
						ActionSelection();

						break;
					}
					HandChosenAutomatically = true;
					AttackSelection(2);

					return;
				}
				if (item.Wearable == InventoryItem.Wearability.InOneHand)
				{
					if (item.PersistentData.InHand == Hand.Left)
					{
						leftItem = item;
					}
					else if (item.PersistentData.InHand == Hand.Right)
					{
						rightItem = item;
					}
				}
			}
			
			// The branches are tried in order. Example: a right sword and a left shield
			// (WeaponType None) match the first branch and select hand 0. No items at all match
			// the third branch and also select hand 0. Weapons in both hands fall through to the
			// last branch, where the player picks a hand, and AllowOtherHand is set only outside
			// manual fight mode.
			if (rightItem && rightItem.WeaponType != Attack.WeaponType.None
				&& (!leftItem || leftItem.WeaponType == Attack.WeaponType.None))
			{
				HandChosenAutomatically = true;
				AttackSelection(0);
			}
			else if (leftItem && leftItem.WeaponType != Attack.WeaponType.None
				&& (!rightItem || rightItem.WeaponType == Attack.WeaponType.None))
			{
				HandChosenAutomatically = true;
				AttackSelection(1);
			}
			else if (!rightItem
				&& (!leftItem || leftItem.WeaponType == Attack.WeaponType.None))
			{
				HandChosenAutomatically = true;
				AttackSelection(0);
			}
			else if (!leftItem
				&& (!rightItem || rightItem.WeaponType == Attack.WeaponType.None))
			{
				HandChosenAutomatically = true;
				AttackSelection(1);
			}
			else
			{
				AllowOtherHand = !ManualFightMode;
				Tutorial.FireEvent("two_weapons_maneuver");
			}
		}
		UpdateButtons();
		if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf)
		{
			ButtonHighlight.Default();
		}
	}

	/// <summary>
	/// AllowOtherHand is not reset here, unlike in ActionSelection and HandSelection.
	/// </summary>
	public void ElementSelection()
	{
		ChoosingHand = false;
		ChoosingElement = true;
		ChoosingAttack = false;
		ChoosingAttackLevel = false;
		ConfirmingKeepPlayingAll = false;
		ConfirmingPassAllTurns = false;
		UpdateButtons();
		if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf)
		{
			ButtonHighlight.Default();
		}
	}

	public void MagicalAttackSelectionBridge(int chosenElement)
	{
		// The int from the UI is cast to an element type, and magic always goes to AttackSelection
		// with 2 (both hands).
		ActiveElement = (Attack.ElementType)chosenElement;
		AttackSelection(2);
	}
}
