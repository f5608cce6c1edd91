/*
 * Shows one numbered save slot's title, timestamp and screenshot, and on click saves into or loads
 * from that slot. On enable it resolves its child widgets once, sizes them from the content rect,
 * fills them from the slot's saved metadata, then sizes them again after the frame ends. The
 * screenshot loads in a coroutine on the level's runner, so it appears after the text. Saving
 * always asks for confirmation; loading asks only when neither the configurator nor the main menu
 * canvas is present.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A single save slot in the Save/Load dialog
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Save Slot", 1)]
public class SaveSlot : LevelDataDependent {
	/// <summary>
	/// Set by FillData from GlobalData; null means the slot holds no save.
	/// </summary>
	[HideInInspector]
	public GameSave.Meta GameSaveMeta         = null;

	private Button _button                    = null;
	private RectTransform _content            = null;
	private RawImage _screenshot              = null;
	private Text _title                       = null;
	private Text _date                        = null;
	private Text _time                        = null;
	/// <summary>
	/// Zero-based; confirmation messages show SlotNumber + 1, so slot 0 is shown as 1.
	/// </summary>
	public int SlotNumber                     = 0;
	/// <summary>
	/// Not serialized, so it starts false on every instance and the child lookups run once per
	/// instance.
	/// </summary>
	[NonSerialized]
	private bool _dependenciesChecked         = false;

	/// <summary>
	/// Fixes the positions of the sub-elements
	/// </summary>
	public void FixPositions() {
		CheckDependencies();

		// Font size is 8.5% of content height, e.g. 200 units tall gives 17, shared by date and
		// time.
		_title.fontSize                    = Mathf.RoundToInt(_content.rect.height * 0.085f);
		_date.fontSize                     = _title.fontSize;
		_time.fontSize                     = _title.fontSize;

        // Side insets are 8% of content height and the top inset half that, e.g. 16 and 8 for a
        // 200-unit content.
        _title.rectTransform.offsetMax     = new Vector2(-_content.rect.height * 0.08f,  -_content.rect.height * 0.08f * 0.5f);
		_title.rectTransform.sizeDelta     = new Vector2(_title.rectTransform.sizeDelta.x, _content.rect.height * 0.215f);
		_title.rectTransform.offsetMin     = new Vector2(_content.rect.height * 0.08f,    _title.rectTransform.offsetMin.y);

		_date.rectTransform.sizeDelta      = new Vector2(_date.rectTransform.sizeDelta.x,  _content.rect.height * 0.255f);
		_date.rectTransform.offsetMin      = new Vector2(_content.rect.height * 0.08f,    _date.rectTransform.offsetMin.y);
		_date.rectTransform.offsetMax      = new Vector2(-_content.rect.height * 0.08f,   _date.rectTransform.offsetMax.y);

		_time.rectTransform.sizeDelta      = _date.rectTransform.sizeDelta;
		_time.rectTransform.offsetMin      = new Vector2(_content.rect.height * 0.08f,    _time.rectTransform.offsetMin.y);
		_time.rectTransform.offsetMax      = new Vector2(-_content.rect.height * 0.08f,   _time.rectTransform.offsetMax.y);

		float constrainedWidth             = _content.rect.width * 0.91f;
		// Width is 91% of content width and height keeps a 461:246 ratio, e.g. 400 wide gives 364
		// by about 194.2.
		_screenshot.rectTransform.sizeDelta   = new Vector2(constrainedWidth, constrainedWidth / 461f * 246f);
		_screenshot.rectTransform.anchoredPosition = new Vector2(0, -_content.rect.height * 0.018f);
	}

	/// <summary>
	/// Fills in the save slot with the saved data
	/// </summary>
	public void FillData() {
		GameSaveMeta        = GlobalData.Instance.GetGameSaveMeta(SlotNumber);
		// An empty slot hides its content and can be clicked only in Save mode, so it can be saved
		// into but not loaded.
		if(GameSaveMeta == null) {
			_button.interactable   = LevelData.SaveLoadCanvas.Mode == SaveLoadCanvas.SaveLoadMode.Save;
			_content.gameObject.SetActive(false);
			return;
		}
		_button.interactable = true;

		_content.gameObject.SetActive(true);

		string name            = LevelData.GetFloorName(GameSaveMeta.LevelName, GameSaveMeta.RawFloorNumber, GameSaveMeta.AdjustedFloorNumber, ", ");
		if(GameSaveMeta.IsAuto) {
			name              += " " + LevelData.GetText("system_autosave_mark");
		}

		_title.text            = name;
		// Timestamp is a UTC Windows file time, converted to local time before the culture's short
		// date and time formats.
		DateTime timestamp     = DateTime.FromFileTimeUtc(GameSaveMeta.Timestamp).ToLocalTime();
		_date.text             = timestamp.ToShortDateString();
		_time.text             = timestamp.ToShortTimeString();

		// The old texture is cleared and the image hidden until the coroutine finishes, so a
		// refilled slot never shows the previous screenshot.
		_screenshot.texture    = null;
		_screenshot.gameObject.SetActive(false);
		LevelData.StartCoroutine(LoadScreenshotLater());
	}

	/// <summary>
	/// Loads the screenshot for this save.
	/// </summary>
	/// <returns>IEnumerator.</returns>
	private IEnumerator LoadScreenshotLater() {
		string rawPath       = GlobalData.Instance.GetSaveScreenshotPath(SlotNumber);
		string fullPath      = rawPath.Contains(":") ? "file:///" + rawPath : "file://" + rawPath;

		var www              = new WWW(fullPath);
		// Suspends the coroutine until the request completes.
		yield return www;

		_screenshot.texture  = www.textureNonReadable;
		_screenshot.gameObject.SetActive(true);
	}

	/// <summary>
	/// When you click on a save slot for real
	/// </summary>
	public void SaveOrLoad() {
		if(LevelData.SaveLoadCanvas.Mode == SaveLoadCanvas.SaveLoadMode.Save) {
			MessageBox.Show(string.Format(LevelData.GetText("system_save_confirmation"), SlotNumber + 1), delegate(DialogResult result) {
                if (result == DialogResult.Yes) {
                    SaveGame();
                }
			}, MessageBoxButtons.YesNo);
		} else {
			// From the configurator or main menu the load runs without a confirmation dialog.
			if(LevelData.ConfiguratorCanvas || LevelData.MainMenuCanvas) {
				LoadGame();
			} else {
				MessageBox.Show(string.Format(LevelData.GetText("system_load_confirmation"), SlotNumber + 1), delegate(DialogResult result) {
					if (result == DialogResult.Yes) {
						LoadGame();
					}
				}, MessageBoxButtons.YesNo);
			}
		}
	}

	/// <summary>
	/// Save the current game
	/// </summary>
	private void SaveGame() {
		GlobalData.Instance.StartCoroutine(GlobalData.Instance.Save(SlotNumber, false, true));
	}

	/// <summary>
	/// Load a saved level
	/// </summary>
	private void LoadGame() {
		// The dialog closes only when Load reports success; otherwise it stays open and a failure
		// toast appears.
		if(GlobalData.Instance.Load(SlotNumber)) {
			LevelData.HideSaveLoad();
		} else {
			LevelData.ShowToast(LevelData.GetText("system_load_failed"), 3f);
		}
	}

	/// <summary>
	/// Raises the enable event.
	/// </summary>
	public override void OnEnable() {
		base.OnEnable();
		// Lookups must run before FixPositions and FillData, which both use the cached widgets.
		CheckDependencies();
		FixPositions();
		FillData();
		// A second sizing pass after the frame ends uses rect sizes computed by that frame's
		// layout.
		LevelData.StartCoroutine(FixPositionsLater());
	}

	/// <summary>
	/// Fixes the positions after the first frame has run
	/// </summary>
	/// <returns>IEnumerator.</returns>
	private IEnumerator FixPositionsLater() {
		yield return new WaitForEndOfFrame();
		FixPositions();
	}

	/// <summary>
	/// Checks the dependencies.
	/// </summary>
	public override void CheckDependencies() {
		base.CheckDependencies();
		// The base check runs on every call, but this class's own lookups run only once.
		if(_dependenciesChecked) return;

		// Each field is looked up only while unset, so references already assigned are kept.
		if(!_button) {
			_button             = transform.GetComponent<Button>();
		}
		if(!_content) {
			_content            = transform.FindChild("Content").GetComponent<RectTransform>();
		}
		if(!_screenshot) {
			_screenshot         = _content.FindChild("Screenshot").GetComponent<RawImage>();
		}
		if(!_title) {
			_title              = _content.FindChild("Title").GetComponent<Text>();
		}
		if(!_date) {
			_date               = _content.FindChild("Date").GetComponent<Text>();
		}
		if(!_time) {
			_time               = _content.FindChild("Time").GetComponent<Text>();
		}

		_dependenciesChecked    = true;
	}
}
