/*
 * Drives the in-game map screen: a floor view built from one tile per stored map square, and a
 * world view built from one sector per available level, each a child canvas under a scroller that
 * is panned and zoomed. OnEnable rebuilds the map through UpdateMap, whose coroutine runs on
 * LevelData, spreads tile creation over frames and, after a floor change, restores the saved view.
 * ManualUpdate is registered once with LevelData.ManualUpdateReceivers and turns pinch, drag,
 * wheel and release input into scaling, panning, note moves and note deletion. DoDraggableAction
 * handles taps on the group marker, which start a level transfer or in-level fast travel after a
 * chain of checks and a path search, and taps on the add-note marker, which open the text input.
 * Notes are kept as persistent data either in the floor bundle or in the global world map list,
 * matching the canvas they are parented to.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;


[AddComponentMenu("Seven Mages/Internal/Map", 1)]
public class Map : LevelDataDependent
{
	/// <summary>
	/// Tile prefab, loaded lazily from Resources in CheckDependencies and instantiated once per
	/// drawn square.
	/// </summary>
	private GameObject _squarePrefab;
	/// <summary>
	/// Floor data for CurrentLevelName and CurrentFloorNumber, fetched again on each rebuild; its
	/// Notes list receives floor notes that are added or deleted while not in world mode.
	/// </summary>
	private SerializableMapSquare.MapBundle _mapBundle;

	public Sprite SquareBackground;
	public Sprite PlayerArrow;
	public Sprite PlayerCross;
	/// <summary>
	/// Icons chosen per square during a rebuild: the middle icon comes from live state or the
	/// stored Middle type, and the edge icons come from door or wall values.
	/// </summary>
	public Sprite TeleportIcon, ObstructionIcon, PlatformIcon, WaterIcon, TrapdoorIcon, StairsIcon, ElevatorIcon, WallIcon, DoorIcon, PlayerPointIcon;

	private RectTransform _rectTransform;
	[HideInInspector] public RectTransform Scroller;
	[HideInInspector] public RectTransform SquaresCanvas;
	[HideInInspector] public RectTransform WorldCanvas;
	[HideInInspector] public List<MapDraggable> Draggables = new List<MapDraggable>();

	/// <summary>
	/// Pointer state for a single-finger or mouse drag; it is set on button down and cleared on
	/// release or when a pinch ends.
	/// </summary>
	private bool _pointerDown = false;
	private bool _pointerPositionConfirmed = false;
	/// <summary>
	/// Screen position where the current press began; drag distance and pan offset are measured
	/// from it.
	/// </summary>
	private Vector3 _pointerDownPosition;
	/// <summary>
	/// Anchored position of the dragged canvas or draggable at press time; the pointer delta is
	/// added to it.
	/// </summary>
	private Vector3 _originalDragPosition;

	private bool _multitouchDown = false;
	/// <summary>
	/// Finger distance and canvas scale captured on the first pinch frame; later frames scale in
	/// proportion to them.
	/// </summary>
	private float _originalPinchScale, _originalPinchDistance;

	/// <summary>
	/// Minimum pointer travel before a press counts as a drag, at first a twentieth of screen
	/// height (54 pixels at 1080); replaced by LevelData.GlobalDragThreshold after a rebuild when
	/// an EventSystem exists.
	/// </summary>
	private float _dragThreshold = (Screen.height) / 20f;

	/// <summary>
	/// Set by ShowHigherFloor and ShowLowerFloor so the next rebuild reapplies _savedScaleFactor
	/// and _savedPosition to the floor canvas, then cleared.
	/// </summary>
	private bool _loadScaleAndPosition;
	/// <summary>
	/// Floor scale at which one tile fills a fifteenth of screen height, computed when the player's
	/// square is drawn; a fifth of it is the lower zoom limit.
	/// </summary>
	private float _defaultScaleFactor = 1f;
	private float _savedScaleFactor = 1f;
	private Vector3 _savedPosition = Vector3.zero;

	/// <summary>
	/// SelectedDraggable is the draggable currently pressed; _lastSelectedDraggable keeps the one
	/// last acted on, and a release over the delete area deletes it.
	/// </summary>
	[HideInInspector] public MapDraggable SelectedDraggable;
	[HideInInspector] public MapDraggable _lastSelectedDraggable;
	/// <summary>
	/// Pointer position in the active canvas's local units, taken at the last draggable action; new
	/// notes are placed there.
	/// </summary>
	private Vector3 _lastDraggablePosition;

	/// <summary>
	/// Path search buffer reused by fast travel and by teleport reachability checks.
	/// </summary>
	private PathMap _pathMap;

	[HideInInspector] public MapInput MapInput;

	public Text Title;
	public RectTransform Upstairs, Downstairs, Switch;

	public DeleteArea DeleteArea;
	public RectTransform DeletePC, EditPC;
	/// <summary>
	/// Note whose edit and delete buttons are shown; EditFocusedNote, DeleteFocusedNote and
	/// UpdateFocusedNote act on it.
	/// </summary>
	[HideInInspector] public MapDraggable FocusedDraggable;
	/// <summary>
	/// True while the pointer is over the delete area; checked on release.
	/// </summary>
	[HideInInspector] public bool HoveringDelete;

	[HideInInspector] public string CurrentLevelName;
	[HideInInspector] public int CurrentFloorNumber;

	public List<SectorStructure> SectorStructures = new List<SectorStructure>();
  
	/// <summary>
	/// True when the world view is shown; it decides which canvas receives input, scaling and new
	/// notes.
	/// </summary>
	[HideInInspector] public bool WorldMode;
	[HideInInspector] public List<MapWorldSector> WorldSectors;

	[HideInInspector] public MapWorldSector SelectedSector;
	[HideInInspector] public MapSquare SelectedSquare;
  /// <summary>
  /// Tile lookup indexed by grid X and Z; its 200 by 100 size matches the -100 and -50 offsets used
  /// to place tiles.
  /// </summary>
  private MapSquare[, ] _mapSquares = new MapSquare[200, 100];

	/// <summary>
	/// Blocks holding living, non-hidden players, rebuilt each time so most squares skip the
	/// per-player scan.
	/// </summary>
	private HashSet<BuildingBlock> _playerBlocks;

	/// <summary>
	/// Progress bar shown while tiles are built over several frames.
	/// </summary>
	private RectTransform LoadingGraph;

	/// <summary>
	/// False when the input was opened for a new note, true when it was opened to edit the focused
	/// note.
	/// </summary>
	[HideInInspector] public bool Editing = false;

	public override void OnEnable()
	{
		base.OnEnable();
		// Starts the asynchronous rebuild first; the layout below runs in this same frame while
		// the rebuild waits for the end of the frame.
		UpdateMap();
		_pointerDownPosition = Vector3.zero;
		_pointerPositionConfirmed = false;
		_pointerDown = false;
		_multitouchDown = false;
    // Forcing world mode and then toggling it means the map always opens on the floor view.
    WorldMode = true;
    SwitchMaps();

		MapInput.gameObject.SetActive(false);
		DeleteArea.gameObject.SetActive(false);

		// These values fall below the lower limit, so both canvases are clamped to the lowest zoom
		// until ResetNow applies the default scale.
		ScaleMap(-2f, false);
		ScaleMap(-3f, true);

		// Buttons and the title are parked off screen with zero size until ResetNow lays them out,
		// once immediately and again at the end of the frame.
		Upstairs.sizeDelta = new Vector2(0, 0);
		Upstairs.anchoredPosition3D = new Vector3(int.MaxValue, -int.MaxValue, 0);
		Downstairs.sizeDelta = new Vector2(0, 0);
		Downstairs.anchoredPosition3D = new Vector3(int.MaxValue, -int.MaxValue, 0);
		Switch.sizeDelta = new Vector2(0, 0);
		Switch.anchoredPosition3D = new Vector3(-int.MaxValue, -int.MaxValue, 0);
		Switch.gameObject.SetActive(LevelData.WorldMapUnlocked);

		Title.rectTransform.anchoredPosition3D = new Vector3(0, -int.MaxValue, 0);
    
    ResetNow();
		StartCoroutine(ResetLater());

		// Registers for manual updates only once, however often the component is enabled.
		if (!ManualUpdateReceiverAdded)
		{
			ManualUpdateReceiverAdded = true;
			LevelData.ManualUpdateReceivers.Add(this);
		}
	}

	public IEnumerator ResetLater()
	{
		yield return new WaitForEndOfFrame();
		ResetNow();
	}

  /// <summary>
  /// Centres the world canvas on its parent, restores default zoom on both canvases, sizes and
  /// places the floor and switch buttons from LevelData.ButtonSize, and clears the selection. With
  /// ButtonSize 100, Upstairs sits at (-20, 20) and Downstairs at (-140, 20), leaving a 20 unit gap
  /// between them.
  /// </summary>
  private void ResetNow()
	{
		WorldCanvas.anchorMax = new Vector2(0.5f, 0.5f);
		WorldCanvas.anchorMin = new Vector2(0.5f, 0.5f);
		WorldCanvas.sizeDelta = Vector2.zero;
		WorldCanvas.anchoredPosition3D = Vector3.zero;

		ScaleMap(_defaultScaleFactor, false);
		ScaleMap(_defaultScaleFactor, true);

		Upstairs.sizeDelta = new Vector2(LevelData.ButtonSize, LevelData.ButtonSize);
		Upstairs.anchoredPosition3D = new Vector3(-LevelData.ButtonSize / 5f, LevelData.ButtonSize / 5f, 0);
		Downstairs.sizeDelta = new Vector2(LevelData.ButtonSize, LevelData.ButtonSize);
		Downstairs.anchoredPosition3D = new Vector3(-LevelData.ButtonSize * 1.4f, LevelData.ButtonSize / 5f, 0);
		Switch.sizeDelta = new Vector2(LevelData.ButtonSize, LevelData.ButtonSize);
		Switch.anchoredPosition3D = new Vector3(LevelData.ButtonSize / 5f, LevelData.ButtonSize / 5f, 0);

		Title.rectTransform.anchoredPosition3D = new Vector3(0, -LevelData.ButtonSize / 10f, 0);
		// A twentieth of screen height, for example 54 at 1080.
		Title.fontSize = Mathf.RoundToInt(Screen.height / 20f);

    SelectedSector = null;
    SelectedSquare = null;
    
    if (DeletePC)
		{
			DeletePC.gameObject.SetActive(false);
			// The note edit and delete buttons are square, with sides of 6% of screen height.
			DeletePC.sizeDelta = new Vector2(Screen.height * 0.06f, Screen.height * 0.06f);
		}

		if (EditPC)
		{
			EditPC.gameObject.SetActive(false);
			EditPC.sizeDelta = new Vector2(Screen.height * 0.06f, Screen.height * 0.06f);
		}
	}

	/// <summary>
	/// Resolves the prefab and child transforms by name only when they are unset, so it can run
	/// before every rebuild. Scroller must be found before SquaresCanvas and WorldCanvas, which are
	/// looked up under it.
	/// </summary>
	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (_squarePrefab == null)
		{
			_squarePrefab = (GameObject)Resources.Load("map_square");
		}

		if (_rectTransform == null)
		{
			_rectTransform = GetComponent<RectTransform>();
		}

		if (MapInput == null)
		{
			MapInput = _rectTransform.FindChild("Input").GetComponent<MapInput>();
		}

		if (Scroller == null)
		{
			Scroller = _rectTransform.FindChild("Scroller").GetComponent<RectTransform>();
		}

		if (SquaresCanvas == null)
		{
			SquaresCanvas = Scroller.FindChild("Squares").GetComponent<RectTransform>();
		}

		if(WorldCanvas == null)
		{
			WorldCanvas = Scroller.FindChild("World").GetComponent<RectTransform>();
		}

		if (LoadingGraph == null)
		{
			LoadingGraph = _rectTransform.FindChild("Graph").GetComponent<RectTransform>();
		}
	}

	/// <summary>
	/// Per-frame input handling. Two or more touches pinch-zoom the active canvas unless the note
	/// input is open. Otherwise a press records its origin, movement past _dragThreshold pans the
	/// canvas or moves the selected draggable, and a release may delete a note over the delete
	/// area. The mouse wheel zooms in every case.
	/// </summary>
	public override void ManualUpdate()
	{
		base.ManualUpdate();

		if (Input.touchCount >= 2)
		{
			if (!MapInput.gameObject.activeSelf)
			{
				if (!_multitouchDown)
				{
					// The first pinch frame captures the reference distance and scale. For
					// example, a start distance of 200 at scale 0.5 that later grows to 300 gives
					// 0.75 before clamping.
					_originalPinchDistance = Vector3.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
					_originalPinchScale = WorldMode ? WorldCanvas.localScale.x : SquaresCanvas.localScale.x;
					_multitouchDown = true;

				}
				else
				{
					float pinchDistance = Vector3.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
					ScaleMap(_originalPinchScale * (pinchDistance / _originalPinchDistance), WorldMode);
				}
			}
		}
		else
		{
			// Ending a pinch also cancels the press, so the remaining finger needs a new press
			// before it can drag.
			if (_multitouchDown)
			{
				_multitouchDown = false;
				_pointerDown = false;
			}

			if (Input.GetMouseButton(0) && _pointerDown)
			{
				// The first touch takes priority over the mouse position.
				Vector3 currentPosition = Input.touchCount >= 1 ? (Vector3)Input.GetTouch(0).position : Input.mousePosition;

				if (!_pointerPositionConfirmed)
				{
					_pointerDownPosition = currentPosition;
				}
				_pointerPositionConfirmed = _pointerDownPosition != Vector3.zero;
				float distance = Vector3.Distance(currentPosition, _pointerDownPosition);

				if (distance > _dragThreshold)
				{
					HideNoteButtons();

					if (SelectedDraggable == null)
					{
            if (WorldMode)
            {
              WorldCanvas.anchoredPosition3D = _originalDragPosition + currentPosition - _pointerDownPosition;
            }
            else
            {
              SquaresCanvas.anchoredPosition3D = _originalDragPosition + currentPosition - _pointerDownPosition;
            }
					}
					else
					{
						// Group and add-note markers follow the pointer in screen units, and their
						// positions are not stored.
						if (SelectedDraggable.PersistentData.Type == MapDraggable.DraggableType.Group || SelectedDraggable.PersistentData.Type == MapDraggable.DraggableType.AddNote)
						{
							SelectedDraggable.rectTransform.anchoredPosition3D = _originalDragPosition + currentPosition - _pointerDownPosition;
						}
						else
						{
							// On mobile, the delete area appears while a note is dragged.
							if (LevelData.IsMobile())
							{
								DeleteArea.gameObject.SetActive(true);
							}

							if (WorldMode)
							{
                // Dividing by the canvas scale turns screen movement into the local units of the
                // scaled canvas the note belongs to; the result is stored as the note's
                // ManualPosition. At scale 0.5, a 100 pixel drag moves the note 200 units.
                SelectedDraggable.rectTransform.anchoredPosition3D = _originalDragPosition + ((currentPosition - _pointerDownPosition) / WorldCanvas.localScale.x);
                SelectedDraggable.PersistentData.ManualPosition = SelectedDraggable.rectTransform.anchoredPosition3D;
              }
							else
							{
                SelectedDraggable.rectTransform.anchoredPosition3D = _originalDragPosition + ((currentPosition - _pointerDownPosition) / SquaresCanvas.localScale.x);
                SelectedDraggable.PersistentData.ManualPosition = SelectedDraggable.rectTransform.anchoredPosition3D;
              }
						}
					}
				}
			}

			if (Input.GetMouseButtonUp(0) && _pointerDown)
			{
				// A release while a second finger is still down keeps the press active.
				if (Input.touchCount <= 1)
				{
					_pointerDown = false;
				}

				// Only notes can be deleted by dropping them on the delete area.
				if (HoveringDelete && _lastSelectedDraggable)
				{
					if(_lastSelectedDraggable.PersistentData.Type != MapDraggable.DraggableType.Group && _lastSelectedDraggable.PersistentData.Type != MapDraggable.DraggableType.AddNote)
					{
						DeleteNote(_lastSelectedDraggable);
					}
				}

				DeleteArea.gameObject.SetActive(false);
			}

			// New presses are ignored during a pinch and while the note text input is open.
			if (Input.GetMouseButtonDown(0) && !_pointerDown && !_multitouchDown && !MapInput.gameObject.activeSelf)
			{
				_pointerDown = true;
				
        _pointerDownPosition = Input.touchCount >= 1 ? (Vector3)Input.GetTouch(0).position : Input.mousePosition;
				_pointerPositionConfirmed = Mathf.Abs(_pointerDownPosition.x) + Mathf.Abs(_pointerDownPosition.y) >= 0;
				if (_pointerPositionConfirmed)
				{
					// The drag origin is the panned canvas when nothing is selected, otherwise the
					// selected draggable itself.
					if (SelectedDraggable == null)
          {
            _originalDragPosition = WorldMode ? WorldCanvas.anchoredPosition3D : SquaresCanvas.anchoredPosition3D;
					}
					else
					{
						_originalDragPosition = SelectedDraggable.rectTransform.anchoredPosition3D;
					}
				}
			}
		}
		
		// The wheel delta is rounded to whole clicks; Zoom ignores it in world mode.
		int scroll = Mathf.RoundToInt(Input.mouseScrollDelta.y);
		if(scroll != 0)
		{
			Zoom(scroll);
		}
	}

	/// <summary>
	/// Removes the note's data from the list for the current view, either the world notes or the
	/// floor bundle, and destroys its object. HideNoteButtons first returns the edit and delete
	/// buttons to the map root, unless a note is selected.
	/// </summary>
	private void DeleteNote(MapDraggable draggable)
	{
		HideNoteButtons();
		if(WorldMode)
		{
			if(GlobalData.Instance.WorldMap.Notes.Contains(draggable.PersistentData))
			{
				GlobalData.Instance.WorldMap.Notes.Remove(draggable.PersistentData);
			}
		}
		else
		{
			if(_mapBundle.Notes.Contains(draggable.PersistentData))
			{
				_mapBundle.Notes.Remove(draggable.PersistentData);
			}
		}
		Destroy(draggable.gameObject);
	}

	/// <summary>
	/// Sets a canvas's uniform scale while keeping the same content point at its anchor: the
	/// position is converted to unscaled units and then scaled again. For example, position (100,
	/// 0) at scale 0.5 is 200 unscaled, so scale 1 gives (200, 0).
	/// </summary>
	private void ScaleMap(float newScale, bool isWorld)
	{
		HideNoteButtons();
		// Clamped to between a fifth of _defaultScaleFactor and 1; if that fifth is above 1, the
		// lower bound wins.
		newScale = Mathf.Max(_defaultScaleFactor / 5f, Mathf.Min(1, newScale));
    if(isWorld)
    {
      Vector3 oldPosition = WorldCanvas.anchoredPosition3D / WorldCanvas.localScale.x;
      WorldCanvas.localScale = new Vector3(newScale, newScale, newScale);
      WorldCanvas.anchoredPosition3D = oldPosition * WorldCanvas.localScale.x;
    }
    else
    {
      Vector3 oldPosition = SquaresCanvas.anchoredPosition3D / SquaresCanvas.localScale.x;
      SquaresCanvas.localScale = new Vector3(newScale, newScale, newScale);
      SquaresCanvas.anchoredPosition3D = oldPosition * SquaresCanvas.localScale.x;
    }
	}

	/// <summary>
	/// Whether the displayed level is the loaded scene; only then are live blocks, players and fast
	/// travel consulted.
	/// </summary>
	public bool InCurrentLevel()
	{
		return CurrentLevelName == Application.loadedLevelName;
	}
	
	/// <summary>
	/// Runs the rebuild as a coroutine on LevelData rather than on this component, so its lifetime
	/// follows LevelData; nothing runs when LevelData or its group controls are missing.
	/// </summary>
	public void UpdateMap()
	{
		CheckDependencies();

		if(LevelData == null || LevelData.GroupControls == null)
		{
			return;
		}

		LevelData.StartCoroutine(ActuallyUpdateMap());
	}

  /// <summary>
  /// Rebuilds both views. It fetches the floor bundle, clears old objects, sorts squares nearest
  /// the player first and creates a tile with icons for each square, yielding a frame after every
  /// 225 tiles and stopping once the map is no longer shown. It then builds the world view, reloads
  /// notes, applies the default world scale and restores any saved floor view.
  /// </summary>
  IEnumerator ActuallyUpdateMap()
  {
    bool forcedUpdate = true;

    // Number of tiles created before the first yield; later batches are the same size.
    int displayedAtStart = 225;
    
    // The player's block is null outside the loaded level, so there is then no sorting, centring
    // or live icon.
    BuildingBlock myBlock = InCurrentLevel() ? LevelData.GetBlockByCoordinates(LevelData.ActivePlayer.GetRealPosition()) : null;
    _mapBundle = LevelData.GetFloorMap(CurrentLevelName, CurrentFloorNumber);
    
    if (_mapBundle == null || _mapBundle.FloorMap == null)
    {
      yield break;
    }
    
    // Number of tiles built after the first batch; the progress bar divides by it.
    int loadingCount = _mapBundle.FloorMap.Count - displayedAtStart;

    if (LoadingGraph)
    {
      LoadingGraph.gameObject.SetActive(true);
      // Starts the bar at zero progress; each tile then moves its right offset toward zero.
      LoadingGraph.offsetMax = new Vector2(-Screen.width, -Screen.height * 0.99f);
      LoadingGraph.anchoredPosition3D = new Vector3(LoadingGraph.anchoredPosition3D.x, LoadingGraph.anchoredPosition3D.y, 0);
    }

    if(forcedUpdate)
    {
      Title.text = LevelData.GetFloorName(CurrentLevelName, CurrentFloorNumber, LevelData.GetAdjustedFloor(CurrentLevelName, CurrentFloorNumber), Environment.NewLine);
    }

    yield return new WaitForEndOfFrame();

    if (forcedUpdate)
    {
      ClearSquares();
    }
    else
    {
      for (int x = 0; x < _mapSquares.GetLength(0); x++)
      {
        for(int z = 0; z < _mapSquares.GetLength(1); z++)
        {
          MapSquare square = _mapSquares[x, z];
          if (square == null)
          {
            continue;
          }
          square.gameObject.SetActive(false);
        }
      }
    }
    yield return new WaitForEndOfFrame();

    _playerBlocks = new HashSet<BuildingBlock>();
    // Dead, missing or hidden players are left out.
    for (int p = 0; p < LevelData.Players.Count; p++)
    {
      PlayerCharacter player = LevelData.Players[p];
      if(!player || player.GetHealth() <= 0 || player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Hidden)
      {
        continue;
      }

      BuildingBlock playerBlock = LevelData.GetBlockByCoordinates(player.GetRealPosition());
      if(!_playerBlocks.Contains(playerBlock))
      {
        _playerBlocks.Add(playerBlock);
      }
    }

    if(myBlock)
    {
      // Sorting by Manhattan grid distance from the player builds nearby tiles first. For example,
      // with the player at (10, 5), a square at (12, 4) has key 3. Null entries compare as equal.
      _mapBundle.FloorMap.Sort(delegate(SerializableMapSquare c1, SerializableMapSquare c2)
      {
        if(c1 == null || c2 == null) return 0;
        int x1 = Mathf.Abs(c1.GridX - myBlock.GridX) + Mathf.Abs(c1.GridZ - myBlock.GridZ);
        int x2 = Mathf.Abs(c2.GridX - myBlock.GridX) + Mathf.Abs(c2.GridZ - myBlock.GridZ);
        return x1.CompareTo(x2);
      });
    }

    for (int i = 0; i < _mapBundle.FloorMap.Count; i++)
    {
      // Every 225 tiles after the first batch, the coroutine yields a frame and aborts if
      // LevelData.MapShown has become false.
      if (i >= displayedAtStart && i % displayedAtStart == 0)
      {
        if (!LevelData.MapShown)
        {
          yield break;
        }
        System.GC.Collect();
        yield return new WaitForEndOfFrame();
      }

      // Negative during the first batch, so the bar stays empty. For example, 725 squares leave
      // 500 to load, and i = 475 is halfway.
      float progress = (float)(i - displayedAtStart) / (float)loadingCount;
      if(LoadingGraph)
      {
        LoadingGraph.offsetMax = new Vector2(-Screen.width * (1f - progress), -Screen.height * 0.99f);
      }

      SerializableMapSquare serializableBlock = _mapBundle.FloorMap[i];

      if(serializableBlock == null)
      {
        continue;
      }

      Sprite middleSprite = null;
      Quaternion middleRotation = Quaternion.identity;

      Sprite northSprite = null;
      Sprite southSprite = null;
      Sprite westSprite = null;
      Sprite eastSprite = null;

      // Live block data exists only for the loaded level; its walking obstruction takes precedence
      // over the stored middle icon.
      BuildingBlock block = InCurrentLevel() ? LevelData.GetBlockByAnchor(serializableBlock.FloorNumber, serializableBlock.GridX, serializableBlock.GridZ) : null;
			EnvironmentItem obstruction = block == null ? null : block.GetObstruction(new BuildingBlock.ObstructionRequest() { Requester = this, WalkingObstructions = true});

			PlayerCharacter blockPlayer = null;
			// The set check avoids scanning every player for every square.
			if(block && _playerBlocks.Contains(block))
			{
				for(int p = 0; p < LevelData.Players.Count; p++)
				{
					PlayerCharacter player = LevelData.Players[p];
					if(player.SharesBlockWith(block))
					{
						blockPlayer = player;
						break;
					}
				}
			}

			if(blockPlayer)
			{
        // World yaw is rounded to the nearest 90 degrees, normalised into 0 to 359, then mapped to
        // a UI Z rotation that turns the opposite way: 90 becomes 270 and 270 becomes 90. For
        // example, a yaw of 350 rounds to 360, which wraps to 0.
        middleSprite = PlayerArrow;
        float yAngle = blockPlayer.GetRealRotation().eulerAngles.y;
        yAngle = Mathf.RoundToInt(yAngle / 90f) * 90f;
        if (yAngle < 0)
        {
          yAngle = yAngle % 360 + 360;
        }
        yAngle = yAngle % 360;

        var targetAngle = 0f;

        if ( yAngle < 45 )
        {
          targetAngle = 0;
        }
        else if ( yAngle < 135 )
        {
          targetAngle = 270f;
        }
        else if ( yAngle < 225 )
        {
          targetAngle = 180f;
        }
        else
        {
          targetAngle = 90f;
        }

        middleRotation = Quaternion.Euler(0, 0, targetAngle);
			}
			else if(obstruction)
			{
				// A character on the square leaves the middle empty; other obstructions show the
				// generic icon.
				if(!(obstruction is Character))
				{
					middleSprite = ObstructionIcon;
				}
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Abyss)
			{
				middleSprite = null;
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Generic)
			{
        middleSprite = ObstructionIcon;
      }
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Platform)
			{
				middleSprite = PlatformIcon;
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Water)
			{
				middleSprite = WaterIcon;
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Trapdoor)
			{
				middleSprite = TrapdoorIcon;
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Stairs)
			{
				middleSprite = StairsIcon;
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Elevator)
			{
				middleSprite = ElevatorIcon;
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Teleport)
			{
				middleSprite = TeleportIcon;
			}
			else if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.PlayerPoint)
			{
				middleSprite = PlayerPointIcon;
			}
			else
			{
				middleSprite = null;
			}

			// Each edge shows a door or wall icon, or nothing for any other value.
			if(serializableBlock.North == SerializableMapSquare.ObstructionType.Door)
			{
				northSprite = DoorIcon;
			}
			else if(serializableBlock.North == SerializableMapSquare.ObstructionType.Wall)
			{
				northSprite = WallIcon;
			}
			
			if(serializableBlock.South == SerializableMapSquare.ObstructionType.Door)
			{
				southSprite = DoorIcon;
			}
			else if(serializableBlock.South == SerializableMapSquare.ObstructionType.Wall)
			{
				southSprite = WallIcon;
			}
			
			if(serializableBlock.West == SerializableMapSquare.ObstructionType.Door)
			{
				westSprite = DoorIcon;
			}
			else if(serializableBlock.West == SerializableMapSquare.ObstructionType.Wall)
			{
				westSprite = WallIcon;
			}
			
			if(serializableBlock.East == SerializableMapSquare.ObstructionType.Door)
			{
				eastSprite = DoorIcon;
			}
			else if(serializableBlock.East == SerializableMapSquare.ObstructionType.Wall)
			{
				eastSprite = WallIcon;
			}

			// Abyss squares with nothing to draw get no tile at all.
			if(serializableBlock.Middle == SerializableMapSquare.ObstructionType.Abyss && !middleSprite && !northSprite && !southSprite && !westSprite && !eastSprite)
			{
				continue;
			}

      MapSquare currentSquare = forcedUpdate ? null : _mapSquares[serializableBlock.GridX, serializableBlock.GridZ];
      if (currentSquare == null)
			{
				GameObject mapBlock = (GameObject)UnityEngine.Object.Instantiate(_squarePrefab);
				mapBlock.transform.SetParent(SquaresCanvas.transform);

				MapSquare square = mapBlock.GetComponent<MapSquare>();
				
				// Grid coordinates are offset by 100 and 50, so tile (100, 50) sits at the canvas
				// origin. For example, GridX 103 with 64-unit tiles gives x = 192.
				float squareX = (-100 + serializableBlock.GridX) * square.Square.rectTransform.sizeDelta.x;
				float squareY = (-50 + serializableBlock.GridZ) * square.Square.rectTransform.sizeDelta.y;
				
				square.Square.rectTransform.localScale = new Vector3(1, 1, 1);
				square.Square.rectTransform.anchoredPosition3D = new Vector3(squareX, squareY, 0);
				square.Square.rectTransform.pivot = new Vector2(0.5f, 0.5f);
				// Abyss squares that do get a tile have an empty background, so only their icons
				// show.
				square.Square.sprite = serializableBlock.Middle == SerializableMapSquare.ObstructionType.Abyss ? LevelData.EmptySprite : SquareBackground;

				square.CheckDependencies();
				
				currentSquare = square;
			}

			_mapSquares[serializableBlock.GridX, serializableBlock.GridZ] = currentSquare;

			currentSquare.gameObject.SetActive(true);
			currentSquare.AssignedBlock = serializableBlock;
			currentSquare.SwitchColor(false);

			// On the player's square, the floor canvas is shifted so this tile lands at the
			// anchor, and the default scale is set so a tile is a fifteenth of screen height. For
			// example, 1080 / 15 = 72 over a 64-unit tile gives 1.125, which ScaleMap clamps to 1.
			if (myBlock != null && myBlock == block)
			{
				SquaresCanvas.anchoredPosition3D = -currentSquare.Square.rectTransform.anchoredPosition3D * SquaresCanvas.localScale.x;
				_originalDragPosition = SquaresCanvas.anchoredPosition3D;

				_defaultScaleFactor = Screen.height / 15f / currentSquare.Square.rectTransform.sizeDelta.y;
				ScaleMap(_defaultScaleFactor, false);
			}

			currentSquare.Middle.rectTransform.rotation = middleRotation;
			// Unity objects convert to bool, so each image is active only when it has a sprite;
			// the empty sprite fills the unused ones.
			currentSquare.Middle.gameObject.SetActive(middleSprite);
			currentSquare.Middle.sprite = middleSprite ? middleSprite : LevelData.EmptySprite;
			
			currentSquare.North.gameObject.SetActive(northSprite);
			currentSquare.North.sprite = northSprite ? northSprite : LevelData.EmptySprite;
			currentSquare.South.gameObject.SetActive(southSprite);
			currentSquare.South.sprite = southSprite ? southSprite : LevelData.EmptySprite;
			currentSquare.West.gameObject.SetActive(westSprite);
			currentSquare.West.sprite = westSprite ? westSprite : LevelData.EmptySprite;
			currentSquare.East.gameObject.SetActive(eastSprite);
			currentSquare.East.sprite = eastSprite ? eastSprite : LevelData.EmptySprite;

      currentSquare.DestroyInactive();
		}

		yield return new WaitForEndOfFrame();
		System.GC.Collect();
		
		if(LoadingGraph)
		{
			LoadingGraph.gameObject.SetActive(false);
		}

    WorldCanvas.anchoredPosition3D = Vector3.zero;

    // Screen height divided by the unclamped default scale; it sizes the island and the world
    // sectors.
    float fullHeight = Screen.height / _defaultScaleFactor;
    if (forcedUpdate)
    {
      Image islandPrefab = Resources.Load<Image>("map_island_background");
      Image islandInstance = Instantiate(islandPrefab);
      islandInstance.rectTransform.SetParent(WorldCanvas);
      islandInstance.rectTransform.anchoredPosition3D = Vector3.zero;
      islandInstance.rectTransform.localScale = Vector3.one;
      // The island background keeps a 2730:1536 width-to-height ratio at fullHeight; for example,
      // a fullHeight of 1536 gives a width of 2730.
      islandInstance.rectTransform.sizeDelta = new Vector2((fullHeight * 2730 / 1536), fullHeight);

      List<string> mappedLevels = new List<string>();

      GameObject sectorPrefab = Resources.Load<GameObject>("map_world_sector");
      // Only available levels with a SectorStructure of the same name, ignoring case, get a
      // sector; their names are collected for the labels.
      for (int i = 0; i < GlobalData.Instance.AvailableLevels.Count; i++)
      {
        string levelName = GlobalData.Instance.AvailableLevels[i];
        SectorStructure sectorStructure = FindSectorStructure(levelName);
        if (sectorStructure == null)
        {
          continue;
        }
        GameObject sectorInstance = Instantiate(sectorPrefab);
        MapWorldSector worldSector = sectorInstance.GetComponent<MapWorldSector>();
        RectTransform sectorRectTransform = sectorInstance.GetComponent<RectTransform>();
        sectorRectTransform.SetParent(WorldCanvas);
        sectorRectTransform.anchoredPosition3D = Vector3.zero;
        sectorRectTransform.localScale = Vector3.one;
        sectorInstance.name = levelName;
        worldSector.LevelName = levelName;
        worldSector.OnEnable();
        worldSector.MaskImage.sprite = sectorStructure.Mask;
        worldSector.ChildButton.Image.sprite = sectorStructure.Icon;

        mappedLevels.Add(levelName);
      }

      Text labelPrefab = Resources.Load<Text>("map_world_label");
      for(int i = 0; i < mappedLevels.Count; i++)
      {
        string levelName = mappedLevels[i];
        Text sectorLabel = Instantiate(labelPrefab);
        // Label text is looked up under "level_name_" plus the lower-cased level name, and its
        // position comes from SheetValuesInterpreter.
        sectorLabel.text = LevelData.GetText("level_name_" + levelName.ToLower());
        sectorLabel.name = levelName + " label";
        sectorLabel.rectTransform.SetParent(WorldCanvas);
        sectorLabel.rectTransform.anchoredPosition3D = LevelData.SheetValuesInterpreter.GetLabelAnchoredPosition(levelName.ToLower());
        sectorLabel.rectTransform.localScale = Vector3.one * 5;
      }
    }

    for(int i = 0; i < WorldSectors.Count; i++)
    {
      MapWorldSector sector = WorldSectors[i];
      sector.GetComponent<RectTransform>().sizeDelta = new Vector2(0, fullHeight);
    }

		if(forcedUpdate)
		{
			// Only Note entries are drawn: the floor bundle's notes go on the floor canvas and the
			// global ones on the world canvas.
			if(_mapBundle.Notes != null)
			{
				for(int i = 0; i < _mapBundle.Notes.Count; i++)
				{
					MapDraggable.PersistentDraggableData potentialNote = _mapBundle.Notes[i];
					if(potentialNote.Type == MapDraggable.DraggableType.Note)
					{
						AddNote(potentialNote, false);
					}
				}
			}
			
			if (GlobalData.Instance.WorldMap.Notes != null)
			{
				for(int i = 0; i < GlobalData.Instance.WorldMap.Notes.Count; i++)
				{
          MapDraggable.PersistentDraggableData potentialNote = GlobalData.Instance.WorldMap.Notes[i];
					if(potentialNote.Type == MapDraggable.DraggableType.Note)
					{
						AddNote(potentialNote, true);
					}
				}
			}
		}

		ScaleMap(_defaultScaleFactor, true);

		// Refreshes draggable interactivity now and again after layout at the end of the frame.
		LevelData.StartCoroutine(UpdateInteractibilityLater());

		if(EventSystem.current)
		{
			_dragThreshold = global::LevelData.GlobalDragThreshold;
		}

		// A pending floor change restores the previous zoom and pan in place of the player-centred
		// default.
		if(_loadScaleAndPosition)
		{
			ScaleMap(_savedScaleFactor, false);
			SquaresCanvas.anchoredPosition3D = _savedPosition;
			_loadScaleAndPosition = false;
		}
  }

  /// <summary>
  /// Case-insensitive name lookup in SectorStructures. It returns the first match, skips unnamed
  /// entries, and returns null for an empty name or when nothing matches.
  /// </summary>
  private SectorStructure FindSectorStructure(string levelName)
  {
    if (String.IsNullOrEmpty(levelName))
    {
      return null;
    }

    for (int i = 0; i < SectorStructures.Count; i++)
    {
      var sectorStructure = SectorStructures[i];
      if (String.IsNullOrEmpty(sectorStructure.Name))
      {
        continue;
      }
      if (sectorStructure.Name.ToLower() == levelName.ToLower())
	  {
	      return sectorStructure;
      }
    }

    return null;
  }

	/// <summary>
	/// Calls UpdateInteractibility on every draggable immediately, then once more after the end of
	/// the frame.
	/// </summary>
	IEnumerator UpdateInteractibilityLater()
	{
		for(int i = 0; i < Draggables.Count; i++)
		{
			MapDraggable draggable = Draggables[i];
			draggable.UpdateInteractibility();
		}

		yield return new WaitForEndOfFrame();
		
		for(int i = 0; i < Draggables.Count; i++)
		{
			MapDraggable draggable = Draggables[i];
			draggable.UpdateInteractibility();
		}
	}

	/// <summary>
	/// Destroys every child of both canvases, tiles, sectors, labels and notes alike, working from
	/// the last child. HideNoteButtons first returns the buttons to the map root, unless a note is
	/// selected.
	/// </summary>
	public void ClearSquares()
	{
		HideNoteButtons();

		if(SquaresCanvas)
		{
			for(int i = SquaresCanvas.childCount - 1; i >= 0; i--)
			{
				Destroy(SquaresCanvas.GetChild(i).gameObject);
			}
			System.GC.Collect();
		}

		if(WorldCanvas)
		{
			for(int i = WorldCanvas.childCount - 1; i >= 0; i--)
			{
				Destroy(WorldCanvas.GetChild(i).gameObject);
			}
			System.GC.Collect();
		}
	}

	/// <summary>
	/// Acts on a tap of the selected draggable. It first records the pointer position in the active
	/// canvas's local units for a possible new note. A group marker then moves the party to another
	/// level through a reachable teleport, opens the floor view for the current level, or
	/// fast-travels within the level; an add-note marker opens the text input.
	/// </summary>
	public void DoDraggableAction()
	{
		if(SelectedDraggable == null)
		{
			return;
		}

		_lastSelectedDraggable = SelectedDraggable;
		
		if(WorldMode)
		{
			// Pointer pixels relative to the screen centre, minus the canvas pan, divided by its
			// scale. For example, on a 1920x1080 screen, mouse (1060, 540) with pan (40, 0) and
			// scale 0.5 gives x = 120.
			_lastDraggablePosition = (Input.mousePosition - new Vector3(Screen.width / 2f, Screen.height / 2f, 0) - WorldCanvas.anchoredPosition3D) / WorldCanvas.localScale.x;
		}
		else
		{
			_lastDraggablePosition = (Input.mousePosition - new Vector3(Screen.width / 2f, Screen.height / 2f, 0) - SquaresCanvas.anchoredPosition3D) / SquaresCanvas.localScale.x;
		}

		if(SelectedDraggable.PersistentData.Type == MapDraggable.DraggableType.Group)
		{
			if(WorldMode)
			{
				if(SelectedSector)
				{
					SelectedSector.ChildButton.SwitchColor(false);
					// Travelling to another level requires an unblocked exit and at least one
					// teleport on the group's floor that the group can reach.
					if(SelectedSector.LevelName != Application.loadedLevelName)
					{
						if(LevelData.IsExitBlocked())
						{
							return;
						}
						
						bool canExit = false;
            
            // The level named skeldal cannot be reached once the story event skeldal_unavailable
            // is set.
            if(SelectedSector.LevelName.ToLower() != "skeldal" || !LevelData.StoryEvents.Contains("skeldal_unavailable"))
            {
              for(int i = 0; i < LevelData.Teleports.Count; i++)
              {
                Teleport teleport = LevelData.Teleports[i];
                if(CanExitVia(teleport))
                {
                  canExit = true;
                  break;
                }
              }
            }
						
						if(canExit)
						{
							// Arrival uses the last player point saved for the target level.
							global::Teleport.LevelExitData exitData = new global::Teleport.LevelExitData()
							{
								TargetLevelName = SelectedSector.LevelName,
								TargetPointName = LevelData.LoadLastPlayerPoint(SelectedSector.LevelName)
							};

							GlobalData.Instance.TransferBy(exitData, LevelData.GroupControls.TargetTransform.position);
						}
						else
						{
							LevelData.ShowToast(LevelData.GetText("map_no_route"), 3);
						}
					}
					else
					{
						// Tapping the current level's sector opens its floor view.
						SwitchMaps();
					}
				}
			}
			else if(SelectedSquare)
			{
				SelectedSquare.SwitchColor(false);
				if (InCurrentLevel())
        {
          // Fast travel checks run in order, and each failure shows a message and stops: the
          // target square must exist, be visited and allow fast travel, no siege or round-counted
          // puzzle may be running, and no player may be exposed to burning or underwater damage.
          if (_pathMap == null)
          {
            _pathMap = new PathMap();
          }

          BuildingBlock block = LevelData.GetBlockByAnchor(SelectedSquare.AssignedBlock.FloorNumber, SelectedSquare.AssignedBlock.GridX, SelectedSquare.AssignedBlock.GridZ);

          if (!block)
          {
            return;
          }

          if (!block.PersistentData.Visited)
          {
            LevelData.ShowToast(LevelData.GetText("map_block_not_visited"), 3);
            return;
          }

          if (block.DisableFastTravel)
          {
            LevelData.ShowToast(LevelData.GetText("map_fast_travel_disabled"), 3);
            return;
          }

          if(LevelData.VillageSiege && LevelData.VillageSiege.PersistentSiegeExtrasData.HasStarted && !LevelData.VillageSiege.PersistentSiegeExtrasData.IsFinished)
          {
            LevelData.ShowToast(LevelData.GetText("map_time_puzzle_in_progress"), 3);
            return;
          }

          if(TimePuzzleInProgress())
          {
            LevelData.ShowToast(LevelData.GetText("map_time_puzzle_in_progress"), 3);
            return;
          }

          if(Unprotected())
          {
            LevelData.ShowToast(LevelData.GetText("map_unprotected"), 3);
            return;
          }
					
					// Any attackable on the target block other than players and civilians blocks
					// travel.
					List<Attackable> attackables = LevelData.GetBlockAttackables(block, LevelData.ActivePlayer.GetRealPosition().y, false, false);
					foreach(Attackable attacker in attackables)
					{
						if(attacker is PlayerCharacter || attacker is Civillian)
						{
							continue;
						}
						
						LevelData.ShowToast(LevelData.GetText("map_no_route"), 3);
						return;
					}
					
          _pathMap.Owner = LevelData.ActivePlayer;
					// Searches from the group's block with mapped, visited and fast-travel-only
					// limits, with enemies and open trapdoors included in the obstruction request.
					LevelData.FindPath(LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position), block, _pathMap, global::LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest() { Requester = LevelData.ActivePlayer, WalkingObstructions = true, IncludeEnemies = true, IncludeOpenTrapdoors = true, MappedOnly = true, VisitedOnly = true, FastTravelOnly = true}, false, false);
					if (_pathMap.PathFound)
					{
						bool enterFightMode = false;
						float targetAngle = LevelData.GroupControls.TargetTransform.rotation.eulerAngles.y;
						// The route may be cut short where an enemy would engage the group; fight
						// mode then starts after the move.
						block = CheckForEnemiesOnWay(_pathMap, ref targetAngle, ref enterFightMode);
						
						LevelData.GroupControls.RotateTo(targetAngle);
            LevelData.GroupControls.MoveTo(block, LevelData.GetLivingGroupMembers(LevelData.GetActiveGroup()), false);
            LevelData.GroupControls.UpdateFutureCoordinates();

						for (int i = 0; i < LevelData.Players.Count; i++)
						{
							PlayerCharacter c = LevelData.Players[i];
							c.UpdateFutureCoordinates();
						}
						
						LevelData.HideMap();
						
						if(enterFightMode)
						{
							LevelData.StartCoroutine(LevelData.EnterFightModeLater());
						}
					}
					else
					{
						LevelData.ShowToast(LevelData.GetText("map_no_route"), 3);
					}

          // The tutorial event fires once the path search has run, whether or not a route was
          // found.
          LevelData.Tutorial.FireEvent("fast_travel");
        }
			}
		}
		else if(SelectedDraggable.PersistentData.Type == MapDraggable.DraggableType.AddNote)
		{
			// Editing is false, which marks the opened input as creating a new note.
			Editing = false;
			MapInput.gameObject.SetActive(true);
			MapInput.CheckDependencies();
			
			EventSystem.current.SetSelectedGameObject(MapInput.gameObject, null);
			MapInput.InputField.text = String.Empty;
			MapInput.InputField.Select();
		}
	}

  /// <summary>
  /// True when any fish fountain, glacier, self-closing door or bell still has rounds remaining, or
  /// when any expirable inventory item does.
  /// </summary>
  private bool TimePuzzleInProgress()
  {
    for(int i = 0; i < LevelData.RoundActionReceivers.Count; i++)
    {
      EnvironmentItem roundActionReceiver = LevelData.RoundActionReceivers[i];
      
      FishFountain fishFountain = roundActionReceiver as FishFountain;
      if (fishFountain && fishFountain.PersistentExtras.RemainingRounds > 0)
      {
        return true;
      }
      
      Glacier glacier = roundActionReceiver as Glacier;
      if (glacier && glacier.PersistentExtras.RemainingRounds > 0)
      {
        return true;
      }
      
      SelfClosingDoor door = roundActionReceiver as SelfClosingDoor;
      if (door && door.PersistentExtras.RemainingRounds > 0)
      {
        return true;
      }

      Bell bell = roundActionReceiver as Bell;
      if(bell && bell.PersistentBellExtrasData.RoundsRemaining > 0)
      {
        return true;
      }
    }

    for (int i = 0; i < LevelData.InventoryItems.Count; i++ )
    {
      InventoryItem item = LevelData.InventoryItems[i];
      if (item && item.PersistentData.Expirable && item.PersistentData.RemainingRounds > 0)
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// True only when active environment damage is burning or underwater and at least one living
  /// player is affected by it.
  /// </summary>
  private bool Unprotected()
  {
    if(!LevelData.ActiveEnvironmentDamage)
    {
      return false;
    }

    if(!LevelData.ActiveEnvironmentDamage.IsBurning && !LevelData.ActiveEnvironmentDamage.IsUnderwater)
    {
      return false;
    }

    List<PlayerCharacter> players = LevelData.GetLivingPlayers();
    for(int i = 0; i < players.Count; i++)
    {
      PlayerCharacter player = players[i];
      if(LevelData.ActiveEnvironmentDamage.IsPlayerAffected(player, true))
      {
        return true;
      }
    }

    return false;
  }

	/// <summary>
	/// Reruns the search as a shortest route with the same request, then walks the path from the
	/// group's square, returning the target at once if that square is the last. Each step updates
	/// targetAngle unless the step's direction is Middle, and takes the next block as the stopping
	/// point when nothing obstructs it from the current one. The walk stops there with
	/// enterFightMode set if a hostile, non-passive enemy is within its fight start distance plus
	/// 0.15 squares of that block and can walk to it; otherwise the target is returned.
	/// </summary>
	private BuildingBlock CheckForEnemiesOnWay(PathMap pathMap, ref float targetAngle, ref bool enterFightMode)
	{
		BuildingBlock startBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);
		LevelData.FindPath(startBlock, pathMap.TargetBlock, pathMap, global::LevelData.PathFindingMode.ShortestRoute, _pathMap.Request, true, false);
		AnchoredItem.Anchor startAnchor = AnchoredItem.Anchor.PositionToAnchor( LevelData.GroupControls.transform.position);
		PathMap.PathBlock currentPathBlock = pathMap.Blocks[startAnchor.GridX, startAnchor.GridZ];

		if(currentPathBlock != null && currentPathBlock.IsLastBlock)
		{
			return pathMap.TargetBlock;
		}
		
    PathMap.PathBlock pathBlock = currentPathBlock != null && currentPathBlock.InShortestPath ? currentPathBlock.NextBlockOnPath : null;
		BuildingBlock firstBlock = startBlock;
		while(currentPathBlock != null && pathBlock != null)
		{
			// Every lookup uses the start floor number.
			BuildingBlock block = LevelData.GetBlockByAnchor(startAnchor.FloorNumber, currentPathBlock.GridX, currentPathBlock.GridZ);
			BuildingBlock nextBlock = LevelData.GetBlockByAnchor(startAnchor.FloorNumber, pathBlock.GridX, pathBlock.GridZ);

			if(currentPathBlock.DesiredDirection != AnchoredItem.CompassDirection.Middle)
			{
				targetAngle = currentPathBlock.GetDesiredRotation();
			}

			if(!block || !nextBlock)
			{
				return pathMap.TargetBlock;
			}
			
			if(!nextBlock.GetObstructionFrom(block, new BuildingBlock.ObstructionRequest() { Requester = LevelData.ActivePlayer, WalkingObstructions = true, IncludeEnemies = true, IncludeOpenTrapdoors = true}))
			{
				firstBlock = nextBlock;
			}
			
			for (int i = 0; i < LevelData.Enemies.Count; i++)
			{
				Enemy currentEnemy = LevelData.Enemies[i];
				if(currentEnemy.IsFriendly(LevelData.ActivePlayer) || currentEnemy.PersistentData.Passive)
				{
					continue;
				}
				
				BuildingBlock enemyBlock = LevelData.GetBlockByCoordinates(currentEnemy.GetRealPosition());
				if(!enemyBlock)
					continue;

				// For example, SquareSize 3 and FightStartDistance 2 give a radius of 6.45 units.
				if (Vector3.Distance(nextBlock.transform.position, enemyBlock.transform.position) <= LevelData.SquareSize * (currentEnemy.FightStartDistance + 0.15f) && currentEnemy.CanWalkToBlock(nextBlock, currentEnemy.FightStartDistance))
				{
					enterFightMode = true;
					return firstBlock;
				}
			}
			
			if(pathBlock.IsLastBlock)
			{
				break;
			}

			currentPathBlock = pathBlock;
			pathBlock = currentPathBlock.NextBlockOnPath;
		}
		
		return pathMap.TargetBlock;
	}

	/// <summary>
	/// A teleport is usable when it is on the group's floor with active exit data and the group
	/// stands on it, stands on the dragon transport, or has a mapped, visited, fast-travel route to
	/// it. The dragon case also flags the dragon to move next time.
	/// </summary>
	private bool CanExitVia(Teleport teleport)
	{
		if(teleport == null || teleport.FloorNumber != LevelData.GroupControls.FloorNumber || !teleport.ExitData.IsActive())
		{
			return false;
		}
		
		if (_pathMap == null)
		{
			_pathMap = new PathMap();
		}
		
		BuildingBlock teleportBlock = teleport.ParentBlock;
		if(!teleportBlock)
		{
			teleportBlock = LevelData.GetBlockByAnchor(teleport.FloorNumber, teleport.GridX, teleport.GridZ);
		}
		
		if (LevelData.GroupControls.SharesBlockWith(teleportBlock))
		{
			return true;
		}

		if (LevelData.DragonTransport)
		{
			LevelData.DragonTransport.UpdateCoordinates();
			LevelData.GroupControls.UpdateCoordinates();
			if (LevelData.GroupControls.SharesBlockWith(LevelData.DragonTransport))
			{
				LevelData.DragonTransport.PersistentDragonExtras.MoveDragonNextTime = true;
				return true;
			}
		}
		
		LevelData.FindPath(LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position), teleportBlock, _pathMap, global::LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
		                   {
			Requester = LevelData.ActivePlayer, WalkingObstructions = true, IncludeEnemies = true, IncludeOpenTrapdoors = true, MappedOnly = true, VisitedOnly = true, FastTravelOnly = true
		}, false, false);
		
		return _pathMap.PathFound;
		
	}

	/// <summary>
	/// Closes the input and adds a note with the given text at _lastDraggablePosition in the
	/// current view.
	/// </summary>
	public void AddNote(string text)
	{
		MapInput.gameObject.SetActive(false);
		AddNote(new MapDraggable.PersistentDraggableData() {Type = MapDraggable.DraggableType.Note, ManualPosition = _lastDraggablePosition, Extras = text}, WorldMode);
	}

	/// <summary>
	/// Creates a note object from persistent data on the world or floor canvas, and adds that data
	/// to the matching list unless it is already there, so reloading stored notes does not
	/// duplicate them. Null, empty or whitespace-only text creates nothing.
	/// </summary>
	public void AddNote(MapDraggable.PersistentDraggableData persistentData, bool toWorld)
	{
		if (persistentData == null || string.IsNullOrEmpty(persistentData.Extras) || string.IsNullOrEmpty(persistentData.Extras.Trim()))
		{
			return;
		}

		GameObject notePrefab = Resources.Load("map_note") as GameObject;
		MapDraggable noteDraggable = Instantiate(notePrefab).GetComponent<MapDraggable>();
		noteDraggable.CheckDependencies();

		noteDraggable.PersistentData.Timestamp = DateTime.Now.ToFileTimeUtc();
    noteDraggable.PersistentData = persistentData;

		noteDraggable.rectTransform.SetParent(toWorld ? WorldCanvas : SquaresCanvas);
    noteDraggable.rectTransform.anchoredPosition3D = persistentData.ManualPosition;
		// Notes share the fivefold scale used for world labels.
		noteDraggable.rectTransform.localScale = Vector3.one * 5;
		noteDraggable.GetComponent<Text>().text = persistentData.Extras;

		if (toWorld)
		{
			if(!GlobalData.Instance.WorldMap.Notes.Contains(noteDraggable.PersistentData))
			{
				GlobalData.Instance.WorldMap.Notes.Add(noteDraggable.PersistentData);
			}
		}
		else
		{
			if(!_mapBundle.Notes.Contains(noteDraggable.PersistentData))
			{
				_mapBundle.Notes.Add(noteDraggable.PersistentData);
			}
		}
	}

	/// <summary>
	/// Moves up a floor when one is available, saving the floor canvas zoom and pan so the rebuild
	/// restores them.
	/// </summary>
	public void ShowHigherFloor()
	{
		if(LevelData.IsFloorAvailable(CurrentLevelName, CurrentFloorNumber + 1))
		{
			CurrentFloorNumber++;

			_savedScaleFactor = SquaresCanvas.localScale.x;
			_savedPosition = SquaresCanvas.anchoredPosition3D;
			_loadScaleAndPosition = true;

			UpdateMap();
		}
	}

	/// <summary>
	/// Moves down a floor when one is available, with the same saved view as ShowHigherFloor.
	/// </summary>
	public void ShowLowerFloor()
	{
		if(LevelData.IsFloorAvailable(CurrentLevelName, CurrentFloorNumber - 1))
		{
			CurrentFloorNumber--;
			_savedScaleFactor = SquaresCanvas.localScale.x;
			_savedPosition = SquaresCanvas.anchoredPosition3D;
			_loadScaleAndPosition = true;
			UpdateMap();
		}
	}

	/// <summary>
	/// Toggles between the views; the title and floor buttons belong only to the floor view.
	/// </summary>
	public void SwitchMaps()
	{
    WorldMode = !WorldMode;
    if (WorldMode)
    {
			Title.gameObject.SetActive(false);
			SquaresCanvas.gameObject.SetActive(false);
			Upstairs.gameObject.SetActive(false);
			Downstairs.gameObject.SetActive(false);
			WorldCanvas.gameObject.SetActive(true);
    }
    else
    {
			Title.gameObject.SetActive(true);
			SquaresCanvas.gameObject.SetActive(true);
			Upstairs.gameObject.SetActive(true);
			Downstairs.gameObject.SetActive(true);
			WorldCanvas.gameObject.SetActive(false);
    }
	}

	/// <summary>
	/// Steps the floor zoom by 15% per wheel click: positive clicks multiply and negative clicks
	/// divide, so one click out followed by one click in returns to the same scale. For example, -1
	/// at 0.6 gives 0.6 / 1.15 ≈ 0.52, and +2 gives 0.78 before clamping.
	/// </summary>
	public void Zoom(float wheelClicks)
	{
    if(WorldMode)
    {
      return;
    }
    
    Vector3 currentScale = WorldMode ? WorldCanvas.localScale : SquaresCanvas.localScale;
		
    if (wheelClicks < 0)
		{
			ScaleMap(currentScale.x / (1f - wheelClicks * 0.15f), WorldMode);
		}
		else
		{
			ScaleMap(currentScale.x * (1f + wheelClicks * 0.15f), WorldMode);
		}
	}

	/// <summary>
	/// Pans the floor view at 1000 units per second of unscaled time, so it still moves when time
	/// is scaled to zero; moving the canvas right brings content on the left into view.
	/// </summary>
	public void ScrollLeft()
	{
    if(!WorldMode)
    {
      SquaresCanvas.anchoredPosition3D += Vector3.right * Time.unscaledDeltaTime * 1000f;
    }
	}
	
	public void ScrollRight()
	{
    if(!WorldMode)
    {
  		  SquaresCanvas.anchoredPosition3D += Vector3.left * Time.unscaledDeltaTime * 1000f;
    }
	}
	
	public void ScrollUp()
	{
    if(!WorldMode)
    {
  		  SquaresCanvas.anchoredPosition3D += Vector3.down * Time.unscaledDeltaTime * 1000f;
    }
	}
	
	public void ScrollDown()
	{
    if(!WorldMode)
    {
  		  SquaresCanvas.anchoredPosition3D += Vector3.up * Time.unscaledDeltaTime * 1000f;
    }
	}

	/// <summary>
	/// Attaches the edit and delete buttons to the focused note, with edit at its origin and delete
	/// one button width to the right; this happens only for notes and only when both buttons exist.
	/// </summary>
	public void ShowNoteButtons()
	{
		if (!FocusedDraggable || FocusedDraggable.PersistentData.Type != MapDraggable.DraggableType.Note)
		{
			return;
		}

		if (DeletePC && EditPC)
		{
      EditPC.SetParent(FocusedDraggable.rectTransform);
      EditPC.localScale = Vector3.one;
      EditPC.anchoredPosition3D = new Vector3(0, 0, 0);
			EditPC.gameObject.SetActive(true);
      DeletePC.SetParent(FocusedDraggable.rectTransform);
      DeletePC.localScale = Vector3.one;
			DeletePC.anchoredPosition3D = new Vector3(EditPC.sizeDelta.x, 0, 0);
			DeletePC.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Returns both buttons to the map root and hides them, except while a note is selected, so
	/// they stay in place during a press on a note.
	/// </summary>
	public void HideNoteButtons()
	{
		if (SelectedDraggable && SelectedDraggable.PersistentData.Type == MapDraggable.DraggableType.Note)
		{
			return;
		}

		if (DeletePC)
		{
			DeletePC.SetParent(_rectTransform);
			DeletePC.gameObject.SetActive(false);
		}

		if (EditPC)
		{
			EditPC.SetParent(_rectTransform);
			EditPC.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Opens the input filled with the focused note's text, with Editing set to mark an edit.
	/// </summary>
	public void EditFocusedNote()
	{
		if(!FocusedDraggable)
		{
			return;
		}

		Editing = true;
		MapInput.gameObject.SetActive(true);
		MapInput.CheckDependencies();

		EventSystem.current.SetSelectedGameObject(MapInput.gameObject, null);
		MapInput.InputField.text = FocusedDraggable.PersistentData.Extras;
		MapInput.InputField.Select();
	}

	public void DeleteFocusedNote()
	{
		DeleteNote(FocusedDraggable);
	}

	/// <summary>
	/// Closes the input, then writes the text into the focused note's persistent data and its
	/// visible label.
	/// </summary>
	public void UpdateFocusedNote(string text)
	{
		MapInput.gameObject.SetActive(false);
		if(!FocusedDraggable)
		{
			return;
		}

		FocusedDraggable.PersistentData.Extras = text;
		FocusedDraggable.GetComponent<Text>().text = text;
	}
}
