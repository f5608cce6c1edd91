/*
 * Exercises localization, experience levelling and a menu confirmation dialog against the running
 * game. It drives the game through EngineHost frames and clicks on scene objects found by
 * hierarchy path. Scene-level waits poll frame by frame with a bounded count, so an operation that
 * never finishes fails an assertion instead of hanging.
 */
using UnityEngine;
using Xunit;

public class DataTests : GameTest
{
    static void Click(string path)
    {
        // Five frames after the click let the handlers, and any UI change they start, run before
        // the caller looks.
        Program.Click(GameObject.Find(path));
        EngineHost.Frames(5);
    }

    [Fact]
    public void CzechChosenInTheMainMenuGivesCzechTextsAndTheKeyForAKeyWithoutARow()
    {
        Scenes.Start();
        Click("LanguageSelector");
        Click("LanguageCS");
        // Waits until the transfer started by choosing the language is over, at most 300 frames,
        // before any text is read.
        for (var i = 0; i < 300 && GlobalData.Instance.IsTransfering; i++)
            EngineHost.Frame();
        var levelData = LevelDataDependent.LevelData;
        Assert.Equal("cs", LevelData.LanguageCode);
        Assert.Equal("Nová hra", levelData.GetText("new_game"));
        Assert.Equal("no_row_for_this_key", levelData.GetText("no_row_for_this_key"));
    }

    [Fact]
    public void LevelForExperienceRisesAtEachThreshold()
    {
        var sheet = new SheetValuesInterpreter();
        Assert.Equal(1, sheet.GetLevelForExps(0));
        // The threshold is inclusive: one point below the level-2 minimum is still level 1.
        Assert.Equal(1, sheet.GetLevelForExps(sheet.GetMinExpsForLevel(2) - 1));
        Assert.Equal(2, sheet.GetLevelForExps(sheet.GetMinExpsForLevel(2)));
        Assert.Equal(3, sheet.GetLevelForExps(sheet.GetMinExpsForLevel(3)));
        Assert.True(sheet.GetLevelForExps(int.MaxValue) > 3);
    }

    [Fact]
    public void MainMenuConfirmationAnsweredYesThroughGroupControlsLeavesForTheMainMenu()
    {
        Scenes.StartLevel();
        Click("MenuButton");
        Click("IngameMenu/Panel/Buttons/MainMenu");
        var box = LevelDataDependent.LevelData.ActiveMessageBox;
        Assert.NotNull(box);
        EngineHost.PressKey(KeyCode.Return);
        EngineHost.Frame();
        Assert.Equal(DialogResult.Yes, box.Result);
        Assert.Null(LevelDataDependent.LevelData.ActiveMessageBox);
        for (var i = 0; i < 300 && Application.loadedLevelName != Scenes.Menu; i++)
            EngineHost.Frame();
        Assert.Equal(Scenes.Menu, Application.loadedLevelName);
    }
}
