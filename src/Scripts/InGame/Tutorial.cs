using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class Tutorial : LevelDataDependent
{
	public class TutorialRow
	{
		public string RowId;
		public string CleanRowId;
		public string ShowEvent;
		public float Delay;
		public int Level;
		public string Position;
		public string DismissEvent;
		public float Timeout; // 0 (no timeout)
		public string Restrictions; // inventory (inv. open), stats (stats open), scene (outside overlay), scene_peace (scene non-fight or manual fight),
									// action_selection (user fighter selected, action selection steps), map (map open), merchant (merchant view),
									// hand_selection
		public string TextKey;
	}

	public enum PanelAlignment { ToRight, ToLeft, Below, Above, ScreenCenter }

	[HideInInspector]
	public RectTransform Panel;
	[HideInInspector]
	public RectTransform Arrow;
	Image _panelImage;
	Text _text;
	SmoothToolsUi _touch;

	[HideInInspector]
	public bool ManualShown;

	private List<TutorialRow> _parsedRows = new List<TutorialRow>();
	private List<TutorialRow> _waitingRows = new List<TutorialRow>();

	public void Init()
	{
		string jsonText = ((TextAsset)Resources.Load("Tutorial/Tutorial", typeof(TextAsset))).text;
		if (!jsonText.StartsWith("["))
		{
			int startIndex = jsonText.IndexOf("[");
			int endIndex = jsonText.LastIndexOf("]") + 1;
			jsonText = jsonText.Substring(startIndex, endIndex - startIndex);
		}
		_parsedRows = JsonConvert.DeserializeObject<List<TutorialRow>>(jsonText);
		for (int i = 0; i < _parsedRows.Count; i++)
		{
			TutorialRow row = _parsedRows[i];
			// CleanRowId is computed once here so dismissal checks can match either id form.
			row.CleanRowId = LevelData.ClearRowId(row.RowId);
		}
		UpdateMessage();
	}

	public void UpdateMessage()
	{
		CheckDependencies();

		// While any menu-type screen is open or no player is alive, hide the panel and arrow and
		// park both under this transform.
		if (LevelData.SettingsShown || LevelData.SaveLoadShown ||
			LevelData.MenuShown || LevelData.CreditsShown || LevelData.DialogueShown || LevelData.PurchaseShown ||
			LevelData.GetLivingPlayersCount() <= 0)
		{
			_text.text = null;
			ManualShown = false;
			Panel.gameObject.SetActive(false);
			Arrow.gameObject.SetActive(false);

			AlignPanel(PanelAlignment.ScreenCenter);
			Arrow.SetParent(transform);
			return;
		}

		_waitingRows.Clear();
		for (int i = 0; i < _parsedRows.Count; i++)
		{
			TutorialRow row = _parsedRows[i];
			if (row == null)
			{
				continue;
			}
			// A row is only eligible when its Level is at or below the user's Tutorial setting.
			if (row.Level > (int)LevelData.UserSettings.Tutorial)
			{
				continue;
			}
			// Rows may be dismissed under their raw or cleaned id, so both are checked.
			if (LevelData.DismissedTutorialRowIds.Contains(row.RowId) || LevelData.DismissedTutorialRowIds.Contains(row.CleanRowId))
			{
				// row was previously dismissed or always hidden
				continue;
			}
			if (!RestrictionFulfilled(row))
			{
				continue;
			}
			// Filters apply in order: restriction met, show event not hidden, show event already
			// fired.
			if (LevelData.HiddenTutorialEvents.Contains(row.ShowEvent))
			{
				// show event was previously dismissed or always hidden
				continue;
			}
			if (LevelData.FiredTutorialEvents.Contains(row.ShowEvent))
			{
				// All criteria are fulfilled
				// Fit for the tutorial
				_waitingRows.Add(row);
			}
		}

		if (_waitingRows != null && _waitingRows.Count > 0)
		{
			// Only the first waiting row, in file order, is shown. DismissLater and
			// FireEvent("manual") rely on _waitingRows[0] being the displayed row.
			TutorialRow myRow = _waitingRows[0];
			// _waitingRows[0] is the first row fulfilling the current criteria - bring the panel up now!
			_text.text = LevelData.GetText(myRow.TextKey);
			// The tap target appears only for rows that wait for a manual dismiss.
			_touch.gameObject.SetActive(myRow.DismissEvent == "manual");
			// The panel background is only drawn while the overlay is shown.
			_panelImage.enabled = LevelData.OverlayShown;

			// set position
			if (myRow.Position.StartsWith("portrait")) // this is the if branch for hud rows
			{
				int order = 0;
				// The text after the last "_" is the order. With no "_" or an unparsable suffix,
				// order stays 0. "portrait_2" gives 2, which matches the HUD whose PortraitIndex
				// is 1.
				int positionOrderOffset = myRow.Position.LastIndexOf("_") + 1;
				if (positionOrderOffset > 0)
				{
					int.TryParse(myRow.Position.Substring(positionOrderOffset), out order);
				}

				HUD hud = null;
				foreach (HUD hudloop in LevelData.Huds)
				{
					if (hudloop.AssignedPlayer.PersistentData.PortraitIndex == order - 1)
					{
						hud = hudloop;
						break;
					}
				}
				if (hud)
				{
					Arrow.SetParent(hud.Handle.transform);
					Arrow.anchoredPosition3D = new Vector3(Arrow.sizeDelta.x / 2 + LevelData.HudHandleSize.x, -Arrow.sizeDelta.y / 2, 0);
				}
				else
				{
					Arrow.SetParent(transform);
					// If no HUD matches, place the arrow from the handle size instead. With order
					// 2, handle height 100 and arrow 80, y = -200 + 40 = -160.
					Arrow.anchoredPosition3D = new Vector3(LevelData.HudHandleSize.x + Arrow.sizeDelta.x / 2,
						-LevelData.HudHandleSize.y * order + Arrow.sizeDelta.y / 2, 0);
				}
				// Each arrow rotation pairs with a panel side: 90 with ToRight, 180 with Above, 0
				// with Below, 270 with ToLeft.
				Arrow.rotation = Quaternion.Euler(0, 0, 90);
				Arrow.localScale = Vector3.one;
				Arrow.gameObject.SetActive(true);

				AlignPanel(PanelAlignment.ToRight);
			}
			else if (myRow.Position == "stats" && LevelData.Inventory.StatsButton.gameObject.activeInHierarchy)
			{
				Arrow.SetParent(LevelData.Inventory.StatsButton.transform);
				Arrow.anchoredPosition3D = new Vector3(LevelData.Inventory.StatsRectTransform.sizeDelta.x / 2, Arrow.sizeDelta.y / 2, 0);
				Arrow.rotation = Quaternion.Euler(0, 0, 180);
				Arrow.localScale = Vector3.one;
				Arrow.gameObject.SetActive(true);

				// The arrow is placed in the button's space, then reparented here. SetParent keeps
				// the world position, and z is reset afterwards.
				Arrow.SetParent(transform);
				Arrow.anchoredPosition3D = new Vector3(Arrow.anchoredPosition3D.x, Arrow.anchoredPosition3D.y, 0);

				AlignPanel(PanelAlignment.Above);
			}
			else if (myRow.Position == "levelup" && LevelData.Inventory.LevelUpButton.gameObject.activeInHierarchy)
			{
				Arrow.SetParent(LevelData.Inventory.LevelUpButton.transform);
				Arrow.anchoredPosition3D = new Vector3(LevelData.Inventory.LevelUpRectTransform.sizeDelta.x / 2,
					-Arrow.sizeDelta.y / 2 - LevelData.Inventory.LevelUpRectTransform.sizeDelta.y, 0);
				Arrow.rotation = Quaternion.Euler(0, 0, 0);
				Arrow.localScale = Vector3.one;
				Arrow.gameObject.SetActive(true);

				AlignPanel(PanelAlignment.Below);
			}
			else if (myRow.Position == "draggable_group" && LevelData.MapShown)
			{
				// Offsets scale with screen height. At 800 px, eighth is 100, so the arrow sits at
				// x = 20 + half width, y = -120 - half height.
				float eighth = Screen.height / 8f;

				Arrow.SetParent(transform);
				Arrow.anchoredPosition3D = new Vector3(eighth / 5 + Arrow.sizeDelta.x / 2, -eighth - eighth / 5 - Arrow.sizeDelta.y / 2, 0);
				Arrow.rotation = Quaternion.Euler(0, 0, 0);
				Arrow.localScale = Vector3.one;
				Arrow.gameObject.SetActive(true);

				AlignPanel(PanelAlignment.Below);
			}
			else if (myRow.Position.StartsWith("bottom")) // this is the if branch for rows at any button aligned bottom
			{
				int order = 0;
				int positionOrderOffset = myRow.Position.LastIndexOf("_") + 1;
				if (positionOrderOffset > 0)
				{
					int.TryParse(myRow.Position.Substring(positionOrderOffset), out order);
				}

				ResizeAndAlignButton button = null;
				for (int i = 0; i < LevelData.Buttons.Count; i++)
				{
					ResizeAndAlignButton loopButton = LevelData.Buttons[i];
					// Bottom buttons match regardless of Visible. The "right" branch below also
					// requires Visible.
					if (loopButton.Alignment == ResizeAndAlignButton.ButtonAlignment.BottomRight && order == loopButton.Order)
					{
						button = loopButton;
						break;
					}
				}
				if (button)
				{
					Arrow.SetParent(button.transform);
					Arrow.anchoredPosition3D = new Vector3(button.RectTransform.sizeDelta.x / 2,
						button.RectTransform.sizeDelta.y + Arrow.sizeDelta.y / 2, 0);
					Arrow.rotation = Quaternion.Euler(0, 0, 180);
					Arrow.localScale = Vector3.one;
					Arrow.gameObject.SetActive(true);

					AlignPanel(PanelAlignment.Above);
				}
				else
				{
					Arrow.SetParent(transform);
					Arrow.gameObject.SetActive(false);

					AlignPanel(PanelAlignment.ScreenCenter);
				}
			}
			else if (myRow.Position.StartsWith("right")) // this is the if branch for rows at any button aligned to the right
			{
				int order = 0;
				int positionOrderOffset = myRow.Position.LastIndexOf("_") + 1;
				if (positionOrderOffset > 0)
				{
					int.TryParse(myRow.Position.Substring(positionOrderOffset), out order);
				}

				ResizeAndAlignButton button = null;
				for (int i = 0; i < LevelData.Buttons.Count; i++)
				{
					ResizeAndAlignButton loopButton = LevelData.Buttons[i];
					if (loopButton.Visible && loopButton.Alignment == ResizeAndAlignButton.ButtonAlignment.CenterRight && order == loopButton.Order)
					{
						button = loopButton;
						break;
					}
				}
				if (button)
				{
					Arrow.SetParent(button.transform);
					Arrow.anchoredPosition3D = new Vector3(-button.RectTransform.sizeDelta.x / 2, -button.RectTransform.sizeDelta.y / 2, 0);
					Arrow.rotation = Quaternion.Euler(0, 0, 270);
					Arrow.localScale = Vector3.one;
					Arrow.gameObject.SetActive(true);

					AlignPanel(PanelAlignment.ToLeft);
				}
				else
				{
					Arrow.SetParent(transform);
					Arrow.gameObject.SetActive(false);

					AlignPanel(PanelAlignment.ScreenCenter);
				}
			}
			else
			{
				Arrow.SetParent(transform);
				Arrow.gameObject.SetActive(false);

				AlignPanel(PanelAlignment.ScreenCenter);
			}

			// set dismiss action
			if (myRow.DismissEvent == "manual")
			{
				ManualShown = true;
				if (myRow.Timeout > 0)
				{
					// The timeout only dismisses the row if it is still the one displayed when the
					// wait ends.
					StartCoroutine(DismissLater(myRow, myRow.Timeout));
				}
			}
			else
			{
				ManualShown = false;
			}

			Panel.gameObject.SetActive(true);
		}
		else
		{
			// Everything else is a mismatch. We need to hide the arrow and the highlighting
			_text.text = null;
			ManualShown = false;
			Panel.gameObject.SetActive(false);
			Arrow.gameObject.SetActive(false);

			AlignPanel(PanelAlignment.ScreenCenter);
			Arrow.SetParent(transform);
		}
	}

	private void AlignPanel(PanelAlignment alignment)
	{
		switch (alignment)
		{
			case PanelAlignment.ToRight:
				// The panel is laid out in the arrow's parent space using the arrow's anchors and
				// pivot, then moved to this transform with its world position kept.
				Panel.SetParent(Arrow.parent);
				Panel.anchorMin = Arrow.anchorMin;
				Panel.anchorMax = Arrow.anchorMax;
				Panel.pivot = Arrow.pivot;
				Panel.anchoredPosition3D = new Vector3(Arrow.anchoredPosition.x + Arrow.sizeDelta.x / 2 + Panel.sizeDelta.x / 2,
					Arrow.anchoredPosition.y, 0);
				_text.alignment = TextAnchor.UpperLeft;
				break;
			case PanelAlignment.ToLeft:
				Panel.SetParent(Arrow.parent);
				Panel.anchorMin = Arrow.anchorMin;
				Panel.anchorMax = Arrow.anchorMax;
				Panel.pivot = Arrow.pivot;
				Panel.anchoredPosition3D = new Vector3(Arrow.anchoredPosition.x - Arrow.sizeDelta.x / 2 - Panel.sizeDelta.x / 2,
					Arrow.anchoredPosition.y, 0);
				_text.alignment = TextAnchor.UpperRight;
				break;
			case PanelAlignment.Below:
				Panel.SetParent(Arrow.parent);
				Panel.anchorMin = Arrow.anchorMin;
				Panel.anchorMax = Arrow.anchorMax;
				Panel.pivot = Arrow.pivot;
				Panel.anchoredPosition3D = new Vector3(Arrow.anchoredPosition.x,
					Arrow.anchoredPosition.y - Arrow.sizeDelta.y / 2 - Panel.sizeDelta.y / 2, 0);
				_text.alignment = TextAnchor.UpperCenter;
				break;
			case PanelAlignment.Above:
				Panel.SetParent(Arrow.parent);
				Panel.anchorMin = Arrow.anchorMin;
				Panel.anchorMax = Arrow.anchorMax;
				Panel.pivot = Arrow.pivot;
				Panel.anchoredPosition3D = new Vector3(Arrow.anchoredPosition.x,
					Arrow.anchoredPosition.y + Arrow.sizeDelta.y / 2 + Panel.sizeDelta.y / 2, 0);
				_text.alignment = TextAnchor.LowerCenter;
				break;
			default:
				Panel.anchorMin = new Vector2(0.5f, 0.5f);
				Panel.anchorMax = new Vector2(0.5f, 0.5f);
				Panel.pivot = new Vector2(0.5f, 0.5f);
				Panel.anchoredPosition3D = Vector3.zero;
				_text.alignment = TextAnchor.MiddleCenter;
				break;
		}
		// everything above is just for easier maintainance of the code. We need the panel on the root canvas
		Panel.SetParent(transform);
		// Clamp x to [half width, Screen.width - half width] and y to [-Screen.height + half
		// height, -half height]. A 560-wide panel on a 1000-wide screen keeps x in [280, 720].
		if (alignment != PanelAlignment.ScreenCenter)
		{
			// move panel to stay on-screen
			Panel.anchoredPosition3D = new Vector3(
				Mathf.Min(Screen.width - Panel.sizeDelta.x * 0.5f, Mathf.Max(Panel.anchoredPosition.x, Panel.sizeDelta.x * 0.5f)),
				Mathf.Max(-Screen.height + Panel.sizeDelta.y * 0.5f, Mathf.Min(Panel.anchoredPosition.y, -Panel.sizeDelta.y * 0.5f)),
				0);
		}
		// Whenever the overlay is shown, centered text overrides the side-specific alignment.
		if (LevelData.OverlayShown)
		{
			_text.alignment = TextAnchor.MiddleCenter;
		}
	}

	private bool RestrictionFulfilled(TutorialRow row)
	{
		// A null row or empty restriction counts as fulfilled. Unknown restriction strings also
		// pass through the default case.
		if (row == null || string.IsNullOrEmpty(row.Restrictions)) // end of if is branch if there are no restrictions
		{
			return true;
		}
		switch (row.Restrictions)
		{
			case "inventory":
				return LevelData.InventoryShown && !LevelData.InventoryShownBySystem && LevelData.Inventory.Mode == Inventory.InventoryMode.Inventory;

			case "stats":
				return LevelData.InventoryShown && !LevelData.InventoryShownBySystem && LevelData.Inventory.Mode == Inventory.InventoryMode.Inventory &&
					!LevelData.Inventory.StatsButton.gameObject.activeSelf;

			case "scene":
				return !LevelData.OverlayShown;

			case "scene_peace":
				return !LevelData.OverlayShown && (!LevelData.FightMode || LevelData.ManualFightMode);

			case "action_selection":
				return LevelData.FightMode && !LevelData.ManualFightMode && !LevelData.ChoosingHand && !LevelData.ChoosingElement &&
					!LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel &&
					!LevelData.OverlayShown && LevelData.GetCurrentFighter() is PlayerCharacter;

			case "map":
				return LevelData.MapShown;

			case "merchant":
				return LevelData.InventoryShown && !LevelData.InventoryShownBySystem && LevelData.Inventory.Mode == Inventory.InventoryMode.Merchant;

			case "hand_selection":
				return LevelData.FightMode && !LevelData.ManualFightMode && LevelData.ChoosingHand && !LevelData.ChoosingElement &&
					!LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel &&
					!LevelData.OverlayShown && LevelData.GetCurrentFighter() is PlayerCharacter;

			default:
				return true;
		}
	}

	private IEnumerator DismissLater(TutorialRow row, float timeout)
	{
		yield return StartCoroutine(LevelData.RealtimeWaitForSeconds(timeout));
		// Fire only if this row is still first; another event may have replaced it during the
		// wait.
		if (_waitingRows.Count > 0 && _waitingRows[0] == row)
		{
			FireEvent("manual");
		}
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (_parsedRows == null || _parsedRows.Count <= 0)
		{
			Init();
		}
		if (Panel == null)
		{
			Transform panel = transform.Find("Panel");
			if (panel)
			{
				Panel = panel.GetComponent<RectTransform>();
				_panelImage = panel.GetComponent<Image>();

				// All sizes scale with Screen.height. At 1080, the panel is 756x216, the font is
				// 54 (min 27) and the text padding is 21.6.
				Panel.sizeDelta = new Vector2(Screen.height * 0.7f, Screen.height * 0.2f);
				if (_text == null)
				{
					_text = panel.GetComponentInChildren<Text>();
					_text.fontSize = Mathf.RoundToInt(Screen.height * 0.05f);
					_text.resizeTextMinSize = _text.fontSize / 2;
					_text.resizeTextMaxSize = _text.fontSize;
					_text.rectTransform.offsetMin = new Vector2(Screen.height * 0.02f, Screen.height * 0.02f);
					_text.rectTransform.offsetMax = new Vector2(-Screen.height * 0.02f, -Screen.height * 0.02f);
				}
				if (_touch == null)
				{
					_touch = panel.GetComponentInChildren<SmoothToolsUi>();
					_touch.RectTransform.sizeDelta = new Vector2(Screen.height * 0.125f, Screen.height * 0.125f);
					_touch.RectTransform.anchoredPosition3D = new Vector3(-Screen.height * 0.05f, -Screen.height * 0.05f, 0);
					_touch.BounceTarget = new Vector3(0, _touch.RectTransform.sizeDelta.y * 0.1f, 0);
				}
				Panel.gameObject.SetActive(false); // the panel is disabled from the start since there's no mismatch when the level starts
			}
		}
		if (Arrow == null)
		{
			Transform arrow = transform.Find("Arrow");
			if (arrow)
			{
				// GetComponentInChildren checks the object itself first, so this returns the
				// arrow's own RectTransform.
				Arrow = arrow.GetComponentInChildren<RectTransform>();

				// which alignment (right, bottom etc.) does matter only at runtime
				Arrow.sizeDelta = new Vector2(Screen.height / 7f, Screen.height / 7f);

				Arrow.gameObject.SetActive(false); // the arrow is disabled from the start since there's no mismatch when the level starts
			}
		}
	}

	public void FireEvent(string tutorialEvent)
	{
		if (tutorialEvent == "manual")
		{
			// user clicked on the arrow to get rid of it
			if (_waitingRows != null && _waitingRows.Count > 0
				&& _waitingRows[0].DismissEvent == "manual")
			{
				// Only RowId is recorded; UpdateMessage also accepts CleanRowId when filtering.
				LevelData.DismissedTutorialRowIds.Add(_waitingRows[0].RowId);
				ManualShown = false;
				// don't add any ShowEvent because doing so would make no sense: manual dismissed would disable the event for no reason
			}
			// either way: call updateMessage so that the arrow and the description disappears
			UpdateMessage();
		}
		else
		{
			// StartCoroutine so that we can wait for Delay if required
			// An event with no corresponding rows has no delay, it is just added to
			// LevelData.FiredTutorialEvents so that matching rows can get shown
			float delay = 0;
			for (int i = 0; i < _parsedRows.Count; i++)
			{
				TutorialRow row = _parsedRows[i];
				if (row.ShowEvent == tutorialEvent)
				{
					// The delay comes from the first row with this ShowEvent and a positive Delay.
					// It applies only if the event has not fired yet, so a repeat fires
					// immediately.
					if (row.Delay > 0 && !LevelData.FiredTutorialEvents.Contains(tutorialEvent))
					{
						// Any of the tutorial rows has Delay set. If there are more rows with the same TutorialEvent and a different delay
						// only the first delay from the current order of the array is used. Delay and show event need to be set consistently
						delay = row.Delay;
						break;
					}
				}
			}
			StartCoroutine(HandleEventLater(tutorialEvent, delay));
		}
	}

	private IEnumerator HandleEventLater(string tutorialEvent, float delay)
	{
		yield return StartCoroutine(LevelData.RealtimeWaitForSeconds(delay));
		// Guarded so the event is recorded only once.
		if (!LevelData.FiredTutorialEvents.Contains(tutorialEvent))
		{
			LevelData.FiredTutorialEvents.Add(tutorialEvent); // if delay is set, this line will get executed after the timeout
		}

		// hide all rows with a certain DismissEvent immediately. IMPORTANT: 1) this usually means that the player has practiced the correct action and gets rewarded with
		// no more tutorial messages for this round. This means that all other dialogs with the same DismissEvent should not be displayed after all.
		// 2) the other behavior (not dismissing all dialogs directly but displaying them later) doesn't really make sense either - what's done is done and the arrow won't play
		// any further role when the dismiss event fires. So not dismissing the rows would mean that users get bothered with tutorial text after they practised something
		// correctly
		// 3) This also should allow for showing more than one row at a time without having to think of the order.
		for (int i = 0; i < _parsedRows.Count; i++)
		{
			TutorialRow row = _parsedRows[i];
			// Every row with this DismissEvent is dismissed, including rows never shown.
			if (row.DismissEvent == tutorialEvent &&
				!LevelData.DismissedTutorialRowIds.Contains(row.RowId) && !LevelData.DismissedTutorialRowIds.Contains(row.CleanRowId))
			{
				LevelData.DismissedTutorialRowIds.Add(row.RowId);
			}
		}
		UpdateMessage();
	}
}
