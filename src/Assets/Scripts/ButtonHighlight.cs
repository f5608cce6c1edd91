using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/ButtonHighlight", 1)]
public class ButtonHighlight : LevelDataDependent
{
	[HideInInspector] public SmoothToolsUi SmoothToolsUi;
	[HideInInspector] public RectTransform RectTransform;
	[HideInInspector] public Image Image;
	private int _selectedOrder = 0;
	private ResizeAndAlignButton _selectedButton;
	[HideInInspector] public bool WentBack = false;
	private int _savedChoosingAction = 0;
	private int _savedChoosingHand = 0;
	private int _savedChoosingElement = 0;
	private int _savedChoosingAttack = 0;
	private ResizeAndAlignButton.ButtonAlignment _relevantAlignment;
	
	public override void OnEnable()
	{
		base.OnEnable();
		Default();
		LevelData.UpdateButtons ();
	}
	
	public void OnDisable()
	{
		// Cleared here so a saved "went back" position applies only to the next Default call.
		WentBack = false;
	}
	
	public override void CheckDependencies()
	{
		base.CheckDependencies();
		
		if (SmoothToolsUi == null) {
			SmoothToolsUi = GetComponent<SmoothToolsUi>();
		}
		
		if (RectTransform == null) {
			RectTransform = GetComponent<RectTransform>();
		}
		
		if (Image == null) {
			Image = GetComponent<Image>();
		}
	}
	
	public void Default()
	{
		// Contained buttons are used while choosing an attack level or confirming; otherwise
		// bottom-right buttons are used.
		_relevantAlignment = (LevelData.ChoosingAttackLevel || LevelData.ConfirmingPassAllTurns || LevelData.ConfirmingKeepPlayingAll) ? (ResizeAndAlignButton.ButtonAlignment.Contained) : (ResizeAndAlignButton.ButtonAlignment.BottomRight);

		// attempt to use saved last submitted history button
		if (LevelData.ActivePlayer) {
			// History is scanned from the last index down. The first usable button wins, and its
			// order becomes the start point for Next/Previous.
			for (int i = LevelData.ActivePlayer.LastSubmittedButtons.Count - 1; i >= 0; i--) {
				int hash = LevelData.ActivePlayer.LastSubmittedButtons.Get(i);
				ResizeAndAlignButton resizeAndAlignButtons = LevelData.GetButtonByHash(hash);
				if (!resizeAndAlignButtons) {
					continue;
				}

				if (resizeAndAlignButtons.Alignment == _relevantAlignment && resizeAndAlignButtons.Visible && resizeAndAlignButtons.Button.interactable) {
					ResizeAndAlignButton buttonByOrderCheckMaximumSizeFlag = LevelData.GetButtonByOrder(resizeAndAlignButtons.Order, _relevantAlignment, true);
					// Skipped when a different button is returned for the same order under the
					// size check.
					if (!resizeAndAlignButtons.Equals(buttonByOrderCheckMaximumSizeFlag)) {
						continue;
					}
					
					_selectedOrder = resizeAndAlignButtons.Order;
					_selectedButton = resizeAndAlignButtons;
					HighlightSelection();
				
					WentBack = false;
					return;
				}
			}
		}

		// attempt to use configured / current button
		if (WentBack) {
			if (LevelData.ChoosingAttack) {
				_selectedOrder = _savedChoosingAttack;
			} else if (LevelData.ChoosingElement) {
				_selectedOrder = _savedChoosingElement;
			} else if (LevelData.ChoosingHand) {
				_selectedOrder = _savedChoosingHand;
			} else {
				_selectedOrder = _savedChoosingAction;
			}
		} else {
			// Attack levels start from the lowest order and other menus from the highest, matching
			// the downward direction of Next.
			_selectedOrder = (LevelData.ChoosingAttackLevel) ? (LevelData.GetLowestButtonOrder(_relevantAlignment, true)) : (LevelData.GetHighestButtonOrder(_relevantAlignment, true));
		}
		
		// An extreme int value means the size-checked lookup found nothing, so it is retried
		// without the check.
		if (_selectedOrder >= int.MaxValue || _selectedOrder <= int.MinValue) {
			_selectedOrder = (LevelData.ChoosingAttackLevel) ? (LevelData.GetLowestButtonOrder(_relevantAlignment, false)) : (LevelData.GetHighestButtonOrder(_relevantAlignment, false));
		}
		
		_selectedButton = LevelData.GetButtonByOrder(_selectedOrder, _relevantAlignment, false);
		// On a fresh entry a Maneuver button is never the default; the highlight moves straight on
		// to the next one.
		if (!WentBack && _selectedButton && _selectedButton.name.Contains("Maneuver")) {
			Next();
		} else {
			HighlightSelection();
		}
		
		WentBack = false;
	}
	
	public void Next()
	{
		// Next moves to lower orders and wraps from below the lowest to the highest.
		_selectedOrder--;
		if (_selectedOrder < LevelData.GetLowestButtonOrder(_relevantAlignment, false)) {
			_selectedOrder = LevelData.GetHighestButtonOrder(_relevantAlignment, false);
		}
		
		_selectedButton = LevelData.GetButtonByOrder(_selectedOrder, _relevantAlignment, false);
		// Empty orders strictly between the bounds are skipped by recursion. An empty order at a
		// bound hides the highlight instead.
		if (!_selectedButton && _selectedOrder < LevelData.GetHighestButtonOrder(_relevantAlignment, false) && _selectedOrder > LevelData.GetLowestButtonOrder(_relevantAlignment, false)) {
			Next();
		} else {		
			HighlightSelection();
		}
	}
	
	public void Previous()
	{
		// Mirror of Next: moves to higher orders and wraps to the lowest.
		_selectedOrder++;
		if (_selectedOrder > LevelData.GetHighestButtonOrder(_relevantAlignment, false)) {
			_selectedOrder = LevelData.GetLowestButtonOrder(_relevantAlignment, false);
		}
		
		_selectedButton = LevelData.GetButtonByOrder(_selectedOrder, _relevantAlignment, false);
		if (!_selectedButton && _selectedOrder < LevelData.GetHighestButtonOrder(_relevantAlignment, false) && _selectedOrder > LevelData.GetLowestButtonOrder(_relevantAlignment, false)) {
			Previous();
		} else {
			HighlightSelection();
		}
	}
	
	private void HighlightSelection()
	{
		if (!_selectedButton) {
			Image.enabled = false;
			RectTransform.SetParent(LevelData.HudCanvas.transform);
		} else {
			Image.enabled = true;
			RectTransform.SetParent(_selectedButton.RectTransform);
			RectTransform.pivot = new Vector2(0.5f, 0.5f);
			RectTransform.anchorMax = new Vector2(0.5f, 0.5f);
			RectTransform.anchorMin = new Vector2(0.5f, 0.5f);
			RectTransform.localScale = _selectedButton.RectTransform.localScale;
			RectTransform.sizeDelta = _selectedButton.RectTransform.sizeDelta;
			RectTransform.anchoredPosition3D = Vector3.zero;
			
			// Being the first sibling makes the highlight draw behind the button's own graphics.
			RectTransform.SetAsFirstSibling();
			
			Image.color = Color.white;
			SmoothToolsUi.SetTargetFade(Image.color.a);
		}
	}
		
	private IEnumerator HiglightLater()
	{
		if (_selectedButton.SmoothToolsUi) {
			// catch up with user failsafe
			while (_selectedButton.SmoothToolsUi.GetRealTargetPosition().y < 0) {
				yield return new WaitForEndOfFrame();
			}
		}
		
		RectTransform.SetParent(_selectedButton.RectTransform);
		RectTransform.pivot = _selectedButton.RectTransform.pivot;
		RectTransform.anchorMax = _selectedButton.RectTransform.anchorMax;
		RectTransform.anchorMin = _selectedButton.RectTransform.anchorMin;
		RectTransform.localScale = _selectedButton.RectTransform.localScale;
		RectTransform.sizeDelta = _selectedButton.RectTransform.sizeDelta;
		RectTransform.anchoredPosition3D = _selectedButton.RectTransform.anchoredPosition3D;
		
		if (_selectedButton.SmoothToolsUi) {
			SmoothToolsUi.SmoothingEnabled = _selectedButton.SmoothToolsUi.SmoothingEnabled;
			SmoothToolsUi.AnimatePosition = _selectedButton.SmoothToolsUi.AnimatePosition;
			SmoothToolsUi.OvershootPosition = _selectedButton.SmoothToolsUi.OvershootPosition;
			SmoothToolsUi.MovementSpeedCoefficient = _selectedButton.SmoothToolsUi.MovementSpeedCoefficient;
			
			SmoothToolsUi.SetTargetPosition(_selectedButton.SmoothToolsUi.GetRealTargetPosition());
		}
		
		RectTransform.SetParent(LevelData.HudCanvas.transform);
		RectTransform.SetAsFirstSibling();
		
		Image.color = (_selectedButton.Button.interactable) ? (_selectedButton.Button.colors.normalColor) : (_selectedButton.Button.colors.disabledColor);
		SmoothToolsUi.SetTargetFade(Image.color.a);
	}
	
	public void SaveToHistory()
	{
		// Stores the button's hash for GetButtonByHash in Default, plus the order for the current
		// choosing stage. Requires an ActivePlayer.
		LevelData.ActivePlayer.LastSubmittedButtons.Push(_selectedButton.GetHashCode(), true);
		
		if (LevelData.ChoosingAttack) {
			_savedChoosingAttack = _selectedOrder;
		} else if (LevelData.ChoosingElement) {
			_savedChoosingElement = _selectedOrder;
		} else if (LevelData.ChoosingHand) {
			_savedChoosingHand = _selectedOrder;
		} else {
			_savedChoosingAction = _selectedOrder;
		}
	}
	
	public void Confirm()
	{
		ClickButton(_selectedButton);
	}
	
	public void SelectButton(int order, ResizeAndAlignButton.ButtonAlignment alignment)
	{
		_selectedOrder = order;
		_selectedButton = LevelData.GetButtonByOrder(_selectedOrder, alignment, false);
		HighlightSelection();
	}
	
	public void ClickButton(ResizeAndAlignButton buttonToClick)
	{
		if (!buttonToClick || !buttonToClick.Visible) {
			return;
		}
	
		// History is saved before the click, since the click may change the choosing stage that
		// decides which slot gets the order.
		SaveToHistory();
		
		AttackLevelButton attackLevelButton = buttonToClick.Button as AttackLevelButton;
		if (attackLevelButton) {
			// least compatible first
			attackLevelButton.OnPointerClick(null);
		} else {
			LongPressButton longPressButton = buttonToClick.Button as LongPressButton;
			if (longPressButton) {
				// Long-press buttons get a short press, not pointer events.
				longPressButton.ShortPress();
			} else {
				PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
				// Pointer enter is sent before click so hover-dependent handlers behave as for a
				// real pointer.
				ExecuteEvents.Execute(buttonToClick.gameObject, pointerEventData, ExecuteEvents.pointerEnterHandler);
				ExecuteEvents.Execute(buttonToClick.gameObject, pointerEventData, ExecuteEvents.pointerClickHandler);
			}
		}
	}
	
	public void LongPress()
	{
		if (!_selectedButton || !_selectedButton.Visible) {
			return;
		}
	
		// Only long-press buttons react. History is saved only when the long press actually fires.
		LongPressButton longPressButton = _selectedButton.Button as LongPressButton;
		if (longPressButton) {
			SaveToHistory();
			longPressButton.LongPress();
		}
	}
}
