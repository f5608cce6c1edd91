using UnityEngine;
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
}
