/*
 * Runs the inventory and merchant screen. It lays out the item grid, the equipment slots, a
 * character doll and the side panels in proportion to the screen, then turns mouse presses, drags
 * and releases into moves, swaps, equips, consumption, gifts to other characters, drops to the
 * floor, purchases and sales. FixPositions derives every screen rect from ContentBounds, and all
 * later hit tests and icon placement read those rects. ManualUpdate carries a selection across
 * frames in _selectedItem, _selectedFromMerchant and _dragAndDropConfirmed, and settles it when
 * the button is released. Most placement paths end in UpdateInventory, which rescans items,
 * repositions icons and labels, and empties rows beyond the active player's capacity.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>
/// Rects such as ContentBounds are in screen pixels with the origin at the bottom left, the same
/// space as Input.mousePosition. Whenever one becomes a UI anchored position its y is shifted by
/// -Screen.height.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Inventory", 1)]
public class Inventory :
	LevelDataDependent
{
	///////////////////////////////////////////////////////////////////////////
	// CONSTANTS //////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////
	private const float ContentAreaAspectRatio = 1.4427084f;
	/// <summary>
	/// Screens whose width/height ratio is below CroppedContentAspectRatio have the content cropped
	/// left and right. Wider screens keep the full content height and crop top and bottom instead
	/// (see FixPositions).
	/// </summary>
	private const float CroppedContentAspectRatio = 1.328125f;
	
	/// <summary>
	/// Fraction of ContentBounds height, measured from the top, at which the info panel begins.
	/// </summary>
	private const float MainAreaHeightPercentage = 0.8489583f;
	/// <summary>
	/// Overlay width as a fraction of content height; a content height of 1080 gives an overlay
	/// 421.17 pixels wide, placed on the right edge of ContentBounds.
	/// </summary>
	private const float OverlayAspectRatio = 0.38997397f;

	/// <summary>
	/// The player grid has at most 6 columns and 6 rows; how many rows a given character may
	/// actually use comes from GetMaxCellCountYForPlayer.
	/// </summary>
	private const int MaxCellCountX = 6;
	private const int MaxCellCountY = 6;

	// Additional cells for merchant page. Make sure the number of unused cells is even.
	private const int MerchantCellCountX = 2;
	/// <summary>
	/// One merchant page shows 2 columns by 4 rows, so 8 goods per page. A merchant item's
	/// InventoryX counts columns across all pages, so X 2 and 3 belong to page 1.
	/// </summary>
	private const int MerchantCellCountY = 4;

	///////////////////////////////////////////////////////////////////////////
	// CLASSES ////////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////
	public class CellCoordinates
	{
		/// <summary>
		/// Column index. GetCellByCoordinates and GetMerchantCellByCoordinates set -1 for points
		/// left of the grid and values past the grid for points to its right, so callers check both
		/// ends of the range.
		/// </summary>
		public int X;
		/// <summary>
		/// Row index counted from the top of the grid; -1 for points above it.
		/// </summary>
		public int Y;

		public CellCoordinates() { }
		public CellCoordinates(int x, int y) { X = x; Y = y; }
	}

	///////////////////////////////////////////////////////////////////////////
	// PROPERTIES /////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////

	// Screen content dimensions-related ---------------------------------------
	[HideInInspector] public Rect ContentBounds = new Rect(0, 0, 0, 0);
	/// <summary>
	/// All four bounds stay zero-sized until FixPositions runs. Rect.Contains is false for a
	/// zero-sized rect, so hit tests made before then match nothing.
	/// </summary>
	[HideInInspector] public Rect InfoBounds = new Rect(0, 0, 0, 0);
	[HideInInspector] public Rect OverlayBounds = new Rect(0, 0, 0, 0);
	[HideInInspector] public Rect InventoryBounds = new Rect(0, 0, 0, 0);
	/// <summary>
	/// One cell's size, also used for every equipment slot and for merchant cells; icons are drawn
	/// at 75% of it.
	/// </summary>
	private Vector2 _cellSize = new Vector2(0, 0); // Dynamic.
	/// <summary>
	/// FixPositions sets this to zero, so cells touch each other; the hit-test and placement
	/// formulas still include it.
	/// </summary>
	private Vector2 _cellsPadding = new Vector2(0, 0); // Dynamic.
	/// <summary>
	/// Shift of the merchant grid inside the overlay: 7.5% of the overlay width across and two cell
	/// heights down.
	/// </summary>
	private Vector2 _merchantCellsOffset = new Vector2(0, 0); // Dynamic.

	// Item placement areas
	private Rect _characterArea = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Left half of _characterArea. A one-handed item dropped there goes into the character's right
	/// hand.
	/// </summary>
	private Rect _characterAreaLeft = new Rect(0, 0, 0, 0);
	/// <summary>
	/// Each slot rect is one cell large and placed at fixed fractions of _characterArea.
	/// SelectEquippedItem hit-tests these rects, and UpdateInventory centres worn items' icons on
	/// them.
	/// </summary>
	private Rect _fullBodyArea = new Rect(0, 0, 0, 0);
	private Rect _headArea = new Rect(0, 0, 0, 0);
	private Rect _feetArea = new Rect(0, 0, 0, 0);
	private Rect _handAreaLeft = new Rect(0, 0, 0, 0);
	private Rect _handAreaRight = new Rect(0, 0, 0, 0);
	private Rect _glovesArea = new Rect(0, 0, 0, 0);
	private Rect _baggageArea = new Rect(0, 0, 0, 0);

	// Grouped Fields ----------------------------------------------------------
	private Canvas _canvas;
	/// <summary>
	/// Its localScale sizes the doll in FixScaleLater, and its sizeDelta is the basis of
	/// ScreenToWorld.
	/// </summary>
	private RectTransform _canvasTransform;
	private RectTransform _contentBackground;
	private RectTransform _cellsContainer;
	/// <summary>
	/// Resting icons live here. A dragged icon moves to _activeIconContainer while the button is
	/// held and is put back on release.
	/// </summary>
	private RectTransform _iconsContainer;
	/// <summary>
	/// Holds every price label; ClearMerchantInventory destroys all of its children.
	/// </summary>
	private RectTransform _labelsContainer;
	private RectTransform _activeIconContainer;
	private RectTransform _characterOverlay;
	private RectTransform _merchantOverlay;
	private RectTransform _infoPanel;
	private RectTransform _charsPanel;

	// RectTransform because Image components are not clickable.
	private RectTransform _selectionFrame;
	/// <summary>
	/// Placed over an arbitrary rect by RenderHelper.
	/// </summary>
	private RectTransform _helper;

	/// <summary>
	/// Whether this is active decides if worn items' icons are shown in UpdateInventory; SetMode
	/// and the overlay show, hide and toggle methods switch it.
	/// </summary>
	private GameObject _playerCellsOverlay;
	/// <summary>
	/// Indexed [column, row]. CheckDependencies creates the cells from the inventory_cell resource,
	/// and FixPositions sizes and places them.
	/// </summary>
	private RectTransform[,] _inventoryCells = new RectTransform[MaxCellCountX, MaxCellCountY];
	private RectTransform[,] _merchantCells = new RectTransform[MerchantCellCountX, MerchantCellCountY];

	private Button _previousPageButton;
	private Button _nextPageButton;

	/// <summary>
	/// Zero-based merchant page. SetMode resets it to 0 when merchant mode starts, and PrevPage and
	/// NextPage keep it within the page count.
	/// </summary>
	private int _merchantPage;

	/// <summary>
	/// Character shown as a doll inside the screen. OriginalPosition and OriginalRotation hold
	/// where it stood so PutPlayerBack can return it there.
	/// </summary>
	[HideInInspector] public PlayerCharacter MovedCharacter;
	[HideInInspector] public Vector3 OriginalPosition;
	[HideInInspector] public Quaternion OriginalRotation;

	[HideInInspector] public InventoryMode Mode;
	/// <summary>
	/// While true, ManualUpdate skips all item input. The buy and sell confirmations set it, and
	/// their result handlers clear it.
	/// </summary>
	[HideInInspector] public bool DialogShown;
	
	private Text _charsPlayerName;
	private Text _charsTextTitlesLeft;
	private Text _charsTextValuesLeft;
	private Text _charsTextTitlesRight;
	private Text _charsTextValuesRight;
	private Text _charsTextAdditionalValuesRight;

	/// <summary>
	/// Filled by CheckDependencies from the InventoryLight child whenever it is null or empty.
	/// </summary>
	public Light[] InventoryLights;

	private RectTransform _talentsPanel;
	private Button _addStrength;
	private Button _addSpeed;
	private Button _addMagic;
	private Button _addCharisma;
	private Text _addStrengthText;
	private Text _addSpeedText;
	private Text _addMagicText;
	private Text _addCharismaText;

	/// <summary>
	/// Where the button went down. A drag starts only once the pointer has moved more than
	/// _dragThreshold away from this point.
	/// </summary>
	private Vector3 _pointerDownPosition;
	/// <summary>
	/// Cell under the press; null when the press hit neither a usable player cell nor a cell on the
	/// current merchant page.
	/// </summary>
	private CellCoordinates _clickedCell;
	/// <summary>
	/// Item picked on press. For merchant goods it is a fresh copy, so every path that does not buy
	/// it has to destroy it.
	/// </summary>
	private InventoryItem _selectedItem;
	/// <summary>
	/// Rect the selection frame is drawn around; UpdateInventory uses it to redraw the frame.
	/// </summary>
	private Rect _selectedRect;
	private bool _selectedFromMerchant;
	/// <summary>
	/// Set once the pointer moves past the threshold while the button is held; the release branch
	/// moves items only when this is set.
	/// </summary>
	private bool _dragAndDropConfirmed;

	/// <summary>
	/// _transactionItem and _transactionPrice hold the pending buy or sale while the confirmation
	/// dialog is open, because the dialog answers later through a callback.
	/// </summary>
	private InventoryItem _transactionItem;
	/// <summary>
	/// Remembered merchant cell. A later press on the portrait strip picks it again, but only while
	/// _lastWasFromMerchant is set.
	/// </summary>
	private CellCoordinates _lastSelectedMerchantCell;
	private bool _lastWasFromMerchant;
	private int _transactionPrice;
	[NonSerialized] private bool _dependenciesChecked;

	// Title and characteristics of the selected item.
	private Text _infoTitle;
	private Text _infoCharacteristics;
	private RectTransform _iconPrefab;
	/// <summary>
	/// Loaded by CheckDependencies just before the grid cells are created from it.
	/// </summary>
	private UnityEngine.Object _cellTemplate;

	private RectTransform _portraitPanelTransform;
	private RectTransform _portraitFrameTransform;
	private Image _portraitImage;
	private RectTransform _portraitImageTransform;
	private Text _charismaText;
	private Text _pageNumberText;

	/// <summary>
	/// When set, SwapCharacteristics returns without switching panels.
	/// </summary>
	[HideInInspector] public bool PreventSwap;
	// Items that an inventory check has previously shown.
	[HideInInspector] public List<InventoryItem> AllContainedItems;
	// Items not held by main player but loaded into memory.
	[HideInInspector] public InventoryItem[] UnequippedItems;
	// The distance after which the item is considered dragged.
	private float _dragThreshold = Screen.height / 20f;
	/// <summary>
	/// Price label prefab, loaded at the end of FixPositions; used for merchant goods and for
	/// player items the merchant would buy.
	/// </summary>
	private UnityEngine.Object _labelResource;
	/// <summary>
	/// When set, DropItem drops items without showing the inventory-full toast.
	/// </summary>
	[HideInInspector] public bool SupressInventoryWarning;
	/// <summary>
	/// StatsButton and InventoryButton share one rect; ShowCharacteristics and HideCharacteristics
	/// keep exactly one of them active.
	/// </summary>
	[HideInInspector] public Button StatsButton;
	[HideInInspector] public Button InventoryButton;
	[HideInInspector] public Button ToggleOverlaysButton;
	[HideInInspector] public Button LevelUpButton;
	[HideInInspector] public RectTransform StatsRectTransform;
	[HideInInspector] public RectTransform LevelUpRectTransform;
	[HideInInspector] public Image BackgroundImage;
	///////////////////////////////////////////////////////////////////////////
	// INHERITED METHODS //////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////

	public void FixPositions()
	{
		// Lays out every panel from the screen size. At 1920x1080 the ratio is 1.78, above
		// 1.328125, so the top/bottom branch runs: width = 1080 * 1.4427084 = 1558.13, giving
		// ContentBounds (180.94, 0, 1558.13, 1080).
		var screenAspectRatio = Screen.width / (float)Screen.height;
		// Narrow screens widen the content past the screen edges. At 1200x1000: width = 1200 *
		// 1.4427084 / 1.328125 = 1303.5 and height = 903.5, so x = -51.8 and y = 48.2, and both
		// sides are cut off.
		if (screenAspectRatio < CroppedContentAspectRatio)
		{
			// Crop left/right.
			var width = Screen.width * ContentAreaAspectRatio / CroppedContentAspectRatio;
			var height = width / ContentAreaAspectRatio;
			ContentBounds = new Rect(
				(Screen.width - width) / 2f,
				(Screen.height - height) / 2f,
				width,
				height);
		}
		else
		{
			// Crop top/bottom.
			var width = Screen.height * ContentAreaAspectRatio;
			ContentBounds = new Rect(
				(Screen.width - width) / 2f,
				0,
				width,
				Screen.height);
		}
		
		// Rect y counts from the bottom, so -Screen.height + y gives the panel's anchored y, the
		// same conversion every panel below uses.
		_contentBackground.anchoredPosition = new Vector2(ContentBounds.x, -Screen.height + ContentBounds.y);
		_contentBackground.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

		// Needed to fix Background sprite.
		_contentBackground.gameObject.SetActive(false);
		_contentBackground.gameObject.SetActive(true);

		// The overlay takes the right edge of the content at full content height; a content height
		// of 1080 gives a width of 421.17.
		var overlayWidth = ContentBounds.height * OverlayAspectRatio;
		OverlayBounds = new Rect(
			ContentBounds.xMax - overlayWidth,
			ContentBounds.yMin,
			overlayWidth,
			ContentBounds.height);

		// Grid area as fractions of ContentBounds measured from its top-left corner. For
		// ContentBounds (180.94, 0, 1558.13, 1080) this gives (409.98, 160.97, 908.39, 913.63).
		SetPercentageBounds(ref InventoryBounds, ContentBounds,
			0.147f, 0.005f,
			0.583f, 0.8459583f);

		const float infoPanelHeight = 0.14104168f;
		// The info panel begins at MainAreaHeightPercentage from the top and is 0.141 of the
		// content height tall, just under the grid.
		SetPercentageBounds(ref InfoBounds, ContentBounds,
			0.149f, MainAreaHeightPercentage,
			0.581f, infoPanelHeight);

		// The merchant overlay is given the same rect as the character overlay, since SetMode
		// shows only one of them at a time.
		_characterOverlay.anchoredPosition = new Vector2(OverlayBounds.x, -Screen.height + OverlayBounds.y);
		_characterOverlay.sizeDelta = new Vector2(OverlayBounds.width, OverlayBounds.height);

		_merchantOverlay.anchoredPosition = _characterOverlay.anchoredPosition;
		_merchantOverlay.sizeDelta = _characterOverlay.sizeDelta;

		// Six columns and six rows always fill InventoryBounds, however many rows the active
		// player can use. The example grid gives cells of 151.4 by 152.27.
		_cellSize = new Vector2(
			InventoryBounds.width / MaxCellCountX,
			InventoryBounds.height / MaxCellCountY);

		// Slot rects get only a position from SetPercentageBounds. With zero height, the y
		// produced is the point at that fraction from the top of _characterArea, and assigning the
		// cell size afterwards makes that point the slot's bottom edge.
		SetPercentageBounds(ref _characterArea, OverlayBounds, 0.055f, 0.065f, 0.77f, 0.92f);
		SetPercentageBounds(ref _fullBodyArea, _characterArea, 0.2775f, 0.395f, 0f, 0f);
		_fullBodyArea.width = _cellSize.x;
		_fullBodyArea.height = _cellSize.y;
		SetPercentageBounds(ref _headArea, _characterArea, 0.266f, 0.1535f, 0f, 0f);
		_headArea.width = _cellSize.x;
		_headArea.height = _cellSize.y;
		SetPercentageBounds(ref _feetArea, _characterArea, 0.2785f, 0.853f, 0f, 0f);
		_feetArea.width = _cellSize.x;
		_feetArea.height = _cellSize.y;
		// Negative fractions, and fractions above 1 such as the baggage row, put a slot partly
		// outside _characterArea. A drop on those parts counts as off the doll in ManualUpdate.
		SetPercentageBounds(ref _handAreaLeft, _characterArea, -0.0208f, 0.705f, 0f, 0f);
		_handAreaLeft.width = _cellSize.x;
		_handAreaLeft.height = _cellSize.y;
		SetPercentageBounds(ref _handAreaRight, _characterArea, 0.558f, 0.705f, 0f, 0f);
		_handAreaRight.width = _cellSize.x;
		_handAreaRight.height = _cellSize.y;
		SetPercentageBounds(ref _glovesArea, _characterArea, -0.0208f, 0.5475f, 0f, 0f);
		_glovesArea.width = _cellSize.x;
		_glovesArea.height = _cellSize.y;
		SetPercentageBounds(ref _baggageArea, _characterArea, -0.022f, 1.0095f, 0f, 0f);
		_baggageArea.width = _cellSize.x;
		_baggageArea.height = _cellSize.y;
		
		// The info panel gets the same bottom-origin to anchored-position conversion as the other
		// panels.
		_infoPanel.anchoredPosition = new Vector2(InfoBounds.x, -Screen.height + InfoBounds.y);
		_infoPanel.sizeDelta = new Vector2(InfoBounds.width, InfoBounds.height);
		
		// Characteristics area.
		_charsPanel.anchoredPosition = new Vector2(
			InventoryBounds.xMin - (InventoryBounds.width * 0.102f),
			-Screen.height + ContentBounds.yMin);
		// The characteristics panel starts 10.2% of the grid width left of the grid and is 1.19
		// grid widths wide, so when active it covers the grid; UpdateInventory then hides stored
		// icons.
		_charsPanel.sizeDelta = new Vector2(InventoryBounds.width * 1.19f, ContentBounds.height);

		// Player name.
		var rTransform = _charsPlayerName.GetComponent<RectTransform>();
		// The top offset for the name differs by platform: 5.5% of panel height when
		// LevelData.IsComputer() is true, 6.5% otherwise.
		rTransform.offsetMin = new Vector2(0, 0);
		rTransform.offsetMax = new Vector2(
			-0,
			LevelData.IsComputer() ? -_charsPanel.rect.height * 0.055f : -_charsPanel.rect.height * 0.065f);

		// The panel height equals the content height, so a 1080-pixel content area gives a
		// 54-point name font.
		_charsPlayerName.fontSize = Mathf.RoundToInt(_charsPanel.rect.height * 0.05f);

		// Characteristics (titles).
		rTransform = _charsTextTitlesLeft.GetComponent<RectTransform>();
		// Left titles start at 17% of the panel width and their values at 39%; both columns share
		// the top offset read into titlesOffsetMaxY.
		rTransform.offsetMin = new Vector2(_charsPanel.rect.width * 0.17f, 0);
		rTransform.offsetMax = new Vector2(
			0,
			LevelData.IsComputer() ? - _charsPanel.rect.height * 0.115f: -_charsPanel.rect.height * 0.125f);
		_charsTextTitlesLeft.fontSize = Mathf.RoundToInt(_charsPanel.rect.height * 0.033f);
		// Every text column reuses this top offset, so lines built in parallel by
		// UpdateCharacteristics start at the same height and stay paired row by row.
		var titlesOffsetMaxY = rTransform.offsetMax.y;

		// Characteristics (values).
		rTransform = _charsTextValuesLeft.GetComponent<RectTransform>();
		rTransform.offsetMin = new Vector2(_charsPanel.rect.width * 0.39f, 0);
		rTransform.offsetMax = new Vector2(0, titlesOffsetMaxY); // Same as titles height.
		_charsTextValuesLeft.fontSize = _charsTextTitlesLeft.fontSize;
		
		// Weapons & elements(titles).
		rTransform = _charsTextTitlesRight.GetComponent<RectTransform>();
		rTransform.offsetMin = new Vector2(_charsPanel.rect.width * 0.61f, 0);
		rTransform.offsetMax = new Vector2(0, titlesOffsetMaxY); // Same as titles height.
		// The right values share the right titles' left edge but are right-aligned, so names and
		// numbers sit in one box on opposite sides.
		var titlesRightOffsetMinX = rTransform.offsetMin.x;
		
		// On computers the right column gets its own smaller font, 2.5% of panel height, with
		// wider line spacing; otherwise it copies the left column's size.
		_charsTextTitlesRight.fontSize = LevelData.IsComputer() ?
			Mathf.RoundToInt(_charsPanel.rect.height * 0.025f) :
			_charsTextTitlesLeft.fontSize;
		_charsTextTitlesRight.lineSpacing = LevelData.IsComputer() ? 1.45f : 1.08f;

		// Weapons & elements(values).
		rTransform = _charsTextValuesRight.GetComponent<RectTransform>();
		rTransform.offsetMin = new Vector2(titlesRightOffsetMinX, 0);
		rTransform.offsetMax = new Vector2(-_charsPanel.rect.width * 0.156f, titlesOffsetMaxY); // Same as titles height.
		_charsTextValuesRight.alignment = TextAnchor.UpperRight;
		_charsTextValuesRight.fontSize = _charsTextTitlesRight.fontSize;
		_charsTextValuesRight.lineSpacing = _charsTextTitlesRight.lineSpacing;
		
		// Weapons & elements(additional values).
		if (_charsTextAdditionalValuesRight)
		{
			if (LevelData.IsComputer())
			{
				rTransform = _charsTextAdditionalValuesRight.GetComponent<RectTransform>();
				rTransform.offsetMin = new Vector2(titlesRightOffsetMinX, 0);
				rTransform.offsetMax = new Vector2(
										-_charsPanel.rect.width * 0.156f,
										titlesOffsetMaxY - _charsTextValuesRight.fontSize); // Same as titles height.
				_charsTextAdditionalValuesRight.fontSize = Mathf.RoundToInt(_charsTextTitlesRight.fontSize * 0.6f);
				// The requirement column starts one font-size lower and uses 60% of the font. Its
				// line spacing is scaled up so each line keeps the same pixel height: a 27-point
				// title font with spacing 1.45 gives a 16-point font with spacing 27 / 16 * 1.45 =
				// 2.45.
				_charsTextAdditionalValuesRight.lineSpacing = (float)_charsTextTitlesRight.fontSize /
				                                              _charsTextAdditionalValuesRight.fontSize * _charsTextTitlesRight.lineSpacing;
			}
			else
			{
				// Outside computer builds the requirement column is hidden here, and
				// UpdateCharacteristics never fills it.
				_charsTextAdditionalValuesRight.gameObject.SetActive(false);
			}
		}
		
		// Level up button.
		LevelUpRectTransform = LevelUpButton.GetComponent<RectTransform>();
		LevelUpRectTransform.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
		LevelUpRectTransform.anchoredPosition = new Vector2(
			_charsPanel.sizeDelta.x - LevelUpRectTransform.sizeDelta.x - OverlayBounds.height * 0.0725f,
			-OverlayBounds.height * 0.1f);
	
		// Talents panel.
		_talentsPanel.anchoredPosition = new Vector2(-_charsPanel.rect.width * 0.125f, 0);
		_talentsPanel.sizeDelta = new Vector2(
			_charsPanel.rect.width * 0.35f,
			_charsPanel.rect.height * 0.45f);
		
		// Add strength button.
		var talentRectTransform = _addStrength.GetComponent<RectTransform>();
		// Talent buttons stack downward: button n sits at -(n * size + n * 0.1 * size). A
		// 108-pixel button puts strength at -118.8 and speed at -237.6.
		talentRectTransform.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
		talentRectTransform.anchoredPosition = new Vector2(
			talentRectTransform.sizeDelta.x * 0.1f,
			-talentRectTransform.sizeDelta.y * 1 - talentRectTransform.sizeDelta.y * 0.1f);

		// Add strength text.
		_addStrengthText.fontSize = Mathf.RoundToInt(_charsPanel.rect.height * 0.04f);
		
		talentRectTransform = _addStrengthText.GetComponent<RectTransform>();
		// Each label starts 1.1 button widths in from the left, to the right of its button, and
		// its right offset is taken from the talents panel width.
		talentRectTransform.offsetMin = new Vector2(_addStrength.GetComponent<RectTransform>().sizeDelta.x * 1.1f, 0);
		talentRectTransform.offsetMax = new Vector2(
			_talentsPanel.sizeDelta.x - talentRectTransform.offsetMin.x * 1.1f,
			0);

		// Label text is fetched on every layout pass, so the talent names follow the current
		// language each time FixPositions runs.
		_addStrengthText.text = LevelData.GetText("stat_strength");

		// Add speed button.
		talentRectTransform = _addSpeed.GetComponent<RectTransform>();
		talentRectTransform.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
		talentRectTransform.anchoredPosition = new Vector2(
			talentRectTransform.sizeDelta.x * 0.1f,
			-talentRectTransform.sizeDelta.y * 2 - _addStrength.GetComponent<RectTransform>().sizeDelta.y * 0.2f);

		// Add speed text.	
		_addSpeedText.fontSize = _addStrengthText.fontSize;

		talentRectTransform = _addSpeedText.GetComponent<RectTransform>();
		talentRectTransform.offsetMin = new Vector2(_addSpeed.GetComponent<RectTransform>().sizeDelta.x * 1.1f, 0);
		talentRectTransform.offsetMax = new Vector2(
			_talentsPanel.sizeDelta.x - talentRectTransform.offsetMin.x * 1.1f,
			0);

		_addSpeedText.text = LevelData.GetText("stat_speed");

		// Add magic button.
		talentRectTransform = _addMagic.GetComponent<RectTransform>();
		talentRectTransform.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
		talentRectTransform.anchoredPosition = new Vector2(
			talentRectTransform.sizeDelta.x * 0.1f,
			-talentRectTransform.sizeDelta.y * 3 - _addStrength.GetComponent<RectTransform>().sizeDelta.y * 0.3f);

		// Add magic text.	
		_addMagicText.fontSize = _addStrengthText.fontSize;
		
		talentRectTransform = _addMagicText.GetComponent<RectTransform>();
		talentRectTransform.offsetMin = new Vector2(_addMagic.GetComponent<RectTransform>().sizeDelta.x * 1.1f, 0);
		talentRectTransform.offsetMax = new Vector2(
			_talentsPanel.sizeDelta.x - talentRectTransform.offsetMin.x * 1.1f,
			0);
		
		_addMagicText.text = LevelData.GetText("stat_magic");
		
		// Add charisma button.
		talentRectTransform = _addCharisma.GetComponent<RectTransform>();
		talentRectTransform.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
		talentRectTransform.anchoredPosition = new Vector2(
			talentRectTransform.sizeDelta.x * 0.1f,
			-talentRectTransform.sizeDelta.y * 4 - _addStrength.GetComponent<RectTransform>().sizeDelta.y * 0.4f);

		// Add charisma text.
		_addCharismaText.fontSize = _addStrengthText.fontSize;
		
		talentRectTransform = _addCharismaText.GetComponent<RectTransform>();
		talentRectTransform.offsetMin = new	Vector2(_addCharisma.GetComponent<RectTransform>().sizeDelta.x * 1.1f, 0);
		talentRectTransform.offsetMax = new Vector2(
			_talentsPanel.sizeDelta.x - talentRectTransform.offsetMin.x * 1.1f,
			0);

		_addCharismaText.text = LevelData.GetText("stat_charisma");
		
		// Involved overlays.
		_playerCellsOverlay.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, 0, -550);
		
		// Other.
		_cellsPadding = new Vector2(0, 0);

		// Reserving two icon sizes to be shown above the icons list.
		_merchantCellsOffset = new Vector2(
			OverlayBounds.width * 0.075f,
			2 * _cellSize.y);
		
		// Cells.
		for (var xInd = 0; xInd < MaxCellCountX; ++xInd)
		{
			for (var yInd = 0; yInd < MaxCellCountY; ++yInd)
			{
				// Cells take their rects from GetCellCoordinates, the same formula used for hit
				// tests and icon placement, so drawing and input agree.
				var bounds = GetCellCoordinates(xInd, yInd);

				_inventoryCells[xInd, yInd].sizeDelta = new Vector2(_cellSize.x, _cellSize.y);
				_inventoryCells[xInd, yInd].anchoredPosition3D = new Vector3(
					bounds.x,
					-Screen.height + bounds.y,
					0);
			}
		}

		// Split used by WearOrConsumeSelectedItem to choose a hand from where a one-handed item is
		// dropped.
		_characterAreaLeft = new Rect(
			_characterArea.x,
			_characterArea.y,
			_characterArea.width / 2.0f,
			_characterArea.height);

		const float colSize = 0.095f;
		// Shared button height of 9.5% of the content height; at 1080 the stats button is 153.9 by
		// 102.6 pixels, since colSizeX makes it 1.5 times as wide.
		var groupFieldSize = ContentBounds.height * colSize;
		var colSizeX = 1.5f;
		
		// Stats button.
		StatsRectTransform = StatsButton.GetComponent<RectTransform>();
		StatsRectTransform.anchoredPosition = new Vector2(
			OverlayBounds.width * 0.442f,
			-OverlayBounds.height * 0.987f);
		
		StatsRectTransform.sizeDelta = new Vector2(groupFieldSize * colSizeX, groupFieldSize);
		
		// Inventory button.
		var inventoryRectTransform = InventoryButton.GetComponent<RectTransform>();
		// The inventory button takes the stats button's rect; only one of the two is active at a
		// time.
		inventoryRectTransform.anchoredPosition = StatsRectTransform.anchoredPosition;
		inventoryRectTransform.sizeDelta = StatsRectTransform.sizeDelta;

		// Toggle overlays.
		var toggleRectTransform = ToggleOverlaysButton.GetComponent<RectTransform>();
		// The overlay toggle is a square of 10% of the content height, near the top left of the
		// overlay.
		toggleRectTransform.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
		toggleRectTransform.anchoredPosition = new Vector2(
			OverlayBounds.width * 0.03f,
			-OverlayBounds.height * 0.1f);
		ToggleOverlaysButton.gameObject.SetActive(false);
		ToggleOverlaysButton.gameObject.SetActive(true);

		// Previous page button.
		var pageRectTransform = _previousPageButton.GetComponent<RectTransform>();
		pageRectTransform.anchoredPosition = new Vector2(
			OverlayBounds.width * 0.075f,
			-OverlayBounds.height * 0.977f);
		pageRectTransform.sizeDelta = new Vector2(groupFieldSize, groupFieldSize);
		
		// Next page button.
		var nextPageRectTransform = _nextPageButton.GetComponent<RectTransform>();
		// The next-page button shares the previous button's height on screen and sits at 55% of
		// the overlay width.
		nextPageRectTransform.anchoredPosition = new Vector2(
			OverlayBounds.width * 0.55f,
			pageRectTransform.anchoredPosition.y);
		nextPageRectTransform.sizeDelta = new Vector2(groupFieldSize, groupFieldSize);

		// Portrait.
		_portraitPanelTransform.anchoredPosition = new Vector2(
			OverlayBounds.width * 0.087f,
			-OverlayBounds.height * 0.270f);
		// The merchant portrait panel is 36.8% of the overlay wide and 19.2% tall; its frame and
		// image below are given the same size.
		_portraitPanelTransform.sizeDelta = new Vector2(
			OverlayBounds.width * 0.368f,
			OverlayBounds.height * 0.192f);

		_portraitFrameTransform.anchoredPosition = Vector2.zero;
		_portraitFrameTransform.sizeDelta = _portraitPanelTransform.sizeDelta;

		_portraitImageTransform.anchoredPosition = Vector2.zero;
		_portraitImageTransform.sizeDelta = _portraitPanelTransform.sizeDelta;

		// Charisma.
		var charismaRectTransform = _charismaText.GetComponent<RectTransform>();
		// Charisma text sits to the right of the portrait, in a square box as wide as the
		// portrait.
		charismaRectTransform.anchoredPosition = new Vector2(
			OverlayBounds.width * 0.45f,
			-OverlayBounds.height * 0.27f);
		charismaRectTransform.sizeDelta = new Vector2(
			_portraitPanelTransform.sizeDelta.x,
			_portraitPanelTransform.sizeDelta.x);
		
		_charismaText.fontSize = Mathf.RoundToInt(ContentBounds.height * 0.038f);
		
		// Page number.
		pageRectTransform = _pageNumberText.GetComponent<RectTransform>();
		pageRectTransform.anchoredPosition = new Vector2(
			OverlayBounds.width * 0.077f,
			-OverlayBounds.height * 0.977f);
		// The page number spans from the previous button's left edge to the next button's right
		// edge, at the buttons' height.
		pageRectTransform.sizeDelta = new Vector2(
			nextPageRectTransform.anchoredPosition.x + nextPageRectTransform.sizeDelta.x - _previousPageButton.GetComponent<RectTransform>().anchoredPosition.x,
			_previousPageButton.GetComponent<RectTransform>().sizeDelta.y);

		_pageNumberText.fontSize = Mathf.RoundToInt(ContentBounds.height * 0.038f);

		// Info bounds (title and characteristics text).
		var titleTransform = _infoTitle.GetComponent<RectTransform>();
		// The title is inset by 20% of the info height on both sides and starts 5% of the height
		// below the top.
		titleTransform.anchoredPosition = new Vector2(InfoBounds.height * 0.2f, -InfoBounds.height * 0.05f);
		titleTransform.sizeDelta = new Vector2(
			InfoBounds.width - titleTransform.anchoredPosition.x * 2,
			InfoBounds.height * 0.55f + titleTransform.anchoredPosition.y);

		// Title best-fit initially runs from 60% to 70% of its box height; the minimum is replaced
		// a few lines below.
		_infoTitle.fontSize = Mathf.RoundToInt(titleTransform.sizeDelta.y * 0.7f);
		_infoTitle.resizeTextForBestFit = true;
		_infoTitle.resizeTextMinSize = Mathf.RoundToInt(titleTransform.sizeDelta.y * 0.6f);
		_infoTitle.resizeTextMaxSize = Mathf.RoundToInt(titleTransform.sizeDelta.y * 0.7f);
		
		var informationTransform = _infoCharacteristics.GetComponent<RectTransform>();
		informationTransform.anchoredPosition = new Vector2(
			titleTransform.anchoredPosition.x,
			-titleTransform.sizeDelta.y + titleTransform.anchoredPosition.y); // Stack them, no overlap.
		informationTransform.sizeDelta = new Vector2(
			titleTransform.sizeDelta.x,
			InfoBounds.height * 0.45f + titleTransform.anchoredPosition.y);

		_infoCharacteristics.fontSize = Mathf.RoundToInt(informationTransform.sizeDelta.y * 0.6f);
		_infoTitle.resizeTextForBestFit = true;
		_infoCharacteristics.resizeTextMinSize = Mathf.RoundToInt(informationTransform.sizeDelta.y * 0.2f);
		_infoCharacteristics.resizeTextMaxSize = Mathf.RoundToInt(informationTransform.sizeDelta.y * 0.6f);

		// A single item, otherwise the text jumps size all the time.
		_infoTitle.resizeTextMinSize = _infoCharacteristics.resizeTextMaxSize;
		
		// Without an EventSystem the threshold stays at Screen.height / 20, which is 54 pixels on
		// a 1080-pixel screen.
		if (EventSystem.current)
		{
			_dragThreshold = global::LevelData.GlobalDragThreshold;
		}
		
		// Resizes and places the doll once the canvas has a non-zero scale.
		StartCoroutine(FixScaleLater());
		
		_labelResource = Resources.Load("stock_item_label");
	}

	public override void OnEnable()
	{
		base.OnEnable();

		// Layout has to exist before SetMode: in inventory mode SetMode reaches UpdateInventory,
		// which places icons from the cell rects.
		FixPositions();

		SetMode(Mode);
		
		// The flag keeps repeated enables from adding this object to the receiver list more than
		// once.
		if (!ManualUpdateReceiverAdded)
		{
			ManualUpdateReceiverAdded = true;
			LevelData.ManualUpdateReceivers.Add(this);
		}
	}
	
	public override void ManualUpdate()
	{
		base.ManualUpdate();
		// Runs every frame, so any cached UI reference that has become null is looked up again
		// before input is read.
		CheckDependencies();

		// Rotate the player's "doll" to inspect equipment.
		if (MovedCharacter)
		{
			// Each frame a turn key is held, the doll turns 5 degrees about its vertical axis;
			// holding both keys cancels out.
			if (LevelData.GroupControls.LeftTurnPressed())
			{
				MovedCharacter.transform.localRotation = Quaternion.Euler(
					MovedCharacter.transform.localRotation.eulerAngles.x,
					MovedCharacter.transform.localRotation.eulerAngles.y + 5,
					MovedCharacter.transform.localRotation.eulerAngles.z);
			}

			if (LevelData.GroupControls.RightTurnPressed())
			{
				MovedCharacter.transform.localRotation = Quaternion.Euler(
					MovedCharacter.transform.localRotation.eulerAngles.x,
					MovedCharacter.transform.localRotation.eulerAngles.y - 5,
					MovedCharacter.transform.localRotation.eulerAngles.z);
			}
		}

		// Manual update event.
		if (Input.GetMouseButtonUp(0))
		{
			// Every left-button release sends this tutorial event, before the dialog and panel
			// checks that can end the frame early.
			LevelData.Tutorial.FireEvent("manual");
		}

		// Inventory/merchant action handling.
		if (DialogShown || _charsPanel.gameObject.activeSelf) return;

		// Reached only when no dialog is open and the characteristics panel is hidden. A press
		// stores its position and clears the old selection; what gets picked depends on whether it
		// lands on the grid, the overlay, merchant cells or the portrait strip.
		if (Input.GetMouseButtonDown(0))
		{
			_pointerDownPosition = Input.mousePosition;

			// Computed before the region is known; the overlay branches below replace or clear it.
			_clickedCell = GetCellByCoordinates(Input.mousePosition);
			_selectedItem = null;
			_selectedFromMerchant = false;

			// Check if inventory is clicked and get an item.
			if (!OverlayBounds.Contains(Input.mousePosition))
			{
				// Only rows the active player can currently use count. With 2 usable rows, a press
				// on row 3 leaves nothing selected and sets _clickedCell to null.
				if (_clickedCell.X >= 0 && _clickedCell.Y >= 0 &&
					_clickedCell.X < MaxCellCountX && _clickedCell.Y < GetMaxCellCountYForPlayer(LevelData.ActivePlayer))
				{
					// Unequipped item selection.
					for (var itemIndex = 0; itemIndex < UnequippedItems.Length; ++itemIndex)
					{
						var unequippedItem = UnequippedItems[itemIndex];

						// The owner must match too, because merchant goods share InventoryX and
						// InventoryY values with player items in the same array.
						if (unequippedItem.PersistentData.InventoryX == _clickedCell.X &&
							unequippedItem.PersistentData.InventoryY == _clickedCell.Y &&
							unequippedItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId)
						{
							_selectedItem = unequippedItem;
							_selectedRect = GetCellCoordinates(_clickedCell.X, _clickedCell.Y);
							break;
						}
					}
				}
				else // Player cells overlay.
				{
					// The press was outside the overlay but not on a usable cell, for example on
					// the portrait strip or on a disabled row.
					_clickedCell = null;
				}
			}
			// Overlays.
			else if (Mode == InventoryMode.Inventory)
			{
				// In inventory mode a press on the overlay can only pick a worn item, by slot
				// rect.
				SelectEquippedItem();
			}
			else if (Mode == InventoryMode.Merchant)
			{
				// Merchant X includes the page offset, so only columns of the current page pass;
				// page 1 accepts X 2 and 3.
				_clickedCell = GetMerchantCellByCoordinates(Input.mousePosition);
				_selectedFromMerchant = true;

				// Merchant item selection.
				if (_clickedCell.X >= MerchantCellCountX * _merchantPage &&
					_clickedCell.Y >= 0 &&
					_clickedCell.X < MerchantCellCountX * (_merchantPage + 1) &&
					_clickedCell.Y < MerchantCellCountY)
				{
					FindMerchantItemByCoordinates(_clickedCell);
				}
				else
				{
					_clickedCell = null;
				}
			}

			// Each press starts with no drag; the hold branch below sets the flag once the
			// threshold is passed.
			_dragAndDropConfirmed = false;

			// Getting the item from merchant's portraits panel.
			if (_selectedItem == null && _lastWasFromMerchant &&
				GetPortraitByCoordinates(Input.mousePosition) >= 0)
			{
				// Picks the remembered merchant cell again. This runs only when the press found
				// nothing else; if that cell is now empty, the selection stays null.
				FindMerchantItemByCoordinates(_lastSelectedMerchantCell);
				_selectedFromMerchant = true;
			}

			if (_selectedItem)
			{
				// Stored for the next press, which can use the portrait-strip shortcut only when
				// this is true.
				_lastWasFromMerchant = _selectedFromMerchant;
				if (_selectedFromMerchant)
				{
					// Items from merchant are meant to be copied, not moved.
					_selectedItem = Instantiate(_selectedItem);

					// The copy's icon reference is cleared so CreateIconInstanceFor gives it its
					// own icon instead of sharing the template's.
					_selectedItem.InventoryIconInstance = null;
					CreateIconInstanceFor(_selectedItem);
				}

				// Draws the frame and info text for the picked item; for merchant goods this is
				// the copy made above.
				SelectItem(_selectedItem, _selectedRect);
			}
			else
			{
				// A press that picks nothing clears the info text and hides the frame.
				HideSelection();
			}
		}
		// Equipping/moving around the world.
		else if (Input.GetMouseButtonUp(0) && _selectedItem != null)
		{
			// Clicked item without moving the pointer: return templates to merchant.
			if (!_dragAndDropConfirmed)
			{
				// To avoid undeletable items.
				LevelData.ActivePlayer.CancelRemovals();

				// Return merchant's items. Do nothing for the regular input case.
				if (Mode == InventoryMode.Merchant && LevelData.ActiveMerchant &&
					_selectedItem.PersistentData.OwnerId == LevelData.ActiveMerchant.UniqueObjectId)
				{
					// A release without a drag first cancels pending removals. A merchant copy
					// made on press is then destroyed; player items were only selected and stay as
					// they are.
					DestroyImmediate(_selectedItem.gameObject);
				}
			}
			// Dragged item into some action.
			else
			{
				// Clearing the flag first keeps the follow-pointer block at the end of this method
				// from acting on this item again.
				_dragAndDropConfirmed = false;
				// The icon goes back to the resting container before any branch below moves or
				// destroys the item.
				_selectedItem.InventoryIconInstance.SetParent(_iconsContainer);

				// Item removed from an equipment slot by applying a direct drag and drop.
				if (_selectedItem.PersistentData.Equipped && !_characterArea.Contains(Input.mousePosition))
				{
					// An equipped item released anywhere off the doll is unequipped at once.
					// RemoveEquipment receives _selectedItem by ref, and the rest of the branch
					// then treats the item as a stored one.
					LevelData.ActivePlayer.RemoveEquipment(_selectedItem, ref _selectedItem);
					LevelData.ActivePlayer.CommitRemovals();
				}

				// Dropped onto the character: wear or consume.
				if (Mode == InventoryMode.Inventory &&
					_characterArea.Contains(Input.mousePosition) &&
					Time.realtimeSinceStartup - InventoryItem.LastActionTime > Time.deltaTime)
				{
					// Items can only be held in hands in werewolf mode!
					if (LevelData.ActivePlayer.IsWerewolf() && !_selectedItem.Consumable)
					{
						// For a werewolf, non-consumables are not equipped but sent to the first
						// free grid cell.
						GiveSelectedItemToPlayer(LevelData.ActivePlayer);
					}
					else
					{
						// Dropping on the doll counts only in inventory mode and only when more
						// than one frame's deltaTime has passed since
						// InventoryItem.LastActionTime; otherwise control continues to the cell
						// and portrait checks.
						WearOrConsumeSelectedItem();
					}

					LevelData.UpdateHUD(false);
					// Returns early, so the selection reset at the end of this branch is skipped;
					// the methods called above clear _selectedItem on their own paths.
					return;
				}

				var targetStorageCell = GetCellByCoordinates(Input.mousePosition);
				// The same range check as on press, against the active player's usable rows.
				var containsATarget = targetStorageCell.X >= 0 &&
					targetStorageCell.X < MaxCellCountX &&
					targetStorageCell.Y >= 0 &&
					targetStorageCell.Y < GetMaxCellCountYForPlayer(LevelData.ActivePlayer);

				// Drop into an inventory cell.
				if (containsATarget &&
					(Mode == InventoryMode.Inventory ||
					(InventoryBounds.Contains(Input.mousePosition) &&
					_selectedItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId)))
				{
					// Item to be swapped with one that the active player owns.
					InventoryItem itemInTarget = null;

					// GetItemsForOwner refreshes the inventory first, so the occupancy check sees
					// changes made earlier in this release, such as an item just unequipped.
					List<InventoryItem> ownedItems = GetItemsForOwner(LevelData.ActivePlayer.UniqueObjectId);

					// Linear search to prevent freezing.
					for (var ind = 0; ind < ownedItems.Count; ++ind)
					{
						var ownedItem = ownedItems[ind];
						if (ownedItem.PersistentData.InventoryX == targetStorageCell.X &&
							ownedItem.PersistentData.InventoryY == targetStorageCell.Y)
						{
							// The dragged item does not block its own cell, so dropping it back
							// where it lay takes the empty-cell path.
							if (_selectedItem == null || ownedItem.UniqueObjectId != _selectedItem.UniqueObjectId)
							{
								itemInTarget = ownedItem;
								break;
							}
						}
					}

					// Move the item into the empty cell.
					if (itemInTarget == null)
					{
						// The dragged item moves into the empty cell; PutItemToInventory also
						// clears _selectedItem.
						PutSelectedItemToInventory(targetStorageCell.X, targetStorageCell.Y);
					}
					// Swap items.
					else
					{
						// Swap requested.
						if (_selectedItem != null && !_selectedItem.PersistentData.Equipped &&
							_selectedItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId &&
							_selectedItem.PersistentData.InventoryX >= 0 && _selectedItem.PersistentData.InventoryY >= 0)
						{
							// Swap: the item in the target cell moves into the dragged item's
							// cell, then the dragged item takes the target. Only unequipped items
							// of the active player with a real cell, not int.MinValue, can swap.
							PutItemToInventory(
								itemInTarget,
								_selectedItem.PersistentData.InventoryX,
								_selectedItem.PersistentData.InventoryY,
								LevelData.ActivePlayer);
							
							// After a swap _selectedItem is null, so the GiveSelectedItemToPlayer
							// call that follows does nothing. When no swap was allowed, that call
							// puts the dragged item into the first free cell instead.
							PutSelectedItemToInventory(targetStorageCell.X, targetStorageCell.Y);
						}

						// Put the other item to the active player.
						GiveSelectedItemToPlayer(LevelData.ActivePlayer);
					}
				}
				// Trying to sell.
				else if (Mode == InventoryMode.Merchant && OverlayBounds.Contains(Input.mousePosition))
				{
					// A drop on the merchant overlay is treated as an offer to sell, or as
					// discarding a merchant copy.
					TryToSellSelectedItem();
				}
				// Equipping items.
				else
				{
					// Has to return to the inventory if dropped outside.
					// Moving an item around is done by dragging it onto a portrait.
					var portraitId = GetPortraitByCoordinates(Input.mousePosition);
					// Portrait slot under the pointer, or -1. The loop maps it to the first
					// available character whose PortraitIndex equals it.
					PlayerCharacter releasedOnTarget = null;

					for (var playerIndex = 0; playerIndex < LevelData.Players.Count; ++playerIndex)
					{
						var player = LevelData.Players[playerIndex];
						// Characters that are not Available can never receive an item by portrait.
						if (player.PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available)
						{
							continue;
						}
						if (player.PersistentData.PortraitIndex == portraitId)
						{
							releasedOnTarget = player;
							break;
						}
					}

					// Dropped onto the active player's portrait: hold the item in the world.
					if (Mode == InventoryMode.Inventory &&
						LevelData.ActivePlayer.UniqueObjectId == _selectedItem.PersistentData.OwnerId &&
						releasedOnTarget &&
						releasedOnTarget == LevelData.ActivePlayer)
					{
						// Dropping one's own item on one's own portrait in inventory mode takes it
						// out of the inventory, to be held in the world.
						PrepareSelectedItemToMoveAround();
					}
					// Item moved to another character.
					else if (LevelData.ActivePlayer.UniqueObjectId == _selectedItem.PersistentData.OwnerId &&
						releasedOnTarget &&
						LevelData.GetBlockByCoordinates(LevelData.ActivePlayer.GetRealPosition()) ==
						LevelData.GetBlockByCoordinates(releasedOnTarget.GetRealPosition()))
					{
						// Another character receives the item only when both stand in the same
						// block, as returned by GetBlockByCoordinates.
						GiveSelectedItemToPlayer(releasedOnTarget);
					}
					// Owned by the active player: wear it again or return it.
					else if (_selectedItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId)
					{
						// Any other drop of an owned item: put it on again if still marked as
						// worn, otherwise send it to the first free cell.
						if (_selectedItem.PersistentData.Equipped)
						{
							WearOrConsumeSelectedItem();
						}
						else
						{
							GiveSelectedItemToPlayer(LevelData.ActivePlayer);
						}
					}
					// Not owned by the player, attempt to buy it.
					else if (InventoryBounds.Contains(Input.mousePosition))
					{
						// Only merchant copies reach here, since selections come from the active
						// player or the merchant; released over the grid area, they are an attempt
						// to buy.
						TryToBuySelectedItem();
					}
					else
					{
						// A merchant copy released anywhere else is destroyed.
						DestroyImmediate(_selectedItem.gameObject);
					}
				}
				
				_selectedItem = null;
				HideSelection();
			}

			// The HUD is refreshed after every release that had a selection, whether or not it was
			// dragged.
			LevelData.UpdateHUD(false);
		}
		// Start the actual dragging process.
		else if (Input.GetMouseButton(0) && _selectedItem != null && !_dragAndDropConfirmed &&
				Vector3.Distance(Input.mousePosition, _pointerDownPosition) > _dragThreshold)
		{
			// The drag starts on the first frame the pointer is held farther than _dragThreshold
			// from the press point.
			_dragAndDropConfirmed = true;
			LevelData.UpdateHUD(false);

			// The icon moves into the container that holds the dragged item while the button is
			// down.
			_selectedItem.InventoryIconInstance.SetParent(_activeIconContainer);

			// The unequip sound plays only when the user opened the inventory, not when the system
			// showed it for bookkeeping.
			if (_selectedItem.PersistentData.Equipped && LevelData.InventoryShown && !LevelData.InventoryShownBySystem)
			{
				LevelData.PlayGuiSound(LevelData.UnequipSound);
			}
		}

		// The dragged icon follows the pointer.
		if (_dragAndDropConfirmed && Input.GetMouseButton(0) && _selectedItem)
		{
			_selectedItem.InventoryIconInstance.gameObject.SetActive(true);
			// ScreenToWorld places the icon under the pointer at depth -500, in front of resting
			// icons.
			_selectedItem.InventoryIconInstance.localPosition = ScreenToWorld(Input.mousePosition); 
		}
	}

	///////////////////////////////////////////////////////////////////////////
	// NEW METHODS ////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////

	private void FindMerchantItemByCoordinates(CellCoordinates coordinates)
	{
		// Finds the merchant-owned item at a stored, page-inclusive cell and selects it. If
		// nothing matches, the selection fields are left unchanged, so the caller's earlier reset
		// to null stands.
		for (var itemIndex = 0; itemIndex < UnequippedItems.Length; ++itemIndex)
		{
			var unequippedItem = UnequippedItems[itemIndex];
								
			if (unequippedItem.PersistentData.InventoryX == coordinates.X &&
				unequippedItem.PersistentData.InventoryY == coordinates.Y &&
				unequippedItem.PersistentData.OwnerId == LevelData.ActiveMerchant.UniqueObjectId)
			{
				_selectedItem = unequippedItem;
				// GetMerchantCellCoordinates uses X modulo the page width, so the frame lands on
				// the visible column of the current page.
				_selectedRect = GetMerchantCellCoordinates(coordinates.X, coordinates.Y);
				_lastSelectedMerchantCell = coordinates;
					
				break;
			}
		}
	}

	/// <summary>
	/// Takes an item out of ownership and sends it to a random floor spot in the active player's
	/// block, with a toast unless suppressed. GiveItemToPlayer calls it when the active player has
	/// no free cell, and UpdateInventory when rows are removed; there hideInventory is false so the
	/// screen stays open.
	/// </summary>
	public void DropItem(InventoryItem item, bool hideInventory)
	{
		// The dropped item should not be selectable.
		if (item == _selectedItem)
		{
			_selectedItem = null;
		}

		if (!SupressInventoryWarning)
		{
			LevelData.ShowToast(LevelData.GetText("inventory_full"), 2);
		}
		
		// Ownership is cleared before anything else, so later scans no longer count the item in
		// any grid.
		item.PersistentData.OwnerId = null;
		if (item.InventoryIconInstance)
		{
			DestroyImmediate(item.InventoryIconInstance.gameObject);
			item.InventoryIconInstance = null;
		}
		
		// Restore the everyday mode.
		if (hideInventory)
		{
			LevelData.HideInventory();
		}
		// Worn items are taken off the active player and the removal is committed at once.
		if (item.PersistentData.Equipped)
		{
			LevelData.ActivePlayer.RemoveEquipment(item, ref item);
			LevelData.ActivePlayer.CommitRemovals();
		}
		item.CurrentVisibility = false;  // Force item update.
		item.ToggleRenderers(true);

		// Temporarily use the camera for calculations.
		item.transform.SetParent(LevelData.GroupControls.PerspectiveCamera.transform);

		// While under the perspective camera, the item computes its inventory icon position for
		// the active player.
		item.GetInventoryIconPosition(LevelData.ActivePlayer);

		item.CurrentVisibility = false;
		item.ToggleRenderers(true);

		item.transform.SetParent(LevelData.GroupControls.PerspectiveCamera.transform);

		// Every item should be dropped directly in the followed location.
		item.SyncParents();
		item.transform.localScale = Vector3.one;
		item.TargetTransform.localScale = Vector3.one;
		// The item starts from its camera-relative inventory position. After it is unparented with
		// smoothing on, it moves toward the floor target set below.
		item.SetInventoryStartingPosition();

		item.SmoothingEnabled = true;
		item.transform.SetParent(null);
		item.SyncParents();
		
		// The item is initially shown in place (floor level ):
		var block = LevelData.GetBlockByCoordinates(LevelData.ActivePlayer.GetRealPosition());
		// The drop point comes from ChooseRandomFloorSegmentAndElevate for the block the active
		// player stands in, with no rotation.
		var position = LevelData.ChooseRandomFloorSegmentAndElevate(block);
		item.SetTargetPosition(position);
		item.SetTargetRotation(Quaternion.identity);
	}

	private void PrepareSelectedItemToMoveAround()
	{
		PrepareItemToMoveAround(_selectedItem);
	}

	/// <summary>
	/// Turns an inventory item into LevelData.HeldItem. It destroys the icon, unequips the item,
	/// hides the screen and starts the item from its camera-relative inventory position toward the
	/// holding position. Owner and equipped flag are cleared only after the transforms are set,
	/// then the player's equipment is refreshed.
	/// </summary>
	public void PrepareItemToMoveAround(InventoryItem item)
	{
		if (item.InventoryIconInstance)
		{
			DestroyImmediate(item.InventoryIconInstance.gameObject);
			item.InventoryIconInstance = null;
		}

		// The moved object is not worn by the player.
		if (item.PersistentData.Equipped)
		{
			// RemoveEquipment receives the _selectedItem field by ref, and that field is reset to
			// null right after.
			LevelData.ActivePlayer.RemoveEquipment(item, ref _selectedItem);
			LevelData.ActivePlayer.CommitRemovals();
		}

		LevelData.HeldItem = item;
		_selectedItem = null;

		// Restore the everyday mode.
		LevelData.HideInventory();
		LevelData.HeldItem.CurrentVisibility = false;  // Force item update.
		LevelData.HeldItem.ToggleRenderers(true);

		// Temporarily use the camera for calculations.
		LevelData.HeldItem.transform.SetParent(LevelData.GroupControls.PerspectiveCamera.transform);

		// Every item should be dropped directly in the followed location.
		LevelData.HeldItem.SyncParents();
		LevelData.HeldItem.transform.localScale = Vector3.one;
		LevelData.HeldItem.TargetTransform.localScale = Vector3.one;
		LevelData.HeldItem.SetInventoryStartingPosition();
		LevelData.HeldItem.SetTargetHoldingPosition();

		// Left enabled so the item keeps easing toward the holding position after this frame.
		LevelData.HeldItem.SmoothingEnabled = true;  // Needed for the second frame.

		LevelData.HeldItem.PersistentData.OwnerId = null;
		LevelData.HeldItem.PersistentData.Equipped = false;
		LevelData.ActivePlayer.UpdateEquipment();
	}

	/// <summary>
	/// Asks for confirmation to buy the dragged merchant copy. The price comes from the merchant's
	/// stock entry for the copy. If the price is no more than LevelData.Money, so an exact amount
	/// is enough, a Yes/No dialog opens and HandleBuyDialogResult completes it. Otherwise a message
	/// shows and the copy is destroyed at once.
	/// </summary>
	private void TryToBuySelectedItem()
	{
		_transactionItem = _selectedItem;
		
		var stockItem = LevelData.ActiveMerchant.FindStockItem(_transactionItem, true, false);
		_transactionPrice = LevelData.ActiveMerchant.GetMerchantToPlayerPrice(
			stockItem,
			LevelData.ActivePlayer);
		
		if (_transactionPrice <= LevelData.Money)
		{
			// Set before the dialog opens, so ManualUpdate ignores the pointer until the answer
			// arrives.
			DialogShown = true;
			MessageBox.Show(
				string.Format(LevelData.GetText("merchant_purchase"),
					LevelData.GetText(_transactionItem.DisplayName), _transactionPrice),
				HandleBuyDialogResult,
				MessageBoxButtons.YesNo);
		}
		else
		{
			MessageBox.Show(string.Format(
				LevelData.GetText("merchant_not_enough_money"),
				LevelData.GetText(_transactionItem.DisplayName)));
			
			HideSelection();
			DestroyImmediate(_transactionItem.gameObject);
		}
	}

	/// <summary>
	/// Handles a drop on the merchant overlay. Merchant copies are discarded. Items the merchant
	/// does not list by PrefabPath go back into the player's grid with a message. Anything else
	/// opens a Yes/No sale at GetPlayerToMerchantPrice, completed by HandleSellDialogResult.
	/// </summary>
	private void TryToSellSelectedItem()
	{
		_transactionItem = _selectedItem;

		// Items taken from the merchant are just discarded.
		if (_transactionItem.PersistentData.OwnerId == LevelData.ActiveMerchant.UniqueObjectId)
		{
			DestroyImmediate(_transactionItem.gameObject);
		}
		// No such item in the list.
		else if (LevelData.ActiveMerchant.FindGoodsByPath(_transactionItem.PersistentData.PrefabPath) == null)
		{
			MessageBox.Show(string.Format(LevelData.GetText("merchant_unwanted"),
				LevelData.GetText(_transactionItem.DisplayName)));

			GiveSelectedItemToPlayer(LevelData.ActivePlayer);
		}
		// Attempt to sell.
		else
		{
			DialogShown = true;
			_transactionPrice = LevelData.ActiveMerchant.GetPlayerToMerchantPrice(
				_transactionItem,
				LevelData.ActivePlayer);
			
			MessageBox.Show(
				string.Format(LevelData.GetText("merchant_sell"),
					LevelData.GetText(_transactionItem.DisplayName), _transactionPrice),
				HandleSellDialogResult,
				MessageBoxButtons.YesNo);
		}
	}

	/// <summary>
	/// Applies a drop on the doll, in a fixed order. Items whose requirements the player fails
	/// return to the grid. Consumables are used up. An item already worn by the active player stays
	/// on. Only then is the item equipped by its wear type.
	/// </summary>
	private void WearOrConsumeSelectedItem()
	{
		if (!_selectedItem.FitsRequirements(LevelData.ActivePlayer))
		{
			GiveSelectedItemToPlayer(LevelData.ActivePlayer);
			HideSelection();

			return;
		}

		if (_selectedItem.Consumable)
		{
			// Consume runs first; items with RetainOnConsume go back to the grid afterwards
			// instead of being destroyed.
			LevelData.ActivePlayer.Consume(_selectedItem);
			if (!_selectedItem.RetainOnConsume)
			{
				DestroyImmediate(_selectedItem.gameObject);
				_selectedItem = null;
			}
			else
			{
				GiveSelectedItemToPlayer(LevelData.ActivePlayer);
			}

			HideSelection();

			return;
		}

		if (_selectedItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId &&
			_selectedItem.PersistentData.Equipped)
		{
			// The item was released on the doll while still worn, so pending removals are
			// cancelled and it stays equipped.
			LevelData.ActivePlayer.CancelRemovals();
			
			_selectedItem = null;
			UpdateInventory();

			return;
		}

		switch (_selectedItem.Wearable)
		{
		case InventoryItem.Wearability.InOneHand:
			// The left half of the character area picks the right hand and the right half the left
			// hand. SelectEquippedItem and UpdateInventory use the same crossing of screen side
			// and hand.
			EquipHandItem(_selectedItem, LevelData.ActivePlayer,
				_characterAreaLeft.Contains(Input.mousePosition) ? LevelData.Hand.Right : LevelData.Hand.Left);
			break;

		case InventoryItem.Wearability.InBothHands:
			EquipHandItem(_selectedItem, LevelData.ActivePlayer, LevelData.Hand.Both);
			break;

		case InventoryItem.Wearability.ArmorUpper:
		case InventoryItem.Wearability.ArmorLower:
		case InventoryItem.Wearability.ArmorFull:
		case InventoryItem.Wearability.Helmet:
		case InventoryItem.Wearability.Boots:
		case InventoryItem.Wearability.Gloves:
		case InventoryItem.Wearability.Baggage:
		case InventoryItem.Wearability.ExclusiveArmor:
			EquipWearableItem(_selectedItem, LevelData.ActivePlayer);
			
			break;

		default:
			// Items with no wear slot go back to the first free grid cell.
			GiveSelectedItemToPlayer(LevelData.ActivePlayer);
			HideSelection();

			break;
		}
	}

	/// <summary>
	/// Picks the worn item under the pointer; the first rect that matches wins. _handAreaRight
	/// yields the left-hand item and _handAreaLeft the right-hand one, falling back to a two-handed
	/// item. The body slot tries upper, lower, full and exclusive armour in that order. If no slot
	/// is hit, _selectedItem keeps the null set by the caller.
	/// </summary>
	private void SelectEquippedItem()
	{
		if (_handAreaRight.Contains(Input.mousePosition))
		{
			_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Left);
			_selectedRect = _handAreaRight;
		}
		else if (_handAreaLeft.Contains(Input.mousePosition))
		{
			_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Right);
			
			if (!_selectedItem)
			{
				_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.InBothHands);
			}
			
			_selectedRect = _handAreaLeft;
		}
		else if (_fullBodyArea.Contains(Input.mousePosition))
		{
			_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.ArmorUpper);
			
			if (!_selectedItem)
			{
				_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.ArmorLower);
			}
			if (!_selectedItem)
			{
				_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.ArmorFull);
			}
			if (!_selectedItem)
			{
				_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.ExclusiveArmor);
			}
			
			_selectedRect = _fullBodyArea;
		}
		else if (_headArea.Contains(Input.mousePosition))
		{
			_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.Helmet);
			_selectedRect = _headArea;
		}
		else if (_glovesArea.Contains(Input.mousePosition))
		{
			_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.Gloves);
			_selectedRect = _glovesArea;
		}
		else if (_feetArea.Contains(Input.mousePosition))
		{
			_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.Boots);
			_selectedRect = _feetArea;
		}
		else if (_baggageArea.Contains(Input.mousePosition))
		{
			_selectedItem = LevelData.ActivePlayer.SelectEquipment(InventoryItem.Wearability.Baggage);
			_selectedRect = _baggageArea;
		}
	}

	/// <summary>
	/// Dialog callback. It first lifts the input block and clears the selection. Yes passes the
	/// copy and the stored price to BuyFromMerchant; any other answer destroys the copy.
	/// </summary>
	private void HandleBuyDialogResult(DialogResult result)
	{
		DialogShown = false;
		HideSelection();

		if (result == DialogResult.Yes)
		{
			LevelData.ActiveMerchant.BuyFromMerchant(_transactionItem, _transactionPrice);
		}
		else
		{
			DestroyImmediate(_transactionItem.gameObject);
		}
	}

	/// <summary>
	/// Yes passes the item and price to SellToMerchant. Any other answer puts the item in the
	/// active player's first free cell and refreshes the screen.
	/// </summary>
	private void HandleSellDialogResult(DialogResult result)
	{
		DialogShown = false;
		HideSelection();
		
		if (result == DialogResult.Yes)
		{
			LevelData.ActiveMerchant.SellToMerchant(_transactionItem, _transactionPrice);
			HideSelection();
		}
		else
		{
			GiveSelectedItemToPlayer(LevelData.ActivePlayer);
			UpdateInventory();
		}
	}

	/// <summary>
	/// Puts on an armour-type item. Pieces it displaces go back into the first free cells; the
	/// removals are then committed, the item is parented to the character and worn, and its grid
	/// cell is cleared.
	/// </summary>
	public void EquipWearableItem(InventoryItem item, PlayerCharacter playerCharacter)
	{
		if (item == null || playerCharacter == null)
		{
			return;
		}

		HideSelection();

		InventoryItem removed = null;
		// Marked equipped before displaced items are returned, so GiveItemToPlayer's free-cell
		// search ignores this item and treats its old cell as free.
		item.PersistentData.Equipped = true;

		// Wearing exclusive armor removes every other armor part.
		if (item.Wearable == InventoryItem.Wearability.ExclusiveArmor)
		{
			// Exclusive armour takes off every other armour slot, and any earlier exclusive
			// armour. GiveItemToPlayer returns at once when a removal yields null.
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ArmorFull, ref removed);
			GiveItemToPlayer(removed, playerCharacter);

			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ArmorLower, ref removed);
			GiveItemToPlayer(removed, playerCharacter);

			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ArmorUpper, ref removed);
			GiveItemToPlayer(removed, playerCharacter);

			playerCharacter.RemoveEquipment(InventoryItem.Wearability.Helmet, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.Boots, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.Gloves, ref removed);
			GiveItemToPlayer(removed, playerCharacter);

			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ExclusiveArmor, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
		}
		// Wearing a half armor suit deletes lower & upper parts.
		else if (item.Wearable == InventoryItem.Wearability.ArmorFull)
		{
			// A full suit takes off any earlier full suit, both halves and exclusive armour, but
			// leaves helmet, boots and gloves on.
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ArmorFull, ref removed);
			GiveItemToPlayer(removed, playerCharacter);

			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ArmorLower, ref removed);
			GiveItemToPlayer(removed, playerCharacter);

			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ArmorUpper, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.ExclusiveArmor, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
		}
		// Wearing boots/gauntlets/helm deletes a suit but not the rest.
		else
		{
			// Helmet, gloves and boots remove exclusive armour. Every remaining type, baggage and
			// the armour halves included, then replaces only the item in its own slot.
			if (item.Wearable == InventoryItem.Wearability.Helmet ||
				item.Wearable == InventoryItem.Wearability.Gloves ||
				item.Wearable == InventoryItem.Wearability.Boots)
			{
				playerCharacter.RemoveEquipment(InventoryItem.Wearability.ExclusiveArmor, ref removed);
				GiveItemToPlayer(removed, playerCharacter);
			}

			playerCharacter.RemoveEquipment(item.Wearable, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
		}

		// All removals are committed before the new item is parented and worn.
		playerCharacter.CommitRemovals();
		item.transform.SetParent(playerCharacter.transform);
		item.SmoothingEnabled = false;

		// A fixed local pose and unit scale are set before WearEquipment.
		item.transform.localPosition = new Vector3(-500, -500, -500);
		item.transform.localRotation = Quaternion.Euler(350, 270, 0);
		item.transform.localScale = new Vector3(1, 1, 1);
		playerCharacter.WearEquipment(item);

		// int.MinValue cell coordinates take the item off the grid; GetItemByCell and the
		// free-cell scans never match them.
		item.PersistentData.InventoryX = int.MinValue;
		item.PersistentData.InventoryY = int.MinValue;
		_selectedItem = null;

		UpdateInventory();
	}

	/// <summary>
	/// Lets GetFreeHand choose the hand, telling it whether the item is not a shield, then equips
	/// the item there.
	/// </summary>
	public void EquipHandItem(InventoryItem item, PlayerCharacter playerCharacter)
	{
		if (item == null || playerCharacter == null)
		{
			return;
		}

		EquipHandItem(
			item,
			playerCharacter,
			playerCharacter.GetFreeHand(item.WeaponType != Attack.WeaponType.Shields));
	}

	/// <summary>
	/// Puts a weapon or other hand item into one hand or both. Items already in that hand, and any
	/// two-handed item, go back into the grid before the new one is held.
	/// </summary>
	public void EquipHandItem(InventoryItem item, PlayerCharacter playerCharacter, LevelData.Hand hand)
	{
		if (item == null || playerCharacter == null)
		{
			return;
		}
		
		// Removals left pending from the drag are committed before any hand is cleared.
		playerCharacter.CommitRemovals();
		HideSelection();

		item.PersistentData.Equipped = true;
		item.SmoothingEnabled = false;
		
		InventoryItem removed = null;

		if (hand == LevelData.Hand.Right)
		{
			// Right hand: the one-handed item in the right hand and any two-handed item are
			// returned to the grid; the left branch below mirrors this.
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Right, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.InBothHands, LevelData.Hand.Both, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			playerCharacter.CommitRemovals();

			playerCharacter.HoldItemInHand(item, LevelData.Hand.Right);
		}
		else if (hand == LevelData.Hand.Left)
		{
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Left, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.InBothHands, LevelData.Hand.Both, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			playerCharacter.CommitRemovals();

			playerCharacter.HoldItemInHand(item, LevelData.Hand.Left);
		}
		else
		{
			// Both hands: both one-handed items and any two-handed item are returned before the
			// new item is held.
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Right, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Left, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			playerCharacter.RemoveEquipment(InventoryItem.Wearability.InBothHands, LevelData.Hand.Both, ref removed);
			GiveItemToPlayer(removed, playerCharacter);
			playerCharacter.CommitRemovals();

			playerCharacter.HoldItemInHand(item, LevelData.Hand.Both);
		}

		// The owner is set after the item is held, so the character's inventory lists it from now
		// on.
		item.PersistentData.OwnerId = playerCharacter.UniqueObjectId;

		item.transform.localScale = new Vector3(1, 1, 1);
		item.SetTargetScale(item.transform.localScale);

		item.PersistentData.InventoryX = int.MinValue;
		item.PersistentData.InventoryY = int.MinValue;
		_selectedItem = null;

		UpdateInventory();
		LevelData.Tutorial.FireEvent("equipped");
	}

	/// <summary>
	/// Rebuilds the screen state from scratch. It gathers every item, shows or hides and places
	/// each icon and label, disables rows beyond the active player's capacity and drops their
	/// items, then refreshes the page counter and the selection frame.
	/// </summary>
	public void UpdateInventory()
	{
		CheckDependencies();

		// Gets all unequipped items.
		var inventoryShown = LevelData.InventoryShown;
		// When the screen is hidden, it is shown for the duration with InventoryShownBySystem set,
		// and hidden again at the end; the sound checks in this class stay silent for such system
		// showings.
		if (!inventoryShown)
		{
			LevelData.InventoryShownBySystem = true;
			LevelData.ShowInventory(LevelData.Inventory.Mode, false);
		}

		CheckDependencies();

		// Every InventoryItem below this object, inactive ones included. Items parented elsewhere,
		// such as worn ones under a character, come in through the loop over players.
		UnequippedItems = GetComponentsInChildren<InventoryItem>(true);
		AllContainedItems = new List<InventoryItem>();
		for (var itemInd = 0; itemInd < UnequippedItems.Length; ++itemInd)
		{
			var item = UnequippedItems[itemInd];
			if (!AllContainedItems.Contains(item))
			{
				AllContainedItems.Add(item);
			}
		}

		// Gets all equipped items.
		for (var ind = 0; ind < LevelData.Players.Count; ++ind)
		{
			var player = LevelData.Players[ind];
			// Equipment is refreshed before EquippedItems is read, so the list matches the current
			// state.
			player.UpdateEquipment();

			foreach (var item in player.EquippedItems)
			{
				if (!AllContainedItems.Contains(item))
				{
					AllContainedItems.Add(item);
				}
			}
		}

		// Placement and visibility, labels.
		for (var itemInd = 0; itemInd < AllContainedItems.Count; ++itemInd)
		{
			var item = AllContainedItems[itemInd];
			// True when X lies in the current page's columns. On page 1, X = 3 gives 1 + 2 = 3, so
			// it is shown; X = 1 gives 1 + 2 = 3 ≠ 1, so it is hidden.
			var insideMerchantPage = item.PersistentData.InventoryX % MerchantCellCountX +
					MerchantCellCountX * _merchantPage ==
				item.PersistentData.InventoryX;

			// Owned by the active player or on the current merchant page.
			var isItemShown = item.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId ||
				(LevelData.ActiveMerchant &&
					Mode == InventoryMode.Merchant &&
					item.PersistentData.OwnerId == LevelData.ActiveMerchant.UniqueObjectId &&
					insideMerchantPage);

			// Equipped items are hidden together with the player overlays, except baggage in inventory mode.
			if (isItemShown && item.PersistentData.Equipped && !_playerCellsOverlay.activeSelf)
			{
				// With the player overlays hidden, worn items' icons are hidden too, except
				// baggage in inventory mode.
				if (item.Wearable != InventoryItem.Wearability.Baggage || Mode != InventoryMode.Inventory)
				{
					isItemShown = false;
				}
			}

			// Stored items are hidden behind the characteristics panel.
			if (isItemShown && !item.PersistentData.Equipped && _charsPanel.gameObject.activeSelf)
			{
				// Stored icons sit under the characteristics panel, so they are hidden while it is
				// active.
				isItemShown = false;
			}

			// An icon exists for every gathered item, shown or not, so later moves can always
			// reparent it.
			CreateIconInstanceFor(item);

			// Icons visibility and positions.
			if (item.InventoryIconInstance)
			{
				if (isItemShown)
				{
					// Active-player items use the grid and all others the merchant grid; worn
					// items ignore this rect and use slot rects below.
					Rect position = item.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId ?
						GetCellCoordinates(item.PersistentData.InventoryX, item.PersistentData.InventoryY) :
						GetMerchantCellCoordinates(item.PersistentData.InventoryX, item.PersistentData.InventoryY);

					if (item.PersistentData.Equipped)
					{
						switch (item.Wearable)
						{
						default:
							item.InventoryIconInstance.anchoredPosition = new Vector2(
								_fullBodyArea.x + _cellSize.x / 2,
								_fullBodyArea.y + _cellSize.y / 2);
							
							break;
						
						case InventoryItem.Wearability.Boots:
							item.InventoryIconInstance.anchoredPosition = new Vector2(
								_feetArea.x + _cellSize.x / 2,
								_feetArea.y + _cellSize.y / 2);
							break;
						
						case InventoryItem.Wearability.Helmet:
							item.InventoryIconInstance.anchoredPosition = new Vector2(
								_headArea.x + _cellSize.x / 2,
								_headArea.y + _cellSize.y / 2);
							break;
						
						case InventoryItem.Wearability.Gloves:
							item.InventoryIconInstance.anchoredPosition = new Vector2(
								_glovesArea.x + _cellSize.x / 2,
								_glovesArea.y + _cellSize.y / 2);
							break;
						
						case InventoryItem.Wearability.Baggage:
							item.InventoryIconInstance.anchoredPosition = new Vector2(
								_baggageArea.x + _cellSize.x / 2,
								_baggageArea.y + _cellSize.y / 2);
							break;
						
						case InventoryItem.Wearability.InOneHand:
						case InventoryItem.Wearability.InBothHands:
							
							// Left hand.
							if (item.PersistentData.InHand == LevelData.Hand.Left)
							{
								// A left-hand item is drawn on the right screen area, matching
								// SelectEquippedItem.
								item.InventoryIconInstance.anchoredPosition = new Vector2(
									_handAreaRight.x + _cellSize.x / 2,
									_handAreaRight.y + _cellSize.y / 2);
							}
							// Right hand.
							else
							{
								item.InventoryIconInstance.anchoredPosition = new Vector2(
									_handAreaLeft.x + _cellSize.x / 2,
									_handAreaLeft.y + _cellSize.y / 2);
							}
							break;
						}
					}
					else
					{
						// Centre of the cell: for a cell at (712.78, 770.06) sized 151.4 by
						// 152.27, the icon goes to (788.48, 846.2).
						item.InventoryIconInstance.anchoredPosition = new Vector2(position.x + _cellSize.x / 2,
							position.y + _cellSize.y / 2);
					}

					// Depth has to be inverted, otherwise Z-fighting occurs in strict ortho mode.
					item.InventoryIconInstance.localPosition = new Vector3(
						item.InventoryIconInstance.localPosition.x,
						-Screen.height + item.InventoryIconInstance.localPosition.y,
						0f);
					// After the y conversion the icon is activated; z is set separately below.
					item.InventoryIconInstance.gameObject.SetActive(true);
				}
				else
				{
					item.InventoryIconInstance.gameObject.SetActive(false);
				}
			}

			// Labels follow the icon's visibility.
			if (item.Label)
			{
				item.Label.gameObject.SetActive(isItemShown);
			}

			// Final depth: -300 in front of the background when shown, +300 behind it when hidden.
			item.InventoryIconInstance.localPosition = new Vector3(
				item.InventoryIconInstance.localPosition.x,
				item.InventoryIconInstance.localPosition.y,
				isItemShown ? -300f : 300); // 300 = inventory background depth.
		}

		// Rows from 1 up to 5 at or past the player's capacity are disabled and emptied. Removing
		// a bag that gave 2 extra rows drops the items in rows 1 and 2. Row 0 is never visited
		// here.
		var maxCellCountYForPlayer = GetMaxCellCountYForPlayer(LevelData.ActivePlayer);
		for (var xInd = 0; xInd < _inventoryCells.GetLength(0); ++xInd)
		{
			for (var yInd = 1; yInd < _inventoryCells.GetLength(1); ++yInd)
			{
				var cellTransform = _inventoryCells[xInd, yInd];
				var neededCellActive = yInd < maxCellCountYForPlayer;
					
				if (cellTransform.gameObject.activeSelf != neededCellActive)
				{
					cellTransform.gameObject.SetActive(neededCellActive);
				}

				// GetItemByCell finds only the active player's items, so other owners' items keep
				// their coordinates.
				var item = GetItemByCell(xInd, yInd);
				if (!neededCellActive && item)
				{
					// DropItem is called with hideInventory false, so the screen stays open while
					// rows shrink.
					DropItem(item, false);
				}
			}
		}

		if (Mode == InventoryMode.Merchant && LevelData.ActiveMerchant)
		{
			var items = LevelData.ActiveMerchant.Goods;
			// Page count is the goods count over 8, rounded up: 9 goods show "1/2", and no goods
			// show "1/0".
			_pageNumberText.text = (_merchantPage + 1) + "/" +
				Mathf.CeilToInt(items.Count / (float)MerchantCellCountX / MerchantCellCountY);
		}

		// Re-select after an overlay disabled the original selection.
		if (_selectedItem != null)
		{
			// The selection frame is redrawn, since an overlay change above may have switched it
			// off.
			SelectItem(_selectedItem, _selectedRect);
		}

		if (!inventoryShown)
		{
			LevelData.HideInventory();
		}
	}

	/// <summary>
	/// Makes sure an item has an icon, and in merchant mode a sell-price label, without replacing
	/// ones that already exist.
	/// </summary>
	private void CreateIconInstanceFor(InventoryItem inventoryItem)
	{
		if (!inventoryItem)
		{
			return;
		}

		// Create icon instance.
		if (!inventoryItem.InventoryIconInstance)
		{
			inventoryItem.InventoryIconInstance = (RectTransform)Instantiate(_iconPrefab);
			inventoryItem.InventoryIconInstance.name = "icon_of_" + inventoryItem.name;
			inventoryItem.InventoryIconInstance.GetComponent<RawImage>().texture =
				inventoryItem.InventoryIcon == null ? LevelData.EmptySprite.texture : inventoryItem.InventoryIcon;
			inventoryItem.InventoryIconInstance.SetParent(_iconsContainer);
			inventoryItem.InventoryIconInstance.localScale = new Vector3(1, 1, 1);
			// Icons are 75% of a cell, so they stay inside their cell.
			inventoryItem.InventoryIconInstance.sizeDelta = _cellSize * 0.75f; // The icons stay in their cells.
		}
		
		// Create label instance (if needed).
		if (!inventoryItem.Label && Mode == InventoryMode.Merchant &&
			LevelData.ActiveMerchant &&
			inventoryItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId &&
			LevelData.ActiveMerchant.FindGoodsByPath(inventoryItem.PersistentData.PrefabPath) != null)
		{
			// A sell-price label is made only in merchant mode, for active-player items that the
			// merchant lists by PrefabPath, and only when the item has no label yet.
			inventoryItem.Label = ((GameObject)Instantiate(_labelResource)).GetComponent<RectTransform>();
			inventoryItem.Label.name = "label_of_" + inventoryItem.name;
			inventoryItem.Label.transform.SetParent(_labelsContainer);

			var labelText = inventoryItem.Label.GetComponent<Text>();
			labelText.fontSize = Mathf.RoundToInt(ContentBounds.height * 0.03f);
			labelText.text = LevelData.ActiveMerchant.GetPlayerToMerchantPrice(
				inventoryItem, LevelData.ActivePlayer).ToString();
			
			var itemCellCoordinates = GetCellCoordinates(
				inventoryItem.PersistentData.InventoryX,
				inventoryItem.PersistentData.InventoryY);
			
			inventoryItem.Label.transform.localScale = new Vector3(1, 1, 1);
			// Placed near the cell's top-right corner: 14% of a cell in from the right edge and 9%
			// of a cell up from its bottom.
			inventoryItem.Label.anchoredPosition = new Vector2(
				itemCellCoordinates.xMax - _cellSize.x * 0.14f,
				-Screen.height + itemCellCoordinates.y + _cellSize.y * 0.09f);
			
			inventoryItem.Label.transform.localPosition = new Vector3(
				inventoryItem.Label.transform.localPosition.x,
				inventoryItem.Label.transform.localPosition.y,
				-300f); // 300 = inventory background depth.
		}
	}

	/// <summary>
	/// Moves the character under the inventory for display; its world position and rotation are
	/// saved for PutPlayerBack.
	/// </summary>
	public void PutPlayerToInventory(PlayerCharacter character)
	{
		// The character is shown inside the inventory screen.
		MovedCharacter = character;

		OriginalPosition = MovedCharacter.transform.position;
		OriginalRotation = MovedCharacter.transform.rotation;

		// Reparenting changes the character's apparent size, so FixScaleLater sets its scale once
		// the canvas is ready.
		MovedCharacter.transform.SetParent(transform);
		StartCoroutine(FixScaleLater());
	}

	/// <summary>
	/// Waits frame by frame while the canvas scale is zero, then sizes, places and turns the doll
	/// and switches off its collider.
	/// </summary>
	public IEnumerator FixScaleLater()
	{
		while (_canvasTransform.localScale == Vector3.zero)
		{
			yield return new WaitForEndOfFrame();
		}

		// Stops if there is no doll, or it was put back while waiting.
		if (!MovedCharacter) yield break;

		// Scaling is required, otherwise the character will become full HUD-size.
		// Bigger characters have to be smaller in the inventory.
		if (MovedCharacter.AlternativeMeshRenderer && MovedCharacter.IsWerewolf())
		{
			// Each scale component is a constant divided by a canvas scale component. A canvas
			// scale of 0.5 gives 1.2 here for a werewolf with an alternative mesh and 1.4 in the
			// other branch.
			MovedCharacter.transform.localScale = new Vector3(
				0.6f / _canvasTransform.localScale.x,
				0.6f / _canvasTransform.localScale.z,
				0.6f / _canvasTransform.localScale.y);
		}
		else
		{
			MovedCharacter.transform.localScale = new Vector3(
				0.7f / _canvasTransform.localScale.x,
				0.7f / _canvasTransform.localScale.z,
				0.7f / _canvasTransform.localScale.y);
		}

		// The doll stands centred horizontally in the character area, 17% of its height above the
		// bottom, at z = -100.
		var translatedCoordinates = (Vector2)ScreenToWorld(new Vector2(
			_characterArea.x + _characterArea.width / 2,
			_characterArea.y + _characterArea.height * 0.17f));
		
		MovedCharacter.transform.localPosition = new Vector3(
			translatedCoordinates.x, translatedCoordinates.y, -100);

		// The doll is turned 180 degrees about its vertical axis.
		MovedCharacter.transform.localRotation = Quaternion.Euler(0, 180, 0);

		// If not so, bounds will get stuck within the level geometry.
		MovedCharacter.SwitchCollider(false);
		// Lights switch according to whether the inventory is shown, for the active player's
		// floor.
		LevelData.SwitchLights(!LevelData.InventoryShown, LevelData.ActivePlayer.FloorNumber);
	}

	///////////////////////////////////////////////////////////////////////////
	// METHODS ////////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////
	public void PutPlayerBack()
	{
		// Does nothing when no character is on display; otherwise restores the saved transform,
		// resets scale and refreshes renderers.
		if (MovedCharacter == null) { return; }

		MovedCharacter.transform.SetParent(null);

		MovedCharacter.transform.position = OriginalPosition;
		MovedCharacter.transform.rotation = OriginalRotation;
		MovedCharacter.transform.localScale = new Vector3(1, 1, 1);
		MovedCharacter.ToggleRenderers();

		MovedCharacter = null;
	}

	/// <summary>
	/// Resolves each cached reference only while it is null, by fixed child names under this object
	/// and its panels. The hierarchy must contain these names: a missing child makes the chained
	/// GetComponent throw. AdditionalValuesRight is the only child lookup that tolerates absence.
	/// </summary>
	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (_canvas == null)
		{
			_canvas = GetComponent<Canvas>();
		}

		if (_canvas && _canvasTransform == null)
		{
			_canvasTransform = _canvas.GetComponent<RectTransform>();
		}
		
		if (InventoryLights == null || InventoryLights.Length <= 0)
		{
			// Takes all Light components under the InventoryLight child, inactive ones included.
			InventoryLights = transform.FindChild("InventoryLight").GetComponentsInChildren<Light>(true);
		}

		if (_contentBackground == null)
		{
			var bg = transform.FindChild("ContentBackground");
			_contentBackground = bg.GetComponent<RectTransform>();
			BackgroundImage = bg.GetComponent<Image>();
		}

		if (_cellsContainer == null)
		{
			_cellsContainer = transform.FindChild("CellsContainer").GetComponent<RectTransform>();
		}
		if (_iconsContainer == null)
		{
			_iconsContainer = transform.FindChild("IconsContainer").GetComponent<RectTransform>();
		}
		if (_labelsContainer == null)
		{
			_labelsContainer = transform.FindChild("LabelsContainer").GetComponent<RectTransform>();
		}
		if (_activeIconContainer == null)
		{
			_activeIconContainer = transform.FindChild("ActiveIconContainer").GetComponent<RectTransform>();
		}
		if (_characterOverlay == null)
		{
			_characterOverlay = transform.FindChild("CharacterOverlay").GetComponent<RectTransform>();
			_playerCellsOverlay = _characterOverlay.FindChild("PlayerCellsOverlay").gameObject;

		}
		if (_merchantOverlay == null)
		{
			_merchantOverlay = transform.FindChild("MerchantOverlay").GetComponent<RectTransform>();
		}
		if (_infoPanel == null)
		{
			_infoPanel = transform.FindChild("InfoPanel").GetComponent<RectTransform>();
		}
		if (_infoTitle == null)
		{
			_infoTitle = _infoPanel.FindChild("Title").GetComponent<Text>();
		}
		if (_infoCharacteristics == null)
		{
			_infoCharacteristics = _infoPanel.FindChild("Characteristics").GetComponent<Text>();
		}
		if (_charsPanel == null)
		{
			_charsPanel = transform.FindChild("CharsPanel").GetComponent<RectTransform>();
			// The level-up button is looked up only together with the characteristics panel.
			LevelUpButton = _charsPanel.FindChild("LevelUpButton").GetComponent<Button>();
		}
		if (_charsPlayerName == null)
		{
			_charsPlayerName = _charsPanel.FindChild("Name").GetComponent<Text>();
		}
		if (_charsTextTitlesLeft == null)
		{
			_charsTextTitlesLeft = _charsPanel.FindChild("TitlesLeft").GetComponent<Text>();
		}
		if (_charsTextValuesLeft == null)
		{
			_charsTextValuesLeft = _charsPanel.FindChild("ValuesLeft").GetComponent<Text>();
		}
		if (_charsTextTitlesRight == null)
		{
			_charsTextTitlesRight = _charsPanel.FindChild("TitlesRight").GetComponent<Text>();
		}
		if (_charsTextValuesRight == null)
		{
			_charsTextValuesRight = _charsPanel.FindChild("ValuesRight").GetComponent<Text>();
		}
		if (_charsTextAdditionalValuesRight == null)
		{
			var t = _charsPanel.FindChild("AdditionalValuesRight");
			if (t)
			{
				_charsTextAdditionalValuesRight = t.GetComponent<Text>();
			}
		}
		if (_talentsPanel == null)
		{
			_talentsPanel = _charsPanel.FindChild("Talents").GetComponent<RectTransform>();
		}
		if (_addStrength == null)
		{
			_addStrength = _talentsPanel.FindChild("AddStrength").GetComponent<Button>();
			_addStrengthText = _addStrength.GetComponentInChildren<Text>();
		}
		if (_addSpeed == null)
		{
			_addSpeed = _talentsPanel.FindChild("AddSpeed").GetComponent<Button>();
			_addSpeedText = _addSpeed.GetComponentInChildren<Text>();
		}
		if (_addMagic == null)
		{
			_addMagic = _talentsPanel.FindChild("AddMagic").GetComponent<Button>();
			_addMagicText = _addMagic.GetComponentInChildren<Text>();
		}
		if (_addCharisma == null)
		{
			_addCharisma = _talentsPanel.FindChild("AddCharisma").GetComponent<Button>();
			_addCharismaText = _addCharisma.GetComponentInChildren<Text>();
		}
		if (_selectionFrame == null)
		{
			_selectionFrame = transform.FindChild("SelectionFrame").GetComponent<RectTransform>();
		}
		if (_helper == null)
		{
			_helper = transform.FindChild("Helper").GetComponent<RectTransform>();
		}
		if (_previousPageButton == null)
		{
			_previousPageButton = _merchantOverlay.FindChild("PrevPage").GetComponent<Button>();
		}
		if (_nextPageButton == null)
		{
			_nextPageButton = _merchantOverlay.FindChild("NextPage").GetComponent<Button>();
		}
		if (_iconPrefab == null)
		{
			// The icon prefab is loaded from Resources rather than found in the hierarchy.
			_iconPrefab = Resources.Load<RectTransform>("item_icon");
		}
		if (_portraitPanelTransform == null)
		{
			_portraitPanelTransform = _merchantOverlay.FindChild("PortraitPanel").GetComponent<RectTransform>();
		}
		if (_portraitFrameTransform == null)
		{
			_portraitFrameTransform = _portraitPanelTransform.FindChild("FrameImage").GetComponent<RectTransform>();
		}
		if (_portraitImage == null)
		{
			_portraitImage = _portraitPanelTransform.FindChild("PortraitImage").GetComponent<Image>();
		}
		if (_charismaText == null)
		{
			_charismaText = _merchantOverlay.FindChild("Charisma").GetComponent<Text>();
		}
		if (_pageNumberText == null)
		{
			_pageNumberText = _merchantOverlay.FindChild("PageNumber").GetComponent<Text>();
		}
		if (_portraitImageTransform == null)
		{
			_portraitImageTransform = _portraitImage.gameObject.GetComponent<RectTransform>();
		}
		if (StatsButton == null)
		{
			StatsButton = _characterOverlay.FindChild("StatsButton").GetComponent<Button>();
		}
		if (InventoryButton == null)
		{
			InventoryButton = _characterOverlay.FindChild("InventoryButton").GetComponent<Button>();
		}
		if (ToggleOverlaysButton == null)
		{
			ToggleOverlaysButton = _characterOverlay.FindChild("ToggleOverlaysButton").GetComponent<Button>();
		}
		
		// Inventory cells.
		if (_inventoryCells[0, 0] == null)
		{
			// The whole grid is rebuilt when its first cell is missing. Existing children are
			// destroyed from the last index down, since DestroyImmediate removes each one at once,
			// then 36 new cells are made.
			_cellTemplate = Resources.Load("inventory_cell");

			for (var childInd = _cellsContainer.childCount - 1; childInd >= 0; childInd--)
			{
				var t = _cellsContainer.GetChild(childInd);
				DestroyImmediate(t.gameObject);
			}

			for (var xInd = 0; xInd < MaxCellCountX; ++xInd)
			{
				for (var yInd = 0; yInd < MaxCellCountY; ++yInd)
				{
					// Cells are created here but sized and placed only by FixPositions.
					_inventoryCells[xInd, yInd] = ((GameObject)Instantiate(_cellTemplate)).GetComponent<RectTransform>();
					_inventoryCells[xInd, yInd].SetParent(_cellsContainer);

					// Avoid oscillations.
					_inventoryCells[xInd, yInd].localScale = new Vector3(1, 1, 1);
				}
			}
		}

		_dependenciesChecked = true;
	}

	/// <summary>
	/// Builds four parallel text columns, titles and values on each side. Lines must pair up one to
	/// one, so every header or blank line in one column matches a blank line in the other.
	/// </summary>
	public void UpdateCharacteristics()
	{
		var specializedSyntax = new StringBuilder();
		// Level and experience lines, then a blank line.
		specializedSyntax.Append(LevelData.GetText("stat_level") + "\n");
		specializedSyntax.Append(LevelData.GetText("stat_experience") + "\n\n");

		specializedSyntax.Append(LevelData.GetText("stat_health_fraction") + "\n");
		specializedSyntax.Append(LevelData.GetText("stat_energy_fraction") + "\n");
		specializedSyntax.Append(LevelData.GetText("stat_satiation_fraction") + "\n\n");

		specializedSyntax.Append(LevelData.GetText("stat_attack") + "\n\n");

		// The defence header has no value of its own; the three newlines after the attack value
		// give it a blank partner.
		specializedSyntax.Append("<color=silver>" + LevelData.GetText("stat_defense") + "</color>\n");
		specializedSyntax.Append(LevelData.GetText("stat_physical") + "\n");
		specializedSyntax.Append(LevelData.GetText("stat_magical") + "\n\n");
		specializedSyntax.Append(LevelData.GetText("stat_moves") + "\n\n");

		specializedSyntax.Append(LevelData.GetText("stat_strength") + "\n");
		specializedSyntax.Append(LevelData.GetText("stat_speed") + "\n");
		specializedSyntax.Append(LevelData.GetText("stat_magic") + "\n");
		specializedSyntax.Append(LevelData.GetText("stat_charisma") + "\n\n");

		specializedSyntax.Append(LevelData.GetText("stat_talents"));

		var playerSyntax = new StringBuilder();
		// Experience is shown against GetMinExpsForLevel for the next level.
		playerSyntax.Append(LevelData.ActivePlayer.PersistentData.Level + "\n");
		playerSyntax.Append(LevelData.ActivePlayer.GetExperience() + "/" +
			LevelData.SheetValuesInterpreter.GetMinExpsForLevel(
				LevelData.ActivePlayer.PersistentData.Level + 1) + "\n\n");

		playerSyntax.Append(LevelData.ActivePlayer.GetHealth() +
			"/" + LevelData.ActivePlayer.GetMaxHealth() + "\n");
		playerSyntax.Append(LevelData.ActivePlayer.GetEnergy() +
			"/" + LevelData.ActivePlayer.GetMaxEnergy() + "\n");
		playerSyntax.Append(LevelData.ActivePlayer.GetSatiation() +
			"/" + LevelData.ActivePlayer.GetMaxSatiation() + "\n\n");

		// Right hand.
		LevelData.ActiveAttackMode = LevelData.AttackMode.Physical;
		LevelData.ActiveHand = LevelData.Hand.Right;

		// Format is "min-max/min-max", right hand first.
		playerSyntax.Append(LevelData.ActivePlayer.GetMinAttack() + "-" +
			LevelData.ActivePlayer.GetMaxAttack() + "/");
		// Left hand.
		LevelData.ActiveHand = LevelData.Hand.Left;
		
		playerSyntax.Append(LevelData.ActivePlayer.GetMinAttack() + "-" +
			LevelData.ActivePlayer.GetMaxAttack() + "\n\n\n");

		playerSyntax.Append(LevelData.ActivePlayer.GetMinPhysicalDefense() + "-" +
			LevelData.ActivePlayer.GetMaxPhysicalDefense() + "\n");
		// Magical defence is shown as a rounded percentage: 0.254 gives "25 %".
		playerSyntax.Append(Mathf.RoundToInt(LevelData.ActivePlayer.GetMagicalDefense() * 100) + " %\n\n");

		playerSyntax.Append(LevelData.ActivePlayer.GetTurns() + "\n\n");

		var strength = LevelData.ActivePlayer.GetStrength();
		// Stats at or above PlayerCharacter.MaxStatValue are tinted; the same test repeats for
		// speed, magic and charisma.
		if (strength >= PlayerCharacter.MaxStatValue)
		{
			playerSyntax.Append("<color=#DDAEAEFF>" + strength + "</color>\n");
		}
		else
		{
			playerSyntax.Append(strength + "\n");
		}
		var speed = LevelData.ActivePlayer.GetSpeed();
		if (speed >= PlayerCharacter.MaxStatValue)
		{
			playerSyntax.Append("<color=#DDAEAEFF>" + speed + "</color>\n");
		}
		else
		{
			playerSyntax.Append(speed + "\n");
		}
		var magic = LevelData.ActivePlayer.GetMagic();
		if (magic >= PlayerCharacter.MaxStatValue)
		{
			playerSyntax.Append("<color=#DDAEAEFF>" + magic + "</color>\n");
		}
		else
		{
			playerSyntax.Append(magic + "\n");
		}
		var charisma = LevelData.ActivePlayer.GetCharisma();
		if (charisma >= PlayerCharacter.MaxStatValue)
		{
			playerSyntax.Append("<color=#DDAEAEFF>" + charisma + "</color>\n\n");
		}
		else
		{
			playerSyntax.Append(charisma + "\n\n");
		}

		// Unspent talent points are the last value, paired with the stat_talents title.
		playerSyntax.Append(LevelData.ActivePlayer.PersistentData.Talents);

		// Specialization.
		var weaponsSpecializedSyntax = new StringBuilder();
		// Right side: weapons, elements and instruments, each group under a coloured header.
		weaponsSpecializedSyntax.Append("<color=maroon>" + LevelData.GetText("weapons") + "</color>\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("weapon_blades") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("weapon_blunt") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("weapon_bows") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("weapon_pikes") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("weapon_shields") + "\n\n");
		
		weaponsSpecializedSyntax.Append("<color=maroon>" + LevelData.GetText("elements") + "</color>\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("element_fire") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("element_earth") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("element_air") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("element_water") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("element_mind") + "\n\n");
		
		weaponsSpecializedSyntax.Append("<color=maroon>" + LevelData.GetText("instruments") + "</color>\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("instrument_percussion") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("instrument_string") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("instrument_brass") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("instrument_bowed") + "\n");
		weaponsSpecializedSyntax.Append(LevelData.GetText("instrument_woodwind"));

		var weaponsPlayerSyntax = new StringBuilder();
		// The leading newline is the partner of the weapons header.
		weaponsPlayerSyntax.Append("\n");

		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetWeaponBonus(Attack.WeaponType.Blades) + "\n");
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetWeaponBonus(Attack.WeaponType.Blunt) + "\n");
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetWeaponBonus(Attack.WeaponType.Bows) + "\n");
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetWeaponBonus(Attack.WeaponType.Pikes) + "\n");
		// Three newlines end the shields line, match the blank line and match the elements header.
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetWeaponBonus(Attack.WeaponType.Shields) + "\n\n\n");

		var fireBase = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Fire, false);
		var fireTotal = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Fire, true);
		// Base and total are shown separately when they differ: base 3 with total 5 gives "3 + 2",
		// equal values give "5".
		if (fireBase == fireTotal)
		{
			weaponsPlayerSyntax.Append(fireTotal + "\n");
		}
		else
		{
			weaponsPlayerSyntax.Append(fireBase + " + " + (fireTotal - fireBase) + "\n");
		}
		
		var earthBase = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Earth, false);
		var earthTotal = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Earth, true);
		if (earthBase == earthTotal)
		{
			weaponsPlayerSyntax.Append(earthTotal + "\n");
		}
		else
		{
			weaponsPlayerSyntax.Append(earthBase + " + " + (earthTotal - earthBase) + "\n");
		}

		var airBase = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Air, false);
		var airTotal = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Air, true);
		if (airBase == airTotal)
		{
			weaponsPlayerSyntax.Append(airTotal + "\n");
		}
		else
		{
			weaponsPlayerSyntax.Append(airBase + " + " + (airTotal - airBase) + "\n");
		}

		var waterBase = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Water, false);
		var waterTotal = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Water, true);
		if (waterBase == waterTotal)
		{
			weaponsPlayerSyntax.Append(waterTotal + "\n");
		}
		else
		{
			weaponsPlayerSyntax.Append(waterBase + " + " + (waterTotal - waterBase) + "\n");
		}

		var mindBase = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Mind, false);
		var mindTotal = LevelData.ActivePlayer.GetElementBonus(Attack.ElementType.Mind, true);
		if (mindBase == mindTotal)
		{
			weaponsPlayerSyntax.Append(mindTotal + "\n\n\n");
		}
		else
		{
			weaponsPlayerSyntax.Append(mindBase + " + " + (mindTotal - mindBase) + "\n\n\n");
		}

		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetInstrumentBonus(Attack.InstrumentType.Percussion) + "\n");
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetInstrumentBonus(Attack.InstrumentType.String) + "\n");
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetInstrumentBonus(Attack.InstrumentType.Brass) + "\n");
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetInstrumentBonus(Attack.InstrumentType.Bowed) + "\n");
		weaponsPlayerSyntax.Append(LevelData.ActivePlayer.GetInstrumentBonus(Attack.InstrumentType.Woodwind));

		// Result assignment.
		_charsPlayerName.text = LevelData.ActivePlayer.GetName();
		_charsTextTitlesLeft.text = specializedSyntax.ToString();
		_charsTextValuesLeft.text = playerSyntax.ToString();
		
		_charsTextTitlesRight.text = weaponsSpecializedSyntax.ToString();
		_charsTextValuesRight.text = weaponsPlayerSyntax.ToString();

		// Computers only (screen space canvas).
		if (LevelData.IsComputer() && _charsTextAdditionalValuesRight)
		{
			var weaponsPlayerRequirementsSyntax = new StringBuilder();
			weaponsPlayerRequirementsSyntax.Append("\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetWeaponBonusRequirements(Attack.WeaponType.Blades) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetWeaponBonusRequirements(Attack.WeaponType.Blunt) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetWeaponBonusRequirements(Attack.WeaponType.Bows) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetWeaponBonusRequirements(Attack.WeaponType.Pikes) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetWeaponBonusRequirements(Attack.WeaponType.Shields) + "\n\n\n");
			
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetElementBonusRequirements(Attack.ElementType.Fire) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetElementBonusRequirements(Attack.ElementType.Earth) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetElementBonusRequirements(Attack.ElementType.Air) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetElementBonusRequirements(Attack.ElementType.Water) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetElementBonusRequirements(Attack.ElementType.Mind) + "\n\n\n");
			
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetInstrumentBonusRequirements(Attack.InstrumentType.Percussion) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetInstrumentBonusRequirements(Attack.InstrumentType.String) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetInstrumentBonusRequirements(Attack.InstrumentType.Brass) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetInstrumentBonusRequirements(Attack.InstrumentType.Bowed) + "\n");
			weaponsPlayerRequirementsSyntax.Append(
				LevelData.ActivePlayer.GetInstrumentBonusRequirements(Attack.InstrumentType.Woodwind));

			_charsTextAdditionalValuesRight.text = weaponsPlayerRequirementsSyntax.ToString();
		}

		// The level-up button shows only while talent points are left.
		LevelUpButton.gameObject.SetActive(LevelData.ActivePlayer.PersistentData.Talents > 0);
		LevelData.UpdateHUD(false);
	}

	/// <summary>
	/// The panel becomes active before UpdateInventory, so that pass already hides the stored icons
	/// behind it; the text is filled afterwards.
	/// </summary>
	public void ShowCharacteristics()
	{
		_infoPanel.gameObject.SetActive(false);
		_charsPanel.gameObject.SetActive(true);
		StatsButton.gameObject.SetActive(false);
		InventoryButton.gameObject.SetActive(true);
		
		HideTalents();
		UpdateInventory();
		UpdateCharacteristics();
		LevelData.Tutorial.FireEvent("show_characteristics");
	}

	/// <summary>
	/// Does not refresh the grid itself; SwapCharacteristics calls UpdateInventory after it so the
	/// stored icons show again.
	/// </summary>
	public void HideCharacteristics()
	{
		_infoPanel.gameObject.SetActive(true);
		_charsPanel.gameObject.SetActive(false);
		StatsButton.gameObject.SetActive(true);
		InventoryButton.gameObject.SetActive(false);

		HideTalents();
	}
	
	public IEnumerator ShowCharacteristicsLater()
	{
		// Deferred until the end of the frame before switching panels.
		yield return new WaitForEndOfFrame();
		ShowCharacteristics();
	}
	
	public IEnumerator HideCharacteristicsLater()
	{
		yield return new WaitForEndOfFrame();
		HideCharacteristics();
	}

	/// <summary>
	/// Toggles between the characteristics panel and the grid, unless PreventSwap is set.
	/// </summary>
	public void SwapCharacteristics()
	{
		if (PreventSwap)
		{
			return;
		}
		
		if (_charsPanel.gameObject.activeSelf)
		{
			HideCharacteristics();
			UpdateInventory();
		}
		else
		{
			ShowCharacteristics();
		}
	}

	/// <summary>
	/// Goes back one page if possible and refreshes the screen either way.
	/// </summary>
	public void PrevPage()
	{
		if (_merchantPage > 0)
		{
			_merchantPage--;
			HideSelection();
		}

		UpdateInventory();
	}

	public void NextPage()
	{
		// The last valid index is the page count minus 1; 17 goods make 3 pages, so the page stops
		// at 2.
		if (_merchantPage <
			Mathf.CeilToInt(LevelData.ActiveMerchant.Goods.Count / (float)MerchantCellCountX / MerchantCellCountY) - 1)
		{
			_merchantPage++;
			HideSelection();
		}

		UpdateInventory();
	}

	///////////////////////////////////////////////////////////////////////////
	// PRIVATE INVENTORY METHODS //////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////

	private void SelectItem(InventoryItem item, Rect bounds)
	{
		// Fills the info panel for the item. Text turns red when the active player fails the
		// item's requirements, the same check WearOrConsumeSelectedItem applies.
		_infoTitle.text = item.GetTitle();
		_infoCharacteristics.text = item.GetInfoString();

		if (item.FitsRequirements(LevelData.ActivePlayer))
		{
			_infoTitle.color = Color.black;
			_infoCharacteristics.color = Color.black;
		}
		else
		{
			_infoTitle.color = Color.red;
			_infoCharacteristics.color = Color.red;
		}

		_selectionFrame.gameObject.SetActive(true);
		// The frame is placed at z = -600, in front of icons, the overlay and the dragged icon.
		_selectionFrame.anchoredPosition3D = new Vector3(
			bounds.x, -Screen.height + bounds.y, -600);
		_selectionFrame.sizeDelta = new Vector2(bounds.width, bounds.height);
	}

	public void HideSelection()
	{
		// Clears both info texts and hides the frame; the item itself is not touched.
		_infoTitle.text = null;
		_infoCharacteristics.text = null;
		_selectionFrame.gameObject.SetActive(false);
	}

	private void RenderHelper(Rect bounds)
	{
		// Places the helper over the rect with the usual -Screen.height conversion.
		_helper.anchoredPosition = new Vector2(bounds.x, -Screen.height + bounds.y);
		_helper.sizeDelta = new Vector2(bounds.width, bounds.height);
	}

	private Vector3 ScreenToWorld(Vector2 screenCoordinates)
	{
		// Converts a bottom-left screen point into coordinates around the canvas centre at z =
		// -500. With a 1920x1080 canvas on a 1080-high screen, (960, 540) maps to (0, 0, -500).
		return new Vector3(
			 screenCoordinates.x - _canvasTransform.sizeDelta.x / 2f,
			_canvasTransform.sizeDelta.y / 2f - (Screen.height - screenCoordinates.y),
			-500);
	}

	// Fractions of the parent, measured from its top-left corner.
	private static void SetPercentageBounds(ref Rect bounds, Rect parent, float x, float y, float width, float height)
	{
		// Example: parent (0, 0, 100, 200) with x 0.1, y 0.2, width 0.5 and height 0.3 gives (10,
		// 100, 50, 60), whose top edge lies 20% down from the parent's top.
		bounds = new Rect(
			parent.x + parent.width * x,
			parent.yMax - parent.height * (y + height),
			parent.width * width, parent.height * height);
	}

	private Rect GetCellCoordinates(int x, int y)
	{
		// Row 0 is the top row. With InventoryBounds (409.98, 160.97, 908.39, 913.63) and 151.4 by
		// 152.27 cells, cell (2, 1) starts at (712.78, 770.06).
		var coords = new Rect(
			InventoryBounds.x +
				(_cellSize.x + _cellsPadding.x) * x,
			InventoryBounds.y + InventoryBounds.height - (_cellSize.y + _cellsPadding.y) * y - _cellSize.y,
			_cellSize.x, _cellSize.y);
		
		return coords;
	}

	private CellCoordinates GetCellByCoordinates(Vector2 coords)
	{
		// Inverse of GetCellCoordinates, truncating toward zero. The point (750, 800) gives x
		// 340.02 / 151.4 → 2 and y 274.6 / 152.27 → 1, so cell (2, 1).
		var x = (coords.x - InventoryBounds.x);
		var y = -(coords.y - InventoryBounds.y - InventoryBounds.height);
		var cell = new CellCoordinates
		{
			X = x < 0 ? -1 : (int) (x / (_cellSize.x + _cellsPadding.x)),
			Y = y < 0 ? -1 : (int) (y / (_cellSize.y + _cellsPadding.y))
		};
		return cell;
	}

	private Rect GetMerchantCellCoordinates(int x, int y)
	{
		// Only X modulo 2 affects the position, so every page reuses the same screen cells. With
		// the overlay at x 1317.9 and offsets (31.6, 304.5), stored cell (3, 1) starts at (1500.9,
		// 470.96).
		var coords = new Rect(
			OverlayBounds.x + (_cellSize.x + _cellsPadding.x) * ( x % MerchantCellCountX) + _merchantCellsOffset.x,
			OverlayBounds.y + OverlayBounds.height - (_cellSize.y + _cellsPadding.y) * y - _cellSize.y - _merchantCellsOffset.y,
			_cellSize.x, _cellSize.y);

		return coords;
	}

	private CellCoordinates GetMerchantCellByCoordinates(Vector2 coords)
	{
		// The page offset is added to X, so the result matches stored merchant coordinates. On
		// page 1, the point (1520, 500) gives cell (3, 1).
		var x = coords.x - OverlayBounds.x - _merchantCellsOffset.x;
		var y = -(coords.y + _merchantCellsOffset.y - OverlayBounds.y - OverlayBounds.height);
		var cell = new CellCoordinates
		{
			X = x < 0 ? -1 : (int) (x / (_cellSize.x + _cellsPadding.x)) + MerchantCellCountX * _merchantPage,
			Y = y < 0 ? -1 : (int) (y / (_cellSize.y + _cellsPadding.y))
		};
		
		return cell;
	}

	public List<InventoryItem> GetItemsForOwner(string ownerId)
	{
		// Each call first runs UpdateInventory, which rescans and redraws everything, so the list
		// matches the current hierarchy.
		UpdateInventory();
		InventoryItem[] items = UnequippedItems;

		List<InventoryItem> ownedItems = new List<InventoryItem>();
		for (int itemInd = 0; itemInd < items.Length; ++itemInd)
		{
			InventoryItem item = items[itemInd];
			if (item.PersistentData.OwnerId == ownerId)
			{
				ownedItems.Add(item);
			}
		}

		return ownedItems;
	}

	public InventoryItem GetPlayerItemIfAvailable(PlayerCharacter player, string prefabPath)
	{
		// Returns the first item the owner holds with this PrefabPath, or null.
		List<InventoryItem> ownedItems = GetItemsForOwner(player.UniqueObjectId);

		// Linear search to prevent freezing.
		for (int ind = 0; ind < ownedItems.Count; ++ind)
		{
			var ownedItem = ownedItems[ind];
			if (ownedItem.PersistentData.PrefabPath == prefabPath)
			{
				return ownedItem;
			}
		}

		return null;
	}
	
	public List<InventoryItem> GetPlayerItemsIfAvailable(PlayerCharacter player, string prefabPath)
	{
		List<InventoryItem> ownedItems = GetItemsForOwner(player.UniqueObjectId);
		// Same scan as GetPlayerItemIfAvailable, but collects every match; the list is empty when
		// there are none.
		var items = new List<InventoryItem>();
		
		// Linear search to prevent freezing.
		for (int ind = 0; ind < ownedItems.Count; ++ind)
		{
			var ownedItem = ownedItems[ind];
			if (ownedItem.PersistentData.PrefabPath == prefabPath)
			{
				items.Add(ownedItem);
			}
		}

		return items;
	}

	public int GetItemsCountForOwner(string ownerId)
	{
		// Counts from the UnequippedItems gathered by the last UpdateInventory, without refreshing
		// them first.
		int count = 0;
		for (int itemInd = 0; itemInd < UnequippedItems.Length; ++itemInd)
		{
			InventoryItem item = UnequippedItems[itemInd];
			if (item.PersistentData.OwnerId == ownerId)
			{
				++count;
			}
		}

		return count;
	}

	public int GetSizeForPlayer(PlayerCharacter player)
	{
		// Six columns times the usable rows: 3 rows give 18 cells.
		return MaxCellCountX * GetMaxCellCountYForPlayer(player);
	}

	public void GiveItemToPlayer(InventoryItem item, PlayerCharacter player)
	{
		// Puts the item into the first free cell of the player's usable rows, scanning row by row,
		// left to right; null items are ignored.
		if (!item) return;

		List<InventoryItem> ownedItems = GetItemsForOwner(player.UniqueObjectId);

		for (int rowInd = 0; rowInd < GetMaxCellCountYForPlayer(player); ++rowInd)
		{
			for (int colInd = 0; colInd < MaxCellCountX; ++colInd)
			{
				bool hasItem = false;

				// Linear search to prevent freezing.
				for (int ind = 0; ind < ownedItems.Count; ++ind)
				{
					var ownedItem = ownedItems[ind];
					if (ownedItem.PersistentData.InventoryX == colInd &&
						ownedItem.PersistentData.InventoryY == rowInd)
					{
						if (_selectedItem == null || ownedItem.UniqueObjectId != _selectedItem.UniqueObjectId)
						{
							// A cell counts as taken only by another unequipped item that is not
							// scheduled for removal and is not the selected item; cells held only
							// by such items are reused.
							if (!ownedItem.PersistentData.Equipped &&
								!ownedItem.ScheduledForRemoval &&
								item.UniqueObjectId != ownedItem.UniqueObjectId)
							{
								hasItem = true;
								break;
							}
						}
					}
				}

				if (!hasItem)
				{
					// PutItemToInventory gets an in-range cell here, so it never hands the item
					// back to this method.
					PutItemToInventory(item, colInd, rowInd, player);
					return;
				}
			}
		}
		
		// No space: fall back to the active player, otherwise drop the item.
		if (player != LevelData.ActivePlayer)
		{
			// When the target character is full, the active player gets the item. When the active
			// player is full too, the item is dropped on the floor.
			GiveItemToPlayer(item, LevelData.ActivePlayer);
		}
		else
		{
			DropItem(item, true);
		}
	}

	private int GetMaxCellCountYForPlayer(PlayerCharacter player)
	{
		// One base row plus each worn item's InventoryExpansion, capped at 6. Two items adding 2
		// and 5 give 8, which is capped to 6; a null player gives 1.
		var cellCountY = 1;
		
		if (LevelData && player)
		{
			foreach (var item in player.EquippedItems)
			{
				cellCountY += item.InventoryExpansion;
			}
		}

		if (cellCountY > MaxCellCountY)
		{
			cellCountY = MaxCellCountY;
		}

		return cellCountY;
	}

	public void GiveSelectedItemToPlayer(PlayerCharacter player)
	{
		// Gives the current selection to the character; if nothing is selected, nothing happens.
		CheckDependencies();
		GiveItemToPlayer(_selectedItem, player);
	}

	public void PutSelectedItemToInventory(int x, int y)
	{
		// Uses the active player as owner.
		PutSelectedItemToInventory(x, y, LevelData.ActivePlayer);
	}
	
	public void PutSelectedItemToInventory(int x, int y, PlayerCharacter player)
	{
		CheckDependencies();
		PutItemToInventory(_selectedItem, x, y, player);
	}

	public void PutItemToInventory(InventoryItem item, int x, int y, PlayerCharacter player)
	{
		// Places the item in a given cell. Cells past the column count or the player's usable rows
		// go through GiveItemToPlayer instead, which finds a free cell.
		if (!player)
		{
			return;
		}

		if (x >= MaxCellCountX || y >= GetMaxCellCountYForPlayer(player))
		{
			// Out of the available cells: look for a free one instead.
			GiveItemToPlayer(item, player);
			return;
		}

		// Clears any removal flag so the free-cell scans count the item as an occupant again.
		item.ScheduledForRemoval = false;
		
		HideSelection();

		// Let it survive the enabling/disabling process.
		var inventoryShown = LevelData.InventoryShown;
		// While the screen is hidden, it is shown by the system so the item can be placed, and
		// hidden again afterwards.
		if (!inventoryShown)
		{
			LevelData.InventoryShownBySystem = true;
			LevelData.ShowInventory(LevelData.Inventory.Mode, false);
		}

		// Positioning.
		AssignItemToInventory(item);
		item.PersistentData.InventoryX = x;
		item.PersistentData.InventoryY = y;

		var itemCellCoordinates = GetCellCoordinates(x, y);
		var position = ScreenToWorld(new Vector2(
			itemCellCoordinates.x + _cellSize.x / 2,
			itemCellCoordinates.y + _cellSize.y / 2));

		// Items without an icon texture keep their 3D model visible at the cell centre, depth
		// -300. Items with an icon have the model moved to int.MinValue on every axis.
		var triggerNameVisible = item.InventoryIcon == null;
		var newItemPosition = triggerNameVisible ?
			new Vector3(position.x, position.y, -300) : // 300 = inventory background depth.
			new Vector3(int.MinValue, int.MinValue, int.MinValue);

		item.transform.localPosition = newItemPosition;
		item.PersistentData.OwnerId = player.UniqueObjectId;

		// A placed item is no longer the selection, which is why a later GiveSelectedItemToPlayer
		// becomes a no-op.
		if (item == _selectedItem)
		{
			_selectedItem = null;
		}

		UpdateInventory();

		// Restore the everyday mode.
		if (!inventoryShown)
		{
			LevelData.HideInventory();
		}

		// The insert sound plays only when the user opened the screen.
		if (LevelData.InventoryShown && !LevelData.InventoryShownBySystem)
		{
			LevelData.PlayGuiSound(LevelData.InventoryInsertSound);
		}

		// An existing sell label is destroyed and then recreated at the new cell, since
		// CreateIconInstanceFor treats a destroyed label as missing.
		if (item.Label)
		{
			DestroyImmediate(item.Label.gameObject);
			CreateIconInstanceFor(item);
		}
	}

	private void AssignItemToInventory(InventoryItem item)
	{
		// Makes the item an inventory object: it gets an icon, is parented here and reset, and its
		// 3D renderers are switched off. Callers then set its local position and cell.
		CreateIconInstanceFor(item);
		item.SmoothingEnabled = true;

		item.InitTransforms();
		item.transform.SetParent(transform);
		item.transform.position = Vector3.zero;
		item.transform.rotation = Quaternion.Euler(0, 0, 0);
		item.transform.localScale = Vector3.one;
		item.transform.localRotation = Quaternion.Euler(180, 0, 0);
		
		item.Reset();
		// Setting visibility to true before ToggleRenderers(false) makes the call switch the
		// renderers off.
		item.CurrentVisibility = true;  // Force item update.
		item.ToggleRenderers(false);
	}

	private int GetPortraitByCoordinates(Vector2 coords)
	{
		// The portrait strip lies between the content's left edge and the grid. It is split into
		// seven equal slots from the top: with ContentBounds yMin 0 and height 1080, y = 1000
		// gives slot floor(80 / 1080 * 7) = 0. Slots at or past the player count return -1.
		if (coords.x > InventoryBounds.xMin ||
			coords.x < ContentBounds.xMin ||
			coords.y < ContentBounds.yMin ||
			coords.y > ContentBounds.yMax)
		{
			return -1;
		}
		
		var y = Screen.height - coords.y - ContentBounds.yMin;
	
		var portraitId = Mathf.FloorToInt(y / ContentBounds.height * 7);
		if (portraitId >= LevelData.Players.Count)
		{
			return -1;
		}
		
		return portraitId;
	}

	public void SetMode(InventoryMode targetMode)
	{
		// Switches between inventory and merchant mode, clearing the merchant memory and the
		// selection. Inventory mode shows the player overlay and refreshes through
		// ShowPlayerOverlays. Merchant mode resets the page, fills portrait and charisma only when
		// a merchant is active, and hides the overlay. Both end by hiding characteristics and the
		// selection.
		CheckDependencies();
		Mode = targetMode;
		_lastWasFromMerchant = false;
		_selectedItem = null;

		switch (Mode)
		{
		case InventoryMode.Inventory:
			_characterOverlay.gameObject.SetActive(true);
			_merchantOverlay.gameObject.SetActive(false);
			ShowPlayerOverlays();
			break;
		case InventoryMode.Merchant:
			_merchantPage = 0;
			_characterOverlay.gameObject.SetActive(false);
			_merchantOverlay.gameObject.SetActive(true);
			if (LevelData.ActiveMerchant)
			{
				_portraitImage.sprite = LevelData.ActiveMerchant.Portrait;
				_charismaText.text = LevelData.GetText("stat_charisma_short") + "\n" +
					LevelData.ActiveMerchant.Charisma;
			}
			HidePlayerOverlays();
			break;
		}

		HideCharacteristics();
		HideSelection();
	}
	
	public void LoadMerchantInventory()
	{
		// Creates one item per stock entry that has a prefab and a non-zero amount, each with a
		// new GUID, and places it in the merchant grid with a price label.
		if (LevelData.ActiveMerchant == null)
		{
			return;
		}

		for (var itemInd = 0; itemInd < LevelData.ActiveMerchant.StockItems.Count; ++itemInd)
		{
			var stockItem = LevelData.ActiveMerchant.StockItems[itemInd];
			// Zero stock is skipped; negative amounts are still listed.
			var noAvailableItems = stockItem.PersistentData.Amount == 0;

			if (!stockItem.MerchantItem.ItemPrefab || noAvailableItems)
			{
				continue;
			}
			
			// The stock item identifier will be overridden.
			InventoryItem item = (InventoryItem)Instantiate(stockItem.MerchantItem.ItemPrefab);
			item.UniqueObjectId = Guid.NewGuid().ToString(); // Needed to have multiple merchants carrying the same stuff anyway.
			item.StockItem = stockItem;
			
			AssignItemToInventory(item);
			
			var coordinates = GiveItemToMerchant(item);
			if (coordinates == null)
			{
				continue;
			}

			// Sets Inventory Price
			var label = ((GameObject) Instantiate(_labelResource)).GetComponent<RectTransform>();
			var text = label.GetComponent<Text>();
			stockItem.Label = label;
			item.Label = label;

			label.transform.SetParent(_labelsContainer);

			// Negative amounts show only the price; positive ones also show the count, so 3 in
			// stock at 40 gives "40 (3×)".
			if (stockItem.PersistentData.Amount < 0)
			{
				text.text = LevelData.ActiveMerchant.GetMerchantToPlayerPrice(stockItem, LevelData.ActivePlayer).ToString();
			}
			else
			{
				text.text = LevelData.ActiveMerchant.GetMerchantToPlayerPrice(stockItem, LevelData.ActivePlayer) +
				            " (" + stockItem.PersistentData.Amount + "×)";
			}

			text.fontSize = Mathf.RoundToInt(ContentBounds.height * 0.03f);
			
			var itemCellCoordinates = GetMerchantCellCoordinates(coordinates.X, coordinates.Y);
			
			label.transform.localScale = new Vector3(1, 1, 1);
			// Placed nearer the corner than player sell labels: 6% of a cell in from the right and
			// 4% up from the bottom.
			label.anchoredPosition = new Vector2(
				itemCellCoordinates.xMax - _cellSize.x * 0.06f,
				-Screen.height + itemCellCoordinates.y + _cellSize.y * 0.04f);
			
			label.transform.localPosition = new Vector3(
				label.transform.localPosition.x,
				label.transform.localPosition.y,
				-300f); // 300 = inventory background depth.
		}
	
		UpdateInventory();
	}
	
	public void ClearMerchantInventory()
	{
		// Destroys every item the active merchant owns, then every label in the container, player
		// sell labels included.
		CheckDependencies();

		if (LevelData == null || LevelData.ActiveMerchant == null)
		{
			return;
		}

		List<InventoryItem> ownedMerchantItems = GetItemsForOwner(LevelData.ActiveMerchant.UniqueObjectId);
		if (ownedMerchantItems.Count > 0)
		{  
			// Destroyed from the end of the list backward.
			for (var ind = ownedMerchantItems.Count - 1; ind >=0; --ind) // iterate descending order
			{  
				InventoryItem item = ownedMerchantItems[ind];  
				DestroyImmediate(item.gameObject);
			}
		}

		// Clear label elements.
		for (var childInd = _labelsContainer.childCount - 1; childInd >= 0; childInd--)
		{
			var t = _labelsContainer.GetChild(childInd);
			DestroyImmediate(t.gameObject);
		}
	}

	public CellCoordinates GiveItemToMerchant(InventoryItem item)
	{
		// Finds the first free merchant cell, filling each column from top to bottom before moving
		// to the next. With items at (0,0) to (0,3) and (1,0), the next is (1,1). The outer loop
		// is bounded only by int.MaxValue, so a cell is found within ownedItems.Count + 1 tries.
		if (item == null)
		{
			return null;
		}

		List<InventoryItem> ownedItems = GetItemsForOwner(LevelData.ActiveMerchant.UniqueObjectId);

		// Merchants hold infinite storage no matter what.
		for (int rowInd = 0; int.MaxValue > rowInd; ++rowInd)
		{
			for (int colInd = 0; colInd < MerchantCellCountY; ++colInd)
			{
				bool hasItem = false;

				// Linear search to prevent freezing.
				for (int ind = 0; ind < ownedItems.Count; ++ind)
				{
					var ownedItem = ownedItems[ind];
					if (ownedItem.PersistentData.InventoryX == rowInd &&
						ownedItem.PersistentData.InventoryY == colInd)
					{
						hasItem = true;
						break;
					}
				}

				if (!hasItem)
				{
					return GiveItemToMerchant(item, rowInd, colInd);
				}
			}
		}

		return null;
	}

	public CellCoordinates GiveItemToMerchant(InventoryItem item, int x, int y)
	{
		// Let it survive the enabling/disabling process.
		var inventoryShown = LevelData.InventoryShown;
		if (!inventoryShown)
		{
			LevelData.InventoryShownBySystem = true;
			LevelData.ShowInventory(LevelData.Inventory.Mode, false);
		}
		
		AssignItemToInventory(item);
		item.PersistentData.InventoryX = x;
		item.PersistentData.InventoryY = y;

		var itemCellCoordinates = GetMerchantCellCoordinates(x, y);
		var position = ScreenToWorld(new Vector2(
			itemCellCoordinates.x + _cellSize.x / 2,
			itemCellCoordinates.y + _cellSize.y / 2));

		// Depth -300 = inventory background depth.
		var newItemPosition = new Vector3(position.x, position.y, -300);
		item.transform.localPosition = newItemPosition;

		item.PersistentData.Equipped = false;
		item.PersistentData.OwnerId = LevelData.ActiveMerchant.UniqueObjectId;

		if (item == _selectedItem)
		{
			_selectedItem = null;
		}

		UpdateInventory();

		// Restore the everyday mode.
		if (!inventoryShown)
		{
			LevelData.HideInventory();
		}

		// Returns the cell so the caller can place the price label.
		return new CellCoordinates(x, y);
	}

	///////////////////////////////////////////////////////////////////////////
	// ENUMERATORS ////////////////////////////////////////////////////////////
	///////////////////////////////////////////////////////////////////////////
	public enum InventoryMode
	{
		/// <summary>
		/// Inventory shows the character overlay and slots; Merchant shows the merchant overlay,
		/// portrait and paged goods.
		/// </summary>
		Inventory,
		Merchant
	}

	///////////////////////////////////////////////////////////////////////////
	// PLATFORM-SPECIFIC POINTER/HUD SCALING //////////////////////////////////
	///////////////////////////////////////////////////////////////////////////
	public void OnPointerClick(PointerEventData eventData)
	{
	}

	public float GetHudScale()
	{
		// Content height over screen height: 1 at 1920x1080, and 0.9035 at 1200x1000, where the
		// sides are cropped.
		return ContentBounds.height / Screen.height;
	}

	public float GetHudOffsetX()
	{
		// Left edge of the content plus 3.7% of its width, never below 0. At 1200x1000, -51.8 +
		// 48.2 gives -3.6, so 0 is returned.
		return Mathf.Max(ContentBounds.xMin + ContentBounds.width * 0.037f, 0);
	}

	public float GetContentOffsetY()
	{
		// Bottom margin of the content, 0 when the content fills the height.
		return Mathf.Max(ContentBounds.yMin, 0);
	}

	public void FixHudElementsPosition()
	{
		// Close button.
		var closeButtonRectTransform = LevelData.CloseButton.GetComponent<RectTransform>();
		// The close button is a square of 10% of the content height, placed near the content's top
		// right, 41% of the overlay width in from the right edge.
		closeButtonRectTransform.sizeDelta = new Vector2(
			ContentBounds.height * 0.1f,
			ContentBounds.height * 0.1f);
		closeButtonRectTransform.anchoredPosition = new Vector2(0, 0);
		
		closeButtonRectTransform.anchoredPosition = new Vector2(
			ContentBounds.xMax - OverlayBounds.width * 0.41f,
			-ContentBounds.yMin - closeButtonRectTransform.sizeDelta.y);

		// Money.
		LevelData.MoneyBox.anchoredPosition = new Vector2(OverlayBounds.xMax - Screen.width, -ContentBounds.yMin);
		LevelData.MoneyBox.sizeDelta = new Vector2(
			OverlayBounds.width * 0.94f,
			closeButtonRectTransform.sizeDelta.y);
		
		// Money icon.
		var rTransform = LevelData.MoneyImage.GetComponent<RectTransform>();
		rTransform.offsetMin = new Vector2(0, OverlayBounds.height * 0.03f);
		// Equal top and bottom insets of 3% of the overlay height.
		rTransform.offsetMax = new Vector2(0, -OverlayBounds.height * 0.03f); // Square icon.
		
		// Money text.
		var mTransform = LevelData.MoneyText.GetComponent<RectTransform>();
		mTransform.offsetMin = new Vector2(OverlayBounds.height * 0.09f, 0);
		mTransform.offsetMax = new Vector2(-OverlayBounds.height * 0.15f, -0);
		LevelData.MoneyText.fontSize = Mathf.RoundToInt(OverlayBounds.height * 0.038f);
		// The money text gets a fixed RGB colour given in 0–255 components.
		LevelData.MoneyText.color = new Color(
			234f / 255f,
			153f / 255f,
			98f / 255f);
	}

	public void ShowPlayerOverlays()
	{
		// The grid is refreshed because this overlay's state decides which icons of worn items
		// show.
		_playerCellsOverlay.SetActive(true);
		UpdateInventory();
	}

	public void HidePlayerOverlays()
	{
		// Unlike the show and toggle methods, this does not refresh the grid; SetMode calls it in
		// merchant mode.
		_playerCellsOverlay.SetActive(false);
	}

	public void TogglePlayerOverlays()
	{
		// Flips the overlay and refreshes, so worn items' icons appear or disappear with it.
		_playerCellsOverlay.SetActive(!_playerCellsOverlay.activeSelf);
		UpdateInventory();
	}

	public void ShowTalents()
	{
		// Talents take the right column's place, so the right texts are hidden while the panel is
		// open.
		_talentsPanel.gameObject.SetActive(true);
		_charsTextTitlesRight.gameObject.SetActive(false);
		_charsTextValuesRight.gameObject.SetActive(false);
		if (_charsTextAdditionalValuesRight)
		{
			_charsTextAdditionalValuesRight.gameObject.SetActive(false);
		}
		LevelData.Tutorial.FireEvent("show_talents");
	}

	public void HideTalents()
	{
		// Restores the right columns, including the optional requirement column.
		_talentsPanel.gameObject.SetActive(false);
		_charsTextTitlesRight.gameObject.SetActive(true);
		_charsTextValuesRight.gameObject.SetActive(true);
		if (_charsTextAdditionalValuesRight)
		{
			_charsTextAdditionalValuesRight.gameObject.SetActive(true);
		}
	}

	public void ToggleTalents()
	{
		if (_talentsPanel.gameObject.activeSelf)
		{
			HideTalents();
		}
		else
		{
			ShowTalents();
		}
	}

	public InventoryItem GetItemByCell(int x, int y)
	{
		// Only the active player's items are matched; cleared cells at int.MinValue never match a
		// real index.
		for (var itemIndex = 0; itemIndex < UnequippedItems.Length; ++itemIndex)
		{
			var unequippedItem = UnequippedItems[itemIndex];

			if (unequippedItem.PersistentData.InventoryX == x &&
				unequippedItem.PersistentData.InventoryY == y &&
				unequippedItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId)
			{
				return unequippedItem;
			}
		}

		return null;
	}

	public void AddStrength()
	{
		// Spends a talent point on strength when one is left. Current health, energy and satiation
		// rise by however much each maximum changed: a maximum going from 100 to 110 lifts a
		// current 60 to 70. Without points the stat is unchanged and the deltas are 0.
		var prevHealth = LevelData.ActivePlayer.GetMaxHealth();
		var prevEnergy = LevelData.ActivePlayer.GetMaxEnergy();
		var prevSatiation = LevelData.ActivePlayer.GetMaxSatiation();

		if (LevelData.ActivePlayer.PersistentData.Talents > 0)
		{
			--LevelData.ActivePlayer.PersistentData.Talents;
			++LevelData.ActivePlayer.PersistentData.Strength;
		}

		// The talents panel closes once no points remain, even when none were spent.
		if (LevelData.ActivePlayer.PersistentData.Talents <= 0)
		{
			HideTalents();
		}
		
		// Preserving relative health level.
		LevelData.ActivePlayer.PersistentData.Health += LevelData.ActivePlayer.GetMaxHealth() - prevHealth;
		LevelData.ActivePlayer.PersistentData.Energy += LevelData.ActivePlayer.GetMaxEnergy() - prevEnergy;
		LevelData.ActivePlayer.PersistentData.Satiation += LevelData.ActivePlayer.GetMaxSatiation() - prevSatiation;

		UpdateCharacteristics();
	}

	public void AddSpeed()
	{
		// Same as AddStrength, but raises speed.
		var prevHealth = LevelData.ActivePlayer.GetMaxHealth();
		var prevEnergy = LevelData.ActivePlayer.GetMaxEnergy();
		var prevSatiation = LevelData.ActivePlayer.GetMaxSatiation();

		if (LevelData.ActivePlayer.PersistentData.Talents > 0)
		{
			--LevelData.ActivePlayer.PersistentData.Talents;
			++LevelData.ActivePlayer.PersistentData.Speed;
		}

		if (LevelData.ActivePlayer.PersistentData.Talents <= 0)
		{
			HideTalents();
		}
		
		LevelData.ActivePlayer.PersistentData.Health += LevelData.ActivePlayer.GetMaxHealth() - prevHealth;
		LevelData.ActivePlayer.PersistentData.Energy += LevelData.ActivePlayer.GetMaxEnergy() - prevEnergy;
		LevelData.ActivePlayer.PersistentData.Satiation += LevelData.ActivePlayer.GetMaxSatiation() - prevSatiation;
		
		UpdateCharacteristics();
	}
	public void AddMagic()
	{
		// Same as AddStrength, but raises magic.
		var prevHealth = LevelData.ActivePlayer.GetMaxHealth();
		var prevEnergy = LevelData.ActivePlayer.GetMaxEnergy();
		var prevSatiation = LevelData.ActivePlayer.GetMaxSatiation();

		if (LevelData.ActivePlayer.PersistentData.Talents > 0)
		{
			--LevelData.ActivePlayer.PersistentData.Talents;
			++LevelData.ActivePlayer.PersistentData.Magic;
		}

		if (LevelData.ActivePlayer.PersistentData.Talents <= 0)
		{
			HideTalents();
		}
		
		LevelData.ActivePlayer.PersistentData.Health += LevelData.ActivePlayer.GetMaxHealth() - prevHealth;
		LevelData.ActivePlayer.PersistentData.Energy += LevelData.ActivePlayer.GetMaxEnergy() - prevEnergy;
		LevelData.ActivePlayer.PersistentData.Satiation += LevelData.ActivePlayer.GetMaxSatiation() - prevSatiation;
		
		UpdateCharacteristics();
	}

	public void AddCharisma()
	{
		// Same as AddStrength, but raises charisma.
		var prevHealth = LevelData.ActivePlayer.GetMaxHealth();
		var prevEnergy = LevelData.ActivePlayer.GetMaxEnergy();
		var prevSatiation = LevelData.ActivePlayer.GetMaxSatiation();

		if (LevelData.ActivePlayer.PersistentData.Talents > 0)
		{
			--LevelData.ActivePlayer.PersistentData.Talents;
			++LevelData.ActivePlayer.PersistentData.Charisma;
		}

		if (LevelData.ActivePlayer.PersistentData.Talents <= 0)
		{
			HideTalents();
		}
		
		LevelData.ActivePlayer.PersistentData.Health += LevelData.ActivePlayer.GetMaxHealth() - prevHealth;
		LevelData.ActivePlayer.PersistentData.Energy += LevelData.ActivePlayer.GetMaxEnergy() - prevEnergy;
		LevelData.ActivePlayer.PersistentData.Satiation += LevelData.ActivePlayer.GetMaxSatiation() - prevSatiation;
		
		UpdateCharacteristics();
	}

	public bool ShouldShowDropIcon()
	{
		// True only in inventory mode while an item of the active player is being dragged.
		return Mode == InventoryMode.Inventory && _selectedItem && _dragAndDropConfirmed &&
			_selectedItem.PersistentData.OwnerId == LevelData.ActivePlayer.UniqueObjectId;
	}
}
