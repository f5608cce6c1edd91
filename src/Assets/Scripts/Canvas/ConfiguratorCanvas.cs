/*
 * Runs the new-character screen and sets up a fresh game from it. FixPositions lays out the
 * background, stats panel, draggable configurator, gender portraits, name field and buttons inside
 * a content rectangle derived from the screen's aspect ratio. Reset clears LevelData and
 * GlobalData progress to starting values. The player's choices come in through ToggleGender, the
 * name field's end-edit handler and UpdateStats, which set three flags. Submit checks those flags,
 * and ActuallySubmit rolls the first player's stats and starts the intro video and level transfer.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;
using UnityEngine.Events;

[AddComponentMenu("Seven Mages/Internal/Configurator Canvas", 1)]
public class ConfiguratorCanvas : LevelDataDependent
{
	/// <summary>
	/// These three constants are width-to-height ratios. The first belongs to the full content
	/// area, and the second is the screen ratio below which the content is cropped at the sides
	/// instead of fitting the full height. The third belongs to the portrait frames and sets their
	/// height from their width.
	/// </summary>
	private const float ContentAreaAspectRatio = 1.4617414f;

	private const float CroppedContentAspectRatio = 1.3364116f;

	private const float FrameAspectRatio = 0.81092435f;

	[HideInInspector]
	public RectTransform RectTransform;

	[HideInInspector]
	public MainMenuCanvas MainMenuCanvas;

	[HideInInspector]
	public ConfiguratorDraggable Draggable;

	/// <summary>
	/// Content area in screen pixels, measured from the left and top of the screen. It stays all
	/// zero until FixPositions runs, and the x offset is negative when the content is wider than
	/// the screen.
	/// </summary>
	[HideInInspector]
	public Rect ContentBounds = new Rect(0, 0, 0, 0);

	private RectTransform _background;

	private RectTransform _configurator;

	private RectTransform _stats;

	private Text _statsTitles;

	private Text _statsValues;

	private Button _male;

	private Button _female;

	private Button _submit;

	private Button _help;

	private Image _maleFrame;

	private Image _femaleFrame;

	[HideInInspector]
	public InputField NameInput;

	[HideInInspector]
	public float Diameter;

	public Sprite BasicFrame;

	public Sprite FocusedFrame;

	/// <summary>
	/// Submit needs _genderSet and _nameSet and asks for confirmation when _valueSet is false;
	/// Reset clears all three.
	/// </summary>
	[HideInInspector]
	private bool _genderSet;

	[HideInInspector]
	private bool _nameSet;

	[HideInInspector]
	private bool _valueSet;

	public override void OnEnable()
	{
		base.OnEnable();

		LevelData.UpdateHUD(true);

		FixPositions();

		// The canvas registers itself on LevelData before the background canvas lays out, so at
		// that point LevelData already refers to this canvas with fresh ContentBounds.
		LevelData.ConfiguratorCanvas = this;

		LevelData.BackgroundCanvas.FixPositions();
	}

	// Reset the game's state values
	public void Reset()
	{
		// Mixer volumes are taken from the user settings, and only when the audio group has been
		// assigned.
		if (LevelData.AudioCharacterGroup)
		{
			LevelData.AudioCharacterGroup.audioMixer.SetFloat("CharacterVolume", LevelData.UserSettings.CharacterVolumeDb);
			LevelData.AudioCharacterGroup.audioMixer.SetFloat("MusicVolume", LevelData.UserSettings.MusicVolumeDb);
			LevelData.AudioCharacterGroup.audioMixer.SetFloat("AmbientVolume", LevelData.UserSettings.AmbientVolumeDb);
			LevelData.AudioCharacterGroup.audioMixer.SetFloat("FxVolume", LevelData.UserSettings.FxVolumeDb);
		}

        // Reset state
        LevelData.BossDefeated = false;
		LevelData.PlayerName = null;
		LevelData.Money = 0;
		LevelData.WorldMapUnlocked = false;
		LevelData.UnreadLog = false;
		LevelData.RoundCounter = 0;

		LevelData.PausedMusicPlayers.Clear();
		LevelData.StoryEvents.Clear();
		// The discovered, located and learned sets start with the same seven entries, but each is
		// a separate HashSet, so adding to one does not change the others.
		LevelData.DiscoveredSpells = new System.Collections.Generic.HashSet<string>() {
			"maneuver_werewolf_claws",
			"maneuver_basic_slash",
			"maneuver_blunt_hit",
			"maneuver_single_shot",
			"maneuver_stab",
			"fire_fireball",
			"music_heal"
		};
		LevelData.LocatedSpells = new System.Collections.Generic.HashSet<string>()
		{
			"maneuver_werewolf_claws",
			"maneuver_basic_slash",
			"maneuver_blunt_hit",
			"maneuver_single_shot",
			"maneuver_stab",
			"fire_fireball",
			"music_heal"
		};
		LevelData.LearnedSpells = new System.Collections.Generic.HashSet<string>()
		{
			"maneuver_werewolf_claws",
			"maneuver_basic_slash",
			"maneuver_blunt_hit",
			"maneuver_single_shot",
			"maneuver_stab",
			"fire_fireball",
			"music_heal"
		};
		LevelData.DiscoveredEnemies.Clear();
		LevelData.LogEntries.Clear();
		LevelData.DismissedTutorialRowIds.Clear();
		LevelData.FiredTutorialEvents.Clear();

		GlobalData.Instance.AvailableLevels.Clear();
		GlobalData.Instance.LevelSpecificData.Clear();

		GlobalData.Instance.WorldMap = new SerializableMapSquare.MapBundle();

		Draggable.rectTransform.anchoredPosition3D = Vector3.one;
		Draggable.rectTransform.anchoredPosition3D = Vector3.zero;
        Draggable.CalculateBaseValues(false);

		// Clearing the flags and frame highlights means Submit is blocked until a gender and a
		// name are chosen again.
		_genderSet = false;
		_nameSet = false;
		_valueSet = false;
		_maleFrame.sprite = BasicFrame;
		_femaleFrame.sprite = BasicFrame;

		NameInput.text = string.Empty;

        // Set input limit
        const int characterLimit = 16;

        // Because PlayerName comes from this field's end-edit event, a typed name is capped at 16
        // characters.
        NameInput.characterLimit = characterLimit;
	}

	// Assign Unity variables when they are not assigned by the developer
	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (RectTransform == null)
		{
			RectTransform = GetComponent<RectTransform>();
		}

		if (_background == null)
		{
			// Children are found by name, and each field is looked up only while it is still null.
			_background = RectTransform.FindChild("Background").GetComponent<RectTransform>();
		}

		if (_configurator == null)
		{
			_configurator = RectTransform.FindChild("Configurator").GetComponent<RectTransform>();
		}

		if (Draggable == null)
		{
			Draggable = _configurator.FindChild("Draggable").GetComponent<ConfiguratorDraggable>();
			Draggable.ConfiguratorCanvas = this;
		}

		if (NameInput == null)
		{
			NameInput = RectTransform.FindChild("Name").GetComponent<InputField>();
		}

		if (_stats == null)
		{
			_stats = RectTransform.FindChild("Stats").GetComponent<RectTransform>();
		}

		// If either text is missing, both are fetched again together so the title and value
		// columns always come from the same Stats object.
		if (_statsTitles == null || _statsValues == null)
		{
            _statsTitles = _stats.FindChild("Titles").GetComponentInChildren<Text>();
			_statsValues = _stats.FindChild("Values").GetComponentInChildren<Text>();
		}

		if (_male == null)
		{
			_male = RectTransform.FindChild("Male").GetComponentInChildren<Button>();
		}

		if (_female == null)
		{
			_female = RectTransform.FindChild("Female").GetComponentInChildren<Button>();
		}

		if (_submit == null)
		{
			_submit = RectTransform.FindChild("Submit").GetComponentInChildren<Button>();
		}

        if (_help == null)
        {
            _help = RectTransform.FindChild("Help").GetComponentInChildren<Button>();
        }
	}

	// Reposition children according to screen resolution
	public void FixPositions()
	{
		var screenRatio = Screen.width / (float)Screen.height;

		// Set dimensions and position of content area (cropped on narrow screens)
        if (screenRatio < CroppedContentAspectRatio)
        {
			var width = Screen.width * ContentAreaAspectRatio / CroppedContentAspectRatio;
			var height = width / ContentAreaAspectRatio;

			ContentBounds = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
		}
		else
		{
			var width = Screen.height * ContentAreaAspectRatio;
			var height = (float)Screen.height;

			ContentBounds = new Rect((Screen.width - width) / 2, 0, width, height);
        }

		_background.anchoredPosition = new Vector2(ContentBounds.x, -Screen.height + ContentBounds.y);
		_background.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

        // Required for correct initial placements, otherwise positions are based on previous canvas state
		_background.gameObject.SetActive(false);
		_background.gameObject.SetActive(true);

		// The final placement uses -ContentBounds.y because the y offset is measured downward from
		// the top.
		_background.anchoredPosition3D = new Vector3(ContentBounds.x, -ContentBounds.y, 0);
        _background.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

        // Example: with 1080 of content height the configurator circle is about 399.6 across.
        Diameter = ContentBounds.height * .37f;
		_configurator.sizeDelta = new Vector2(Diameter, Diameter);
		_configurator.anchoredPosition3D = new Vector3(-ContentBounds.width * .119f, ContentBounds.height * .005f, 0);

        _stats.sizeDelta = new Vector2(ContentBounds.width * .25f, ContentBounds.height * .35f);
        _stats.anchoredPosition3D = new Vector3(-ContentBounds.xMin - ContentBounds.width * .203f, 0, 0);

		_statsTitles.rectTransform.offsetMin = new Vector2(ContentBounds.height * .044f, 0);
		_statsTitles.rectTransform.offsetMax = new Vector2(-ContentBounds.height * .016f, -0);
		_statsTitles.fontSize = Mathf.RoundToInt(ContentBounds.height * .035f);

		// The values column copies the titles column's insets and font size so that both line up
		// row by row; UpdateStats puts the same blank-line separators in each.
		_statsValues.rectTransform.offsetMin = _statsTitles.rectTransform.offsetMin;
		_statsValues.rectTransform.offsetMax = _statsTitles.rectTransform.offsetMax;
		_statsValues.fontSize = _statsTitles.fontSize;

		// Set characters
		var maleRectTransform = _male.GetComponent<RectTransform>();

		// Frames are 9% of the content width wide, and FrameAspectRatio sets their height. Male
		// sits half the content height up and female half the content height down, and each
		// portrait is inset by 5% of the frame width on every side.
		maleRectTransform.sizeDelta = new Vector2(ContentBounds.width * .09f, ContentBounds.width * .09f / FrameAspectRatio);
		maleRectTransform.anchoredPosition = new Vector2(-ContentBounds.width * .445f, ContentBounds.height * .5f);
		var malePortrait = maleRectTransform.FindChild("Portrait").GetComponent<RectTransform>();
		malePortrait.offsetMin = new Vector2(maleRectTransform.sizeDelta.x * .05f, maleRectTransform.sizeDelta.x * .05f);
		malePortrait.offsetMax = new Vector2(-maleRectTransform.sizeDelta.x * .05f, -maleRectTransform.sizeDelta.x * .05f);
		// The frame images are fetched here and not in CheckDependencies, so Reset and
		// ToggleGender need FixPositions to have run before they change the frame sprites.
		_maleFrame = maleRectTransform.FindChild("Frame").GetComponent<Image>();

		var femaleRectTransform = _female.GetComponent<RectTransform>();

		femaleRectTransform.sizeDelta = maleRectTransform.sizeDelta;
		femaleRectTransform.anchoredPosition = new Vector2(maleRectTransform.anchoredPosition.x, -ContentBounds.height * .5f);
		var femalePortrait = femaleRectTransform.FindChild("Portrait").GetComponent<RectTransform>();
		femalePortrait.offsetMin = malePortrait.offsetMin;
		femalePortrait.offsetMax = malePortrait.offsetMax;
		_femaleFrame = femaleRectTransform.FindChild("Frame").GetComponent<Image>();

		// Set name input
		var nameInputRectTransform = NameInput.GetComponent<RectTransform>();

		NameInput.textComponent.resizeTextMaxSize = 300;

		nameInputRectTransform.FindChild("Placeholder").GetComponent<Text>().text = LevelData.GetText("player_name_hint");
		nameInputRectTransform.sizeDelta = new Vector2(ContentBounds.width * .24f, ContentBounds.height * .074f);
		nameInputRectTransform.anchoredPosition3D = Vector3.zero;
		nameInputRectTransform.anchoredPosition3D = new Vector3(-ContentBounds.xMin - ContentBounds.width * .1025f, -ContentBounds.yMin - ContentBounds.height * .056f, 0);
		NameInput.textComponent.fontSize = Mathf.RoundToInt(ContentBounds.height * .08f);
		nameInputRectTransform.FindChild("Placeholder").GetComponent<Text>().fontSize = Mathf.RoundToInt(ContentBounds.height * .1f);

		// Assigning a new event, rather than adding a listener, stops repeated FixPositions calls
		// from stacking up OnTextSubmit handlers.
		var onSubmit = new InputField.SubmitEvent();
		onSubmit.AddListener(OnTextSubmit);
		NameInput.onEndEdit = onSubmit;

		// Set buttons
		var submitRectTransform = _submit.GetComponent<RectTransform>();

		submitRectTransform.sizeDelta = new Vector2(ContentBounds.width * .29f, ContentBounds.height * .13f);
		submitRectTransform.anchoredPosition = new Vector3(-ContentBounds.xMin - ContentBounds.width * .23f, ContentBounds.yMin + ContentBounds.height * .115f, 0);
		submitRectTransform.GetComponentInChildren<Text>().fontSize = Mathf.RoundToInt(ContentBounds.height * .04f);
		_submit.GetComponentInChildren<Text>().text = LevelData.GetText("submit");

        var helpRectTransform = _help.GetComponent<RectTransform>();
        helpRectTransform.sizeDelta = new Vector2(ContentBounds.height * .1f, ContentBounds.height * .1f);
        helpRectTransform.anchoredPosition = new Vector3(ContentBounds.width * .175f, -ContentBounds.height * .175f, 0);
    }

	/// <summary>
	/// Runs on end edit, not only on Enter. An empty text is still stored as PlayerName but clears
	/// _nameSet.
	/// </summary>
	private void OnTextSubmit(string text)
	{
		LevelData.PlayerName = text;
		_nameSet = !string.IsNullOrEmpty(text);
	}

	// Switch to main menu canvas
	public void Back()
	{
		// MainMenuCanvas is not looked up in CheckDependencies, so something else has to assign it
		// before Back runs.
		MainMenuCanvas.gameObject.SetActive(true);

		if (LevelData.HudCanvas)
		{
			LevelData.HudCanvas.gameObject.SetActive(false);
		}

		gameObject.SetActive(false);
	}

	// Update stats based on the configurator's direction
	public void UpdateStats(bool manualUpdate)
	{
        // Stat names
        var strB = new StringBuilder();
        strB.Append(LevelData.GetText("stat_strength"));
        strB.Append("\n\n");
        strB.Append(LevelData.GetText("stat_speed"));
        strB.Append("\n\n");
        strB.Append(LevelData.GetText("stat_magic"));
        strB.Append("\n\n");
        strB.Append(LevelData.GetText("stat_charisma"));

        _statsTitles.text = strB.ToString();

        // Values
        var valB = new StringBuilder();
        // Each stat is shown as the range base to base + 10, which matches the Next(0, 11) roll in
        // ActuallySubmit. Example: BaseStrength 12 shows "12-22", and the final strength falls
        // between 12 and 22 inclusive.
        valB.Append(Draggable.BaseStrength + "-" + (Draggable.BaseStrength + 10));
        valB.Append("\n\n");
        valB.Append(Draggable.BaseSpeed + "-" + (Draggable.BaseSpeed + 10));
        valB.Append("\n\n");
        valB.Append(Draggable.BaseMagic + "-" + (Draggable.BaseMagic + 10));
        valB.Append("\n\n");
        valB.Append(Draggable.BaseCharisma + "-" + (Draggable.BaseCharisma + 10));

        _statsValues.text = valB.ToString();

        // Only calls made with manualUpdate set count as the player having picked stats; other
        // refreshes just redraw the text.
        if (manualUpdate)
		{
			_valueSet = true;
		}
	}

	public void ToggleGender(bool male)
	{
		// Any current first player is destroyed straight away before a new one is made, so
		// switching gender swaps characters rather than adding one.
		if (LevelData.Players.Count > 0)
		{
			DestroyImmediate(LevelData.Players[0].gameObject);
		}

		var character = (PlayerCharacter)Instantiate(Resources.Load<PlayerCharacter>(male ? "player_male_player" : "player_female_player"));

		// OnEnable is called by hand on the fresh instance before it gets a new GUID as its unique
		// id and is activated as the player.
		character.OnEnable();

		character.UniqueObjectId = Guid.NewGuid().ToString();

		LevelData.ActivatePlayer(character);

		_genderSet = true;
		_maleFrame.sprite = male ? FocusedFrame : BasicFrame;
		_femaleFrame.sprite = male ? BasicFrame : FocusedFrame;

		LevelData.UpdateHUD(true);
	}

	// Attend the arguments necessary for setting up a new game
	public void Submit()
	{
		// Name and gender are required. Skipping the stat drag is allowed only after the player
		// answers Yes; any other answer leaves the screen open.
		if (!_nameSet || !_genderSet)
		{
			MessageBox.Show(LevelData.GetText("no_gender_or_name"));

			return;
		}

		if (!_valueSet)
		{
			MessageBox.Show(LevelData.GetText("stats_not_dragged"), dialogResult =>
			{
				if (dialogResult != DialogResult.Yes)
				{
					return;
				}

				ActuallySubmit();
			}, MessageBoxButtons.YesNo);

			return;
		}

		ActuallySubmit();
	}

	private void ActuallySubmit()
	{
		// Each stat is its base value plus a roll from 0 to 10 inclusive, and talents are fixed at
		// 5.
		LevelData.Players[0].PersistentData.Strength = Draggable.BaseStrength + LevelData.Random.Next(0, 11);
		LevelData.Players[0].PersistentData.Speed = Draggable.BaseSpeed + LevelData.Random.Next(0, 11);
		LevelData.Players[0].PersistentData.Magic = Draggable.BaseMagic + LevelData.Random.Next(0, 11);
		LevelData.Players[0].PersistentData.Charisma = Draggable.BaseCharisma + LevelData.Random.Next(0, 11);
		LevelData.Players[0].PersistentData.Talents = 5;
		// Health, energy and satiation are filled in after the four stats are written, so the
		// maxima are read with the rolled values in place.
		LevelData.Players[0].PersistentData.Health = LevelData.Players[0].GetMaxHealth();
		LevelData.Players[0].PersistentData.Energy = LevelData.Players[0].GetMaxEnergy();
		LevelData.Players[0].PersistentData.Satiation = LevelData.Players[0].GetMaxSatiation();
		LevelData.Players[0].PersistentData.DisplayName = null;

		// Per-level data, available levels and the world map are cleared just before the transfer,
		// so the new game does not start from level state left over in GlobalData.
		GlobalData.Instance.LevelSpecificData.Clear();

		GlobalData.Instance.AvailableLevels.Clear();

		GlobalData.Instance.WorldMap = new SerializableMapSquare.MapBundle();

		// Begin intro
		LevelData.StartCoroutine(LevelData.PlayVideoAndTransfer(
			"intro.mp4",
			new Teleport.LevelExitData
			{
				TargetLevelName = "Crypt",
				TargetPointName = "crypt_from_town"
			}
		));
	}

	/// <summary>
	/// Returns the top margin of the content area, clamped at 0. It is 0 in the wide layout and
	/// about 33.1 in the 1280x1024 example.
	/// </summary>
	public float GetContentOffsetY()
	{
		return Mathf.Max(ContentBounds.yMin, 0);
	}

	public void FixHudElementsPosition()
	{
		var closeButtonRectTransform = LevelData.CloseButton.GetComponent<RectTransform>();

		// The close button is a square 10% of the content height on a side and is placed one tenth
		// of its size inside the right and top screen edges. Example: with 1080 of content height
		// on a 1920-wide screen it is 108 across, at x = 1801.2 and y = -118.8.
		closeButtonRectTransform.sizeDelta = new Vector2(ContentBounds.height * .1f, ContentBounds.height * .1f);
		closeButtonRectTransform.anchoredPosition = Vector2.zero;
        closeButtonRectTransform.anchoredPosition = new Vector2(Screen.width - closeButtonRectTransform.sizeDelta.x * 1.1f, -closeButtonRectTransform.sizeDelta.y * 1.1f);
    }
}
