/*
 * Runs the main menu canvas. When enabled, it registers with the shared LevelData, sizes its
 * children to the screen and hides the in-game HUD. One frame later it applies the saved mixer
 * volumes, starts the menu music and destroys leftover inventory, dialogue and map objects.
 * CheckDependencies looks up named children lazily, and FixPositions and the animation coroutines
 * rely on those references. The menu actions route to other canvases through LevelData and then
 * deactivate this GameObject; NewGame hands control to the ConfiguratorCanvas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Handles main menu functionality, besides the Configurator canvas which is handled individually <br />
/// Inherits from <see cref="LevelDataDependent" />
/// </summary>
public class MainMenuCanvas : LevelDataDependent
{
    /// <summary>
    /// Width-to-height ratio that FixPositions compares the screen against. Narrower screens get a
    /// background fitted to 1.2x the screen height, and wider ones a background fitted to 1.2x the
    /// width. Either way both background sides end up at least 1.2 times the screen's.
    /// </summary>
    private const float CoverAspectRatio = 1.5711948f;

    #region Attributes

    /// <summary>
    /// GameObject's RectTransform
    /// </summary>
    [HideInInspector]
    public RectTransform RectTransform;


    /// <summary>
    /// ConfiguratorCanvas required for calling configuration actions directly
    /// </summary>
    [HideInInspector]
    public ConfiguratorCanvas ConfiguratorCanvas;


    //auto-set in CheckDependencies
    private Image _logo;

    /// <summary>
    /// Found as the child "Background". FixPositions resizes it, and GetContentOffsetY reads its
    /// rect.
    /// </summary>
    private RectTransform _background;

    /// <summary>
    /// Container of the top-level menu buttons. CheckDependencies hides it on first lookup, and
    /// AnimateButtons or ShowMainMenu shows it again. Every Text under it gets the scaled button
    /// font size.
    /// </summary>
    private RectTransform _menu;

    /// <summary>
    /// Optional "Difficulty" panel. It stays null when no such child exists, which FixPositions
    /// checks for.
    /// </summary>
    private RectTransform _difficulty;

    /// <summary>
    /// Shows the text of the bundleVersion resource, or stays blank when that resource cannot be
    /// read.
    /// </summary>
    private Text _version;

    /// <summary>
    /// Found under Menu as "Continue". FixPositions sets it non-interactable when the last save
    /// slot has no save metadata.
    /// </summary>
    private Button _continueButton;

    /// <summary>
    /// Label of the continue button. Its alpha drops to 0.5 while the button is not interactable.
    /// </summary>
    private Text _continueText;

    /// <summary>
    /// Reference to the logo asset for Czech Republic
    /// </summary>
    public Sprite LogoCz;


    /// <summary>
    /// Refernece to the logo asset for international audience
    /// </summary>
    public Sprite LogoInternational;

    /// <summary>
    /// Corner button that FixPositions sizes to LevelData.ButtonSize and AnimateButtons slides to
    /// its resting place.
    /// </summary>
    private RectTransform _settingsButton;

    /// <summary>
    /// Same sizing as the settings button; AnimateButtons places it one ButtonSize to the left of
    /// settings.
    /// </summary>
    private RectTransform _creditsButton;

    /// <summary>
    /// Same sizing as the settings button; AnimateButtons places it two ButtonSizes to the left of
    /// settings.
    /// </summary>
    private RectTransform _forumButton;

    /// <summary>
    /// CheckDependencies fills this from the "Shop" child. FixPositions hides it once the
    /// "fullgame" product is purchased, and AnimateShopButton drives its SmoothToolsUi.
    /// </summary>
    [HideInInspector]
    public RectTransform ShopButton;

    /// <summary>
    /// Optional "gfx_main_menu" child whose transform FixPositions scales by the screen's pixel
    /// size.
    /// </summary>
    private GameObject _effect;

    /// <summary>
    /// Becomes true once AnimateButtons has been started, so later FixPositions calls (one runs on
    /// every OnEnable) do not start the slide-in again.
    /// </summary>
    private bool _buttonsAnimated;


    /// <summary>
    /// Background music assigned to this level
    /// </summary>
    public AudioClip Music;


    /// <summary>
    /// Collapsed language button that displays the sprite of the current language's button.
    /// SelectLanguage deactivates it while the six language buttons are open.
    /// </summary>
    private SmoothToolsUi _languageSelector;

    /// <summary>
    /// Each language button starts deactivated and last among its siblings. SelectLanguage moves
    /// the buttons from the selector's position into a column below it, and CollapseLanguages sends
    /// them back.
    /// </summary>
    private SmoothToolsUi _buttonEn;

    private SmoothToolsUi _buttonCs;

    private SmoothToolsUi _buttonPl;

    private SmoothToolsUi _buttonRu;

    private SmoothToolsUi _buttonJa;

    private SmoothToolsUi _buttonDe;

    #endregion

    /// <summary>
    /// Picks up / refreshes references
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        //only one main menu
        if (!LevelData.MainMenuCanvas)
        {
            // Only the first menu to enable claims the LevelData slot; a later instance leaves the
            // existing reference in place.
            LevelData.MainMenuCanvas = this;
        }

        //fix
        FixPositions();

        //hide gui
        HideGuiNow();

        //clear tools
        StartCoroutine(ClearToolsLater());

        // Registering only once keeps repeated enables from adding this menu to
        // ManualUpdateReceivers more than one time.
        if (!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }


    /// <summary>
    /// Waits until the end of the current frame, then sets up audio and clears gameplay leftovers.
    /// It pushes the stored decibel levels to the mixer and starts the looping menu music only when
    /// the camera source is idle. It then hides the HUD again, destroys inventory, dialogue and
    /// map, and asks LevelData to release memory.
    /// </summary>
    private IEnumerator ClearToolsLater()
    {
        //wait for references
        yield return new WaitForEndOfFrame();

        //audio mixer
        if (LevelData.AudioCharacterGroup)
        {
            // All four exposed parameters are set on the mixer that owns the character group,
            // before the menu music is started below.
            LevelData.AudioCharacterGroup.audioMixer.SetFloat("CharacterVolume", LevelData.UserSettings.CharacterVolumeDb);
            LevelData.AudioCharacterGroup.audioMixer.SetFloat("MusicVolume", LevelData.UserSettings.MusicVolumeDb);
            LevelData.AudioCharacterGroup.audioMixer.SetFloat("AmbientVolume", LevelData.UserSettings.AmbientVolumeDb);
            LevelData.AudioCharacterGroup.audioMixer.SetFloat("FxVolume", LevelData.UserSettings.FxVolumeDb);
        }

        //play music
        if (LevelData.GroupControls &&
            LevelData.GroupControls.CameraAudioSource &&
            Music &&
            !LevelData.GroupControls.CameraAudioSource.isPlaying)
        {
            //configure main audio source
            LevelData.GroupControls.CameraAudioSource.outputAudioMixerGroup = LevelData.AudioMusicGroup;
            // Music restarts from time 0 with looping on. Because of the isPlaying check above, a
            // source that is already playing is not reconfigured.
            LevelData.GroupControls.CameraAudioSource.loop = true;
            LevelData.GroupControls.CameraAudioSource.clip = Music;
            LevelData.GroupControls.CameraAudioSource.time = 0;
            LevelData.GroupControls.CameraAudioSource.Play();
        }

        //hide gui again
        HideGuiNow();

        //destroy inventory
        if (LevelData.Inventory)
        {
            // DestroyImmediate removes the object before ReleaseMemory runs below. Clearing the
            // field as well makes later checks on LevelData skip it.
            DestroyImmediate(LevelData.Inventory.gameObject);
            LevelData.Inventory = null;
        }

        //destroy dialog
        if (LevelData.DialogueCanvas)
        {
            DestroyImmediate(LevelData.DialogueCanvas.gameObject);
            LevelData.DialogueCanvas = null;
        }

        //destroy map
        if (LevelData.Map)
        {
            DestroyImmediate(LevelData.Map.gameObject);
            LevelData.Map = null;
        }

        //release memory
        LevelData.ReleaseMemory(true);
    }


    /// <summary>
    /// Turns off the HUD container, the money box and the menu button, blocks HUD interaction and
    /// dismisses the toast and flash messages. LevelData.CheckDependencies runs first so those
    /// references are filled in. The flash-message object is the only one here checked for null.
    /// </summary>
    private void HideGuiNow()
    {
        LevelData.CheckDependencies();

        //hud gui
        LevelData.HudContainer.gameObject.SetActive(false);
        LevelData.MoneyBox.gameObject.SetActive(false);
        LevelData.MenuButton.gameObject.SetActive(false);
        LevelData.PreventHudInteractions = true;
        LevelData.HideToast();
        LevelData.HideFlashMessage();
        if (LevelData.FlashMessageSmoothTools)
        {
            LevelData.FlashMessageSmoothTools.gameObject.SetActive(false);
        }

        //update buttons
        LevelData.UpdateButtons();
    }


    /// <summary>
    /// Finds all references within scene
    /// </summary>
    public override void CheckDependencies()
    {
        //call inherited
        base.CheckDependencies();

        //rect transform
        if (RectTransform == null)
        {
            // Each reference below is looked up only while it is still null. Repeated calls
            // (FixPositions makes one every time) are therefore cheap after the first, and objects
            // are hidden only on their first lookup. ConfiguratorCanvas is found scene-wide, given
            // this menu as its MainMenuCanvas and deactivated until NewGame shows it.
            RectTransform = GetComponent<RectTransform>();
        }

        //configurator canvas
        if (ConfiguratorCanvas == null)
        {
            //find it
            ConfiguratorCanvas = FindObjectOfType<ConfiguratorCanvas>();

            //set reference to main menu
            ConfiguratorCanvas.MainMenuCanvas = this;

            //hide configurator
            ConfiguratorCanvas.gameObject.SetActive(false);
        }

        //background image
        if (_background == null)
        {
            // Background, Logo, Menu and Version are looked up without a check. When a child of
            // that name is missing, FindChild yields null and the GetComponent call on it throws.
            _background = RectTransform.FindChild("Background").GetComponent<RectTransform>();
        }

        //logo
        if (_logo == null)
        {
            _logo = RectTransform.FindChild("Logo").GetComponent<Image>();
            // Hidden here until AnimateButtons or ShowMainMenu activates it.
            _logo.gameObject.SetActive(false);
        }

        //menu
        if (_menu == null)
        {
            _menu = RectTransform.FindChild("Menu").GetComponent<RectTransform>();

            // Continue is optional; without it both continue fields stay null and FixPositions
            // skips them.
            var cont = _menu.FindChild("Continue");
            if (cont)
            {
                //continue button
                _continueButton = cont.GetComponent<Button>();
                // Takes the first Text found in the continue button's own hierarchy.
                _continueText = cont.GetComponentInChildren<Text>();
            }

            //hide all menus by default
            _menu.gameObject.SetActive(false);
        }

        //difficulty choice
        if (_difficulty == null)
        {
            // The Difficulty panel and the children looked up after Version are optional; each
            // stays null when absent.
            var diffdPanel = RectTransform.FindChild("Difficulty");
            if (diffdPanel)
            {
                _difficulty = diffdPanel.GetComponent<RectTransform>();
                _difficulty.gameObject.SetActive(false);
            }
        }

        //version
        if (_version == null)
        {
            _version = RectTransform.FindChild("Version").GetComponent<Text>();
            if (_version)
            {
                try
                {
                    // Loads the bundleVersion text resource. If the resource is missing, the cast
                    // result is null and reading .text throws. The exception is logged and the
                    // label is set to an empty string.
                    TextAsset bundleVersion = (TextAsset)Resources.Load("bundleVersion", typeof(TextAsset));
                    _version.text = bundleVersion.text;
                }
                catch (Exception e)
                {
                    Debug.Log("Error while parsing version: " + e);
                    _version.text = string.Empty;
                }
            }
        }

        //settings
        if (_settingsButton == null)
        {
            var setb = RectTransform.FindChild("Settings");
            if (setb)
            {
                _settingsButton = setb.GetComponent<RectTransform>();
            }
        }

        //credits
        if (_creditsButton == null)
        {
            var credb = RectTransform.FindChild("Credits");
            if (credb)
            {
                _creditsButton = credb.GetComponent<RectTransform>();
            }
        }

        //forum
        if (_forumButton == null)
        {
            var forumb = RectTransform.FindChild("Forum");
            if (forumb)
            {
                _forumButton = forumb.GetComponent<RectTransform>();
            }
        }

        //shop
        if (ShopButton == null)
        {
            var shopb = RectTransform.FindChild("Shop");
            if (shopb)
            {
                ShopButton = shopb.GetComponent<RectTransform>();
            }
        }

        //effect
        if (_effect == null)
        {
            var effect = RectTransform.FindChild("gfx_main_menu");
            if (effect)
            {
                _effect = effect.gameObject;
            }
        }

        //language selector
        if (_languageSelector == null)
        {
            var ls = RectTransform.FindChild("LanguageSelector");
            if (ls)
            {
                // The language buttons are looked up only when the selector exists, and then all
                // six must be present. Each starts deactivated and is moved last among its
                // siblings, so it draws above earlier siblings such as the selector.
                _languageSelector = ls.GetComponent<SmoothToolsUi>();

                //english
                _buttonEn = RectTransform.FindChild("LanguageEN").GetComponent<SmoothToolsUi>();
                _buttonEn.ChangeActivation(false);
                _buttonEn.RectTransform.SetAsLastSibling();

                //czech
                _buttonCs = RectTransform.FindChild("LanguageCS").GetComponent<SmoothToolsUi>();
                _buttonCs.ChangeActivation(false);
                _buttonCs.RectTransform.SetAsLastSibling();

                //polish
                _buttonPl = RectTransform.FindChild("LanguagePL").GetComponent<SmoothToolsUi>();
                _buttonPl.ChangeActivation(false);
                _buttonPl.RectTransform.SetAsLastSibling();

                //russian
                _buttonRu = RectTransform.FindChild("LanguageRU").GetComponent<SmoothToolsUi>();
                _buttonRu.ChangeActivation(false);
                _buttonRu.RectTransform.SetAsLastSibling();

                //japanese
                _buttonJa = RectTransform.FindChild("LanguageJA").GetComponent<SmoothToolsUi>();
                _buttonJa.ChangeActivation(false);
                _buttonJa.RectTransform.SetAsLastSibling();

                //german
                _buttonDe = RectTransform.FindChild("LanguageDE").GetComponent<SmoothToolsUi>();
                _buttonDe.ChangeActivation(false);
                _buttonDe.RectTransform.SetAsLastSibling();
            }
        }
    }


    /// <summary>
    /// Selection of current language when language selection is opened
    /// </summary>
    public void SelectLanguage()
    {
        // Without a selector the language buttons were never looked up, so there is nothing to
        // open.
        if (!_languageSelector)
        {
            return;
        }

        //decide current language
        var currentButton = GetCurrentLanguageButton();
        if (currentButton)
        {
            // The current language's button goes last among its siblings, so it draws on top while
            // all six start stacked at the selector.
            currentButton.RectTransform.SetAsLastSibling();
        }


        //activate english button
        _buttonEn.ChangeActivation(true);
        // Each button is snapped to the selector's position and size, with its target set there
        // too, so it starts exactly over the selector. DisableOnSkip is cleared here and set again
        // in CollapseLanguages.
        _buttonEn.DisableOnSkip = false;
        _buttonEn.RectTransform.anchoredPosition3D = _languageSelector.RectTransform.anchoredPosition3D;
        _buttonEn.RectTransform.sizeDelta = _languageSelector.RectTransform.sizeDelta;
        _buttonEn.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //activate czech button
        _buttonCs.ChangeActivation(true);
        _buttonCs.DisableOnSkip = false;
        _buttonCs.RectTransform.anchoredPosition3D = _languageSelector.RectTransform.anchoredPosition3D;
        _buttonCs.RectTransform.sizeDelta = _languageSelector.RectTransform.sizeDelta;
        _buttonCs.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //activate german button
        _buttonDe.ChangeActivation(true);
        _buttonDe.DisableOnSkip = false;
        _buttonDe.RectTransform.anchoredPosition3D = _languageSelector.RectTransform.anchoredPosition3D;
        _buttonDe.RectTransform.sizeDelta = _languageSelector.RectTransform.sizeDelta;
        _buttonDe.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //activate japanese button
        _buttonJa.ChangeActivation(true);
        _buttonJa.DisableOnSkip = false;
        _buttonJa.RectTransform.anchoredPosition3D = _languageSelector.RectTransform.anchoredPosition3D;
        _buttonJa.RectTransform.sizeDelta = _languageSelector.RectTransform.sizeDelta;
        _buttonJa.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //activate polish button
        _buttonPl.ChangeActivation(true);
        _buttonPl.DisableOnSkip = false;
        _buttonPl.RectTransform.anchoredPosition3D = _languageSelector.RectTransform.anchoredPosition3D;
        _buttonPl.RectTransform.sizeDelta = _languageSelector.RectTransform.sizeDelta;
        _buttonPl.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //activate russian button
        _buttonRu.ChangeActivation(true);
        _buttonRu.DisableOnSkip = false;
        _buttonRu.RectTransform.anchoredPosition3D = _languageSelector.RectTransform.anchoredPosition3D;
        _buttonRu.RectTransform.sizeDelta = _languageSelector.RectTransform.sizeDelta;
        _buttonRu.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);

        //configure targets
        _buttonEn.SetTargetPosition(new Vector3(
            _languageSelector.RectTransform.anchoredPosition3D.x,
            -_languageSelector.RectTransform.sizeDelta.y * .5f - Screen.height * 0.025f,
            0));
        // The targets form a column in the order English, Czech, German, Japanese, Polish,
        // Russian. Button k (0 to 5) gets y = -(k + 0.5) * selector height - 2.5% of screen
        // height. Example: a 1000 px screen gives a selector about 74.3 px high, so English goes
        // to about -62 and Czech to about -136.
        _buttonCs.SetTargetPosition(new Vector3(
            _languageSelector.RectTransform.anchoredPosition3D.x,
            -_languageSelector.RectTransform.sizeDelta.y * 1.5f - Screen.height * 0.025f,
            0));
        _buttonDe.SetTargetPosition(new Vector3(
            _languageSelector.RectTransform.anchoredPosition3D.x,
            -_languageSelector.RectTransform.sizeDelta.y * 2.5f - Screen.height * 0.025f,
            0));
        _buttonJa.SetTargetPosition(new Vector3(
            _languageSelector.RectTransform.anchoredPosition3D.x,
            -_languageSelector.RectTransform.sizeDelta.y * 3.5f - Screen.height * 0.025f,
            0));
        _buttonPl.SetTargetPosition(new Vector3(
            _languageSelector.RectTransform.anchoredPosition3D.x,
            -_languageSelector.RectTransform.sizeDelta.y * 4.5f - Screen.height * 0.025f,
            0));
        _buttonRu.SetTargetPosition(new Vector3(
            _languageSelector.RectTransform.anchoredPosition3D.x,
            -_languageSelector.RectTransform.sizeDelta.y * 5.5f - Screen.height * 0.025f,
            0));

        //hide background
        _languageSelector.gameObject.SetActive(false);
    }


    /// <summary>
    /// Gracefully hides languages after selection
    /// </summary>
    public void CollapseLanguages()
    {
        if (!_languageSelector)
        {
            return;
        }

        //en
        _buttonEn.DisableOnSkip = true;
        // Every button gets DisableOnSkip back and is sent to the selector's position. The
        // selector is then activated again, so it shows once the buttons have folded in.
        _buttonEn.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        _buttonEn.ChangeActivation(false);
        //cs
        _buttonCs.DisableOnSkip = true;
        _buttonCs.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //de
        _buttonDe.DisableOnSkip = true;
        _buttonDe.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //ja
        _buttonJa.DisableOnSkip = true;
        _buttonJa.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //pl
        _buttonPl.DisableOnSkip = true;
        _buttonPl.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);
        //ru
        _buttonRu.DisableOnSkip = true;
        _buttonRu.SetTargetPosition(_languageSelector.RectTransform.anchoredPosition3D);

        //show background
        _languageSelector.ChangeActivation(true);
    }


    /// <summary>
    /// Getting reference to recently selected language name/button
    /// </summary>
    /// <returns>Language button reference or null, if nothing is selected</returns>
    public SmoothToolsUi GetCurrentLanguageButton()
    {
        // Any code other than cs, de, ja, pl or ru falls to English, and a null code matches
        // default as well. The result is therefore null only when the buttons were never looked
        // up.
        switch (LevelData.LanguageCode)
        {
            //czech
            case "cs": return _buttonCs;
            //german
            case "de": return _buttonDe;
            //japanese
            case "ja": return _buttonJa;
            //polish
            case "pl": return _buttonPl;
            //russian
            case "ru": return _buttonRu;
            //english
            default: return _buttonEn;
        }
    }

    /// <summary>
    /// Shows main menu
    /// </summary>
    public void ShowMainMenu()
    {
        //show top level menu
        _logo.gameObject.SetActive(true);
        // Besides showing the logo and menu, this hides the difficulty panel and folds the
        // language buttons back into the selector.
        _menu.gameObject.SetActive(true);

        //hide other menus
        _difficulty.gameObject.SetActive(false);

        //hide language selector
        CollapseLanguages();
    }


    /// <summary>
    /// Fixes position of elements on this canvas so that they fit device properly
    /// </summary>
    public void FixPositions()
    {
        // References are refreshed first, because OnEnable calls this before anything else has
        // looked them up.
        CheckDependencies();

        //background
        float currentAspectRatio = (float)Screen.width / (float)Screen.height;
        // Example: a 1280x1024 screen (ratio 1.25) takes the first branch, giving a background of
        // about 1931x1229 moved down by 5.2% of its height. A 1920x1080 screen (ratio about 1.78)
        // takes the second branch, giving 2304x1466 moved down by 4.4%.
        if (currentAspectRatio < CoverAspectRatio)
        {
            _background.sizeDelta = new Vector2(Screen.height * 1.2f * CoverAspectRatio, Screen.height * 1.2f);
            _background.anchoredPosition3D = new Vector3(0, -_background.sizeDelta.y * 0.052f, 0);
        }
        else
        {
            _background.sizeDelta = new Vector2(Screen.width * 1.2f, Screen.width * 1.2f / CoverAspectRatio);
            _background.anchoredPosition3D = new Vector3(0, -_background.sizeDelta.y * 0.044f, 0);
        }

        //logo
        if (LevelData.LanguageCode == "cs")
        {
            // The Czech logo is 31% of screen height and is moved down by half its height. The
            // international logo is 34% and is moved down by 45% of its height. Logo width is kept
            // in both cases.
            _logo.sprite = LogoCz;
            _logo.rectTransform.sizeDelta = new Vector2(_logo.rectTransform.sizeDelta.x, Screen.height * 0.31f);
            _logo.rectTransform.anchoredPosition3D = new Vector3(0, -_logo.rectTransform.sizeDelta.y * .5f, 0);
        }
        else
        {
            _logo.sprite = LogoInternational;
            _logo.rectTransform.sizeDelta = new Vector2(_logo.rectTransform.sizeDelta.x, Screen.height * 0.34f);
            _logo.rectTransform.anchoredPosition3D = new Vector3(0, -_logo.rectTransform.sizeDelta.y * .45f, 0);
        }

        //menu
        _menu.offsetMin = new Vector2(Screen.height * 0.38f, Screen.height * .1f);
        // The menu is inset 38% of screen height on both sides, 10% from the bottom and 50% from
        // the top. Both axes use screen height, so the insets ignore screen width.
        _menu.offsetMax = new Vector2(-Screen.height * 0.38f, -Screen.height * .5f);

        if (_difficulty)
        {
            // The difficulty panel uses the same scheme with 25% on both sides, 15% from the
            // bottom and 40% from the top.
            _difficulty.offsetMin = new Vector2(Screen.height * 0.25f, Screen.height * .15f);
            _difficulty.offsetMax = new Vector2(-Screen.height * 0.25f, -Screen.height * .4f);
        }

        //buttons font size
        int buttonsFontSize = Mathf.RoundToInt(Screen.height * 0.03f);
        // Font size is 3% of screen height, rounded (32 at 1080). The true argument passes
        // inactive Text components as well, so hidden labels are also sized.
        for (int i = 0; i < _menu.childCount; i++)
        {
            //child
            var child = _menu.GetChild(i);
            if (!child)
            {
                continue;
            }

            //texts
            var texts = child.GetComponentsInChildren<Text>(true);
            foreach (var text in texts)
            {
                if (text)
                {
                    text.fontSize = buttonsFontSize;
                }
            }
        }

        //version label
        if (_version)
        {
            // On computers the version text is aligned to the lower left, elsewhere to the upper
            // left. AnimateButtons slides it in from the matching side.
            if (LevelData.IsComputer())
            {
                _version.alignment = TextAnchor.LowerLeft;
            }
            else
            {
                _version.alignment = TextAnchor.UpperLeft;
            }

            // Integer division: a button font of 32 gives a version font of 21.
            _version.fontSize = buttonsFontSize * 2 / 3;
        }

        //difficulty buttons
        if (_difficulty)
        {
            for (int i = 0; i < _difficulty.childCount; i++)
            {
                //child
                var child = _difficulty.GetChild(i);
                if (!child)
                {
                    continue;
                }

                //texts
                var texts = child.GetComponentsInChildren<Text>(true);
                foreach (var text in texts)
                {
                    if (text)
                    {
                        text.fontSize = buttonsFontSize;
                    }
                }
            }
        }

        //continue button
        if (_continueButton)
        {
            //disable button if there's no game saved for current identity
            _continueButton.interactable = GlobalData.Instance.GetGameSaveMeta(LevelData.UserSettings.LastSaveSlot) != null;
            // Only the alpha changes, dimming the label to half while the button is disabled; the
            // colour channels stay as they were.
            if (_continueText)
            {
                _continueText.color = new Color(_continueText.color.r, _continueText.color.g, _continueText.color.b, _continueButton.interactable ? 1 : 0.5f);
            }
        }

        //menu buttons
        if (_settingsButton)
        {
            // The three corner buttons are squares of LevelData.ButtonSize, which AnimateButtons
            // also uses as the spacing between them.
            _settingsButton.sizeDelta = new Vector2(LevelData.ButtonSize, LevelData.ButtonSize);
        }

        if (_creditsButton)
        {
            _creditsButton.sizeDelta = new Vector2(LevelData.ButtonSize, LevelData.ButtonSize);
        }

        if (_forumButton)
        {
            _forumButton.sizeDelta = new Vector2(LevelData.ButtonSize, LevelData.ButtonSize);
        }

        if (ShopButton)
        {
            // The shop button is a square 15% of screen height on each side. It is shown only
            // while the "fullgame" product is not purchased.
            ShopButton.sizeDelta = new Vector2(Screen.height * 0.15f, Screen.height * 0.15f);
            ShopButton.gameObject.SetActive(!GlobalData.Instance.IsProductPurchased("fullgame"));
        }


        //effect
        if (_effect)
        {
            // Scales the effect object by the screen's pixel width and height on x and y, with z
            // kept at 1.
            _effect.transform.localScale = new Vector3(Screen.width, Screen.height, 1);
        }

        //language buttons
        if (_languageSelector)
        {
            // The selector is 10% of screen height wide, and its height keeps a 520:700 ratio to
            // that width (108 x about 80.2 at 1080).
            _languageSelector.RectTransform.sizeDelta = new Vector2(Screen.height * 0.1f, Screen.height * 0.1f / 700f * 520f);

            // On computers x = -Screen.width + width/2 + 2.5% of height; elsewhere x = -(width/2 +
            // 2.5% of height). y is the same in both branches, and AnimateButtons later targets
            // these same positions.
            if (LevelData.IsComputer())
            {
                _languageSelector.RectTransform.anchoredPosition3D = new Vector3(
                    -Screen.width - (-_languageSelector.RectTransform.sizeDelta.x * .5f - Screen.height * 0.025f),
                    -_languageSelector.RectTransform.sizeDelta.y * .5f - Screen.height * 0.025f,
                    0);
            }
            else
            {
                _languageSelector.RectTransform.anchoredPosition3D = new Vector3(
                    -_languageSelector.RectTransform.sizeDelta.x * .5f - Screen.height * 0.025f,
                    -_languageSelector.RectTransform.sizeDelta.y * .5f - Screen.height * 0.025f,
                    0);
            }

            //fix language button picture
            var currentButton = GetCurrentLanguageButton();
            if (currentButton)
            {
                // The collapsed selector takes the sprite from the current language's button
                // Image.
                _languageSelector.GetComponent<Image>().sprite = currentButton.GetComponent<Image>().sprite;
            }
        }
        //animate buttons
        if (!_buttonsAnimated)
        {
            StartCoroutine(AnimateButtons());
            _buttonsAnimated = true;
        }
    }


    /// <summary>
    /// Loops a pulse-and-shake cycle of about 10.15 s on the shop button. Each cycle: a 0.2 s pulse
    /// to 1.2x scale, a 2 s pause, two more pulses, a 3 s pause, then a shake of 1% of screen
    /// height right and left, then 4 s with overshoot on. It stops when the SmoothToolsUi is gone
    /// or the "purchased_anything" preference is positive.
    /// </summary>
    private IEnumerator AnimateShopButton()
    {
        //wait for a moment before animation is played (it's really annoying otherwise)
        yield return new WaitForSeconds(1);

        //get smooth tools
        var shopSmoothTools = ShopButton ? ShopButton.GetComponent<SmoothToolsUi>() : null;
        if (!shopSmoothTools)
        {
            yield break;
        }


        //configure animation
        shopSmoothTools.AnimateScale = true;
        shopSmoothTools.ScaleSpeedCoefficient = 0.1f;
        shopSmoothTools.MovementSpeedCoefficient = 2f;
        // Copies the target position once; every shake offset is measured from it, and the button
        // returns there after each shake.
        var defaultPosition = new Vector3(shopSmoothTools.TargetPosition.x, shopSmoothTools.TargetPosition.y, shopSmoothTools.TargetPosition.z);

        // Both conditions are checked only at the top of each cycle, so a purchase ends the loop
        // when the current cycle finishes.
        while (shopSmoothTools && PlayerPrefs.GetInt("purchased_anything", 0) <= 0)
        {
            shopSmoothTools.SetTargetScale(Vector3.one * 1.2f);
            yield return new WaitForSeconds(0.2f);
            shopSmoothTools.SetTargetScale(Vector3.one);

            yield return new WaitForSeconds(2f);

            shopSmoothTools.SetTargetScale(Vector3.one * 1.2f);
            yield return new WaitForSeconds(0.2f);
            shopSmoothTools.SetTargetScale(Vector3.one);
            yield return new WaitForSeconds(0.2f);
            shopSmoothTools.SetTargetScale(Vector3.one * 1.2f);
            yield return new WaitForSeconds(0.2f);
            shopSmoothTools.SetTargetScale(Vector3.one);

            yield return new WaitForSeconds(3f);


            //shake left-right
            shopSmoothTools.OvershootPosition = false;
            shopSmoothTools.SetTargetPosition(defaultPosition + Vector3.right * Screen.height * 0.01f);
            yield return new WaitForSeconds(0.05f);
            shopSmoothTools.SetTargetPosition(defaultPosition - Vector3.right * Screen.height * 0.01f);
            yield return new WaitForSeconds(0.1f);
            shopSmoothTools.SetTargetPosition(defaultPosition + Vector3.right * Screen.height * 0.01f);
            yield return new WaitForSeconds(0.1f);
            shopSmoothTools.SetTargetPosition(defaultPosition - Vector3.right * Screen.height * 0.01f);
            yield return new WaitForSeconds(0.1f);
            shopSmoothTools.SetTargetPosition(defaultPosition);
            shopSmoothTools.OvershootPosition = true;

            yield return new WaitForSeconds(4f);

            shopSmoothTools.OvershootPosition = false;
        }
    }


    /// <summary>
    /// Slides the corner widgets into place. Smoothing is switched off so each widget can be placed
    /// off its resting spot instantly. After three end-of-frame waits the logo and menu appear, and
    /// 0.25 s later each widget gets smoothing back and its resting target, staggered by 0.05 s.
    /// Credits and forum travel farther, and they move at 2x and 3x the settings button's speed.
    /// </summary>
    private IEnumerator AnimateButtons()
    {
        //sources
        var settingsSmoothTools = _settingsButton ? _settingsButton.GetComponent<SmoothToolsUi>() : null;
        var creditsSmoothTools = _creditsButton ? _creditsButton.GetComponent<SmoothToolsUi>() : null;
        var forumSmoothTools = _forumButton ? _forumButton.GetComponent<SmoothToolsUi>() : null;
        var shopSmoothTools = ShopButton ? ShopButton.GetComponent<SmoothToolsUi>() : null;
        var versionSmoothTools = _version ? _version.GetComponent<SmoothToolsUi>() : null;

        //set them all left off
        if (settingsSmoothTools)
        {
            settingsSmoothTools.SmoothingEnabled = false;
            // Starts offset by the button's own width to the right and its own height downward.
            settingsSmoothTools.RectTransform.anchoredPosition3D = new Vector3(settingsSmoothTools.RectTransform.sizeDelta.x, -settingsSmoothTools.RectTransform.sizeDelta.y, 0);
        }

        if (creditsSmoothTools)
        {
            creditsSmoothTools.SmoothingEnabled = false;
            creditsSmoothTools.MovementSpeedCoefficient = settingsSmoothTools.MovementSpeedCoefficient * 2f;
            creditsSmoothTools.RectTransform.anchoredPosition3D = new Vector3(creditsSmoothTools.RectTransform.sizeDelta.x, -creditsSmoothTools.RectTransform.sizeDelta.y, 0);
        }

        if (forumSmoothTools)
        {
            forumSmoothTools.SmoothingEnabled = false;
            forumSmoothTools.MovementSpeedCoefficient = settingsSmoothTools.MovementSpeedCoefficient * 3f;
            forumSmoothTools.RectTransform.anchoredPosition3D = new Vector3(forumSmoothTools.RectTransform.sizeDelta.x, -forumSmoothTools.RectTransform.sizeDelta.y, 0);
        }

        if (shopSmoothTools)
        {
            shopSmoothTools.SmoothingEnabled = false;
            // The shop button starts offset by minus its own size on both axes.
            shopSmoothTools.RectTransform.anchoredPosition3D = -shopSmoothTools.RectTransform.sizeDelta;
        }

        if (_languageSelector)
        {
            _languageSelector.SmoothingEnabled = false;
            if (LevelData.IsComputer())
            {
                // The selector starts shifted from its FixPositions spot by its own size plus the
                // 2.5% margin on each axis.
                _languageSelector.RectTransform.anchoredPosition3D =
                    new Vector3(-Screen.width - _languageSelector.RectTransform.sizeDelta.x * .5f,
                                _languageSelector.RectTransform.sizeDelta.y * .5f, 0);
            }
            else
            {
                _languageSelector.RectTransform.anchoredPosition3D = new Vector3(
                    _languageSelector.RectTransform.sizeDelta.x * .5f,
                    _languageSelector.RectTransform.sizeDelta.y * .5f,
                    0);
            }
        }


        if (versionSmoothTools)
        {
            versionSmoothTools.SmoothingEnabled = false;
            if (LevelData.IsComputer())
            {
                // The version label starts 10% of screen height away on both axes. On computers it
                // comes from down-left, matching its lower-left alignment; elsewhere it comes from
                // up-left.
                versionSmoothTools.RectTransform.anchoredPosition3D = new Vector3(
                    -Screen.height * 0.1f,
                    -Screen.height * 0.1f,
                    0);
            }
            else
            {
                versionSmoothTools.RectTransform.anchoredPosition3D = new Vector3(
                    -Screen.height * 0.1f,
                    Screen.height * 0.1f,
                    0);
            }
        }

        //wait for frames
        yield return new WaitForEndOfFrame();
        // Three frames pass before the logo and menu become visible.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        //show logo and menu
        _logo.gameObject.SetActive(true);
        _menu.gameObject.SetActive(true);

        // The logo and menu are shown 0.25 s before the corner buttons start moving.
        yield return new WaitForSeconds(0.25f);

        if (settingsSmoothTools)
        {
            settingsSmoothTools.SmoothingEnabled = true;
            settingsSmoothTools.SetTargetPosition(Vector3.zero);
        }

        if (creditsSmoothTools)
        {
            creditsSmoothTools.SmoothingEnabled = true;
            // Settings rests at the anchor, credits one ButtonSize to its left and forum two, so
            // the three sit side by side.
            creditsSmoothTools.SetTargetPosition(new Vector3(-LevelData.ButtonSize, 0, 0));
        }

        if (forumSmoothTools)
        {
            forumSmoothTools.SmoothingEnabled = true;
            forumSmoothTools.SetTargetPosition(new Vector3(-LevelData.ButtonSize * 2, 0, 0));
        }

        yield return new WaitForSeconds(0.05f);

        if (shopSmoothTools)
        {
            shopSmoothTools.SmoothingEnabled = true;
            shopSmoothTools.SetTargetPosition(Vector3.zero);
        }

        yield return new WaitForSeconds(0.05f);

        if (_languageSelector)
        {
            _languageSelector.SmoothingEnabled = true;
            if (LevelData.IsComputer())
            {
                // These targets repeat the positions FixPositions computes for the selector.
                _languageSelector.SetTargetPosition(
                    new Vector3(-Screen.width - (-_languageSelector.RectTransform.sizeDelta.x * .5f - Screen.height * 0.025f),
                                -_languageSelector.RectTransform.sizeDelta.y * .5f - Screen.height * 0.025f,
                                0));
            }
            else
            {
                _languageSelector.SetTargetPosition(new Vector3(
                    -_languageSelector.RectTransform.sizeDelta.x * .5f - Screen.height * 0.025f,
                    -_languageSelector.RectTransform.sizeDelta.y * .5f - Screen.height * 0.025f,
                    0));
            }
        }

        yield return new WaitForSeconds(0.05f);

        if (versionSmoothTools)
        {
            versionSmoothTools.SmoothingEnabled = true;
            versionSmoothTools.SetTargetPosition(Vector3.zero);
        }


        //shop button animtion
        if (PlayerPrefs.GetInt("purchased_anything", 0) <= 0)
        {
            // Started on LevelData rather than on this menu, so the shop animation keeps running
            // after this GameObject is deactivated.
            LevelData.StartCoroutine(AnimateShopButton());
        }
    }


    /// <summary>
    /// Hides all menu
    /// </summary>
    public void HideMenu()
    {
        //destroyed?
        if (!this)
        {
            // Unity's bool conversion is false for a destroyed component, so calling this after
            // destruction returns without touching anything.
            return;
        }

        //hide gui
        GetComponent<Canvas>().enabled = false;
        if (LevelData.HudCanvas)
        {
            // Only the Canvas component is disabled, so this GameObject stays active. The HUD
            // canvas is optional here, while the background canvas is required.
            LevelData.HudCanvas.gameObject.SetActive(false);
        }
        LevelData.BackgroundCanvas.gameObject.SetActive(false);
    }


    /// <summary>
    /// Invoked by UI
    /// </summary>
    public void ChooseDifficulty()
    {
        //hide menu
        _menu.gameObject.SetActive(false);
        //show difficulty chooser
        _difficulty.gameObject.SetActive(true);
    }


    /// <summary>
    /// Invoked by UI
    /// </summary>
    public void NewGame()
    {
        // Passes the difficulty from the saved settings, so this overload starts a game without
        // the chooser.
        NewGame((int)LevelData.UserSettings.Difficulty);
    }


    /// <summary>
    /// Creates new game with given difficulty
    /// </summary>
    public void NewGame(int difficulty)
    {
        //show menu
        _menu.gameObject.SetActive(true);
        //hide difficulty chooser
        _difficulty.gameObject.SetActive(false);

        //set difficulty
        LevelData.UserSettings.Difficulty = (SettingsCanvas.UserSettings.DifficultyLevel)difficulty;
        // The int is cast to the settings enum without range checking and saved before the game is
        // set up.
        LevelData.SaveSettings();

        //character available?
        if (LevelData.Players.Count <= 0)
        {
            // With no player registered, a player prefab is loaded from Resources, its OnEnable is
            // called and the player is activated.
            PlayerCharacter pc = Instantiate(Resources.Load<PlayerCharacter>("player_male_player"));
            pc.OnEnable();
            LevelData.ActivatePlayer(pc);
        }

        //hide menu
        gameObject.SetActive(false);
        //hide hud, show background
        if (LevelData.HudCanvas)
        {
            // This menu is already inactive here. The HUD canvas is hidden if present, and the
            // background canvas is shown.
            LevelData.HudCanvas.gameObject.SetActive(false);
        }
        LevelData.BackgroundCanvas.gameObject.SetActive(true);

        //show configurator
        ConfiguratorCanvas.gameObject.SetActive(true);
        // OnEnable is invoked explicitly after activation, followed by Reset.
        ConfiguratorCanvas.OnEnable();
        ConfiguratorCanvas.Reset();

        //place character back
        RectTransform gameHolder = LevelData.Huds[0].GetComponent<RectTransform>();
        // The first entry of LevelData.Huds is required. Its anchored position is set to zero and
        // then written back to the saved value.
        var position = gameHolder.anchoredPosition3D;
        gameHolder.anchoredPosition3D = Vector3.zero;
        gameHolder.anchoredPosition3D = position;

        //update buttons
        LevelData.UpdateButtons();
    }


    /// <summary>
    /// Shows load screen
    /// </summary>
    public void LoadGame()
    {
        //slots screen
        LevelData.ShowLoad();
        //fix
        LevelData.SaveLoadCanvas.FixHudElementsPosition();
        //hide menu
        gameObject.SetActive(false);
    }


    /// <summary>
    /// Continues from last played place
    /// </summary>
    public void Continue()
    {
        //try loading
        if (GlobalData.Instance.Load(LevelData.UserSettings.LastSaveSlot))
        {
            //hide background
            HideMenu();
        }
    }


    /// <summary>
    /// Shows settings screen
    /// </summary>
    public void Settings()
    {
        //settings screen
        LevelData.ShowSettings();
        //fix
        LevelData.SettingsCanvas.FixHudElementsPosition();
        //hide menu
        gameObject.SetActive(false);
    }


    /// <summary>
    /// Shows credits screen
    /// </summary>
    public void Credits()
    {
        //credits screen
        LevelData.ShowCredits();
        //fix
        LevelData.CreditsCanvas.FixHudElementsPosition();
        //hide menu
        gameObject.SetActive(false);
    }


    /// <summary>
    /// Shows development forum
    /// </summary>
    public void Forum()
    {
        // Opens the forum address with the platform's default handler; the menu stays as it is.
        Application.OpenURL("http://www.studio-forum.example/forum/");
    }


    /// <summary>
    /// Shows shop
    /// </summary>
    public void Shop()
    {
        //shop screen
        LevelData.ShowPurchase();
        //fix
        LevelData.PurchaseCanvas.FixHudElementsPosition();
        //hide menu
        gameObject.SetActive(false);
    }


    /// <summary>
    /// Getting offset
    /// </summary>
    public float GetContentOffsetY()
    {
        // rect.yMin equals -pivot.y * height. With a pivot inside the rect this is zero or
        // negative and the method returns 0; it is positive only when the pivot's y is below 0.
        return Mathf.Max(_background.rect.yMin, 0);
    }

    /// <summary>
    /// Loads given level
    /// </summary>
    /// <param name="name"></param>
    public void LoadLevel(string name)
    {
        // Requests a transfer to the named level with RetainScene set and Vector3.zero as the
        // position.
        GlobalData.Instance.TransferBy(new Teleport.LevelExitData() { TargetLevelName = name, RetainScene = true }, Vector3.zero);
    }

    /// <summary>
    /// Destroys main menu logo from memory, saving few objects.
    /// </summary>
    public void DestroyLogo()
    {
        //destroy selected (source is anonymous)
        var selectedSprite = _logo.sprite;
        if (selectedSprite)
        {
            // Unloads the sprite currently shown, then both logo assets. Only the Image component
            // is destroyed; its GameObject stays.
            Resources.UnloadAsset(selectedSprite);
        }

        //destroy variations
        Resources.UnloadAsset(LogoCz);
        Resources.UnloadAsset(LogoInternational);

        //destroy logo
        DestroyImmediate(_logo);
    }

    /// <summary>
    /// Fixes position of close button in this sub-canvas
    /// </summary>
    public void FixHudElementsPosition()
    {
        RectTransform closeRect = LevelData.CloseButton.GetComponent<RectTransform>();
        // The close button becomes a square 10% of screen height on each side. It is then placed
        // at (Screen.width - size, -size): on a 1920x1080 screen that is 108 px at (1812, -108).
        closeRect.sizeDelta = new Vector2(Screen.height * 0.1f, Screen.height * 0.1f);
        closeRect.anchoredPosition = Vector2.zero;
        closeRect.anchoredPosition = new Vector2(Screen.width - closeRect.sizeDelta.x, -closeRect.sizeDelta.y);
    }
}
