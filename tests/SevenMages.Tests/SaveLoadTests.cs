using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SaveLoadTests : GameTest
{
    static LevelData Level => LevelDataDependent.LevelData;
    static void Click(string name) { Program.Click(GameObject.Find(name)); EngineHost.Frames(10); }
    static bool Shows(string text) => Program.ScreenTexts().Contains(text);
    static void NoErrors() => Assert.True(EngineHost.Errors.Count == 0, string.Join("\n", EngineHost.Errors));
    static string SaveFile(int slot, string extension) => Path.Combine(Application.persistentDataPath, slot + extension);

    // Whether slot 11 holds an autosave; the slot is cleared for the next check.
    static bool AutoSaved()
    {
        var meta = SaveFile(11, ".meta");
        var saved = File.Exists(SaveFile(11, ".sav")) && File.Exists(meta) && JsonConvert.DeserializeObject<GameSave.Meta>(File.ReadAllText(meta)).IsAuto;
        File.Delete(SaveFile(11, ".sav"));
        File.Delete(meta);
        return saved;
    }

    static void Step() { EngineHost.SetAxis("Vertical", 1); EngineHost.Frame(); EngineHost.SetAxis("Vertical", 0); EngineHost.Frames(40); }

    static void Skeleton(Transform root, int z)
    {
        EngineHost.RegisterPrefab("gui_enemy_blood", () =>
        {
            var blood = new GameObject("gui_enemy_blood", typeof(RectTransform));
            blood.AddComponent<SmoothToolsUi>();
            new GameObject("Image", typeof(RectTransform), typeof(Image)).transform.SetParent(blood.transform, false);
            new GameObject("Text", typeof(RectTransform), typeof(Text)).transform.SetParent(blood.transform, false);
            return blood;
        });
        var body = new GameObject("skeleton");
        body.transform.SetParent(Scenes.Block(root, 0, 10, z), false);
        body.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "skeleton" };
        var enemy = body.AddComponent<Enemy>();
        enemy.PersistentData.PrefabPath = "skeleton";
        enemy.PersistentData.Health = enemy.PersistentData.MaxHealth = 20;
    }

    [Fact]
    public void SaveIsRefusedInAFightWithItsToastAndTheWonFightAutosaves()
    {
        Scenes.LevelExtras = (level, root) => Skeleton(root, 11);
        var player = Scenes.StartLevel();
        Click("MenuButton");
        Assert.True(Level.FightMode);
        Click("Save");
        Click("Slot2");
        Click("Yes");
        Assert.True(Shows("Saving the game failed."));
        Assert.False(File.Exists(SaveFile(1, ".sav")));
        Click("CloseButton");
        Click("MenuButton");
        Assert.False(GameObject.Find("Save").GetComponent<Button>().interactable);

        AutoSaved();
        var enemy = Object.FindObjectOfType<Enemy>();
        enemy.SetScheduledDamage(player, 30);
        enemy.HandleScheduledDamage();
        EngineHost.Frames(60);
        Assert.False(Level.FightMode);
        Assert.True(AutoSaved());
    }

    [Fact]
    public void QuickSaveAndQuickLoadFromTheKeysAndTheInGameMenu()
    {
        Scenes.StartLevel();
        Level.Money = 70;
        EngineHost.PressButton("Quick Save");
        EngineHost.Frames(10);
        Level.Money = 5;
        Click("MenuButton");
        Click("QuickLoad");
        EngineHost.Frames(20);
        Assert.Equal(70, Level.Money);
        Assert.False(Level.MenuShown);

        Level.Money = 9;
        Click("MenuButton");
        Click("QuickSave");
        Assert.False(JsonConvert.DeserializeObject<GameSave.Meta>(File.ReadAllText(SaveFile(11, ".meta"))).IsAuto);
        Level.Money = 1;
        EngineHost.PressButton("Quick Load");
        EngineHost.Frames(30);
        Assert.Equal(9, Level.Money);
        NoErrors();
    }

    [Fact]
    public void AutosaveAfterALevelTransferOnAnAutosaveTileAndOnPause()
    {
        Scenes.LevelExtras = (level, root) => new GameObject("AutosaveTile", typeof(AutosaveTrigger)).transform.SetParent(Scenes.Block(root, 0, 10, 12), false);
        Scenes.StartLevel();
        Assert.True(AutoSaved());
        Step();
        Assert.False(AutoSaved());
        Step();
        Assert.True(AutoSaved());
        EngineHost.ApplicationPause(true);
        EngineHost.Frames(5);
        Assert.True(AutoSaved());
        NoErrors();
    }

    [Fact]
    public void ContinueAndLoadGameFromTheMainMenu()
    {
        Scenes.StartLevel();
        Level.Money = 70;
        Click("MenuButton");
        Click("Save");
        Click("Slot3");
        Click("Yes");
        Level.Money = 5;
        EngineHost.PressButton("Quick Save");
        EngineHost.Frames(10);

        EngineHost.ResetAll();
        Scenes.Start();
        Click("Continue");
        EngineHost.Frames(60);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Assert.Equal(5, Level.Money);

        EngineHost.ResetAll();
        Scenes.Start();
        Click("Load");
        Click("Slot3");
        EngineHost.Frames(60);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Assert.Equal(70, Level.Money);
        Assert.Equal("Hero", Level.PlayerName);
        NoErrors();
    }
}
