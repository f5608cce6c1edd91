/*
 * xUnit tests that drive the start scene. One starts a new game into the Crypt and checks the
 * stored player name and the first HUD's player. The other submits the configurator with an empty
 * name and expects the no_gender_or_name message box.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartTests : GameTest
{
    [Fact]
    public void NewGameGoesFromTheStarterThroughTheConfiguratorAndIntroToTheCrypt()
    {
        var player = Scenes.StartLevel(Scenes.Crypt, true, "Aldric");
        Assert.Equal("Crypt", Application.loadedLevelName);
        Assert.Equal("Aldric", LevelDataDependent.LevelData.PlayerName);
        Assert.Same(player, LevelDataDependent.LevelData.Huds[0].AssignedPlayer);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ANameFieldLeftEmptyIsNoNameAndSubmitAsksForOne()
    {
        var menu = Scenes.Start();
        menu.NewGame(1);
        // The three frames let the configurator appear after NewGame before the test reaches into
        // it.
        EngineHost.Frames(3);
        var configurator = menu.ConfiguratorCanvas;
        configurator.ToggleGender(true);
        // An empty string from the end-edit callback must leave no name set, so Submit refuses.
        configurator.NameInput.onEndEdit.Invoke("");
        configurator.Submit();
        Assert.Equal(RowText("no_gender_or_name"), LevelDataDependent.LevelData.ActiveMessageBox.GetComponentInChildren<Text>().text);
    }
}
