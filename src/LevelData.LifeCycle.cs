/*
 * Holds the scene's lifecycle and its shared game state: property setters that react to money,
 * attacks and fight mode, a constructor that seeds the block grids and starting spells, and Unity
 * callbacks that set up and run the level each frame. OnEnable closes every overlay, sizes the
 * HUD, toast and flash-message elements from Screen.height, and starts a fade-in. Methods such as
 * SetTargetFade, SetTargetAmbient and ShowToast only record a target and clear a matching "ok"
 * flag. Update then eases each value toward its target with unscaled time, sets the flag again
 * once within 0.01, dispatches ManualUpdate to registered receivers, runs any scheduled visibility
 * refresh and finally calls DelayedUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public partial class LevelData : MonoBehaviour
{
	[HideInInspector]
	public Attack AttackInProgress {
		get { return _attackInProgress; }
		// Besides storing the attack, records whether it was cast during a fight and refreshes the
		// buttons, so every assignment, including null, updates them.
		set
        {
            _attackInProgress = value;
            CastedInFightMode = FightMode;
            UpdateButtons();
        }
	}

	public long Money
	{
		get { return _money; }
		// Negative amounts are clamped, so setting -5 stores 0 and shows "0"; the text is
		// rewritten on every assignment, even when the value is unchanged.
		set {
			_money = value;
			if (_money < 0)
			{
				_money = 0;
			}
			MoneyText.text = _money.ToString();
		}
	}

	public bool UnreadLog
	{
		get { return _unreadLog; }
		// The log animator keeps animating for as long as the flag stays true; when no animator is
		// assigned, only the flag is stored.
		set {
			_unreadLog = value;
			if (LogAnimator)
			{
				LogAnimator.Animating = _unreadLog;
			}
		}
	}

	[HideInInspector]
	public bool FightMode
	{
		get { return _fightMode; }
		// The checks run in order: an unchanged value, leaving while an attack is in progress, and
		// entering with no fighting enemy each leave the property untouched.
		set
		{
			if (_fightMode == value)
			{
				return;
			}

			if (!value && AttackInProgress)
            {
                return;
            }

            if (value && !FindFightingEnemy())
            {
                return;
            }

            GroupControls.ResetArrows();

            _fightMode = value;
			// Both entering and leaving reset the first-turn flag, and this happens even while a
			// save is loading.
			IsFirstTurn = true;

			// While loading, only the flag changes; fight order, messages, cleanup, autosave and
			// HandleNewFighter are all skipped.
			if (GlobalData.Instance.IsLoading)
				return;

            if (_fightMode)
            {
                RichAnimationPlayedThisFight = false;
				ManualFightMode = false;
				CalculateFightOrder(true);

				// A single bullet-time effect starts at most once, however many FrozenBeast
				// fighters are in the order.
				foreach (FightOrderEntry entry in FightOrderEntries)
				{
					if (entry.Fighter is FrozenBeast)
					{
						StartCoroutine(BulletTime(2f));
						break;
					}
				}

				StartCoroutine(ShowFightStartLater(0.1f, 1.8f));
                UpdateButtons();
            }
            else
            {
                // The end-of-fight banner needs at least one living player; otherwise the
                // game-over path runs instead.
                if (GetLivingPlayersCount() > 0)
                {
                    ShowFlashMessage(GetText("fight_end"), 2f, FlashMessageMode.FightEnd);
                }                
                else
                {
                    GameOver();
                }

                FightOrderEntries.Clear();

                SetTargetSpeed(1f, false);

                ResetFightXp();

				// Walks from the end, so entries not yet visited keep their indices if destroying
				// a buff shrinks the list.
				for (int i = Buffs.Count - 1; i >= 0; --i)
				{
					Buff buff = Buffs[i];
					// Only these four buff types end with the fight; every other buff survives it.
					if (buff is ArmorBuff || buff is FirewormBuff || buff is WebTrapBuff || buff is StunBuff)
					{
						DestroyImmediate(buff.gameObject);
					}
				}

				foreach (PlayerCharacter player in Players)
				{
					player.BoostDefense = false;
				}

				for (int i = Enemies.Count - 1; i >= 0; --i)
				{
					Enemy enemy = Enemies[i];
					// Summoned enemies are killed by setting zero health and running their death
					// check; regular enemies only lose their target.
					if (enemy.PersistentData.Summoned)
					{
						enemy.PersistentData.Hurt = true;
						enemy.PersistentData.Health = 0;
						enemy.CheckDeath();
					}
					else
					{
						enemy.FightTarget = null;
					}
				}

				ManualFightMode = false;

                UpdateHUD(false);
                UpdateButtons();

                _fightCheckInProgress = false;

                bool playerDead = false;

				// Any player at zero health or below skips both the autosave and the tutorial
				// events.
				foreach (PlayerCharacter player in Players)
				{
					if (player.GetHealth() <= 0)
					{
						playerDead = true;
						break;
					}
				}

                if (!playerDead && GlobalData.Instance)
                {
					if (UserSettings.AutoSave) 
					{
						GlobalData.Instance.QuickSave(true);
					}

					// The first completed fight fires "after_first_fight"; every fight after that
					// fires "after_second_fight" again.
					if (FiredTutorialEvents.Contains("after_first_fight"))                     
					{
						Tutorial.FireEvent("after_second_fight");
					}
					else {
						Tutorial.FireEvent("after_first_fight");
					}
                }

				ReleaseMemory(false);
			}

			// Cleared before HandleNewFighter so the fighter lookup does not reuse a value cached
			// earlier in this frame.
			_fighterCachedThisFrame = false;

			HandleNewFighter();
		}
	}

	/// <summary>
	/// Zeroes the per-fight experience of every player; it is called when a fight ends.
	/// </summary>
	private void ResetFightXp()
	{
		for (int i = 0; i < Players.Count; i++)
		{
			var player = Players[i];
			player.FightExperience = 0;
		}
	}

	[HideInInspector]
	public bool ManualFightMode
	{
		get { return _manualFightMode; }
		// The "manual_fight" tutorial event fires on every assignment of true, even when the value
		// was already true.
		set {
			_manualFightMode = value;
			if (value) {
				Tutorial.FireEvent("manual_fight");
			}
		}
	}

	/// <summary>
	/// Computed once when the type initializes and uses integer division, so a 1080-pixel screen
	/// gives 54 and a later resize does not change it.
	/// </summary>
	[HideInInspector]
	public static int GlobalDragThreshold = Screen.height / 20;

	public bool OverlayShown
	{
		// True when any of these eight overlays is open; MenuShown is not part of the check.
		// Update uses this to hide the flash message.
		get
		{
			return InventoryShown
				|| DialogueShown
				|| CreditsShown
				|| PurchaseShown
				|| MapShown
				|| LibraryShown
				|| SettingsShown
				|| SaveLoadShown;
		}
	}

	[HideInInspector]
	public Keel TiltedBy
	{
		get { return _tiltedBy; }
		// RotateBy is called with zero, so the group controls are refreshed for the new tilt
		// without adding rotation.
		set { 
			_tiltedBy = value;
			if (GroupControls)
				GroupControls.RotateBy(0);
		}
	}

	/// <summary>
	/// Settings are saved on both pause and resume; the quick save runs only when pausing with
	/// auto-save turned on.
	/// </summary>
	private void OnApplicationPause(bool paused)
    {
		SaveSettings();

		if (paused && UserSettings.AutoSave)
        {
			GlobalData.Instance.QuickSave(true);
        }
    }

	[HideInInspector]
	public static string LanguageCode = "en";

	/// <summary>
	/// Runs when Unity creates the component, before OnEnable. The block grids are 10 by GridSizeX
	/// by GridSizeZ, and the three spell sets start with the same seven ids but are separate sets,
	/// so learning or locating a spell changes only one of them.
	/// </summary>
	public LevelData()
	{
		BlockMap = new BuildingBlock[10, GridSizeX, GridSizeZ];
		BlockCacheMap = new bool[10, GridSizeX, GridSizeZ];
		DiscoveredSpells = new HashSet<string>()
		{
			"maneuver_werewolf_claws",
			"maneuver_basic_slash",
			"maneuver_blunt_hit",
			"maneuver_single_shot",
			"maneuver_stab",
			"fire_fireball",
			"music_heal",
		};
		LocatedSpells = new HashSet<string>()
		{
			"maneuver_werewolf_claws",
			"maneuver_basic_slash",
			"maneuver_blunt_hit",
			"maneuver_single_shot",
			"maneuver_stab",
			"fire_fireball",
			"music_heal",
		};
		LearnedSpells = new HashSet<string>()
		{
			"maneuver_werewolf_claws",
			"maneuver_basic_slash",
			"maneuver_blunt_hit",
			"maneuver_single_shot",
			"maneuver_stab",
			"fire_fireball",
			"music_heal",
		};

		DiscoveredEnemies = new Dictionary<string, int>();

		LogEntries = new List<string>();

		// Experience settings per school: maneuver has base 1 and multiplier 0.5, magic has 3 and
		// 1, and music has 5 and 1.5.
		ManeuverXpBase = 1;
		MagicXpBase = 3;
		MusicXpBase = 5;

		ManeuverXpMultiplier = 0.5f;
		MagicXpMultiplier = 1f;
		MusicXpMultiplier = 1.5f;
	}

	public void OnStart()
	{
		CheckDependencies();
	}

    /// <summary>
    /// Publishes this instance through the static LevelDataDependent.LevelData before anything
    /// else, so later setup calls on dependents can reach it.
    /// </summary>
    public void OnEnable ()
	{
		LevelDataDependent.LevelData = this;

		CheckDependencies();

		LoadSettings();

		InventoryShown = false;
		InventoryShownBySystem = false;
		DialogueShown = false;
		LibraryShown = false;
		MapShown = false;
		SettingsShown = false;
		SaveLoadShown = false;
		CreditsShown = false;
		PurchaseShown = false;
		MenuShown = false;

		StartCoroutine(FixEventSystemLater());

        // The HUD layout needs the close button, the menu button and the money box to be assigned.
        if (CloseButton && MenuButton && MoneyBox)
		{
			ResetHudElementsPosition();
		}

		if (ToastFrame)
		{
			RectTransform rt = ToastFrame.GetComponent<RectTransform>();
			// Insets the toast by 20% of the screen height on the left, bottom and right, and by
			// 65% at the top; a 1000-pixel height gives 200 pixels and 650 pixels.
			rt.offsetMin = new Vector2(Screen.height * 0.2f, Screen.height * 0.2f);
			rt.offsetMax = new Vector2(-Screen.height * 0.2f, -Screen.height * 0.65f);

			ToastFrame.color = new Color(ToastFrame.color.r, ToastFrame.color.g, ToastFrame.color.b, 0f);
		}

		if (ToastText)
		{
			RectTransform rt = ToastText.GetComponent<RectTransform>();
			rt.offsetMin = new Vector2(Screen.height * 0.025f, Screen.height * 0.025f);
			rt.offsetMax = new Vector2(-Screen.height * 0.025f, -Screen.height * 0.02f);

			// The font size is 7% of the screen height, and auto-resize may shrink it to a third
			// of that; 1080 pixels gives 76, with a minimum of 25.
			ToastText.fontSize = Mathf.RoundToInt(Screen.height * 0.07f);
			ToastText.resizeTextMaxSize = ToastText.fontSize;
			ToastText.resizeTextMinSize = ToastText.fontSize / 3;

			ToastText.color = new Color(ToastText.color.r, ToastText.color.g, ToastText.color.b, 0f);
			HideToast();
		}

		if (FlashMessageSmoothTools)
		{
			float width = Screen.height * 0.5f;
			// Keeps a 650:550 box with a height of half the screen; 1000 pixels gives 500 tall and
			// about 590.9 wide.
			FlashMessageSmoothTools.RectTransform.sizeDelta = new Vector2(width / 550 * 650, width);
		}

		if (FlashMessageText)
		{
			// The text area is 70% of the flash box's width and 50% of its height, so this reads
			// the size set just above.
			FlashMessageText.rectTransform.sizeDelta = new Vector2(FlashMessageSmoothTools.RectTransform.sizeDelta.x * 0.7f, FlashMessageSmoothTools.RectTransform.sizeDelta.y * 0.5f);
			FlashMessageText.fontSize = Mathf.RoundToInt(Screen.height * 0.07f);
			FlashMessageText.resizeTextMaxSize = FlashMessageText.fontSize;
			FlashMessageText.resizeTextMinSize = FlashMessageText.fontSize / 3;
			HideFlashMessage();
			// Skip applies the hidden state at once instead of animating it out.
			FlashMessageSmoothTools.Skip();
		}

		// Computed only when still zero. Screen.height / 7 is integer division before the 0.92
		// factor, so 1080 gives 154 * 0.92 = 141.68.
		if (PortraitSize == Vector2.zero)
		{
			float height = Screen.height / 7 * 0.92f;
			float width = height * PortraitAspectRatio;
			PortraitSize = new Vector2(width, height);
		}

		if (HudHandleSize == Vector2.zero) {
			// Float division here, so 1080 gives about 154.29.
			float height = Screen.height / 7f;
			float width = height * HudHandleAspectRatio;
			HudHandleSize = new Vector2(width, height);
		}

		CheckLevelAvailability();

		// The current ambient becomes the target, so Update has nothing to ease until
		// SetTargetAmbient is called.
		_targetAmbient = RenderSettings.ambientIntensity;
		RevertGameOver();
		StartCoroutine(FadeIn());

		GlobalData.Instance.InitializeIab();
	}

	/// <summary>
	/// Does nothing without an event system; otherwise it forces both input modules active at the
	/// end of the next frame and releases the forcing one frame later.
	/// </summary>
	private IEnumerator FixEventSystemLater()
	{
		if (!EventSystem) yield break;

		yield return new WaitForEndOfFrame();
		EventSystem.GetComponent<StandaloneInputModule>().forceModuleActive = true;
		EventSystem.GetComponent<TouchInputModule>().forceModuleActive = true;

		yield return new WaitForEndOfFrame();
		EventSystem.GetComponent<StandaloneInputModule>().forceModuleActive = false;
		EventSystem.GetComponent<TouchInputModule>().forceModuleActive = false;
	}

	/// <summary>
	/// Snaps the screen to opaque black, waits for an end of frame, a physics step and another end
	/// of frame, then lets Update fade it out. SetTargetFade ignores the fade-out when no player is
	/// alive, so the screen then stays black.
	/// </summary>
	public IEnumerator FadeIn()
	{
		SetTargetFade(Color.black, 1f);
		SkipFade();

		yield return new WaitForEndOfFrame();
		yield return new WaitForFixedUpdate();
		yield return new WaitForEndOfFrame();

		SetTargetFade(Color.black, 0f);
	}

	private void ResetHudElementsPosition()
	{
		// Scenes whose name contains "Menu" keep their authored layout.
		if (Application.loadedLevelName.Contains("Menu"))
			return;

		RectTransform closeButtonRt = CloseButton.GetComponent<RectTransform>();
		closeButtonRt.sizeDelta = new Vector2(Screen.height * 0.1f, Screen.height * 0.1f);
		closeButtonRt.anchoredPosition = Vector2.zero;

		// A square 10% of the screen height, set in from the top-right corner by 1.1 times its
		// size; at 1080 pixels it is 108 wide and placed at about (width - 118.8, -118.8).
		closeButtonRt.anchoredPosition = new Vector2(Screen.width - closeButtonRt.sizeDelta.x * 1.1f, -closeButtonRt.sizeDelta.y * 1.1f);

		var menuButtonRt = MenuButton.GetComponent<RectTransform>();
		var moneyPictureRt = MoneyImage.GetComponent<RectTransform>();
		var moneyTextRt = MoneyText.GetComponent<RectTransform>();

		MoneyBox.anchoredPosition = Vector2.zero;
		// Mobile uses a taller money box (12% versus 7% of the height), larger insets and font,
		// and keeps the menu button at the anchor instead of 25% of the height lower.
		if (IsMobile())
		{
			menuButtonRt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
			menuButtonRt.anchoredPosition = -Vector2.one;
			menuButtonRt.anchoredPosition = new Vector2(0, 0);

			MoneyBox.sizeDelta = new Vector2(Screen.height * 0.5f, Screen.height * 0.12f);
			moneyPictureRt.offsetMin = new Vector2(0, Screen.height * 0.03f);
			moneyPictureRt.offsetMax = new Vector2(0, -Screen.height * 0.03f);
			moneyTextRt.offsetMin = new Vector2(Screen.height * 0.12f, 0);
			moneyTextRt.offsetMax = new Vector2(-Screen.height * 0.12f, -0);
			MoneyText.fontSize = Mathf.RoundToInt(Screen.height * 0.05f);
		}
		else
		{
			menuButtonRt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
			menuButtonRt.anchoredPosition = -Vector2.one;
			menuButtonRt.anchoredPosition = new Vector2(0, -Screen.height * 0.25f);

			MoneyBox.sizeDelta = new Vector2(Screen.height * 0.5f, Screen.height * 0.07f);
			moneyPictureRt.offsetMin = new Vector2(0, Screen.height * 0.01f);
			moneyPictureRt.offsetMax = new Vector2(0, -Screen.height * 0.01f);
			moneyTextRt.offsetMin = new Vector2(Screen.height * 0.1f, 0);
			moneyTextRt.offsetMax = new Vector2(-Screen.height * 0.1f, -0);
			MoneyText.fontSize = Mathf.RoundToInt(Screen.height * 0.04f);
		}

		MoneyText.color = Color.white;
	}


	protected void Update()
	{
		if (!_fadeOk && Fade)
		{
			// Each eased value uses Lerp with an unscaled-time factor, so it approaches its target
			// exponentially at the same speed whatever Time.timeScale is, then snaps exactly once
			// it is within 0.01.
			Fade.color = new Color(Fade.color.r, Fade.color.g, Fade.color.b, Mathf.Lerp(Fade.color.a, _targetFade, Time.unscaledDeltaTime * FadeSpeed));
			_fadeOk = Mathf.Abs(Fade.color.a - _targetFade) < 0.01f;
			if (_fadeOk)
			{
				Fade.color = new Color(Fade.color.r, Fade.color.g, Fade.color.b, _targetFade);
			}
		}

		if (!_ambientOk)
		{
			RenderSettings.ambientIntensity = Mathf.Lerp(RenderSettings.ambientIntensity, _targetAmbient, Time.unscaledDeltaTime * 5);
			_ambientOk = Mathf.Abs(RenderSettings.ambientIntensity - _targetAmbient) < 0.01f;
			if (_ambientOk)
			{
				RenderSettings.ambientIntensity = _targetAmbient;
			}
		}

		if (!_speedOk)
		{
			SpeedMultiplier = Mathf.Lerp(SpeedMultiplier, TargetSpeed, Time.unscaledDeltaTime * 5);
			_speedOk = Mathf.Abs(SpeedMultiplier - TargetSpeed) < 0.01f;
			if (_speedOk)
				SpeedMultiplier = TargetSpeed;

			// The time scale is written on every frame of the easing, including the final snapped
			// value.
			Time.timeScale = SpeedMultiplier;
		}

		if (!_toastAlphaOk && ToastText)
		{
			ToastText.color = new Color(ToastText.color.r, ToastText.color.g, ToastText.color.b, Mathf.Lerp(ToastText.color.a, _targetToastAlpha, Time.unscaledDeltaTime * 10));
			_toastAlphaOk = Mathf.Abs(ToastText.color.a - _targetToastAlpha) < 0.01f;
			if (_toastAlphaOk)
			{
				ToastText.color = new Color(ToastText.color.r, ToastText.color.g, ToastText.color.b, _targetToastAlpha);
			}

			// The frame copies the text's whole color, so its RGB follows the text as well as its
			// alpha.
			ToastFrame.color = ToastText.color;
		}

		if (_toastShown && ToastText)
		{
			// The lifetime counts real time; ShowToast with 2 seconds starts fading out about 2
			// seconds later, even in slow motion.
			if (_toastRemainingTime <= 0)
			{
				HideToast();
			}
			else
			{
				_toastRemainingTime -= Time.unscaledDeltaTime;
			}
		}

		if (FlashMessageSmoothTools)
		{
			// && binds tighter than ||, so the message is hidden while an overlay is open, when
			// Morighael exists and has no health left, or once the boss is defeated.
			bool hideFlashMessage = OverlayShown || Morighael && Morighael.GetHealth() <= 0 || BossDefeated;
			FlashMessageSmoothTools.gameObject.SetActive(!hideFlashMessage);
		}

		// Indeterminate flash messages never time out; they stay until HideFlashMessage is called.
		if (_flashMessageShown && !_flashMessageIndeterminate && FlashMessageText)
		{
			if (_flashMessageRemainingTime <= 0)
			{
				HideFlashMessage();
			}
			else
			{
				_flashMessageRemainingTime -= Time.unscaledDeltaTime;
			}
		}

		// The local buff cache lasts only one frame.
		CachedLocalBuffs.Clear();

		bool listClearNeeded = false;

		// Destroyed receivers are skipped here and removed in a second backward pass, so the list
		// is not changed while receivers are being called.
		for (int i = 0; i < ManualUpdateReceivers.Count; ++i)
		{
			var receiver = ManualUpdateReceivers[i];
			if (!receiver)
			{
				listClearNeeded = true;
				continue;
			}

			// Receivers can ask to be updated even while they are disabled.
			if (receiver.ManualUpdateWhenDisabled || receiver.isActiveAndEnabled)
			{
				receiver.ManualUpdate();
			}
		}

		if (listClearNeeded)
		{
			for (int i = ManualUpdateReceivers.Count - 1; i >= 0; --i)
			{
				var receiver = ManualUpdateReceivers[i];
				if (!receiver)
				{
					ManualUpdateReceivers.RemoveAt(i);
				}
			}
		}

		// A scheduled refresh runs once and then clears its flag. The IsActive calls are made for
		// their effects, and their results are not used.
		if (_visibilityUpdateScheduled)
		{
			for (int i = 0; i < UnderwaterEffects.Count; ++i)
			{
				var underwaterEffect = UnderwaterEffects[i];
				underwaterEffect.IsActive();
			}

			for (int i = 0; i < EnvironmentEffects.Count; ++i)
			{
				var effect = EnvironmentEffects[i];
				effect.IsActive();
			}

			for (int i = 0; i < Enemies.Count; ++i)
			{
				var enemy = Enemies[i];
				enemy.UpdateStats();
			}

            GroupControls.UpdateFutureCoordinates();

			for (int i = InventoryItems.Count - 1; i >= 0; --i)
			{
				var inventoryItem = InventoryItems[i];
				inventoryItem.UpdateWorldLabelVisibility();
			}
			for (int i = 0; i < MoneyItems.Count; ++i)
			{
				var money = MoneyItems[i];
				money.UpdateWorldLabelVisibility();
			}

			_visibilityUpdateScheduled = false;
		}

		DelayedUpdate();
		HandleMovieFrame();

		// Cycles 0 through 9, one step per frame.
		CurrentFrameBatch++;
		if (CurrentFrameBatch >= 10)
		{
			CurrentFrameBatch = 0;
		}

		_fighterCachedThisFrame = false;
	}

	/// <summary>
	/// Step-sensitive items update at most once per call when flagged. Destroyed or inactive
	/// delayed receivers are skipped but stay in the list, and the music attack cache is emptied at
	/// the end.
	/// </summary>
	public void DelayedUpdate()
	{
		if (_shouldUpdateSteps)
		{
			ActuallyUpdateStepSensitiveItems();
			_shouldUpdateSteps = false;
		}

		for (int i = 0; i < DelayedUpdateReceivers.Count; ++i)
		{
			var receiver = DelayedUpdateReceivers[i];
			if (receiver && receiver.isActiveAndEnabled)
			receiver.DelayedUpdate();
		}

		CachedMusicAttacks.Clear();
	}

	public void SetTargetFade(Color color, float targetFade)
	{
		if (!Fade)
		{
			return;
		}

		// A request with the same RGB and the same target is ignored, so the easing already in
		// progress is not restarted.
		if (Fade.color.r == color.r && Fade.color.g == color.g && Fade.color.b == color.b && targetFade == _targetFade)
		{
			return;
		}

		// Clearing the fade (target below 1) is refused while no player is alive.
		if (targetFade < 1 && GetLivingPlayersCount() <= 0)
		{
			return;
		}

		// The alpha restarts from the previous target rather than the current alpha. If a fade is
		// at 0.4 heading to 1, it jumps to 1 and then eases toward the new target.
		Fade.color = new Color(color.r, color.g, color.b, _targetFade);
		_targetFade = targetFade;

		_fadeOk = false;
	}

	/// <summary>
	/// Snaps the alpha to the current target and marks the fade as done, so Update stops easing it.
	/// </summary>
	public void SkipFade()
	{
		Fade.color = new Color(Fade.color.r, Fade.color.g, Fade.color.b, _targetFade);
		_fadeOk = true;
	}

	/// <summary>
	/// Changes smaller than 0.01 are ignored. Otherwise the ambient first snaps to the old target,
	/// then eases toward the new one.
	/// </summary>
	public void SetTargetAmbient(float targetAmbient)
	{
		if (Mathf.Abs(_targetAmbient - targetAmbient) < 0.01f)
		{
			return;
		}

		RenderSettings.ambientIntensity = _targetAmbient;
		_targetAmbient = targetAmbient;
		_ambientOk = false;
	}

	/// <summary>
	/// Sets the text and restarts both the fade-in and the countdown, so calling it again extends a
	/// toast that is already showing.
	/// </summary>
	public void ShowToast(string text, float timeInSeconds)
	{
		if (!ToastText)
		{
			return;
		}

		ToastText.text = text;
		_targetToastAlpha = 1;
		_toastShown = true;
		_toastAlphaOk = false;
		_toastRemainingTime = timeInSeconds;
	}

	/// <summary>
	/// Only starts a fade-out; the text stays until the next ShowToast.
	/// </summary>
	public void HideToast()
	{
		_targetToastAlpha = 0;
		_toastShown = false;
		_toastAlphaOk = false;
	}

	private float _savedSpeed = 1f;
	/// <summary>
	/// Current time scale. Update moves it toward TargetSpeed only while _speedOk is false.
	/// </summary>
	public float SpeedMultiplier = 1f;
	public float TargetSpeed = 1f;
    public float FadeSpeed = 12f;

	private float _lastMemoryRelease = -1000f;





	private int _lastVisibleFloor = -1;

	public List<int> ReversedWatercourses = new List<int>();
	public Dictionary<int, int> BloodChannelLevels = new Dictionary<int, int>();

	public float LevelCeilingHeight = 4f;

	/// <summary>
	/// Keyed by position and emptied at the start of each frame's Update.
	/// </summary>
	public Dictionary<Vector3, List<Buff>> CachedLocalBuffs = new Dictionary<Vector3, List<Buff>>();
	public float OriginalAmbientIntensity = 1f;

	public System.Random Random = new System.Random();

	public UnityRandom URand = new UnityRandom();

	public SettingsCanvas.UserSettings UserSettings = new SettingsCanvas.UserSettings();
    public List<Attackable> Attackables = new List<Attackable>();
	public List<Character> Characters = new List<Character>();
	public List<PlayerCharacter> Players = new List<PlayerCharacter>();
	public List<Enemy> Enemies = new List<Enemy>();
	public List<InvisibleEnemy> InvisibleEnemies = new List<InvisibleEnemy>();

	public List<HUD> Huds = new List<HUD>();
	public List<ResizeAndAlignButton> Buttons = new List<ResizeAndAlignButton>();
	public List<AttackLevelButton> AttackLevelButtons = new List<AttackLevelButton>();

	public List<Platform> Platforms = new List<Platform>();
	public List<Teleport> Teleports = new List<Teleport>();
	public List<TrapDoor> Trapdoors = new List<TrapDoor>();
	public List<EnvironmentItem> WeightedItems = new List<EnvironmentItem>();
	public List<InventoryItem> InventoryItems = new List<InventoryItem>();
	public List<Money> MoneyItems = new List<Money>();
	public List<MusicPlayer> MusicPlayers = new List<MusicPlayer>();
	public List<PlayerPoint> PlayerPoints = new List<PlayerPoint>();
	public List<BreakableEnvironmentItem> BreakableItems = new List<BreakableEnvironmentItem>();
	public List<Elevator> Elevators = new List<Elevator>();
	public List<TrapWall> TrapWalls = new List<TrapWall>();
	public List<BuildingBlock> BuildingBlocks = new List<BuildingBlock>();
	public List<SmoothTools> AllItems = new List<SmoothTools>();
    public List<EnvironmentItem> EnvironmentItems = new List<EnvironmentItem>();
    public List<Buff> Buffs = new List<Buff>();
    public List<HelpArea> HelpAreas = new List<HelpArea>();
	public List<CallPoint> CallPoints = new List<CallPoint>();

	public List<BlockEffect> BlockEffects = new List<BlockEffect>();
	public List<DirectionalStream> DirectionalStreams = new List<DirectionalStream>();
	public List<UnderwaterEffect> UnderwaterEffects = new List<UnderwaterEffect>();
	public List<EnvironmentEffect> EnvironmentEffects = new List<EnvironmentEffect>();
	public List<WatercourseSwitcher> WatercourseSwitchers = new List<WatercourseSwitcher>();
	public List<EnvironmentItem> RoundActionReceivers = new List<EnvironmentItem>();
	public List<BloodPool> BloodPools = new List<BloodPool>();
    public List<BloodSpikes> Spikes = new List<BloodSpikes>();
    public List<TempleBlood> TempleBloods = new List<TempleBlood>();
    public List<ProjectedDoor> ProjectedDoors = new List<ProjectedDoor>();
    public List<DoorProjector> DoorProjectors = new List<DoorProjector>();
    public List<GemstoneCage> GemstoneCages = new List<GemstoneCage>();
    public List<GlowingSphereSpear> Spears = new List<GlowingSphereSpear>();
    public List<EnemyPoint> EnemyPoints = new List<EnemyPoint>();
    public List<Bell> Bells = new List<Bell>();
    public List<MovableStructure> MovableStructures = new List<MovableStructure>();
    public List<Civillian> Civillians = new List<Civillian>();
    public List<SkyboxSwitcher> SkyboxSwitchers = new List<SkyboxSwitcher>();

	public List<Dialogue> Dialogues = new List<Dialogue>();

	public List<int> CageGroups = new List<int>();
	public List<SceneLight> SceneLights = new List<SceneLight>();
    public List<AutomaticDoor> AutomaticDoors = new List<AutomaticDoor>();
    public List<FrozenWall> FrozenWalls = new List<FrozenWall>();
    public List<ClickableEnvironmentItem> ClickableEnvironmentItems = new List<ClickableEnvironmentItem>();
    public List<Book> Books = new List<Book>();


	/// <summary>
	/// May contain destroyed entries; Update removes them after each dispatch.
	/// </summary>
	public List<LevelDataDependent> ManualUpdateReceivers = new List<LevelDataDependent>();
	/// <summary>
	/// Never pruned here; destroyed entries are skipped on every DelayedUpdate.
	/// </summary>
	public List<LevelDataDependent> DelayedUpdateReceivers = new List<LevelDataDependent>();


	/// <summary>
	/// Starts at 1, meaning fully opaque, so a fade set before the first request restarts from
	/// black.
	/// </summary>
	private float _targetFade = 1;

	/// <summary>
	/// Filled when a fight starts and cleared when it ends.
	/// </summary>
	public List<FightOrderEntry> FightOrderEntries = new List<FightOrderEntry>();

	public HashSet<PlayerCharacter> PaidForMusicThisRound = new HashSet<PlayerCharacter>();
	public HashSet<string> StoryEvents = new HashSet<string>();

	public List<string> DismissedTutorialRowIds = new List<string>();
	/// <summary>
	/// Checked at the end of a fight to decide which follow-up tutorial event fires.
	/// </summary>
	public List<string> FiredTutorialEvents = new List<string>();
	public List<string> HiddenTutorialEvents = new List<string>();

	private long _money = 0;

    private bool _fightMode = false;
    private bool _manualFightMode = false;

    public List<AttackButton> AttackButtons = new List<AttackButton>();




	[HideInInspector] public GameObject HudHandle;
}
