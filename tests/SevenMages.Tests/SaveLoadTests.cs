/*
 * Exercises saving and loading through the in-game menu, the quick save and load keys, autosaves
 * and the main menu. Tests check both the screen texts and the files written under
 * Application.persistentDataPath. Each slot is a set of files named by a number and an extension;
 * helpers find them and read the JSON meta with Json.NET. UI objects are found by name, clicked,
 * and given ten frames to settle. Tests change level state after saving and then load, so each
 * restored value proves the save held it; most end by requiring an empty engine error list.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SaveLoadTests : GameTest
{
    static LevelData Level => LevelDataDependent.LevelData;
    /// <summary>
    /// Every click is followed by ten frames, so dialogs and toasts opened by the click are on
    /// screen before the next lookup by name.
    /// </summary>
    static void Click(string name) { Program.Click(GameObject.Find(name)); EngineHost.Frames(10); }
    static bool Shows(string text) => Program.ScreenTexts().Contains(text);
    static void NoErrors() => Assert.True(EngineHost.Errors.Count == 0, string.Join("\n", EngineHost.Errors));
    /// <summary>
    /// File names use a zero-based index: the UI's Slot1 writes 0.* and Slot2 would write 1.*.
    /// Quick saves and autosaves share 11.*, which the main menu lists as Slot12.
    /// </summary>
    static string SaveFile(int slot, string extension) => Path.Combine(Application.persistentDataPath, slot + extension);

    // Whether slot 11 holds an autosave; the slot is cleared for the next check.
    static bool AutoSaved()
    {
        var meta = SaveFile(11, ".meta");
        // The && short-circuit skips reading the meta when either file is missing. Both files are
        // deleted whatever the result, so each call only sees saves made since the previous one.
        var saved = File.Exists(SaveFile(11, ".sav")) && File.Exists(meta) && JsonConvert.DeserializeObject<GameSave.Meta>(File.ReadAllText(meta)).IsAuto;
        File.Delete(SaveFile(11, ".sav"));
        File.Delete(meta);
        return saved;
    }

    /// <summary>
    /// Holds the Vertical axis at 1 for one frame and then waits 40, moving the hero one square
    /// forward.
    /// </summary>
    static void Step() { EngineHost.SetAxis("Vertical", 1); EngineHost.Frame(); EngineHost.SetAxis("Vertical", 0); EngineHost.Frames(40); }

    [Fact]
    public void SaveToASlotAndLoadItBackRestoresTheGame()
    {
        // The mechanism on block (9, 10) gets an EmptyMechanism child, so its state and that
        // child's active flag can be checked after loading.
        Scenes.LevelExtras = (level, root) =>
        {
            var mechanism = new GameObject("mechanism").AddComponent<Mechanism>();
            mechanism.transform.SetParent(Scenes.Block(root, 0, 9, 10), false);
            mechanism.EmptyMechanism = new GameObject("EmptyMechanism");
            mechanism.EmptyMechanism.transform.SetParent(mechanism.transform, false);
        };
        var player = Scenes.StartLevel();
        var floor = GameObject.Find("[0][11; 10]").transform.position;
        // The bread goes onto the floor of block "[0][11; 10]" with no owner, while the sword is
        // given to the hero. After loading, both the ownership and the floor position must come
        // back.
        var dropped = ((GameObject)Object.Instantiate(Resources.Load("item_bread"))).GetComponent<InventoryItem>();
        dropped.SetTargetPosition(floor);
        dropped.Skip();
        var machine = Object.FindObjectOfType<Mechanism>();
        // Sets the state expected after loading, CaseDestroyed with EmptyMechanism active.
        machine.DestroyMechanismCase();
        Level.Money = 120;
        Level.StoryEvents.Add("crypt_gate_seen");
        Level.Inventory.GiveItemToPlayer(((GameObject)Object.Instantiate(Resources.Load("item_sword"))).GetComponent<InventoryItem>(), player);
        EngineHost.Frames(5);

        Click("MenuButton");
        Click("Save");
        Click("Slot1");
        Assert.True(Shows("Save the game to slot 1?"));
        Click("Yes");
        Assert.True(Shows("The game has been saved."));
        Assert.False(Level.SaveLoadShown);
        // A manual save writes three files to index 0: .sav, .meta and a .jpg.
        Assert.True(new[] { ".sav", ".meta", ".jpg" }.All(e => File.Exists(SaveFile(0, e))));

        // Everything changed from here on must be undone by the load. The hero moves a square,
        // money and story events are wiped, the mechanism gets another state, and every inventory
        // item is destroyed.
        Step();
        Level.Money = 0;
        Level.StoryEvents.Clear();
        machine.PersistentExtras.MechanismState = Mechanism.State.CogwheelInserted;
        machine.FixOpenOrMoved();
        foreach (var item in Object.FindObjectsOfType<InventoryItem>())
            Object.Destroy(item.gameObject);
        EngineHost.Frames(5);

        Click("MenuButton");
        Click("Load");
        // The load list shows the saved slot under the level name Crypt.
        Assert.True(Shows("Crypt"));
        Click("Slot1");
        Click("Yes");
        EngineHost.Frames(30);
        player = Level.ActivePlayer;
        // Back at the saved GridZ of 10. The square ahead, entered by Step after saving, must be
        // unvisited again, so block visit flags are restored too.
        Assert.Equal(10, player.GridZ);
        Assert.False(Level.GetBlockByCoordinates(player.transform.position + Vector3.forward * LevelData.SquareSize).PersistentData.Visited);
        Assert.Equal(120, Level.Money);
        Assert.Contains("crypt_gate_seen", Level.StoryEvents);
        Assert.Equal(Mechanism.State.CaseDestroyed, machine.PersistentExtras.MechanismState);
        Assert.True(machine.EmptyMechanism.activeSelf);
        var items = Level.InventoryItems;
        Assert.Equal(player.UniqueObjectId, items.Single(i => i.name.StartsWith("item_sword")).PersistentData.OwnerId);
        var bread = items.Single(i => i.name.StartsWith("item_bread"));
        Assert.True(string.IsNullOrEmpty(bread.PersistentData.OwnerId) && bread.transform.position == floor);
        NoErrors();
    }

    [Fact]
    public void SaveIsRefusedInAFightWithItsToast()
    {
        // An undead on block (10, 11) puts the level into fight mode. The save then fails with a
        // toast and writes no 1.sav, and the reopened menu has Save disabled.
        Scenes.LevelExtras = (level, root) => Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 11), "npc_undead", 180);
        Scenes.StartLevel();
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
    }

    [Fact]
    public void QuickSaveAndQuickLoadFromTheKeysAndTheInGameMenu()
    {
        // Two rounds: save with the key and load from the menu, then save from the menu and load
        // with the key. The distinct amounts 70 and 9 show each load read the newest quick save,
        // and loading also closes the menu.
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
        // The in-menu QuickSave writes slot file 11 with IsAuto false, which tells it apart from
        // autosaves sharing that file.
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
        // Places an AutosaveTrigger on block (10, 12), two squares ahead of the start.
        Scenes.LevelExtras = (level, root) => new GameObject("AutosaveTile", typeof(AutosaveTrigger)).transform.SetParent(Scenes.Block(root, 0, 10, 12), false);
        Scenes.StartLevel();
        // Entering the level autosaves. The first Step stops short of the tile and saves nothing,
        // while the second lands on it and saves. Pausing the application saves once more;
        // AutoSaved clears the files between checks.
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
        // The quick save holds money 5 and slot 3 holds 70. After a full reset, Continue brings
        // back the later manual save with 70, and Slot12 brings back the quick save with 5 and the
        // hero's name.
        Scenes.StartLevel();
        Level.Money = 5;
        EngineHost.PressButton("Quick Save");
        EngineHost.Frames(10);
        Level.Money = 70;
        Click("MenuButton");
        Click("Save");
        Click("Slot3");
        Click("Yes");

        // ResetAll before each part means each load starts from a fresh main menu, not from the
        // running level.
        EngineHost.ResetAll();
        Scenes.Start();
        Click("Continue");
        EngineHost.Frames(60);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Assert.Equal(70, Level.Money);

        EngineHost.ResetAll();
        Scenes.Start();
        Click("Load");
        Click("Slot12");
        EngineHost.Frames(60);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Assert.Equal(5, Level.Money);
        Assert.Equal("Hero", Level.PlayerName);
        NoErrors();
    }
}
