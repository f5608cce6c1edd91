/*
 * Checks the main menu, the settings, the credits and the in-game menus by clicking named scene
 * objects and reading the texts on screen. Click and Until give the UI frames to react. Until
 * asserts nothing, so each caller checks the outcome itself. Some tests depend on state that
 * outlives a scene: the language in PlayerPrefs, the difficulty in settings.dat, and a quick save
 * that turns Continue on.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MenuTests : GameTest
{
    static void Click(string path)
    {
        Program.Click(GameObject.Find(path));
        // Ten frames let the UI open or close before the next lookup.
        EngineHost.Frames(10);
    }

    /// <summary>
    /// Waits up to 600 frames for a scene change, then five more so the new scene's objects settle;
    /// it never fails by itself.
    /// </summary>
    static void Until(Func<bool> done)
    {
        for (var i = 0; i < 600 && !done(); i++)
            EngineHost.Frame();
        EngineHost.Frames(5);
    }

    /// <summary>
    /// Trimming spaces and slashes lets decorated labels match their bare text; the match is on the
    /// whole text, so a longer label that contains it does not count.
    /// </summary>
    static bool Shown(string text) => Program.ScreenTexts().Any(t => t.Trim(' ', '/') == text);

    /// <summary>
    /// Ready only when the menu scene is loaded, no transfer is running and the Menu object exists;
    /// the last check uses Unity's object-to-bool conversion.
    /// </summary>
    static bool InMenu() => Application.loadedLevelName == Scenes.Menu && !GlobalData.Instance.IsTransfering && GameObject.Find("Menu");

    [Fact]
    public void MainMenuShowsContinueOffWithoutASaveAndReloadsInTheLanguagePicked()
    {
        Scenes.Start();
        Assert.True(Shown("New game") && Shown("Continue") && Shown("Load game"));
        // With no save present, Continue is shown but disabled.
        Assert.False(GameObject.Find("Menu/Continue").GetComponent<Button>().interactable);
        Click("LanguageSelector");
        Click("LanguageCS");
        // Picking a language reloads the menu, so its texts are checked only after the reload; the
        // choice stays in PlayerPrefs under "language".
        Until(InMenu);
        Assert.True(Shown("Nová hra") && Shown("Pokračovat"));
        Assert.False(Shown("New game"));
        Assert.Equal("cs", PlayerPrefs.GetString("language"));
    }

    [Fact]
    public void DifficultyChosenBeforeANewGameIsSavedInTheSettings()
    {
        Scenes.Start();
        Click("Menu/NewGame");
        Assert.True(Shown("Easy") && Shown("Hard"));
        Assert.False(Shown("New game"));
        Click("Difficulty/Easy");
        Assert.True(GameObject.Find("ConfiguratorCanvas"));
        // The difficulty is written to settings.dat in the persistent data path before the
        // configurator opens, and Easy is stored as 0.
        Assert.Contains("\"Difficulty\":0", File.ReadAllText(Path.Combine(Application.persistentDataPath, "settings.dat")));
    }

    [Fact]
    public void HardChosenInTheSettingsDoublesEnemiesHealthAndSurvivesARestart()
    {
        Enemy enemy = null;
        Scenes.LevelExtras = (level, root) =>
        {
            var body = new GameObject("npc_undead");
            // SetParent with false keeps the new object's zero local position, so it sits at the
            // block's origin.
            body.transform.SetParent(Scenes.Block(root, 0, 10, 30), false);
            body.AddComponent<Animator>();
            enemy = body.AddComponent<Enemy>();
            // 20 health makes the doubling plain: 40 once Hard is picked.
            enemy.PersistentData.Health = enemy.PersistentData.MaxHealth = 20;
        };
        Scenes.StartLevel();
        Assert.Equal(20, enemy.GetMaxHealth());
        Click("MenuButton");
        Click("Buttons/Settings");
        Click("HardToggle");
        Click("CloseButton");
        Assert.False(GameObject.Find("SettingsCanvas"));
        // The enemy already in the level is doubled as soon as the settings close, with no reload.
        Assert.Equal(40, enemy.GetMaxHealth());
        // A full reset and a fresh start check that the difficulty is read back from the saved
        // settings, and that the settings screen shows Hard on and Normal off.
        EngineHost.ResetAll();
        Scenes.Start();
        Assert.Equal(SettingsCanvas.UserSettings.DifficultyLevel.Hard, LevelDataDependent.LevelData.UserSettings.Difficulty);
        Click("Settings");
        Assert.True(GameObject.Find("HardToggle").GetComponent<Toggle>().isOn);
        Assert.False(GameObject.Find("NormalToggle").GetComponent<Toggle>().isOn);
    }

    [Fact]
    public void CreditsScrollUntilInterruptedAndHideWhenClosedOrAtTheirEnd()
    {
        Scenes.Start();
        Click("Settings");
        Click("CloseButton"); // a visit to the settings first: the HUD is off when the credits show
        Click("Credits");
        Assert.True(Shown("Seven Mages") && Shown("Thank you for playing!"));
        var content = (RectTransform)GameObject.Find("Scroller/Content").transform;
        var y = content.anchoredPosition.y;
        EngineHost.Frames(30);
        // The content rising over 30 frames shows the scroll; after a click on the scroller its
        // position must stay still.
        Assert.True(content.anchoredPosition.y > y);
        Click("Scroller");
        y = content.anchoredPosition.y;
        EngineHost.Frames(30);
        Assert.Equal(y, content.anchoredPosition.y);
        Click("CloseButton");
        Assert.True(Shown("New game"));
        Click("Credits");
        // Left running, the credits reach their end, clear CreditsShown and give way to the main
        // menu.
        EngineHost.Frames(200, 0.5f);
        Assert.False(LevelDataDependent.LevelData.CreditsShown);
        Assert.True(Shown("New game"));
    }

    [Fact]
    public void ForumButtonOpensTheForumAddress()
    {
        Scenes.Start();
        Click("Forum");
        Assert.Equal("http://www.studio-forum.example/forum/", EngineHost.OpenedURL);
    }

    [Fact]
    public void InGameMenuShowsItsButtonsAndHidesAgain()
    {
        Scenes.StartLevel();
        Click("MenuButton");
        Assert.True(Shown("Menu") && Shown("Save game") && Shown("Main menu"));
        Assert.True(GameObject.Find("Buttons/Save").GetComponent<Button>().interactable);
        Click("IngameMenu/Close");
        Assert.False(LevelDataDependent.LevelData.MenuShown);
        Assert.False(Shown("Save game"));
    }

    [Fact]
    public void MainMenuFromALevelAsksFirstThenOffersContinueForTheSaveAndEscapeQuits()
    {
        Scenes.StartLevel();
        // The quick save gives the main menu a save to continue from later.
        EngineHost.PressButton("Quick Save");
        EngineHost.Frames(10);
        Click("MenuButton");
        Click("Buttons/MainMenu");
        Click("MessageBox/No");
        // Answering No closes the box and keeps the player in the Crypt; Yes then goes to the
        // menu, where Continue is enabled.
        Assert.Null(LevelDataDependent.LevelData.ActiveMessageBox);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Click("Buttons/MainMenu");
        Click("MessageBox/Yes");
        Until(InMenu);
        Assert.True(GameObject.Find("Menu/Continue").GetComponent<Button>().interactable);
        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.Frame();
        // Escape in the main menu asks the application to quit.
        Assert.True(EngineHost.QuitRequested);
    }

    [Fact]
    public void HudHidesAndShowsButTheDebugKeysStayOffInARelease()
    {
        Scenes.StartLevel();
        var levelData = LevelDataDependent.LevelData;
        levelData.SendMessage("HideGui");
        Assert.False(levelData.TopCanvas.activeSelf);
        EngineHost.PressKey(KeyCode.G);
        EngineHost.Frames(2);
        // G does not bring the hidden HUD back; only ShowGui does, restoring both the top canvas
        // and the minimap.
        Assert.False(levelData.TopCanvas.activeSelf);
        levelData.SendMessage("ShowGui");
        Assert.True(levelData.TopCanvas.activeSelf && levelData.Minimap.gameObject.activeSelf);
    }

    [Fact]
    public void LevelSelectBoxTransfersToAChosenLevelThePlayerHolds()
    {
        Scenes.StartLevel();
        var before = LevelDataDependent.LevelData;
        before.SendMessage("SwitchLevel");
        Assert.Equal(17, GameObject.Find("MenuBox").GetComponentsInChildren<Button>().Length);
        Click("MenuBox/Town");
        // Town is refused with a message, and the box closes.
        Assert.True(Shown("There is no way there from here.") && !GameObject.Find("MenuBox"));
        before.SendMessage("SwitchLevel");
        Click("MenuBox/Crypt");
        // Picking the Crypt, the level already loaded, still runs a full transfer: the wait ends
        // only when a new LevelData instance exists.
        Until(() => !GlobalData.Instance.IsTransfering && LevelDataDependent.LevelData && LevelDataDependent.LevelData != before);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Assert.False(GameObject.Find("MenuBox"));
    }
}
