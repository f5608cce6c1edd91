/*
 * Draws one player's HUD row: a slider whose integer value is the character's group number, with
 * the portrait, health and energy bars, a grid of status icons and a short damage splash. Pointer
 * handlers turn a horizontal drag into one-step slider moves, which UpdatePlayer commits only when
 * the target group is available. A quick release is a click, and a press held long without
 * dragging enters manual fight mode. OnEnable must run first: it registers with LevelData, caches
 * the child components by path and sizes everything from LevelData's handle and portrait sizes.
 * UpdateSlider(false) defers the refresh to the next DelayedUpdate.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Internal/HUD", 1)]
public class HUD : LevelDataDependent {
  /// <summary>
  /// A press held at least this many seconds, with no drag step and the pointer still inside the
  /// drag threshold, is a long press; a release before this time is a click.
  /// </summary>
  private const float LongPressTime = 0.5f;

  [HideInInspector]
  public PlayerCharacter AssignedPlayer;
  private Slider _slider;
  [HideInInspector]
  public Image Handle;
  [HideInInspector]
  public Image Portrait;
  private Image _health;
  private Image _energy;
  private Text _turns;
  private Image _highlight;
  private RectTransform _iconsContainer;
  private SmoothToolsUi _handleTools;
  private SmoothToolsUi _highlightTools;
  private SmoothToolsUi _blood;
  private GameObject _drop;
  private Image _bloodImage;
  private Text _bloodText;
  private RectTransform _stopMusic;
  /// <summary>
  /// Starts at one twentieth of the screen height (1080 px gives 54 px) and is replaced by
  /// LevelData.GlobalDragThreshold on every slider refresh.
  /// </summary>
  private float _dragThreshold = Screen.height / 20f;
  /// <summary>
  /// Icons in creation order; this order is also their order in the grid laid out by
  /// FixHudIconsPositions.
  /// </summary>
  private List<HudIcon> HudIcons = new List<HudIcon>();
  /// <summary>
  /// Press state is set by PointerDown, advanced each frame by ManualUpdate and consumed by
  /// PointerUp; _longPressInterrupted stops a long press from firing once a drag step has happened
  /// in the same press.
  /// </summary>
  private bool _pointerDown;
  private Vector3 _pointerDownPosition;
  private float _pointerDownTime;
  private bool _longPressInterrupted;

  public Sprite BasicFrame;
  public Sprite FocusedFrame;

  private float _portraitPadding;
  private float _hudIconSize;
  /// <summary>
  /// HideDamageLater waits until one second after this time, so every new hit pushes the fade-out
  /// back.
  /// </summary>
  private float _lastDamageShownAt;
  /// <summary>
  /// Refreshed at each press start and fetched lazily by UpdatePlayer if still null; its first and
  /// last entries serve as the bounds of the allowed slider range.
  /// </summary>
  private List<int> _dragAvailableGroups;
  /// <summary>
  /// Set by UpdateSlider(false) and cleared by DelayedUpdate, so several requests before the next
  /// delayed pass cause one refresh.
  /// </summary>
  private bool _updateScheduled;

  [HideInInspector]
  public RectTransform RectTransform;

  public override void OnEnable() {
    base.OnEnable();

    // Each registration is guarded, so enabling the object again never adds this HUD to a list
    // twice.
    if (!LevelDataDependent.LevelData.Huds.Contains(this)) {
      LevelDataDependent.LevelData.Huds.Add(this);
    }

    if (!ManualUpdateReceiverAdded) {
      ManualUpdateReceiverAdded = true;
      LevelDataDependent.LevelData.ManualUpdateReceivers.Add(this);
    }
    if (!DelayedUpdateReceiverAdded) {
      DelayedUpdateReceiverAdded = true;
      LevelDataDependent.LevelData.DelayedUpdateReceivers.Add(this);
    }

    // Every HUD sits under the shared HudContainer, whose scale and position ActuallyUpdateSlider
    // sets for all rows at once.
    transform.SetParent(LevelDataDependent.LevelData.HudContainer);

    if (AssignedPlayer) {
      RectTransform = GetComponent<RectTransform>();
      if (RectTransform) {
        RectTransform.localScale = Vector3.one;
        RectTransform.sizeDelta = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x * 3, LevelDataDependent.LevelData.HudHandleSize.y);
        // Rows stack downward by portrait index. With HudHandleSize (100,60), sizeDelta is
        // (300,60), x = 150 + 50 = 200, and y = -(index*60) - 30, so index 2 lands at -150.
        RectTransform.anchoredPosition3D = new Vector3(RectTransform.sizeDelta.x / 2 + LevelDataDependent.LevelData.HudHandleSize.x / 2, - (AssignedPlayer.PersistentData.PortraitIndex * RectTransform.sizeDelta.y) - LevelDataDependent.LevelData.HudHandleSize.y / 2, 0);
        RectTransform.localRotation = Quaternion.identity;
      }
    }

    // These lookups rely on the prefab having every one of these child paths; a missing child
    // leaves Find returning null and the chained GetComponent call throws.
    _slider = GetComponent<Slider>();
    _handleTools = transform.Find("Handle Slide Area").GetComponent<SmoothToolsUi>();
    Handle = transform.Find("Handle Slide Area/Handle").GetComponent<Image>();
    Portrait = transform.Find("Handle Slide Area/Portrait").GetComponent<Image>();
    _health = transform.Find("Handle Slide Area/Health").GetComponent<Image>();
    _energy = transform.Find("Handle Slide Area/Energy").GetComponent<Image>();
    _stopMusic = transform.Find("Handle Slide Area/StopMusic").GetComponent<RectTransform>();
    _turns = transform.Find("Handle Slide Area/Handle/Turns").GetComponent<Text>();
    _highlight = transform.Find("Handle Slide Area/Handle/Highlight").GetComponent<Image>();
    _iconsContainer = Portrait.rectTransform.Find("IconsContainer").GetComponent<RectTransform>();
    _blood = Portrait.rectTransform.Find("Blood").GetComponent<SmoothToolsUi>();
    _bloodImage = _blood.GetComponentInChildren<Image>();
    _bloodText = _blood.GetComponentInChildren<Text>();
    _drop = Portrait.rectTransform.Find("Drop").gameObject;

    if (Handle && Handle.rectTransform) {
      // The handle gets the configured handle width, while a zero height delta leaves its height
      // equal to the span of its anchors.
      Handle.rectTransform.sizeDelta = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x, 0);
    }

    // Both bars get the same size, taken as fixed fractions of the handle size so they scale with
    // it; the energy bar only sits further right.
    _health.rectTransform.sizeDelta = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x * 0.061032865f, LevelDataDependent.LevelData.HudHandleSize.y * 0.81900454f);
    _health.rectTransform.anchoredPosition = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x * 0.29342723f, LevelDataDependent.LevelData.HudHandleSize.y * 0.09049774f);
    _energy.rectTransform.sizeDelta = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x * 0.061032865f, LevelDataDependent.LevelData.HudHandleSize.y * 0.81900454f);
    _energy.rectTransform.anchoredPosition = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x * 0.37793428f, LevelDataDependent.LevelData.HudHandleSize.y * 0.09049774f);

    if (_turns) {
      // For example, a handle 100 wide gives 5 px of padding; the right offset also keeps the text
      // off the strip to the right of the portrait width.
      float padding = LevelDataDependent.LevelData.HudHandleSize.x / 20f;
      _turns.rectTransform.offsetMin = new Vector2(padding, padding);
      _turns.rectTransform.offsetMax = new Vector2(-(LevelDataDependent.LevelData.HudHandleSize.x - LevelDataDependent.LevelData.PortraitSize.x), -padding);
      // The font is a quarter of the handle height, so a 60 px handle gives size 15.
      _turns.fontSize = Mathf.RoundToInt(LevelDataDependent.LevelData.HudHandleSize.y * 0.25f);
    }

    if (_highlight) {
      // Negative min and positive max offsets grow the highlight by the same amount beyond every
      // edge.
      float padding = 0.06787331f * LevelDataDependent.LevelData.HudHandleSize.y;
      _highlight.rectTransform.offsetMin = new Vector2(-padding, -padding);
      _highlight.rectTransform.offsetMax = new Vector2(padding, padding);

      _highlightTools = _highlight.GetComponent<SmoothToolsUi>();
      _highlightTools.FadeOutOnSkip = true;
      _highlightTools.FadeSpeedCoefficient = 1.25f;
      // Setting both the current and the target fade to 0, then calling Skip, makes the highlight
      // start invisible with no fade running; Highlight() later raises it.
      _highlightTools.CurrentFade = 0;
      _highlightTools.SetTargetFade(0);
      _highlightTools.Skip();
    }

    if (_handleTools) {
      // The handle's scale is reset the same way, so a reused row doesn't keep a leftover scale.
      _handleTools.ScaleBackOnSkip = true;
      _handleTools.RectTransform.localScale = Vector3.one;
      _handleTools.SetTargetScale(Vector3.one);
      _handleTools.Skip();
    }

    Portrait.rectTransform.sizeDelta = LevelDataDependent.LevelData.PortraitSize;
    // Half of the spare height above and below the portrait; a 60 px handle with a 50 px portrait
    // gives 5.
    _portraitPadding = (LevelDataDependent.LevelData.HudHandleSize.y - LevelDataDependent.LevelData.PortraitSize.y)/2;
    Portrait.rectTransform.offsetMin = new Vector2(-LevelDataDependent.LevelData.HudHandleSize.x / 2 + _portraitPadding, _portraitPadding);
    Portrait.rectTransform.offsetMax = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x / 2 - (LevelDataDependent.LevelData.HudHandleSize.x - LevelDataDependent.LevelData.PortraitSize.x) + _portraitPadding * 2, -_portraitPadding);
    // Three icons fit in each column: (50 - 5) / 3 = 15 px for the example sizes.
    _hudIconSize = ((LevelDataDependent.LevelData.PortraitSize.y - 1 * _portraitPadding) / 3);

    if (_blood && _bloodText) {
      // The list is cleared before the text is added, so enabling the object again keeps a single
      // synced item and the text fades together with the blood image.
      _blood.SyncedItems.Clear();
      _blood.SyncedItems.Add(_bloodText.GetComponent<SmoothToolsUi>());
      _bloodText.fontSize = Mathf.RoundToInt(LevelDataDependent.LevelData.HudHandleSize.y * 0.25f);

      _blood.SetTargetFade(0);
      _blood.Skip();
    }

    if (_stopMusic) {
      _stopMusic.sizeDelta = new Vector2(LevelDataDependent.LevelData.ButtonSize, LevelDataDependent.LevelData.ButtonSize);
      _stopMusic.anchoredPosition = new Vector2(LevelDataDependent.LevelData.HudHandleSize.x * 0.9f, 0);
    }

    // ActuallyUpdateSlider decides later whether the drop icon shows.
    _drop.SetActive(false);

    // The order matters: the forced refresh needs the cached components, and FixHiddenState comes
    // last because it may deactivate this object.
    CheckPortrait();
    UpdateSlider(true);
    FixHiddenState();
  }

  public override void OnDestroy() {
    LevelDataDependent.LevelData.Huds.Remove(this);
    base.OnDestroy();
  }

  /// <summary>
  /// Copies the slider position into the player's group when that group is allowed, and otherwise
  /// snaps the slider back. The float value is truncated to an int first.
  /// </summary>
  public void UpdatePlayer() {
    if (LevelDataDependent.LevelData == null || _slider == null) {
      return;
    }

    if (AssignedPlayer == null) {
      return;
    }

    CheckPortrait();

    // While an overlay is shown the slider is collapsed to 0..0, so its value says nothing about
    // the group.
    if (LevelDataDependent.LevelData.OverlayShown) {
      return;
    }

    int retrievedSliderValue = (int)_slider.value;
    // A dead character can't be moved, so its slider is forced back to its group before the
    // comparison.
    if (AssignedPlayer.GetHealth() <= 0) {
      retrievedSliderValue = AssignedPlayer.PersistentData.GroupNumber;
      _slider.value = retrievedSliderValue;
    }

    if (AssignedPlayer.PersistentData.GroupNumber != retrievedSliderValue) {
      if (_dragAvailableGroups == null) {
        _dragAvailableGroups = LevelDataDependent.LevelData.GetAvailableGroups(AssignedPlayer, false);
      }
      if (_dragAvailableGroups.Contains(retrievedSliderValue)) {
        AssignedPlayer.PersistentData.GroupNumber = retrievedSliderValue;
        LevelDataDependent.LevelData.TogglePlayerRenderers();
      }
      
      // Example: group 2, available [1,2,3], slider at 4; 4 is not in the list, so nothing is
      // committed, and since 4 > 3 the slider resets to 2. An empty list always resets.
      if (_dragAvailableGroups.Count <= 0 || _slider.value > _dragAvailableGroups[_dragAvailableGroups.Count - 1] || _slider.value < _dragAvailableGroups[0]) {
        _slider.value = AssignedPlayer.PersistentData.GroupNumber; //reset position to previous state
      }
    }
  }

  public void PointerDown() {
    if (LevelDataDependent.LevelData.Tutorial.ManualShown) {
      return;
    }

    // The Slider component is switched on or off at every press, so it can't be dragged while HUD
    // interactions are blocked.
    _slider.enabled = !LevelDataDependent.LevelData.PreventHudInteractions;

    if (LevelDataDependent.LevelData.PreventHudInteractions) {
      return;
    }

    if (LevelDataDependent.LevelData.InventoryShown && LevelDataDependent.LevelData.HeldItem) {
      return;
    }

    // Dead characters never start a press, so for them neither a click nor a long press can fire.
    if (AssignedPlayer.GetHealth() <= 0) {
      return;
    }

    _pointerDown = true;
    _pointerDownTime = Time.time;
    _pointerDownPosition = Input.mousePosition;
    _longPressInterrupted = false;
    _dragAvailableGroups = LevelDataDependent.LevelData.GetAvailableGroups(AssignedPlayer, false);
  }

  /// <summary>
  /// A release finishes a press started by PointerDown: it is a click when both quick and short,
  /// and in all finished cases groups are then shaken down and players redistributed.
  /// </summary>
  public void PointerUp() {
    if (LevelDataDependent.LevelData.Tutorial.ManualShown) {
      // While the tutorial manual is open, any release sends it the "manual" event instead of
      // acting on the HUD.
      LevelDataDependent.LevelData.Tutorial.FireEvent("manual");
      return;
    }

    if (LevelDataDependent.LevelData.PreventHudInteractions || LevelDataDependent.LevelData.GroupControls.DisableUserInput) {
      return;
    }

    if (!_pointerDown) {
      return;
    }

    _pointerDown = false;
    // The time check rejects a press whose start was never recorded.
    if (_pointerDownTime > 0 && Time.time - _pointerDownTime < LongPressTime && Vector3.Distance(Input.mousePosition, _pointerDownPosition) < _dragThreshold) {
      SingleClick();
    }
    LevelDataDependent.LevelData.ShakeGroupsDown();
    LevelDataDependent.LevelData.DistributePlayers();
  }

  /// <summary>
  /// Runs every frame during a press, reading the live pointer against the recorded start. The
  /// long-press branch clears _pointerDown, so the later PointerUp returns early: no click and no
  /// group redistribution.
  /// </summary>
  public override void ManualUpdate() {
    base.ManualUpdate();

    if (LevelDataDependent.LevelData.PreventHudInteractions) {
      return;
    }

    if (!_pointerDown) {
      return;
    }

    if (!_longPressInterrupted && _pointerDownTime > 0 && Time.time - _pointerDownTime >= LongPressTime && Vector3.Distance(Input.mousePosition, _pointerDownPosition) < _dragThreshold) {
      // In fight mode the long press is still consumed, but nothing is switched.
      if (!LevelDataDependent.LevelData.FightMode) {
        LevelDataDependent.LevelData.ActivatePlayer(AssignedPlayer);
        LevelDataDependent.LevelData.GroupControls.EnterManualFightMode();
        LevelDataDependent.LevelData.UpdateHUD(false);
      }
      _pointerDown = false;
    } else {
      // The press position is never moved, so while the pointer stays at least one threshold away
      // the slider steps again every frame, and the long press can no longer fire.
      if (Mathf.Abs(Input.mousePosition.x - _pointerDownPosition.x) >= _dragThreshold) {
        _slider.value = Input.mousePosition.x > _pointerDownPosition.x ? _slider.value + 1 : _slider.value - 1;
        _longPressInterrupted = true;
      }
    }
  }

  /// <summary>
  /// Click rules in priority order: character selection comes first; clicks are ignored during a
  /// fight with the inventory closed, for dead characters, and while an item is held in the open
  /// inventory. Beyond that, only a click on the active player's block or with empty hands does
  /// anything besides the final HUD refresh.
  /// </summary>
  public void SingleClick() {
    if (LevelDataDependent.LevelData.WaitingForCharacterSelection) {
      LevelDataDependent.LevelData.SelectCharacter(AssignedPlayer);
      return;
    }

    if (LevelDataDependent.LevelData.FightMode && !LevelDataDependent.LevelData.InventoryShown) {
      return;
    }

    if (AssignedPlayer.PersistentData.Health <= 0) {
      return;
    }

    if (LevelDataDependent.LevelData.InventoryShown && LevelDataDependent.LevelData.HeldItem) {
      return;
    }

    // This compares the block of the active player with this character's block; ActivePlayer is
    // read without a null check.
    bool samePosition = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.ActivePlayer.GetRealPosition()) == LevelDataDependent.LevelData.GetBlockByCoordinates(AssignedPlayer.GetRealPosition());
    if (samePosition || LevelDataDependent.LevelData.HeldItem == null) {
      LevelDataDependent.LevelData.Inventory.PutPlayerBack();
      if (LevelDataDependent.LevelData.HeldItem && samePosition && !LevelDataDependent.LevelData.OverlayShown) {
        LevelDataDependent.LevelData.HeldItem.GiveItemToPlayerEventually(AssignedPlayer);
      } else {
        // Clicking the already active player with empty hands works as a toggle: it closes an open
        // inventory or dialogue if the close button allows it, and otherwise opens the inventory.
        if (LevelDataDependent.LevelData.ActivePlayer == AssignedPlayer && LevelDataDependent.LevelData.HeldItem == null) {
          if (LevelDataDependent.LevelData.InventoryShown && LevelDataDependent.LevelData.CloseButton.interactable) {
            LevelDataDependent.LevelData.HideInventory();
          }
          else if (LevelDataDependent.LevelData.DialogueShown && LevelDataDependent.LevelData.CloseButton.interactable) {
            LevelDataDependent.LevelData.HideDialogue();
          }
          else {
            LevelDataDependent.LevelData.ShowInventory(Inventory.InventoryMode.Inventory, true);
            LevelDataDependent.LevelData.Tutorial.FireEvent("show_inventory");
          }
        }
        LevelDataDependent.LevelData.ActivatePlayer(AssignedPlayer);
      }
      // After the switch, an open inventory is refreshed to show this character.
      if (LevelDataDependent.LevelData.InventoryShown) {
        LevelDataDependent.LevelData.Inventory.UpdateInventory();
        if (LevelDataDependent.LevelData.Inventory.Mode == Inventory.InventoryMode.Inventory) {
          LevelDataDependent.LevelData.Inventory.PutPlayerToInventory(AssignedPlayer);
        }
        AssignedPlayer.ToggleRenderers();
      }
    }

    // Every path that reaches this line refreshes the HUD, including clicks that changed nothing.
    LevelDataDependent.LevelData.UpdateHUD(true);
  }

  public override void DelayedUpdate() {
    base.DelayedUpdate();
    if (_updateScheduled) {
      ActuallyUpdateSlider();
      _updateScheduled = false;
    }
  }

  public void UpdateSlider(bool forced) {
    if (forced) {
      ActuallyUpdateSlider();
    } else {
      _updateScheduled = true;
    }
  }

  /// <summary>
  /// Sets the shared container's layout first, then this row's slider range, bars, dimming, frame,
  /// turn counter and icons. It returns early while the configurator canvas exists or without a HUD
  /// canvas.
  /// </summary>
  private void ActuallyUpdateSlider() {
    if (!LevelDataDependent.LevelData || !_slider) {
      return;
    }

    if (!LevelDataDependent.LevelData.HudCanvas || LevelDataDependent.LevelData.ConfiguratorCanvas) {
      return;
    }

    if (!AssignedPlayer) {
      return;
    }

    // The inventory and dialogue panels each supply their own scale and offsets; the library, map,
    // settings and save/load screens hide the rows by scaling the container to zero off-screen.
    if (LevelDataDependent.LevelData.Inventory && LevelDataDependent.LevelData.InventoryShown) {
      float scale = LevelDataDependent.LevelData.Inventory.GetHudScale();
      LevelDataDependent.LevelData.HudContainer.localScale = new Vector3(scale, scale, scale);
      LevelDataDependent.LevelData.HudContainer.anchoredPosition3D = new Vector3(LevelDataDependent.LevelData.Inventory.GetHudOffsetX(), -Screen.height + LevelDataDependent.LevelData.Inventory.GetContentOffsetY(), 1);
    } else if (LevelDataDependent.LevelData.DialogueCanvas && LevelDataDependent.LevelData.DialogueShown) {
      float scale = LevelDataDependent.LevelData.DialogueCanvas.GetHudScale();
      LevelDataDependent.LevelData.HudContainer.localScale = new Vector3(scale, scale, scale);
      LevelDataDependent.LevelData.HudContainer.anchoredPosition3D = new Vector3(LevelDataDependent.LevelData.DialogueCanvas.GetHudOffsetX(), -Screen.height + LevelDataDependent.LevelData.DialogueCanvas.GetContentOffsetY(), 1);
    } else if (LevelDataDependent.LevelData.LibraryShown || LevelDataDependent.LevelData.MapShown || LevelDataDependent.LevelData.SettingsShown || LevelDataDependent.LevelData.SaveLoadShown) {
      LevelDataDependent.LevelData.HudContainer.localScale = Vector3.zero;
      LevelDataDependent.LevelData.HudContainer.anchoredPosition3D = new Vector3(-Screen.width, Screen.height, 1);
    } else {
      LevelDataDependent.LevelData.HudContainer.localScale = Vector3.one;
      LevelDataDependent.LevelData.HudContainer.anchoredPosition3D = new Vector3(0, -Screen.height, 0);
    }

    if (LevelDataDependent.LevelData.OverlayShown) {
      // Values are compared as integers and written only when they differ: 0..0 under an overlay,
      // otherwise 0..6 with the value on the group.
      if ((int)_slider.maxValue != 0 || (int)_slider.value != 0) {
        _slider.maxValue = 0;
        _slider.value = 0;
      }
    } else {
      if ((int)_slider.maxValue != 6 || (int)_slider.value != AssignedPlayer.PersistentData.GroupNumber) {
        _slider.maxValue = 6;
        _slider.value = AssignedPlayer.PersistentData.GroupNumber;
      }
    }

    if (_stopMusic) {
      // The stop-music button shows when no overlay is up, outside automatic fights or for the
      // current fighter, and only if this character has a music player.
      _stopMusic.gameObject.SetActive(
        !LevelDataDependent.LevelData.OverlayShown &&
        (!LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode || LevelDataDependent.LevelData.GetCurrentFighter() == AssignedPlayer) &&
        LevelDataDependent.LevelData.GetMusicPlayerOfCharacter(AssignedPlayer) != null
      );
    }

    _dragThreshold = global::LevelData.GlobalDragThreshold;

    // Fill is the ratio of current to maximum; 30 of 120 health gives 0.25.
    _health.fillAmount = (float)AssignedPlayer.GetHealth() / AssignedPlayer.GetMaxHealth();
    _energy.fillAmount = (float)AssignedPlayer.GetEnergy() / AssignedPlayer.GetMaxEnergy();

    // A character counts as in the group if it shares the active player's group number, or if it
    // stands in the group controls' block and less than 2 units from them vertically; otherwise,
    // or when dead, the row is drawn at half alpha.
    bool inSameGroup = (LevelDataDependent.LevelData.ActivePlayer && AssignedPlayer.PersistentData.GroupNumber == LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber) || (LevelDataDependent.LevelData.GetBlockByCoordinates(AssignedPlayer.GetRealPosition()) == LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position) && Mathf.Abs(AssignedPlayer.GetRealPosition().y - LevelDataDependent.LevelData.GroupControls.transform.position.y) < 2);
    Color color = Color.white;
    if (!inSameGroup || AssignedPlayer.GetHealth() <= 0) {
      color.a = 0.5f;
    }
    Portrait.color = color;
    Handle.color = color;

    Sprite frame = AssignedPlayer == LevelDataDependent.LevelData.ActivePlayer ? FocusedFrame : BasicFrame;
    if (Handle.sprite != frame) {
      Handle.sprite = frame;
    }

    // The remaining-rounds counter shows only in automatic fights that have fight-order entries.
    bool showTurns = LevelDataDependent.LevelData.FightMode && !LevelDataDependent.LevelData.ManualFightMode && LevelDataDependent.LevelData.FightOrderEntries.Count > 0;
    if (_turns.enabled != showTurns) {
      _turns.enabled = showTurns;
    }

    if (showTurns) {
      _turns.text = "" + LevelDataDependent.LevelData.GetRemainingRoundsOf(AssignedPlayer);
    }

    _drop.SetActive(LevelDataDependent.LevelData.ActivePlayer == AssignedPlayer && LevelDataDependent.LevelData.Inventory && LevelDataDependent.LevelData.InventoryShown && LevelDataDependent.LevelData.Inventory.ShouldShowDropIcon());

    CheckPortrait();

    // Each call makes an icon appear or disappear to match its condition. A dead character keeps
    // only Dead and, if shackled, Chained, because every other condition needs health above zero,
    // and HeldItem is always removed.
    SetHudIconState(HudIcon.IconType.Hungry, AssignedPlayer.GetHealth() > 0 && AssignedPlayer.GetSatiation() <= 0);
    SetHudIconState(HudIcon.IconType.Freezing, AssignedPlayer.GetHealth() > 0 && LevelDataDependent.LevelData.ActiveEnvironmentDamage && LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsFreezing && LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsPlayerAffected(AssignedPlayer));
    SetHudIconState(HudIcon.IconType.Burning, AssignedPlayer.GetHealth() > 0 && LevelDataDependent.LevelData.ActiveEnvironmentDamage && LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsBurning && LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsPlayerAffected(AssignedPlayer));
    SetHudIconState(HudIcon.IconType.Drowning, AssignedPlayer.GetHealth() > 0 && LevelDataDependent.LevelData.ActiveEnvironmentDamage && LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsUnderwater && LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsPlayerAffected(AssignedPlayer));
    SetHudIconState(HudIcon.IconType.Stuck, AssignedPlayer.GetHealth() > 0 && AssignedPlayer.IsStunned());
    SetHudIconState(HudIcon.IconType.Listening, AssignedPlayer.GetHealth() > 0 && LevelDataDependent.LevelData.GetLocalMusicAttack(AssignedPlayer.TargetTransform.position) != null);
    SetHudIconState(HudIcon.IconType.Leveled, AssignedPlayer.GetHealth() > 0 && AssignedPlayer.PersistentData.Talents > 0);
    SetHudIconState(HudIcon.IconType.Dead, AssignedPlayer.GetHealth() <= 0);
    SetHudIconState(HudIcon.IconType.Poisoned, AssignedPlayer.GetHealth() > 0 && AssignedPlayer.FindMagicalIllnessBuff() != null);
    SetHudIconState(HudIcon.IconType.Chained, AssignedPlayer.PersistentData.HasShackles);
    bool trueVision = false;
    bool armor = false;
    bool invisibility = false;
    if (AssignedPlayer.GetHealth() > 0) {
      // A flag is set when any buff at the character's position targets or affects it.
      List<Buff> localBuffs = LevelDataDependent.LevelData.GetLocalBuffs(AssignedPlayer.GetRealPosition());
      for (int i = 0; i < localBuffs.Count; i++) {
        Buff buff = localBuffs[i];
        if (buff is TrueVisionBuff && ((TrueVisionBuff)buff).IsPlayerAffected(AssignedPlayer)) {
          trueVision = true;
        }
        if (buff is ArmorBuff && buff.AssignedTarget == AssignedPlayer) {
          armor = true;
        }
        if (buff is InvisibilityBuff && buff.AssignedTarget == AssignedPlayer) {
          invisibility = true;
        }
      }
    }
    SetHudIconState(HudIcon.IconType.TrueVision, trueVision);
    SetHudIconState(HudIcon.IconType.Armor, armor);
    SetHudIconState(HudIcon.IconType.Invisibility, invisibility);
    SetHudIconState(HudIcon.IconType.HeldItem, false);
    FixHudIconsPositions();
  }

  /// <summary>
  /// An icon is created only when none of that type exists, so there is never more than one icon
  /// per type.
  /// </summary>
  private void SetHudIconState(HudIcon.IconType type, bool state) {
    HudIcon currentIcon = GetHudIconOfType(type);
    if (state) {
      if (!currentIcon) {
        CreateHudIcon(type);
      }
    } else if (currentIcon) {
      RemoveHudIcon(currentIcon);
    }
  }

  /// <summary>
  /// Lays icons out column by column, three per column: index 4 gives row 1, column 1, so x = size
  /// + padding/4 and y = -size - padding/2. Destroyed entries are skipped without using up an
  /// index.
  /// </summary>
  private void FixHudIconsPositions() {
    int currentIndex = 0;
    for (int i = 0; i < HudIcons.Count; i++) {
      HudIcon icon = HudIcons[i];
      if (!icon) {
        continue;
      }
      int row = currentIndex % 3;
      int column = currentIndex / 3;
      icon.Image.rectTransform.anchoredPosition3D = new Vector3(column * _hudIconSize + (_portraitPadding / 4), -row * _hudIconSize - (_portraitPadding / 2), -1);
      icon.Image.rectTransform.sizeDelta = new Vector2(_hudIconSize, _hudIconSize);
      currentIndex++;
    }
  }

  /// <summary>
  /// Destroys every child of the container, including any not tracked in HudIcons, walking
  /// backwards over the indices.
  /// </summary>
  private void ClearHudIcons() {
    HudIcons.Clear();
    for (int i = _iconsContainer.childCount - 1; i >= 0; i--) {
      Transform child = _iconsContainer.GetChild(i);
      Destroy(child.gameObject);
    }
  }

  /// <summary>
  /// Unity destroys the object at the end of the frame, but removing it from the list right away
  /// stops GetHudIconOfType from finding it again.
  /// </summary>
  private void RemoveHudIcon(HudIcon icon) {
    HudIcons.Remove(icon);
    Destroy(icon.gameObject);
  }

  private void CreateHudIcon(HudIcon.IconType type) {
    // Each icon is a new copy of the "hud_icon" prefab from Resources, and its Type is set before
    // OnEnable is called.
    HudIcon icon = Instantiate(Resources.Load<HudIcon>("hud_icon"));
    icon.Type = type;
    icon.OnEnable(); //has to be called manually for some weird reason
    icon.Image.rectTransform.SetParent(_iconsContainer);
    icon.Image.rectTransform.sizeDelta = new Vector2(_hudIconSize, _hudIconSize);
    icon.Image.rectTransform.localScale = Vector3.one;
    HudIcons.Add(icon);

    // Fires each time a Hungry icon is created, which includes after it was removed and the
    // condition came back.
    if (type == HudIcon.IconType.Hungry) {
      LevelDataDependent.LevelData.Tutorial.FireEvent("hud_icon");
    }
  }

  private HudIcon GetHudIconOfType(HudIcon.IconType type) {
    for (int i = 0; i < HudIcons.Count; i++) {
      HudIcon icon = HudIcons[i];
      // The Unity null check also skips icons that were destroyed but are still in the list.
      if (!icon) {
        continue;
      }
      if (icon.Type == type) {
        return icon;
      }
    }
    return null;
  }

  /// <summary>
  /// The alternative portrait wins over the normal one. Portrait is looked up again if the
  /// reference was lost.
  /// </summary>
  public void CheckPortrait() {
    if (_slider == null || AssignedPlayer == null) {
      return;
    }
    if (Portrait == null) {
      Portrait = transform.Find("Handle Slide Area/Portrait").GetComponent<Image>();
    }
    if (Portrait) {
      if (AssignedPlayer.AlternativePortrait) {
        Portrait.sprite = AssignedPlayer.AlternativePortrait;
      } else {
        Portrait.sprite = AssignedPlayer.Portrait;
      }
    }
  }

  public void ShowDamage(int scheduledDamage, float percentage) {
    // Chooses the splash by share of damage: up to 0.1 gives the first icon, below 0.5 the second,
    // otherwise the third, so 0.3 picks the second.
    if (percentage <= 0.1f) {
      _bloodImage.sprite = LevelDataDependent.LevelData.BloodIcon1;
    } else if (percentage < 0.5f) {
      _bloodImage.sprite = LevelDataDependent.LevelData.BloodIcon2;
    } else {
      _bloodImage.sprite = LevelDataDependent.LevelData.BloodIcon3;
    }
    _bloodText.text = scheduledDamage.ToString();
    _blood.SetTargetFade(1);
    _lastDamageShownAt = Time.time;
    if (AssignedPlayer.HitSound && AssignedPlayer.AudioSource) {
      AssignedPlayer.AudioSource.clip = AssignedPlayer.HitSound;
      AssignedPlayer.AudioSource.time = 0;
      AssignedPlayer.AudioSource.Play();
    }
    // The coroutine runs on LevelData, so it keeps going even if FixHiddenState deactivates this
    // HUD.
    LevelDataDependent.LevelData.StartCoroutine(HideDamageLater());
  }

  /// <summary>
  /// Each hit starts its own wait, but every wait checks the latest damage time, so a burst of hits
  /// keeps the splash up until one second after the last one.
  /// </summary>
  private IEnumerator HideDamageLater() {
    while (Time.time - _lastDamageShownAt < 1) {
      yield return new WaitForEndOfFrame();
    }
    _blood.SetTargetFade(0);
  }

  public void FixHiddenState() {
    if (AssignedPlayer) {
      // With no assigned player, the active state is left unchanged.
      gameObject.SetActive(AssignedPlayer.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available);
    }
  }

  public void StopAssignedPlayerMusic() {
    LevelDataDependent.LevelData.StopMusicOfCharacter(AssignedPlayer);
  }

  /// <summary>
  /// Only fades the highlight in.
  /// </summary>
  public void Highlight() {
    _highlightTools.SetTargetFade(1);
  }
}
