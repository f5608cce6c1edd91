/*
 * Resolves and caches the scene objects, canvases and HUD controls that the level logic depends
 * on, builds the HUD buttons, and then handles switching the controlled character and regrouping
 * party members. CheckDependencies is written to be called many times: each block fills only a
 * reference that is still null, and a flag skips the work after one complete pass. ActivatePlayer,
 * CondenseGroupMembers and DistributePlayers call it before they touch those references.
 * CondenseGroupMembers moves a whole group onto one block and hands back the hidden helper
 * transform that CheckDependencies creates and OnDestroy disposes of.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class LevelData : MonoBehaviour {
	/// <summary>
	/// Safe to call repeatedly, because each step only fills a field that is still null. A UI
	/// object that has been destroyed compares equal to null in Unity, so a later call finds and
	/// sets it up again while leaving live references alone.
	/// </summary>
	public void CheckDependencies() {
		// The early exit needs both a finished pass and ConfiguratorCanvas to be set. Without
		// ConfiguratorCanvas, every call walks all the null checks again.
		if (_dependenciesChecked && ConfiguratorCanvas) {
			return;
		}
		// Runs only until one full play-mode pass has completed. After that, language, speed and
		// button size are not touched again by this method.
		if (!_dependenciesChecked) {
			DetectLanguage();
			SetTargetSpeed(1, true);
			// ButtonSize is 10% of the screen height on computers and 13% elsewhere. At 1080 px
			// that gives 108 or 140.4 px, and the highlight, button containers and arrow grid
			// below are all sized from it.
			ButtonSize = IsComputer() ? Screen.height * 0.1f : Screen.height * 0.13f;
		}
		// The ambient intensity is recorded only once, so a later pass cannot overwrite it with a
		// value that has already been changed.
		if (!OriginalAmbientIntensitySet) {
			OriginalAmbientIntensity = RenderSettings.ambientIntensity;
			OriginalAmbientIntensitySet = true;
		}
		if (ToolsEssentials == null) {
			// The parent of this object is taken as the tools root and reset to the world origin
			// with no rotation.
			ToolsEssentials = transform.parent.gameObject;
			ToolsEssentials.transform.position = Vector3.zero;
			ToolsEssentials.transform.localRotation = Quaternion.identity;
		}
		// In the editor outside play mode, the method stops here and clears the flag. The next
		// call in play mode then repeats the first-pass setup.
		if (Application.isEditor && !Application.isPlaying)
		{
			_dependenciesChecked = false;
			return;
		}
		if (UiCamera == null) {
			// Both UI cameras start disabled and clear only depth, so when they are enabled they
			// draw on top of the scene image instead of replacing it.
			UiCamera = GameObject.Find("UiCamera").GetComponentInChildren<Camera>();
			UiCamera.gameObject.SetActive(false);
			UiCamera.clearFlags = CameraClearFlags.Depth;
		}
		if (UiCameraOverlay == null) {
			UiCameraOverlay = GameObject.Find("UiCameraOverlay").GetComponentInChildren<Camera>();
			UiCameraOverlay.gameObject.SetActive(false);
			UiCameraOverlay.clearFlags = CameraClearFlags.Depth;
		}
		if (EventSystem == null) {
			EventSystem = ToolsEssentials.GetComponentInChildren<EventSystem>();
		}
		if (SpellsController == null) {
			SpellsController = FindObjectOfType<SpellsController>();
		}
		if (GroupControls == null) {
			GroupControls = FindObjectOfType<GroupControls>();
			// OnEnable is invoked directly so that the component's setup has run before later
			// steps of this pass use it. The canvases below follow the same pattern.
			if (GroupControls) {
				GroupControls.OnEnable();
			}
		}
		if (Minimap == null) {
			Minimap = FindObjectOfType<Minimap>();
		}
		if (Compass == null) {
			Compass = FindObjectOfType<Compass>();
			if (Compass) {
				Compass.UpdateCompass();
			}
		}
		if (BackgroundCanvas == null) {
			BackgroundCanvas = FindObjectOfType<BackgroundCanvas>();
		}
		// Each panel that is found is initialised and then hidden, so the game starts with every
		// overlay closed.
		if (Inventory == null) {
			Inventory = FindObjectOfType<Inventory>();
			if (Inventory) {
				Inventory.OnEnable();
				Inventory.UpdateInventory();
				HideInventory();
			}
		}
		if (DialogueCanvas == null) {
			DialogueCanvas = FindObjectOfType<DialogueCanvas>();
			if (DialogueCanvas) {
				DialogueCanvas.OnEnable();
				HideDialogue();
			}
		}
		if (CreditsCanvas == null) {
			CreditsCanvas = FindObjectOfType<CreditsCanvas>();
			if (CreditsCanvas) {
				CreditsCanvas.OnEnable();
				HideCredits();
			}
		}
		if (PurchaseCanvas == null) {
			PurchaseCanvas = FindObjectOfType<PurchaseCanvas>();
			if (PurchaseCanvas) {
				PurchaseCanvas.OnEnable();
				HidePurchase();
			}
		}
		if (Map == null) {
			Map = FindObjectOfType<Map>();
			// Unlike the neighbouring blocks, HideMap and HideMenu run even when no object was
			// found.
			HideMap();
		}
		if (IngameMenu == null) {
			IngameMenu = FindObjectOfType<IngameMenu>();
			HideMenu();
		}
		if (Library == null) {
			Library = FindObjectOfType<Library>();
			if (Library) {
				Library.OnEnable();
				HideLibrary();
			}
		}
		if (SettingsCanvas == null) {
			SettingsCanvas = FindObjectOfType<SettingsCanvas>();
			if (SettingsCanvas) {
				SettingsCanvas.OnEnable();
				HideSettings();
			}
		}
		if (SaveLoadCanvas == null) {
			SaveLoadCanvas = FindObjectOfType<SaveLoadCanvas>();
			if (SaveLoadCanvas) {
				SaveLoadCanvas.OnEnable();
				HideSaveLoad();
			}
		}
		if (HudCanvas == null) {
			HudCanvas = GameObject.Find("HudCanvas");
			if (HudCanvas) {
				Fade = HudCanvas.GetComponent<Image>();
				// The fade image is set to fully opaque black and the transition is skipped, so
				// the screen starts black right away.
				SetTargetFade(Color.black, 1);
				SkipFade();
				HudContainer = HudCanvas.transform.FindChild("HudContainer").GetComponent<RectTransform>();
				HudContainer.sizeDelta = new Vector2(Screen.width, Screen.height);
				// The HUD container is sized to the screen and moved down by one full screen
				// height, which places it just below the visible area.
				HudContainer.anchoredPosition3D = new Vector3(0, -Screen.height, 0);
				var alignerTransform = HudCanvas.transform.FindChild("ButtonHighlight");
				if (alignerTransform)
				{
					ButtonHighlight = alignerTransform.GetComponent<ButtonHighlight>();
					ButtonHighlight.OnEnable();
					ButtonHighlight.RectTransform.sizeDelta = new Vector2(ButtonSize, ButtonSize);
					// The highlight is a ButtonSize square raised by one button height, and it
					// starts hidden.
					ButtonHighlight.RectTransform.anchoredPosition3D = new Vector3(0, ButtonSize, 0);	
					ButtonHighlight.gameObject.SetActive(false);
				}
				// The list is cleared before six new buttons are created, so building the HUD
				// again does not leave stale entries in the list.
				AttackButtons.Clear();
				var button = Resources.Load("specific_attack_button");
				for (var i = 0; i < 6; i++) {
					var attackButtonObject = (GameObject)Instantiate(button);
					var attackButton = attackButtonObject.GetComponent<AttackButton>();
					var attackButtonImage = attackButtonObject.GetComponent<Image>();
					attackButtonImage.sprite = PlaceholderSprite;
					attackButtonObject.transform.SetParent(HudCanvas.transform);
					attackButton.CheckDependencies();
					// Order runs from 0 to 5 in creation order, and the align component uses it to
					// place each button.
					attackButton.ResizeAndAlignButton.Order = i;
					attackButton.ResizeAndAlignButton.OnEnable();
					AttackButtons.Add(attackButton);
				}
				ContainedButtons = HudCanvas.transform.FindChild("ContainedButtons").GetComponent<RectTransform>();
				// The level-button strip is 2.8 buttons wide and one button high, raised by 0.9 of
				// a button. At ButtonSize 108 that is 302.4 by 108, offset 97.2 upward.
				ContainedButtons.sizeDelta = new Vector2(ButtonSize * 2.8f, ButtonSize);
				ContainedButtons.anchoredPosition3D = new Vector3(0, ButtonSize * 0.9f, 0);
				AttackLevelButtons.Clear();
				var levelization = Resources.Load("attack_level_button");
				for (var i = 0; i < 3; i++) {
					var attackLevelButtonObject = (GameObject)Instantiate(levelization);
					var attackLevelButton = attackLevelButtonObject.GetComponent<AttackLevelButton>();
					var attackLevelButtonImage = attackLevelButtonObject.GetComponent<Image>();
					switch (i) {
						case 0:
							attackLevelButtonImage.sprite = Level1Sprite;
							break;
						case 1:
							attackLevelButtonImage.sprite = Level2Sprite;
							break;
						case 2:
							attackLevelButtonImage.sprite = Level3Sprite;
							break;
						// The loop only produces i values 0 to 2, so every button gets one of the
						// three level sprites.
						default:
							attackLevelButtonImage.sprite = PlaceholderSprite;
							break;
					}
					attackLevelButtonObject.transform.SetParent(ContainedButtons);
					attackLevelButton.CheckDependencies();
					// The order is reversed: the level 1 button gets order 2 and the level 3
					// button gets order 0.
					attackLevelButton.ResizeAndAlignButton.Order = 2 - i;
					attackLevelButton.ResizeAndAlignButton.OnEnable();
					AttackLevelButtons.Add(attackLevelButton);
				}
				ControlArrows = HudCanvas.transform.FindChild("ControlArrows").GetComponent<RectTransform>();
				// The arrow panel is a grid three buttons wide and two high, and each cell is one
				// ButtonSize square.
				ControlArrows.sizeDelta = new Vector2(ButtonSize * 3, ButtonSize * 2);
				ControlArrows.GetComponent<GridLayoutGroup>().cellSize = new Vector2(ButtonSize, ButtonSize);
			}
			// This runs whenever HudCanvas was still missing at the start of the pass, even if no
			// HUD canvas was found.
			UpdateButtons(false);
		}
		if (TopCanvas == null) {
			TopCanvas = GameObject.Find("TopCanvas");
			TopCanvas.GetComponent<Canvas>().pixelPerfect = true;
		}
		if (VideoContainer == null) {
			VideoContainer = GameObject.Find("FullscreenVideo");
			if (VideoContainer) {
				var mediaPlayerFullScreenCtrl = VideoContainer.GetComponentInChildren<MediaPlayerFullScreenCtrl>();
				if (mediaPlayerFullScreenCtrl) {
					// The player component is taken from the video object that the fullscreen
					// controller refers to, not from the container itself.
					MediaPlayer = mediaPlayerFullScreenCtrl.m_objVideo.GetComponent<MediaPlayerCtrl>();
				}
				var videoSkipButton = FindChildByName(VideoContainer.transform, "Skip");
				if (videoSkipButton) {
					VideoSkipButton = videoSkipButton.GetComponent<RectTransform>();
				}
				var videoSubtitles = FindChildByName(VideoContainer.transform, "Subtitles");
				if (videoSubtitles) {
					VideoSubtitles = videoSubtitles.GetComponent<Text>();
				}
			}
			// The video container is hidden even when it was not found.
			HideVideo();
		}
		if (RightHandButtonImage == null) {
			var rightHandButtonObject = GameObject.Find("RightHandButton");
			if (rightHandButtonObject) {
				RightHandButtonImage = rightHandButtonObject.transform.Find("Symbol").GetComponent<Image>();				
			}
		}
		if (LeftHandButtonImage == null) {
			var leftHandButtonObject = GameObject.Find("LeftHandButton");
			if (leftHandButtonObject) {
				LeftHandButtonImage = leftHandButtonObject.transform.Find("Symbol").GetComponent<Image>();				
			}
		}
		if (_helperTransform == null) {
			// The helper is created once and kept out of the hierarchy view. CondenseGroupMembers
			// reuses it as its target, and OnDestroy removes it.
			_helperTransform = new GameObject().transform;
			_helperTransform.name = "Group Distribution Helper";
			_helperTransform.hideFlags = HideFlags.HideInHierarchy;
		}
		if (!ManeuverAnimator && GroupControls)
		{
			// Two animators are looked up by name under the group rig: one for moving maneuvers
			// and one for static ones. Each lookup is skipped while GroupControls is missing.
			var manueverAnimatorTransform = FindChildByName(GroupControls.transform, "animation_physical_maneuvers");
			if (manueverAnimatorTransform)
			{
				ManeuverAnimator = manueverAnimatorTransform.GetComponent<ManeuverAnimator>();
			}
		}
		if (!StaticManeuverAnimator && GroupControls)
		{
			var manueverAnimatorTransform = FindChildByName(GroupControls.transform, "animation_physical_maneuvers_static");
			if (manueverAnimatorTransform)
			{
				StaticManeuverAnimator = manueverAnimatorTransform.GetComponent<ManeuverAnimator>();
			}			
		}
		if (ResumeMusicButton == null) {
			var resumeMusicButtonObject = GameObject.Find("ResumeMusic");
			if (resumeMusicButtonObject) {
				ResumeMusicButton = resumeMusicButtonObject.GetComponentInChildren<Button>();
			}
			// The resume-music button takes the icon of the first paused music entry whose attack
			// name SpellsController can resolve. The loop stops at that first match.
			for (var index = 0; index < PausedMusicPlayers.Count; index++)
			{
				var musicEntry = PausedMusicPlayers[index];
				var attack = SpellsController.GetAttackByName(musicEntry.AttackName);
				if (attack && ResumeMusicButton)
				{
					ResumeMusicButton.image.sprite = attack.Icon;
					break;
				}
			}
		}
		if (MenuButton == null) {
			var menuButtonObject = GameObject.Find("MenuButton");
			if (menuButtonObject) {
				MenuButton = menuButtonObject.GetComponentInChildren<Button>();
			}
		}
		if (CloseButton == null) {
			var closeButtonObject = GameObject.Find("CloseButton");
			if (closeButtonObject) {
				CloseButton = closeButtonObject.GetComponentInChildren<Button>();
			}
		}
		if (MoneyBox == null) {
			var moneyBoxObject = GameObject.Find("MoneyBox");
			if (moneyBoxObject) {
				MoneyBox = moneyBoxObject.GetComponent<RectTransform>();
			}
		}
		if (MoneyText == null && MoneyBox) {
			MoneyImage = MoneyBox.GetComponentInChildren<Image>();
		}
		// Both this lookup and the image lookup above depend on MoneyText being null, so the image
		// is only fetched in a pass where the text is still missing.
		if (MoneyText == null && MoneyBox) {
			MoneyText = MoneyBox.GetComponentInChildren<Text>();
		}
		if (ToastFrame == null) {
			var toastFrameObject = GameObject.Find("ToastFrame");
			if (toastFrameObject) {
				ToastFrame = toastFrameObject.GetComponent<Image>();
				ToastText = toastFrameObject.GetComponentInChildren<Text>();
			}
		}
		if (FlashMessageSmoothTools == null) {
			var flashMessageFrameObject = GameObject.Find("FlashMessageFrame");
			if (flashMessageFrameObject) {
				FlashMessageImage = flashMessageFrameObject.GetComponent<Image>();
				FlashMessageSmoothTools = flashMessageFrameObject.GetComponent<SmoothToolsUi>();
				FlashMessageText = flashMessageFrameObject.GetComponentInChildren<Text>();
			}
		}
		if (AutoSaveIndicatorFrame == null) {
			var autoSaveIndicatorFrameObject = GameObject.Find("AutoSaveIndicator");
			if (autoSaveIndicatorFrameObject) {
				AutoSaveIndicatorFrame = autoSaveIndicatorFrameObject.GetComponent<Image>();
				AutoSaveIndicatorText = autoSaveIndicatorFrameObject.GetComponentInChildren<Text>();
				// The autosave frame is inset by 3% of the screen height on the sides and 2% at
				// top and bottom, and its font is 5% of the height. At 1080 px that gives 32.4,
				// 21.6 and 54.
				AutoSaveIndicatorFrame.rectTransform.offsetMin = new Vector2(Screen.height * 0.03f, Screen.height * 0.02f);
				AutoSaveIndicatorFrame.rectTransform.offsetMax = new Vector2(-Screen.height * 0.03f, -Screen.height * 0.02f);
				AutoSaveIndicatorText.fontSize = Mathf.RoundToInt(Screen.height * 0.05f);
				AutoSaveIndicatorFrame.gameObject.SetActive(false);
			}		
		}
		if (Tutorial == null)
		{
			var tutorialObject = GameObject.Find("Tutorial");
			if (tutorialObject)
			{
				Tutorial = tutorialObject.GetComponent<Tutorial>();
				Tutorial.Init();
			}
		}
		if (FightOrderText == null)
		{
			var fightOrderTextObject = GameObject.Find("FightOrderText");
			if (fightOrderTextObject)
			{
				FightOrderText = fightOrderTextObject.GetComponent<Text>();
			}			
		}
		if (SheetValuesInterpreter == null)
		{
			// The interpreter is created and initialised once and then kept for the life of this
			// component.
			SheetValuesInterpreter = new SheetValuesInterpreter();
			SheetValuesInterpreter.Init();
		}
		// The flag is set only when the method reaches this point in play mode, so the edit-mode
		// exit above never marks the checks as done.
		_dependenciesChecked = true;
	}

	/// <summary>
	/// Each time through the loop it waits until the end of the frame and then resets the tools
	/// root to the origin with no rotation. It repeats while the magnitude of the rotation's y
	/// component is greater than 1.
	/// </summary>
	private IEnumerator FixToolsEssentialsTransform() {
		while (Math.Abs(ToolsEssentials.transform.localRotation.y) > 1) {
			yield return new WaitForEndOfFrame();
			ToolsEssentials.transform.position = Vector3.zero;
			ToolsEssentials.transform.localRotation = Quaternion.identity;
			Debug.Log("Fixed now");
		}
	}

	/// <summary>
	/// A saved preference takes priority. If none is saved, the system language picks the code,
	/// Slovak uses the Czech code, and any unlisted language falls back to English.
	/// </summary>
	public static void DetectLanguage()
	{
		// The default here is null, and both null and an empty stored value fall through to system
		// detection.
		var language = PlayerPrefs.GetString("language", null);
		if (!string.IsNullOrEmpty(language))
		{
			LanguageCode = language;
		}
		else
		{
			switch (Application.systemLanguage)
			{
			case SystemLanguage.Czech:
			case SystemLanguage.Slovak:
				LanguageCode = "cs";
				break;
			case SystemLanguage.German:
				LanguageCode = "de";
				break;
			case SystemLanguage.Japanese:
				LanguageCode = "ja";
				break;
			case SystemLanguage.Polish:
				LanguageCode = "pl";
				break;
			case SystemLanguage.Russian:
				LanguageCode = "ru";
				break;
			default:
				LanguageCode = "en";
				break;
			}
		}
	}
	
	public void ChangeLanguage(string languageCode)
	{
		// The choice is compared with the current code before it is saved. The preference is
		// written even when the language is the same.
		var isChanging = languageCode != LanguageCode;
		PlayerPrefs.SetString("language", languageCode);
		PlayerPrefs.Save();
		if (isChanging)
		{
			// DetectLanguage reads the preference that was just saved, so LanguageCode becomes the
			// new language before any text is looked up.
			DetectLanguage();

			if (GlobalData.Instance.LoadingText)
			{
				GlobalData.Instance.LoadingText.text = GetText("hud_loading");
			}
			// Picking a different language sends the player to the MainMenu scene if it is in the
			// build, and to DemoMenu if not. Choosing the current language only collapses the
			// language list.
			GlobalData.Instance
				.TransferBy(new Teleport.LevelExitData{TargetLevelName = Application.CanStreamedLevelBeLoaded("MainMenu") ? "MainMenu" : "DemoMenu", RetainScene = true, NotTransfer = true}, Vector3.zero);
		}
		else
		{
			if (MainMenuCanvas)
			{
				MainMenuCanvas.CollapseLanguages();
			}
		}
	}

	public void OnDestroy() {
		if (_helperTransform && _helperTransform.gameObject) {
			// DestroyImmediate removes the helper right away instead of at the end of the frame.
			DestroyImmediate(_helperTransform.gameObject);
		}
	}

	public int GetActiveGroup() {
		// Returns group 0 when no player is active.
		return ActivePlayer ? ActivePlayer.PersistentData.GroupNumber : 0;
	}

	/// <summary>
	/// A null player is ignored. Re-activating the current player still runs the refresh steps, but
	/// the dragon save and restore are skipped.
	/// </summary>
	public void ActivatePlayer(PlayerCharacter player) {
		if (!player) {
			return;
		}
		GroupControls.ResetArrows();
		var isSamePlayer = player == ActivePlayer;
		// The outgoing player's dragon state is saved only when switching to a different player
		// while no overlay is shown. The transport is then reset so the new player starts clean.
		if (DragonTransport &&
				!OverlayShown
				&& !isSamePlayer) {
			if (ActivePlayer && DragonTransport.IsOnDragon(ActivePlayer)) {
				DragonTransport.SaveDragonState();
			}
			DragonTransport.ResetDragonState();
		}
		if (ActivePlayer && !InventoryShown) {
			// Before the switch, the outgoing player's block is redistributed using the incoming
			// player's group number.
			DistributeBlockMembers(GetBlockByCoordinates(ActivePlayer.GetRealPosition()), ActivePlayer, player.PersistentData.GroupNumber);
		}

		ActivePlayer = player;
		// The hand icons go back to the default sprites first, and UpdateHandIcons then replaces
		// them for each equipped one-handed item.
		RightHandButtonImage.sprite = RightHandSprite;
		LeftHandButtonImage.sprite = LeftHandSprite;
		UpdateHandIcons();
		if (DialogueShown) {
			DialogueCanvas.CheckRepliesAvailability();
		}
		AttachMusicPlayers();
		if (Inventory && InventoryShown) {
			Inventory.UpdateCharacteristics();
			if (Inventory.Mode == global::Inventory.InventoryMode.Merchant && ActiveMerchant) {
				Inventory.ClearMerchantInventory();
				Inventory.LoadMerchantInventory();
			}
			// While the inventory is open, only the character sheet and merchant stock are
			// refreshed. The method returns early, skipping the repositioning, skyboxes,
			// visibility and player-point updates below.
			return;
		} else {
			CheckDependencies();
			// The group rig is detached and moved only if it is not teleporting and the boss is
			// not defeated.
			if (GroupControls && !BossDefeated && !GroupControls.Teleporting)
			{
				GroupControls.transform.SetParent(null);
				GroupControls.SyncParents();
				var targetTransform = CondenseGroupMembers(ActivePlayer.PersistentData.GroupNumber);
				if (targetTransform)
				{
					// The rig jumps only if the condensed spot is more than 0.5 units from its
					// current target. For example, a distance of 0.3 leaves it in place and only
					// the camera effect is checked.
					if (Vector3.Distance(GroupControls.TargetTransform.position, targetTransform.position) > 0.5f)
					{
						GroupControls.transform.position = targetTransform.position;
						GroupControls.transform.rotation = targetTransform.rotation;
						GroupControls.Reset();
						GroupControls.Skip();
						GroupControls.PersistentEnvironmentData.IsUpsideDown = ActivePlayer.IsUpsideDown;
						GroupControls.CheckUpsideDown();
					    GroupControls.ResetCameraPosition(false);
				    }
				}
				GroupControls.CheckCameraEffect();
			}
			for (var index = 0; index < Players.Count; index++)
			{
				var member = Players[index];
				if (member)
				{
					member.ToggleRenderers();
				}
			}
			for (var index = 0; index < Elevators.Count; index++)
			{
				var elevator = Elevators[index];
				elevator.AttachPresentPlayers();
			}
			TogglePlayerRenderers();
			ActivePlayer.UpdateFutureCoordinates();
			ToggleFloorVisibility(false, ActivePlayer.FloorNumber);
			var localBuffs = GetLocalBuffs(ActivePlayer.GetRealPosition());
			for (var index = 0; index < localBuffs.Count; index++)
			{
				var buff = localBuffs[index];
				if (buff)
				{
					buff.HandleStaticAnimation();
				}
			}
			AutoMap();
			ChoosingHand = false;
			ChoosingElement = false;
			ChoosingAttack = false;
			ChoosingAttackLevel = false;
			ConfirmingKeepPlayingAll = false;
			ConfirmingPassAllTurns = false;
			UpdateButtons();
			// All of the active player's block claims are released before the current block is
			// claimed, so only one claim remains.
			ActivePlayer.UnclaimAllBlocks();
			ActivePlayer.ClaimCurrentBlock();
			// The dragon state saved for the incoming player is restored only after it has been
			// repositioned.
			if (DragonTransport && !InventoryShown && !isSamePlayer &&
				DragonTransport.IsOnDragon(player)) {
				DragonTransport.RestoreDragonState();
			}
		}
		UpdateSkyboxes();
		if (GroupControls && GroupControls.DollyZoom)
		{
			GroupControls.DollyZoom.CancelDollyZoom();			
		}
		UpdateLimitedVisibility();
		// Every player point performs its round action each time a player is activated.
		for (var index = 0; index < PlayerPoints.Count; index++)
		{
			var emanationPoint = PlayerPoints[index];
			emanationPoint.DoRoundAction();
		}
	}

	/// <summary>
	/// Each environment effect is flagged for a forced update before the normal visibility pass, so
	/// they refresh even if their own checks would skip the work.
	/// </summary>
	public void ForcedUpdateLimitedVisibility()
	{
		for (var index = 0; index < EnvironmentEffects.Count; index++)
		{
			var environmentEffect = EnvironmentEffects[index];
			if (environmentEffect)
			{
				environmentEffect.ForcedUpdate = true;
			}
		}
		UpdateLimitedVisibility();
	}

	public void UpdateSkyboxes()
	{
		for (var index = 0; index < SkyboxSwitchers.Count; index++)
		{
			var skyboxSwitcher = SkyboxSwitchers[index];
			skyboxSwitcher.UpdateSkybox();
		}
	}

	/// <summary>
	/// Both icons are reset to unit scale and sized to 8% of the screen height, which is 86.4 px at
	/// 1080. The equipment is refreshed before the equipped items are read.
	/// </summary>
	public void UpdateHandIcons() {
		RightHandButtonImage.rectTransform.localScale = Vector3.one;
		LeftHandButtonImage.rectTransform.localScale = Vector3.one;
		var handButtonBackgroundRectTransformSize = Screen.height * 0.08f;
		RightHandButtonImage.rectTransform.sizeDelta = new Vector2(handButtonBackgroundRectTransformSize, handButtonBackgroundRectTransformSize);
		LeftHandButtonImage.rectTransform.sizeDelta = RightHandButtonImage.rectTransform.sizeDelta;
		ActivePlayer.UpdateEquipment();
		for (var index = 0; index < ActivePlayer.EquippedItems.Length; index++) {
			var item = ActivePlayer.EquippedItems[index];
			if (item.Wearable == InventoryItem.Wearability.InOneHand) {
				if (item.PersistentData.InHand == Hand.Right) {
					// A new sprite with a centred pivot is made from the item's full texture on
					// every call. Items that are not held in one hand leave the default hand
					// sprite in place.
					RightHandButtonImage.sprite = Sprite.Create(item.InventoryIcon, new Rect(0, 0, item.InventoryIcon.width, item.InventoryIcon.height), new Vector2(0.5f, 0.5f));
				} else if (item.PersistentData.InHand == Hand.Left) {
					LeftHandButtonImage.sprite = Sprite.Create(item.InventoryIcon, new Rect(0, 0, item.InventoryIcon.width, item.InventoryIcon.height), new Vector2(0.5f, 0.5f));
				}
			}
		}
	}
	
	/// <summary>
	/// Activates the first living member of the group. If the group has no living members, nothing
	/// happens.
	/// </summary>
	public void ActivateGroup(int groupNumber) {
		var livingMembers = GetLivingGroupMembers(groupNumber);
		if (livingMembers == null || livingMembers.Count <= 0) {
			return;
		}
		ActivatePlayer(livingMembers[0]);
	}

	/// <summary>
	/// Skipped while the inventory is shown. Future coordinates are updated for every player before
	/// any distribution, so each block lookup sees positions from the same update. Finally, the
	/// active group is condensed.
	/// </summary>
	public void DistributePlayers() {
		if (InventoryShown) {
			return;
		}
		for (var index = 0; index < Players.Count; index++) {
			var player = Players[index];
			player.UpdateFutureCoordinates();
		}
		for (var index1 = 0; index1 < Players.Count; index1++) {
			var member = Players[index1];
			var memberBlock = GetBlockByAnchor(member);
			DistributeBlockMembers(memberBlock, member, GetActiveGroup());
		}
		CondenseGroupMembers(GetActiveGroup());
	}

	public IEnumerator DistributePlayersLater() {
		// Waits until the end of the current frame before distributing, so objects moved during
		// this frame have settled first.
		yield return new WaitForEndOfFrame();
		DistributePlayers();
	}

	/// <summary>
	/// The first living member acts as the anchor. If its block is not found from its future
	/// coordinates, its coordinates are updated and the lookup is tried once more. The method
	/// returns null if the group is empty or no block is found.
	/// </summary>
	public Transform CondenseGroupMembers(int groupNumber) {
		CheckDependencies();
		var members = GetLivingGroupMembers(groupNumber);
		if (members.Count <= 0 || !members[0]) {
			return null;
		}
		members[0].UpdateFutureCoordinates();
		var targetBlock = GetBlockByAnchor(members[0]);
		if (!targetBlock) {
			members[0].UpdateCoordinates();
			targetBlock = GetBlockByAnchor(members[0]);
		}
		if (targetBlock == null) {
			return null;
		}
		_helperTransform.rotation = members[0].GetRealRotation();
		_helperTransform.position = targetBlock.GetCenterPosition(true, members[0]);
		// A half-drowned group is lowered by one unit. Otherwise, an upside-down group is raised
		// by the level ceiling height, so both cases never apply at once.
		if (IsActiveGroupHalfDrowned()) {
			_helperTransform.position = new Vector3(_helperTransform.position.x, _helperTransform.position.y - 1, _helperTransform.position.z);			
		} else if (IsActiveGroupUpsideDown()) {
			_helperTransform.position += Vector3.up * LevelCeilingHeight;
		}
		// Every living member is placed exactly on the helper position, given it as the movement
		// target, and has its centre offset cleared.
		for (var index = 0; index < members.Count; index++) {
			var member = members[index];
			member.transform.position = _helperTransform.position;
			member.SetTargetPosition(member.transform.position);
			member.CenterDifference = Vector3.zero;
		}
		// The same helper transform is returned on every call, so a caller must read it before the
		// next condense call moves it.
		return _helperTransform;
	}

	public void DistributeBlockMembers(BuildingBlock block, MonoBehaviour requester) {
		// Forwards to the three-argument overload with -1 as the group number.
		DistributeBlockMembers(block, requester, -1);
	}
}
