using System.Collections.Generic;
using UnityEngine;
using VoxelBusters.NativePlugins;
using Xunit;

public class PurchaseTests : GameTest
{
    const string Bones = "Bones";

    static void Arrive(string level)
    {
        for (var i = 0; i < 600 && (Application.loadedLevelName != level || GlobalData.Instance.IsTransfering || GlobalData.Instance.IsLoading); i++)
            EngineHost.Frame();
    }

    [Fact]
    public void ExitIntoAPaidLevelOpensThePurchaseScreenUntilTheLevelIsBought()
    {
        Scenes.Levels[Bones] = new KeyValuePair<string, int[]>("bones_from_crypt", new[] { 0, 10, 10 });
        Scenes.LevelExtras = (level, root) =>
        {
            if (level != Scenes.Crypt)
                return;
            var exit = new GameObject("ExitToBones").AddComponent<Teleport>();
            exit.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
            exit.ExitData = new Teleport.LevelExitData { TargetLevelName = Bones, TargetPointName = "bones_from_crypt" };
        };
        try
        {
            Scenes.StartLevel();
            var levelData = LevelDataDependent.LevelData;
            EngineHost.PressKey(KeyCode.W);
            EngineHost.Frames(60);
            Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
            Assert.True(levelData.PurchaseShown && levelData.PurchaseCanvas.gameObject.activeInHierarchy);

            Program.Click(GameObject.Find("BuyLevel"));
            EngineHost.Frames(60);
            Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
            Assert.True(levelData.PurchaseShown && levelData.PurchaseCanvas.gameObject.activeInHierarchy);
            Assert.False(GlobalData.Instance.IsProductPurchased("bones"));

            Billing.MarkPurchasedForTest("bones");
            Program.Click(GameObject.Find("BuyLevel"));
            Arrive(Bones);
            Assert.Equal(Bones, Application.loadedLevelName);
        }
        finally
        {
            Billing.MarkPurchasedForTest("bones", false);
            Scenes.Levels.Remove(Bones);
        }
    }

    [Fact]
    public void IntroShowsTheSubtitlesOfItsSrtAtTheirTimes()
    {
        // The intro's voiceover (the subtitles follow its time), as long as the stand-in video.
        EngineHost.RegisterResource("intro_en_male", () => new AudioClip { length = 5f });
        var menu = Scenes.Start();
        menu.ChooseDifficulty();
        menu.NewGame(1);
        EngineHost.Frames(3);
        var configurator = menu.ConfiguratorCanvas;
        configurator.ToggleGender(true);
        configurator.NameInput.text = "Hero";
        configurator.NameInput.onEndEdit.Invoke("Hero");
        configurator.Draggable.CalculateBaseValues(true);
        configurator.Submit();
        var levelData = LevelDataDependent.LevelData;
        for (var i = 0; i < 30 && levelData.MediaPlayer.GetSeekPosition() == 0; i++)
            EngineHost.Frame();
        EngineHost.Frames(30);
        Assert.Equal("Seven mages once kept the land in peace.", levelData.VideoSubtitles.text);
        EngineHost.Frames(36);
        Assert.True(string.IsNullOrEmpty(levelData.VideoSubtitles.text));
        EngineHost.Frames(39);
        Assert.Equal("Now you wake alone in the crypt.", levelData.VideoSubtitles.text);
        Arrive(Scenes.Crypt);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
    }
}
