// Stand-in for the Unity player: the menu part of the level's tools set (the audio mixer groups, the settings and credits canvases,
// the in-game menu's close area, the HUD's minimap and compass) and the credits' row and minimap square prefabs.
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public static partial class Scenes
{
    // Settings rows: the title key, then each toggle's name and label key.
    static readonly string[][] SettingsRows =
    {
        new[] { "settings_tutorial", "NoTutorialToggle", "settings_none", "LimitedTutorialToggle", "settings_limited", "FullTutorialToggle", "settings_full" },
        new[] { "settings_controls", "GesturesToggle", "settings_gestures", "ArrowsToggle", "settings_arrows" },
        new[] { "settings_vertical_gestures", "StandardVerticalToggle", "settings_standard", "InvertedVerticalToggle", "settings_inverted" },
        new[] { "settings_horizontal_gestures", "StandardHorizontalToggle", "settings_standard", "InvertedHorizontalToggle", "settings_inverted" },
        new[] { "settings_movement_speed", "SlowToggle", "settings_slow", "FastToggle", "settings_fast", "SkipToggle", "settings_skip" },
        new[] { "settings_autosave", "AutoSaveOnToggle", "settings_on", "AutoSaveOffToggle", "settings_off" },
        new[] { "settings_visual_quality", "QualityLowToggle", "settings_low", "QualityHighToggle", "settings_high" },
        new[] { "settings_difficulty", "EasyToggle", "settings_easy", "NormalToggle", "settings_normal", "HardToggle", "settings_hard" },
    };

    static partial void MenuTools(LevelData levelData, Transform tools)
    {
        // Unity gives AudioMixer no public constructor and its groups' audioMixer link is
        // read-only, since mixers are editor assets; here one mixer named MainMixer is made in
        // code, and the link is set on each of the four groups, with only names and links given.
        var mixer = new AudioMixer { name = "MainMixer" };
        levelData.AudioAmbientGroup = new AudioMixerGroup { name = "Ambient", audioMixer = mixer };
        levelData.AudioFxGroup = new AudioMixerGroup { name = "Fx", audioMixer = mixer };
        levelData.AudioMusicGroup = new AudioMixerGroup { name = "Music", audioMixer = mixer };
        levelData.AudioCharacterGroup = new AudioMixerGroup { name = "Character", audioMixer = mixer };

        var settingsCanvas = Canvas("SettingsCanvas", tools);
        Img("SettingsBackground", settingsCanvas);
        var settings = settingsCanvas.gameObject.AddComponent<SettingsCanvas>();
        var options = Full(Ui("Options", settingsCanvas));
        options.gameObject.AddComponent<VerticalLayoutGroup>();
        var rows = new Component[SettingsRows.Length];
        for (var r = 0; r < SettingsRows.Length; r++)
        {
            var keys = SettingsRows[r];
            var row = Ui(keys[0], options);
            row.gameObject.AddComponent<LayoutElement>();
            Stretch(Txt("Title", row, levelData.GetText(keys[0])).rectTransform, 0, 0, 0.35f, 1);
            var toggles = Ui("Toggles", row);
            Stretch(toggles, 0.35f, 0, 1, 1);
            var group = toggles.gameObject.AddComponent<ToggleGroup>();
            var count = keys.Length / 2;
            for (var i = 0; i < count; i++)
            {
                var toggle = Img(keys[1 + i * 2], toggles).gameObject.AddComponent<Toggle>();
                Stretch((RectTransform)toggle.transform, (float)i / count, 0, (i + 1f) / count, 1);
                toggle.gameObject.AddComponent<LayoutElement>();
                Full(Txt("Label", toggle.transform, levelData.GetText(keys[2 + i * 2])));
                toggle.group = group;
                toggle.onValueChanged.AddListener(on => settings.UpdateSettings());
            }
            rows[r] = row;
        }
        Stack(rows);
        var close = Btn("Close", tools.Find("IngameMenu"), null, levelData.HideMenu);
        Full(close.image).color = new Color(0, 0, 0, 0);
        close.transform.SetAsFirstSibling();

        var creditsCanvas = Canvas("CreditsCanvas", tools);
        var dim = Full(Img("Dim", creditsCanvas));
        dim.color = new Color(0, 0, 0, 0.8f);
        var credits = creditsCanvas.gameObject.AddComponent<CreditsCanvas>();
        creditsCanvas.gameObject.AddComponent<FadeVolume>();
        var scroller = Full(Ui("Scroller", dim.rectTransform));
        scroller.gameObject.AddComponent<ScrollRect>();
        scroller.gameObject.AddComponent<Button>().onClick.AddListener(credits.InterruptScrolling);
        var content = Ui("Content", scroller);
        Stretch(content, 0, 1, 1, 1);
        content.pivot = new Vector2(0, 1);
        content.gameObject.AddComponent<VerticalLayoutGroup>();
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        Prefab("credits_text", () =>
        {
            var quote = Ui("credits_text", null);
            quote.gameObject.AddComponent<LayoutElement>();
            Full(Txt("Text", quote, ""));
            return quote.gameObject.AddComponent<Quote>().gameObject;
        });
        // The HUD's minimap and compass, which the overlays hide and show again.
        var hud = tools.Find("HudCanvas");
        var minimap = Ui("Minimap", hud).gameObject.AddComponent<Minimap>();
        // Each public Sprite field of Minimap gets a blank sprite from Spr, named gui_minimap_
        // plus the field's lower-cased name, so a field named Player would get gui_minimap_player;
        // no image is loaded.
        foreach (var field in typeof(Minimap).GetFields().Where(f => f.FieldType == typeof(Sprite)))
            field.SetValue(minimap, Spr("gui_minimap_" + field.Name.ToLowerInvariant()));
        Smooth(minimap.gameObject);
        var compass = Ui("Compass", hud);
        foreach (var side in new[] { "North", "East", "South", "West" })
            Smooth(Img(side, compass).gameObject);
        compass.gameObject.AddComponent<Compass>();
        Prefab("minimap_square", () =>
        {
            var square = Img("minimap_square", null);
            square.gameObject.AddComponent<Button>().targetGraphic = square;
            return square.gameObject;
        });
    }
}
