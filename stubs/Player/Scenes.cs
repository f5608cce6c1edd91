// Stand-in for the Unity player: the scenes and Resources prefabs the code loads, with just the objects, components and inspector values the scripts look up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class Scenes
{
    public const string Starter = "Starter", Menu = "MainMenu", Preloader = "Preloader", Crypt = "Crypt";
    public const float FloorDistance = 100f, VideoLength = 5f;

    // The levels the player builds: the name of their entry point and its square (floor, x, z), floor blocks around it.
    public static readonly Dictionary<string, KeyValuePair<string, int[]>> Levels = new Dictionary<string, KeyValuePair<string, int[]>>
    {
        [Crypt] = new KeyValuePair<string, int[]>("crypt_from_town", new[] { 0, 10, 10 }),
    };

    // The canvases' sorting order as the scenes set it: a later canvas draws over an earlier one.
    public static readonly Dictionary<string, int> CanvasOrder = new Dictionary<string, int>
    {
        ["Canvas"] = 0, ["BackgroundCanvas"] = 10, ["HudCanvas"] = 20, ["MainMenuCanvas"] = 30, ["ConfiguratorCanvas"] = 30,
        ["IngameMenu"] = 40, ["FullscreenVideo"] = 50, ["TopCanvas"] = 60, ["LoadingCanvas"] = 70,
    };

    // Job objects a test places in a level as the level scene would hold them: called inside the build with the level's name and root.
    public static Action<string, Transform> LevelExtras;

    public static void Register()
    {
        // Scenes here are built by code each time they load rather than read from saved scene
        // data: index 0 is the Starter, 1 the main menu, 2 the Preloader, which builds no objects
        // at all in this stub, then each entry of Levels from index 3 upward.
        EngineHost.RegisterScene(0, Starter, () => Load(BuildStarter));
        EngineHost.RegisterScene(1, Menu, () => Load(BuildMenu));
        EngineHost.RegisterScene(2, Preloader, () => { });
        var index = 3;
        foreach (var level in Levels.Keys.ToList())
        {
            var name = level;
            EngineHost.RegisterScene(index++, name, () => Load(() => BuildLevel(name)));
        }
        RegisterPrefabs();
    }

    // Scene 0 and the frames until the main menu shows its buttons.
    public static MainMenuCanvas Start()
    {
        Register();
        EngineHost.LoadFirstScene();
        for (var i = 0; i < 300 && !GameObject.Find("Menu"); i++)
            EngineHost.Frame();
        return UnityEngine.Object.FindObjectOfType<MainMenuCanvas>();
    }

    // The game's own path into a level: New Game, a character in the configurator (the knob dragged), Submit, the intro skipped,
    // the transfer to the Crypt; another level is then reached through GlobalData.TransferBy like any exit.
    public static PlayerCharacter StartLevel(string level = Crypt, bool male = true, string playerName = "Hero", int difficulty = 1)
    {
        var menu = Start();
        menu.ChooseDifficulty();
        menu.NewGame(difficulty);
        EngineHost.Frames(3);
        var configurator = menu.ConfiguratorCanvas;
        configurator.ToggleGender(male);
        configurator.NameInput.text = playerName;
        configurator.NameInput.onEndEdit.Invoke(playerName);
        configurator.Draggable.CalculateBaseValues(true);
        configurator.Submit();
        EngineHost.Frames(3);
        var levelData = LevelDataDependent.LevelData;
        if (levelData && levelData.VideoContainer && levelData.VideoContainer.activeSelf)
            levelData.HideVideo();
        Arrive(Crypt);
        if (level != Crypt)
        {
            GlobalData.Instance.TransferBy(new Teleport.LevelExitData { TargetLevelName = level, TargetPointName = Levels[level].Key }, Vector3.zero);
            Arrive(level);
        }
        return LevelDataDependent.LevelData ? LevelDataDependent.LevelData.ActivePlayer : null;
    }

    static void Arrive(string level)
    {
        for (var i = 0; i < 600 && (Application.loadedLevelName != level || GlobalData.Instance.IsTransfering || GlobalData.Instance.IsLoading); i++)
            EngineHost.Frame();
        EngineHost.Frames(5);
    }

    // ---- scenes ----

    static void BuildStarter()
    {
        var starter = Obj("Starter", null);
        var canvas = Canvas("Canvas", starter.transform);
        Img("Background", canvas);
        var text = Txt("BottomText", canvas, "");
        Full(text);
        text.gameObject.AddComponent<Outline>();
        starter.AddComponent<Starter>();
    }

    static void BuildMenu()
    {
        var levelData = Tools();

        var global = Obj("GlobalData", null);
        var loading = Canvas("LoadingCanvas", global.transform);
        Img("Background", loading);
        var graph = Ui("Graph", loading);
        Stretch(Txt("Text", graph, "").rectTransform, 0, 0.6f, 1, 1);
        Img("Image", graph);
        global.AddComponent<GlobalData>();

        var configuratorObject = Canvas("ConfiguratorCanvas", null);
        Img("Background", configuratorObject);
        var configurator = configuratorObject.gameObject.AddComponent<ConfiguratorCanvas>();
        configurator.BasicFrame = Spr("gui_frame_basic");
        configurator.FocusedFrame = Spr("gui_frame_focused");
        var wheel = Img("Configurator", configuratorObject).rectTransform;
        var draggable = Img("Draggable", wheel).gameObject;
        draggable.AddComponent<GraphicRaycaster>();
        draggable.AddComponent<ConfiguratorDraggable>();
        var nameField = Img("Name", configuratorObject).gameObject;
        var placeholder = Txt("Placeholder", nameField.transform, "");
        var input = nameField.AddComponent<InputField>();
        input.textComponent = Txt("Text", nameField.transform, "");
        Stretch(placeholder.rectTransform, 0, 0, 1, 1);
        Stretch(input.textComponent.rectTransform, 0, 0, 1, 1);
        var stats = Ui("Stats", configuratorObject);
        Full(Txt("Titles", stats, ""));
        Full(Txt("Values", stats, ""));
        foreach (var male in new[] { true, false })
        {
            var gender = Btn(male ? "Male" : "Female", configuratorObject, null, () => configurator.ToggleGender(male));
            Full(Img("Portrait", gender.transform)).sprite = Spr(male ? "portrait_male_player" : "portrait_female_player");
            Img("Frame", gender.transform);
        }
        Btn("Submit", configuratorObject, "Confirm", configurator.Submit);
        Btn("Help", configuratorObject, null, levelData.ShowLibrary);

        var menuObject = Canvas("MainMenuCanvas", null);
        Img("Background", menuObject);
        Img("Logo", menuObject);
        var main = menuObject.gameObject.AddComponent<MainMenuCanvas>();
        main.LogoCz = Spr("logo_cz");
        main.LogoInternational = Spr("logo_international");
        var menu = Full(Ui("Menu", menuObject));
        Stack(Btn("NewGame", menu, levelData.GetText("new_game"), main.ChooseDifficulty), Btn("Continue", menu, levelData.GetText("continue_game"), main.Continue), Btn("Load", menu, levelData.GetText("load"), main.LoadGame));
        var difficulty = Full(Ui("Difficulty", menuObject));
        Stack(Btn("Easy", difficulty, levelData.GetText("settings_easy"), () => main.NewGame(0)), Btn("Normal", difficulty, levelData.GetText("settings_normal"), () => main.NewGame(1)), Btn("Hard", difficulty, levelData.GetText("settings_hard"), () => main.NewGame(2)));
        var version = Txt("Version", menuObject, "");
        Smooth(version.gameObject);
        Smooth(Btn("Settings", menuObject, null, main.Settings).gameObject);
        Smooth(Btn("Credits", menuObject, null, main.Credits).gameObject);
        Smooth(Btn("Forum", menuObject, null, main.Forum).gameObject);
        Smooth(Btn("Shop", menuObject, null, main.Shop).gameObject);
        Smooth(Btn("LanguageSelector", menuObject, null, main.SelectLanguage).gameObject);
        foreach (var code in new[] { "en", "cs", "pl", "ru", "ja", "de" })
        {
            var button = Btn("Language" + code.ToUpperInvariant(), menuObject, null, () => levelData.ChangeLanguage(code));
            button.image.sprite = Spr("flag_" + code);
            Smooth(button.gameObject);
        }
    }

    static void BuildLevel(string level)
    {
        Tools();
        var root = Obj(level, null).transform;
        var point = Levels[level];
        int floor = point.Value[0], x = point.Value[1], z = point.Value[2];
        for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
                Block(root, floor, x + dx, z + dz);
        var entry = Obj(point.Key, Block(root, floor, x, z));
        entry.AddComponent<PlayerPoint>().Name = point.Key;
        if (LevelExtras != null)
            LevelExtras(level, root);
    }

    // A floor block as the level editor lays it out: named by its anchor, centred on its square, with its floor item and collider.
    public static Transform Block(Transform root, int floor, int x, int z)
    {
        var name = "[" + floor + "][" + x + "; " + z + "]";
        var existing = root.Find(name);
        if (existing)
            return existing;
        var block = Obj(name, root);
        block.transform.position = new Vector3((x + 0.5f) * LevelData.SquareSize, floor * FloorDistance, (z + 0.5f) * LevelData.SquareSize);
        block.isStatic = true;
        var floorObject = Obj("Floor", block.transform);
        floorObject.isStatic = true;
        var collider = floorObject.AddComponent<BoxCollider>();
        collider.center = new Vector3(0, -0.05f, 0);
        collider.size = new Vector3(LevelData.SquareSize, 0.1f, LevelData.SquareSize);
        floorObject.AddComponent<EnvironmentItem>().Type = EnvironmentItem.ItemType.Floor;
        block.AddComponent<BuildingBlock>();
        return block.transform;
    }

    // The tools set every level scene holds (the ToolsEssentials prefab): LevelData first, then what it looks up by name and type.
    static LevelData Tools()
    {
        var tools = Obj("ToolsEssentials", null).transform;
        var levelData = Obj("LevelData", tools).AddComponent<LevelData>();
        levelData.FloorDistance = FloorDistance;
        levelData.PlaceholderSprite = Spr("gui_placeholder");
        levelData.EmptySprite = Spr("gui_empty");
        levelData.LeftHandSprite = Spr("gui_left_hand");
        levelData.RightHandSprite = Spr("gui_right_hand");
        levelData.Level1Sprite = Spr("gui_level_1");
        levelData.Level2Sprite = Spr("gui_level_2");
        levelData.Level3Sprite = Spr("gui_level_3");

        var uiCamera = Obj("UiCamera", tools);
        uiCamera.AddComponent<Camera>().orthographic = true;
        uiCamera.AddComponent<AudioListener>();
        Obj("UiCameraOverlay", tools).AddComponent<Camera>().orthographic = true;
        var events = Obj("EventSystem", tools);
        events.AddComponent<EventSystem>();
        events.AddComponent<StandaloneInputModule>();
        events.AddComponent<TouchInputModule>();

        var group = Obj("GroupControls", tools);
        var eye = Obj("Main Camera", group.transform);
        eye.tag = "MainCamera";
        eye.transform.localPosition = new Vector3(0, 1.6f, 0);
        eye.AddComponent<Camera>();
        eye.AddComponent<CameraCollision>();
        eye.AddComponent<AudioSource>();
        eye.AddComponent<FovAnimator>();
        eye.AddComponent<DollyZoom>();
        Obj("Effect", eye.transform);
        var controls = group.AddComponent<GroupControls>();

        var hud = Canvas("HudCanvas", tools);
        hud.gameObject.AddComponent<Image>().color = Color.black;
        // The world behind the HUD: the pointer over it is in the background (GroupControls.IsMouseOverHUD false).
        var world = Full(Img("Background", hud));
        world.color = new Color(0, 0, 0, 0);
        var trigger = world.gameObject.AddComponent<EventTrigger>();
        foreach (var inBackground in new[] { true, false })
        {
            var entry = new EventTrigger.Entry { eventID = inBackground ? EventTriggerType.PointerEnter : EventTriggerType.PointerExit };
            entry.callback.AddListener(data => group.GetComponent<GroupControls>().ChangeMouseInBackground(inBackground));
            trigger.triggers.Add(entry);
        }
        Full(Ui("HudContainer", hud));
        var highlight = Img("ButtonHighlight", hud).gameObject;
        Smooth(highlight);
        highlight.AddComponent<ButtonHighlight>();
        Ui("ContainedButtons", hud);
        var arrows = Ui("ControlArrows", hud);
        arrows.gameObject.AddComponent<GridLayoutGroup>();
        // The arrows in the grid's order (turn left, forward, turn right / strafe left, back, strafe right): a press keeps the party going, a release stops it.
        Press(Img("TurnLeft", arrows).gameObject, () => controls.TurnLeft(true), controls.CancelLeftTurn);
        Press(Img("GoForward", arrows).gameObject, () => controls.GoForward(true), controls.CancelForward);
        Press(Img("TurnRight", arrows).gameObject, () => controls.TurnRight(true), controls.CancelRightTurn);
        Press(Img("StrafeLeft", arrows).gameObject, () => controls.StrafeLeft(true), controls.CancelLeftStrafe);
        Press(Img("GoBack", arrows).gameObject, () => controls.GoBack(true), controls.CancelBack);
        Press(Img("StrafeRight", arrows).gameObject, () => controls.StrafeRight(true), controls.CancelRightStrafe);
        Img("Symbol", Ui("RightHandButton", hud));
        Img("Symbol", Ui("LeftHandButton", hud));
        Btn("MenuButton", hud, null, levelData.ShowMenu);
        Btn("ResumeMusic", hud, null, levelData.ResumeMusic);
        var money = Ui("MoneyBox", hud);
        Full(Img("Icon", money));
        Full(Txt("Amount", money, "0"));
        Txt("FightOrderText", hud, "");

        var top = Canvas("TopCanvas", tools);
        Full(Txt("Text", Full(Img("ToastFrame", top)).rectTransform, ""));
        var flash = Fading(Img("FlashMessageFrame", top));
        flash.SyncedItems.Add(Fading(Txt("Text", flash.transform, "")));
        Full(Txt("Text", Full(Img("AutoSaveIndicator", top)).rectTransform, ""));
        // The overlays' close button, drawn over them: the HUD is off while the main menu's settings or credits show after a close.
        Btn("CloseButton", top, null, levelData.CloseAll);

        var background = Canvas("BackgroundCanvas", tools);
        foreach (var side in new[] { "Left", "Right", "Top", "Bottom" })
            Img(side, background);
        background.gameObject.AddComponent<BackgroundCanvas>();

        var ingame = Canvas("IngameMenu", tools);
        var panel = Img("Panel", ingame);
        var column = Full(Ui("Buttons", panel.rectTransform));
        column.gameObject.AddComponent<VerticalLayoutGroup>();
        Stack(Btn("Save", column, "", levelData.ShowSave), Btn("Load", column, "", levelData.ShowLoad),
            Btn("Settings", column, "", levelData.ShowSettings), Btn("MainMenu", column, "", levelData.ShowMainMenu));
        Stretch(Txt("Title", ingame, "").rectTransform, 0, 0.8f, 1, 0.9f);
        ingame.gameObject.AddComponent<IngameMenu>();

        var video = Canvas("FullscreenVideo", tools);
        var player = Full(Img("VideoManager", video)).gameObject;
        player.GetComponent<Image>().color = Color.black;
        player.AddComponent<MediaPlayerCtrl>().m_fLength = VideoLength;
        video.gameObject.AddComponent<MediaPlayerFullScreenCtrl>().m_objVideo = player;
        Btn("Skip", video, null, levelData.HideVideo);
        Stretch(Txt("Subtitles", video, "").rectTransform, 0, 0, 1, 0.2f);

        var tutorial = Obj("Tutorial", tools);
        var tip = Img("Panel", tutorial.transform);
        Full(Txt("Text", tip.rectTransform, ""));
        Smooth(Img("Touch", tip.rectTransform).gameObject);
        Img("Arrow", tutorial.transform);
        tutorial.AddComponent<Tutorial>();
        MenuTools(levelData, tools);
        SaveLoadTools(levelData, tools);
        PurchaseTools(levelData, tools);
        InventoryTools(levelData, tools);
        FightTools(levelData, tools);
        DialogueTools(levelData, tools);
        MapTools(levelData, tools);
        MusicTools(levelData, tools);
        return levelData;
    }

    // The rest of the level's tools set, one file each (Scenes.<Area>.cs).
    static partial void MenuTools(LevelData levelData, Transform tools);
    static partial void SaveLoadTools(LevelData levelData, Transform tools);
    static partial void PurchaseTools(LevelData levelData, Transform tools);
    static partial void InventoryTools(LevelData levelData, Transform tools);
    static partial void FightTools(LevelData levelData, Transform tools);
    static partial void DialogueTools(LevelData levelData, Transform tools);
    static partial void MapTools(LevelData levelData, Transform tools);
    static partial void MusicTools(LevelData levelData, Transform tools);

    // ---- Resources prefabs ----

    static void RegisterPrefabs()
    {
        Prefab("specific_attack_button", () =>
        {
            var button = Img("specific_attack_button", null).gameObject;
            Img("Level", button.transform);
            Smooth(button);
            var align = button.AddComponent<ResizeAndAlignButton>();
            align.Visibility = ResizeAndAlignButton.ButtonVisibility.AttackSelection;
            align.Alignment = ResizeAndAlignButton.ButtonAlignment.BottomRight;
            var attackButton = button.AddComponent<AttackButton>();
            Press(button, attackButton.PointerDown, attackButton.PointerUp);
            return button;
        });
        Prefab("attack_level_button", () =>
        {
            var button = Img("attack_level_button", null).gameObject;
            Smooth(button);
            var align = button.AddComponent<ResizeAndAlignButton>();
            align.Visibility = ResizeAndAlignButton.ButtonVisibility.AttackLevelSelection;
            align.Alignment = ResizeAndAlignButton.ButtonAlignment.Contained;
            button.AddComponent<AttackLevelButton>();
            return button;
        });
        Prefab("hud_slider", () =>
        {
            var slider = Ui("hud_slider", null);
            var area = Ui("Handle Slide Area", slider);
            Smooth(area.gameObject);
            var handle = Img("Handle", area).rectTransform;
            Full(Txt("Turns", handle, ""));
            Smooth(Full(Img("Highlight", handle)).gameObject);
            var portrait = Full(Img("Portrait", area)).rectTransform;
            Ui("IconsContainer", portrait);
            var blood = Ui("Blood", portrait);
            Smooth(blood.gameObject);
            Img("Image", blood);
            Smooth(Txt("Text", blood, "").gameObject);
            Img("Drop", portrait);
            Img("Health", area);
            Img("Energy", area);
            var stopMusic = Img("StopMusic", area).gameObject.AddComponent<Button>();
            var sliderControl = slider.gameObject.AddComponent<Slider>();
            var hud = slider.gameObject.AddComponent<HUD>();
            sliderControl.onValueChanged.AddListener(value => hud.UpdatePlayer());
            Press(portrait.gameObject, hud.PointerDown, hud.PointerUp);
            stopMusic.onClick.AddListener(hud.StopAssignedPlayerMusic);
            hud.BasicFrame = Spr("gui_portrait_frame");
            hud.FocusedFrame = Spr("gui_portrait_frame_focused");
            return slider.gameObject;
        });
        Prefab("hud_icon", () =>
        {
            var icon = Img("hud_icon", null).gameObject.AddComponent<HudIcon>();
            foreach (var field in typeof(HudIcon).GetFields().Where(f => f.FieldType == typeof(Sprite)))
                field.SetValue(icon, Spr("gui_icon_" + field.Name.Replace("Icon", "").ToLowerInvariant()));
            return icon.gameObject;
        });
        // The two heroes, and the companions a dialogue's #addchar recruits (named by their row of the text sheet).
        foreach (var path in new[] { "player_male_player", "player_female_player", "player_female_glenead", "player_female_lucias",
            "player_female_styn", "player_male_dog", "player_male_grim", "player_male_hoyt" })
        {
            var male = path.StartsWith("player_male_");
            Prefab(path, () =>
            {
                var body = Obj(path, null);
                Obj("Bip001 R Hand", body.transform);
                Obj("Bip001 L Hand", body.transform);
                var player = body.AddComponent<PlayerCharacter>();
                player.PersistentData.PrefabPath = path;
                if (!path.EndsWith("_player"))
                    player.PersistentData.DisplayName = path;
                player.Gender = male ? PlayerCharacter.CharacterGender.Male : PlayerCharacter.CharacterGender.Female;
                player.Portrait = Spr("portrait_" + path);
                return body;
            });
        }
        // A silent voice-over as long as the video for each one that has subtitles (intro_<language>_<gender>.srt).
        foreach (var subtitles in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Resources"), "*.srt"))
        {
            var voiceover = Path.GetFileNameWithoutExtension(subtitles);
            EngineHost.RegisterResource(voiceover, () => new AudioClip { name = voiceover, length = VideoLength });
        }
    }

    // ---- building helpers ----

    static readonly List<GameObject> made = new List<GameObject>();

    // A scene or prefab as it was saved: the smooth UI elements hold the references their CheckDependencies found in the editor.
    // A press and a release wired in the inspector through the object's event trigger.
    static void Press(GameObject go, UnityAction down, UnityAction up)
    {
        var trigger = go.AddComponent<EventTrigger>();
        foreach (var pair in new[] { (EventTriggerType.PointerDown, down), (EventTriggerType.PointerUp, up) })
        {
            var entry = new EventTrigger.Entry { eventID = pair.Item1 };
            var call = pair.Item2;
            entry.callback.AddListener(data => call());
            trigger.triggers.Add(entry);
        }
    }

    /// <summary>
    /// A Unity scene load restores every reference saved in the scene. Here only the SmoothToolsUi
    /// components on objects made during build get theirs filled, by Saved. The list of made
    /// objects is set aside and restored around the build, so a prefab built while a scene is
    /// building collects its own objects.
    /// </summary>
    static void Load(Action build)
    {
        var outer = made.ToList();
        made.Clear();
        build();
        foreach (var go in made.ToList())
            foreach (var smooth in go.GetComponents<SmoothToolsUi>())
                Saved(smooth);
        made.Clear();
        made.AddRange(outer);
    }

    static void Saved(SmoothToolsUi smooth)
    {
        smooth.RectTransform = smooth.GetComponent<RectTransform>();
        smooth.TargetPosition = smooth.RectTransform.anchoredPosition3D;
        smooth.TargetScale = smooth.RectTransform.localScale;
        smooth.Graphic = smooth.GetComponent<Graphic>();
        if (smooth.Graphic)
            smooth.CurrentFade = smooth.TargetFade = smooth.Graphic.color.a;
        smooth.Outline = smooth.GetComponent<Outline>();
        smooth.Canvas = smooth.GetComponent<Canvas>();
    }

    static void Prefab(string path, Func<GameObject> build)
    {
        EngineHost.RegisterPrefab(path, () =>
        {
            GameObject prefab = null;
            Load(() => prefab = build());
            return prefab;
        });
    }

    static GameObject Obj(string name, Transform parent)
    {
        var go = new GameObject(name);
        made.Add(go);
        if (parent)
            go.transform.SetParent(parent, false);
        return go;
    }

    static RectTransform Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        made.Add(go);
        if (parent)
            go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    // A screen-space canvas: its rect is the screen, so world positions under it are pixels.
    static RectTransform Canvas(string name, Transform parent)
    {
        // In Unity a screen-space canvas keeps its rect matched to the screen by itself. Here this
        // code sets the size and centre once, from the screen size at the moment the canvas is
        // built.
        var rect = Ui(name, parent);
        rect.gameObject.AddComponent<UnityEngine.Canvas>();
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        return rect;
    }

    static Image Img(string name, Transform parent)
    {
        var image = Ui(name, parent).gameObject.AddComponent<Image>();
        return image;
    }

    static Text Txt(string name, Transform parent, string text)
    {
        var label = Ui(name, parent).gameObject.AddComponent<Text>();
        label.text = text;
        return label;
    }

    static Button Btn(string name, Transform parent, string label, UnityAction onClick)
    {
        var image = Img(name, parent);
        var button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);
        if (label != null)
            Stretch(Txt("Text", image.rectTransform, label).rectTransform, 0, 0, 1, 1);
        return button;
    }

    static void Smooth(GameObject go) => go.AddComponent<SmoothToolsUi>();

    // An element that fades with its smooth tools (a flash message and its text).
    static SmoothToolsUi Fading(Graphic graphic)
    {
        var smooth = graphic.gameObject.AddComponent<SmoothToolsUi>();
        smooth.SmoothingEnabled = smooth.AnimateFade = true;
        return smooth;
    }

    static T Full<T>(T element) where T : Component
    {
        Stretch((RectTransform)element.transform, 0, 0, 1, 1);
        return element;
    }

    static void Stretch(RectTransform rect, float minX, float minY, float maxX, float maxY)
    {
        rect.anchorMin = new Vector2(minX, minY);
        rect.anchorMax = new Vector2(maxX, maxY);
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
    }

    // Rows from the top, as the vertical layout group places them.
    static void Stack(params Component[] rows)
    {
        for (var i = 0; i < rows.Length; i++)
            Stretch((RectTransform)rows[i].transform, 0, 1f - (i + 1f) / rows.Length, 1, 1f - (float)i / rows.Length);
    }

    static Sprite Spr(string name)
    {
        // Unlike a sprite asset, each sprite here is a fresh blank 2x2 texture that carries only
        // the asset's name, so two calls with the same name give two distinct sprites.
        var texture = new Texture2D(2, 2) { name = name };
        var sprite = Sprite.Create(texture, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}
