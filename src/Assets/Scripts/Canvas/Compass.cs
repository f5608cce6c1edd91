/*
 * Keeps a four-point compass strip in the UI matched to the yaw of the group's target transform.
 * FixPositions sizes the strip and its four child markers from the screen height and calls Reset
 * on each one. UpdateCompass turns the current yaw into a direction and gives each marker a target
 * fade, scale and position; the markers' SmoothToolsUi components then move toward those targets.
 * The direction from the previous call is kept so a marker that has just become a side neighbour
 * can be snapped into place instead of gliding there. Both public methods call CheckDependencies
 * first, so the child lookups happen on first use.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Compass", 1)]
public class Compass : LevelDataDependent
{
	private RectTransform _rectTransform;

	private SmoothToolsUi _north;

	private SmoothToolsUi _east;

	private SmoothToolsUi _south;

	private SmoothToolsUi _west;

	/// <summary>
	/// Direction from the last UpdateCompass call that got past the early return; it starts as the
	/// enum's default value. It decides which side markers are snapped rather than animated.
	/// </summary>
	private AnchoredItem.CompassDirection _previousDirection;

	public override void OnEnable()
	{
		base.OnEnable();

		// FixPositions has to run first because the side targets in UpdateCompass are derived from
		// _rectTransform.sizeDelta, which FixPositions sets.
		FixPositions();
		UpdateCompass();
	}

	// Fades, scales and moves the direction markers according to the current view direction
	public void UpdateCompass()
	{
		CheckDependencies();

		// When any link in this chain is missing nothing changes, and _previousDirection keeps its
		// old value.
		if (!LevelData || !LevelData.GroupControls || !LevelData.GroupControls.TargetTransform)
		{
			return;
		}

		// Only the yaw in degrees is used; pitch and roll of the target have no effect on the
		// compass.
		var rotation = LevelData.GroupControls.TargetTransform.rotation.eulerAngles.y;
		var direction = LevelData.AngleToDirection(rotation);

		// Every case follows one pattern. The facing marker is centred at full scale. Its two
		// neighbours sit at 0.75 scale, a quarter of the strip width to the left and right. The
		// opposite marker fades out at half scale and keeps its old target position. Example: a
		// strip 400 wide puts the neighbours at x = -100 and x = 100, and every target sits at y =
		// 2% of the screen height.
		switch (direction)
		{
			case AnchoredItem.CompassDirection.North:

				_north.SetTargetFade(1);
				_east.SetTargetFade(1);
				_south.SetTargetFade(0);
				_west.SetTargetFade(1);

				_north.SetTargetScale(Vector3.one);
				_west.SetTargetScale(Vector3.one * .75f);
				_east.SetTargetScale(Vector3.one * .75f);
				_south.SetTargetScale(Vector3.one * .5f);

				_north.SetTargetPosition(new Vector3(0, Screen.height * .02f));
				_west.SetTargetPosition(new Vector3(-_rectTransform.sizeDelta.x / 4, Screen.height * .02f));
				_east.SetTargetPosition(new Vector3(_rectTransform.sizeDelta.x / 4, Screen.height * .02f));

				// A neighbour that was not the facing marker before is placed at half scale
				// directly on its target and then only grows. Without this it would slide from
				// wherever it was last left, such as the hidden opposite slot. A marker that was
				// facing before is left to glide out of the centre.
				if (_previousDirection != AnchoredItem.CompassDirection.West)
				{
					_west.RectTransform.localScale = Vector3.one * .5f;
					_west.RectTransform.anchoredPosition3D = _west.TargetPosition;
				}

				if (_previousDirection != AnchoredItem.CompassDirection.East)
				{
					_east.RectTransform.localScale = Vector3.one * .5f;
					_east.RectTransform.anchoredPosition3D = _east.TargetPosition;
				}

				break;
			case AnchoredItem.CompassDirection.East:

				_north.SetTargetFade(1);
				_east.SetTargetFade(1);
				_south.SetTargetFade(1);
				_west.SetTargetFade(0);

				_east.SetTargetScale(Vector3.one);
				_north.SetTargetScale(Vector3.one * .75f);
				_south.SetTargetScale(Vector3.one * .75f);
				_west.SetTargetScale(Vector3.one * .5f);

				_east.SetTargetPosition(new Vector3(0, Screen.height * .02f));
				_north.SetTargetPosition(new Vector3(-_rectTransform.sizeDelta.x / 4, Screen.height * .02f));
				_south.SetTargetPosition(new Vector3(_rectTransform.sizeDelta.x / 4, Screen.height * .02f));

				if (_previousDirection != AnchoredItem.CompassDirection.North)
				{
					_north.RectTransform.localScale = Vector3.one * .5f;
					_north.RectTransform.anchoredPosition3D = _north.TargetPosition;
				}

				if (_previousDirection != AnchoredItem.CompassDirection.South)
				{
					_south.RectTransform.localScale = Vector3.one * .5f;
					_south.RectTransform.anchoredPosition3D = _south.TargetPosition;
				}

				break;
			case AnchoredItem.CompassDirection.South:

				_north.SetTargetFade(0);
				_east.SetTargetFade(1);
				_south.SetTargetFade(1);
				_west.SetTargetFade(1);

				_south.SetTargetScale(Vector3.one);
				_east.SetTargetScale(Vector3.one * .75f);
				_west.SetTargetScale(Vector3.one * .75f);
				_north.SetTargetScale(Vector3.one * .5f);

				_south.SetTargetPosition(new Vector3(0, Screen.height * .02f));
				_east.SetTargetPosition(new Vector3(-_rectTransform.sizeDelta.x / 4, Screen.height * .02f));
				_west.SetTargetPosition(new Vector3(_rectTransform.sizeDelta.x / 4, Screen.height * .02f));

				if (_previousDirection != AnchoredItem.CompassDirection.East)
				{
					_east.RectTransform.localScale = Vector3.one * .5f;
					_east.RectTransform.anchoredPosition3D = _east.TargetPosition;
				}

				if (_previousDirection != AnchoredItem.CompassDirection.West)
				{
					_west.RectTransform.localScale = Vector3.one * .5f;
					_west.RectTransform.anchoredPosition3D = _west.TargetPosition;
				}

				break;
			case AnchoredItem.CompassDirection.West:

				_north.SetTargetFade(1);
				_east.SetTargetFade(0);
				_south.SetTargetFade(1);
				_west.SetTargetFade(1);

				_west.SetTargetScale(Vector3.one);
				_south.SetTargetScale(Vector3.one * .75f);
				_north.SetTargetScale(Vector3.one * .75f);
				_east.SetTargetScale(Vector3.one * .5f);

				_west.SetTargetPosition(new Vector3(0, Screen.height * .02f));
				_south.SetTargetPosition(new Vector3(-_rectTransform.sizeDelta.x / 4, Screen.height * .02f));
				_north.SetTargetPosition(new Vector3(_rectTransform.sizeDelta.x / 4, Screen.height * .02f));

				if (_previousDirection != AnchoredItem.CompassDirection.South)
				{
					_south.RectTransform.localScale = Vector3.one * .5f;
					_south.RectTransform.anchoredPosition3D = _south.TargetPosition;
				}

				if (_previousDirection != AnchoredItem.CompassDirection.North)
				{
					_north.RectTransform.localScale = Vector3.one * .5f;
					_north.RectTransform.anchoredPosition3D = _north.TargetPosition;
				}

				break;
		}

		_previousDirection = direction;

		// With the Skip movement setting each marker jumps straight to its target fade, scale and
		// position.
		if (LevelData && LevelData.GroupControls && LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			_north.Skip();
			_east.Skip();
			_south.Skip();
			_west.Skip();
		}
	}

	// Reposition children according to screen resolution
	public void FixPositions()
	{
		CheckDependencies();

		// The strip is 6% of the screen height tall, and its width keeps a 405:98 ratio. Example:
		// at 1080 px high it is 64.8 tall and about 267.8 wide. It is then lowered by 15% of its
		// own height.
		_rectTransform.sizeDelta = new Vector3(Screen.height * .06f * 405f / 98f, Screen.height * .06f);
		_rectTransform.anchoredPosition3D = new Vector3(0, -_rectTransform.sizeDelta.y * .15f);

		// Markers are squares 5% of the screen height on a side, so 54 px at 1080. All four start
		// stacked at the centre, 2% of the screen height up.
		_north.RectTransform.sizeDelta = new Vector3(Screen.height * .05f, Screen.height * .05f);
		_north.RectTransform.anchoredPosition3D = new Vector3(0, Screen.height * .02f);
		_north.Reset();
		_east.RectTransform.sizeDelta = _north.RectTransform.sizeDelta;
		// East, South and West copy North's 2D anchored position into the 3D one, which gives them
		// a z of 0.
		_east.RectTransform.anchoredPosition3D = _north.RectTransform.anchoredPosition;
		_east.Reset();
		_south.RectTransform.sizeDelta = _north.RectTransform.sizeDelta;
		_south.RectTransform.anchoredPosition3D = _north.RectTransform.anchoredPosition;
		_south.Reset();
		_west.RectTransform.sizeDelta = _north.RectTransform.sizeDelta;
		_west.RectTransform.anchoredPosition3D = _north.RectTransform.anchoredPosition;
		_west.Reset();
	}

	// Assign Unity variables when they are not assigned by the developer
	public override void CheckDependencies()
	{
		// Markers are found by the child names North, East, South and West. Each found marker has
		// its own CheckDependencies run straight away, before Compass reads its RectTransform.
		base.CheckDependencies();

		if (!_rectTransform)
		{
			_rectTransform = GetComponent<RectTransform>();
		}

		if (!_north)
		{
			_north = transform.FindChild("North").GetComponent<SmoothToolsUi>();
			_north.CheckDependencies();
		}

		if (!_east)
		{
			_east = transform.FindChild("East").GetComponent<SmoothToolsUi>();
			_east.CheckDependencies();
		}

		if (!_south)
		{
			_south = transform.FindChild("South").GetComponent<SmoothToolsUi>();
			_south.CheckDependencies();
		}

		if (!_west)
		{
			_west = transform.FindChild("West").GetComponent<SmoothToolsUi>();
			_west.CheckDependencies();
		}
	}
}
