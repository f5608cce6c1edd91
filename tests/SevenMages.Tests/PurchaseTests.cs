/*
 * Drives the purchase screen through the engine host and asserts on LevelData and the purchase
 * canvas. Tests either step the hero onto a teleport into a level registered as paid, or open the
 * shop from the main menu, then click UI objects found by name and advance frames. Purchases are
 * faked with Billing.MarkPurchasedForTest. Tests that register Bones or mark a product undo both
 * in finally blocks, so later tests start unpurchased and without the extra level. The last test
 * runs the new-game flow into the intro video and reads its subtitles at frame offsets.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelBusters.NativePlugins;
using Xunit;

public class PurchaseTests : GameTest
{
    /// <summary>
    /// Used both as the key in Scenes.Levels and as the expected loaded scene name, while the
    /// product id passed to Billing and GlobalData is the separate lowercase string.
    /// </summary>
    const string Bones = "Bones";

    /// <summary>
    /// Runs at most 600 frames. It stops as soon as the named scene is loaded and GlobalData
    /// reports neither a transfer nor a load. It asserts nothing itself, so callers check
    /// Application.loadedLevelName afterwards.
    /// </summary>
    static void Arrive(string level)
    {
        for (var i = 0; i < 600 && (Application.loadedLevelName != level || GlobalData.Instance.IsTransfering || GlobalData.Instance.IsLoading); i++)
            EngineHost.Frame();
    }

    // The Crypt with an exit into the paid Bones in front of the hero, who steps onto it.
    static LevelData OntoTheExitToBones()
    {
        // The target point name here matches the TargetPointName given to the exit below. Each
        // caller removes this entry again in its finally block.
        Scenes.Levels[Bones] = new KeyValuePair<string, int[]>("bones_from_crypt", new[] { 0, 10, 10 });
        // LevelExtras runs for every level built. The early return keeps the exit out of every
        // level but the Crypt, Bones included.
        Scenes.LevelExtras = (level, root) =>
        {
            if (level != Scenes.Crypt)
                return;
            var exit = new GameObject("ExitToBones").AddComponent<Teleport>();
            // Parented with worldPositionStays false, so the exit sits on block (10, 11), the
            // square the W press below moves the hero onto.
            exit.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
            exit.ExitData = new Teleport.LevelExitData { TargetLevelName = Bones, TargetPointName = "bones_from_crypt" };
        };
        Scenes.StartLevel();
        // Read before the step. The asserts then require the Crypt to still be loaded with the
        // purchase canvas up, meaning the exit opened the screen instead of transferring.
        var levelData = LevelDataDependent.LevelData;
        EngineHost.PressKey(KeyCode.W);
        EngineHost.Frames(60);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Assert.True(levelData.PurchaseShown && levelData.PurchaseCanvas.gameObject.activeInHierarchy);
        return levelData;
    }

    static PurchaseCanvas OpenShop()
    {
        Scenes.Start();
        Program.Click(GameObject.Find("Shop"));
        EngineHost.Frames(3);
        return LevelDataDependent.LevelData.PurchaseCanvas;
    }

    [Fact]
    public void ExitIntoAPaidLevelOpensThePurchaseScreenUntilTheLevelIsBought()
    {
        // The finally undoes the purchase mark and the Bones entry even when an assertion fails,
        // which keeps the other tests independent.
        try
        {
            var levelData = OntoTheExitToBones();

            // With nothing bought, BuyLevel leaves the hero in the Crypt with the screen still up
            // and the product still unbought.
            Program.Click(GameObject.Find("BuyLevel"));
            EngineHost.Frames(60);
            Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
            Assert.True(levelData.PurchaseShown && levelData.PurchaseCanvas.gameObject.activeInHierarchy);
            Assert.False(GlobalData.Instance.IsProductPurchased("bones"));

            // Marking the product bought first is what lets the second BuyLevel click carry the
            // hero into Bones.
            Billing.MarkPurchasedForTest("bones");
            Program.Click(GameObject.Find("BuyLevel"));
            Arrive(Bones);
            Assert.Equal(Bones, Application.loadedLevelName);
        }
        finally
        {
            // Passing false restores the unbought state for the tests that follow.
            Billing.MarkPurchasedForTest("bones", false);
            Scenes.Levels.Remove(Bones);
        }
    }

    [Fact]
    public void AfterThePurchaseScreenIsClosedTheExitUnderfootStaysQuietTillTheHeroMoves()
    {
        try
        {
            var levelData = OntoTheExitToBones();
            // The first CloseButton closes the purchase screen. The inventory is then opened and
            // closed through an object of the same name, and afterwards neither screen may be
            // shown and user input must be enabled.
            Program.Click(GameObject.Find("CloseButton"));
            EngineHost.Frames(10);
            EngineHost.PressButton("Inventory");
            EngineHost.Frames(10);
            Program.Click(GameObject.Find("CloseButton"));
            EngineHost.Frames(30);
            Assert.False(levelData.PurchaseShown || levelData.InventoryShown);
            Assert.False(levelData.GroupControls.DisableUserInput);
            // The hero is still on the exit, yet nothing reopened. Stepping off with S and back on
            // with W is what brings the purchase screen up again.
            EngineHost.PressKey(KeyCode.S);
            EngineHost.Frames(60);
            EngineHost.PressKey(KeyCode.W);
            EngineHost.Frames(60);
            Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
            Assert.True(levelData.PurchaseShown);
        }
        finally
        {
            Scenes.Levels.Remove(Bones);
        }
    }

    [Fact]
    public void ShopFromTheMainMenuOffersTheFullGameWithItsPriceWhileItsButtonBeckons()
    {
        var menu = Scenes.Start();
        var beckon = menu.ShopButton.GetComponent<SmoothToolsUi>();
        // Waits up to 150 frames for the shop button's SmoothToolsUi target scale to pass 1.1 on
        // x, the growing effect the test name calls beckoning.
        for (var i = 0; i < 150 && beckon.TargetScale.x < 1.1f; i++)
            EngineHost.Frame();
        Assert.True(beckon.TargetScale.x > 1.1f);

        Program.Click(GameObject.Find("Shop"));
        EngineHost.Frames(3);
        var shop = LevelDataDependent.LevelData.PurchaseCanvas;
        // The shop replaces the main menu: its canvas is active while the menu object is inactive.
        // Opened this way it hides the level purchase button, leaving only the full-game offer
        // with its price.
        Assert.True(shop.gameObject.activeInHierarchy && !menu.gameObject.activeSelf);
        Assert.Equal("Buy the full game ($9.99)", shop.BuyFullGameText.text);
        Assert.False(shop.BuyLevelButton.gameObject.activeSelf);
    }

    [Fact]
    public void RestoreWithNothingBoughtLeavesTheShopUpAndTheGameLocked()
    {
        var shop = OpenShop();
        // With nothing bought, Restore must leave the canvas out of its restore state within 60
        // frames and still shown, with the full game locked.
        Program.Click(GameObject.Find("RestorePurchases"));
        EngineHost.Frames(60);
        Assert.False(shop.InRestore);
        Assert.True(LevelDataDependent.LevelData.PurchaseShown && shop.gameObject.activeInHierarchy);
        Assert.False(GlobalData.Instance.IsProductPurchased("fullgame"));
    }

    [Fact]
    public void BuyingTheFullGameInTheShopClosesItHidesTheShopButtonAndIsRemembered()
    {
        try
        {
            var shop = OpenShop();
            // Marked bought before the click, so BuyFullGame succeeds: the shop closes, the main
            // menu returns and its Shop button is hidden.
            Billing.MarkPurchasedForTest("fullgame");
            Program.Click(GameObject.Find("BuyFullGame"));
            EngineHost.Frames(60);
            var levelData = LevelDataDependent.LevelData;
            Assert.False(levelData.PurchaseShown || shop.gameObject.activeInHierarchy);
            Assert.True(levelData.MainMenuCanvas.gameObject.activeSelf);
            Assert.False(levelData.MainMenuCanvas.ShopButton.gameObject.activeSelf);
            // The test mark is cleared before the last check. IsProductPurchased still being true
            // then shows the game stored the purchase itself.
            Billing.MarkPurchasedForTest("fullgame", false);
            Assert.True(GlobalData.Instance.IsProductPurchased("fullgame"));
        }
        finally
        {
            // Cleared again here in case an assertion above failed before the earlier reset.
            Billing.MarkPurchasedForTest("fullgame", false);
        }
    }

    [Fact]
    public void IntroShowsTheSubtitlesOfItsSrtAtTheirTimes()
    {
        var menu = Scenes.Start();
        // Walks the new-game path: difficulty, then the configurator with gender, a name committed
        // through onEndEdit, base values, and Submit, which starts the intro video.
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
        // Waits up to 30 frames for playback to leave seek position zero. The subtitle checks
        // below are then counted from playback start rather than from Submit.
        for (var i = 0; i < 30 && levelData.MediaPlayer.GetSeekPosition() == 0; i++)
            EngineHost.Frame();
        // The checks fall at 30, 66 and 105 frames after playback began: the first line, then
        // empty text between lines, then the second line.
        EngineHost.Frames(30);
        Assert.Equal("Seven mages once kept the land in peace.", levelData.VideoSubtitles.text);
        EngineHost.Frames(36);
        Assert.True(string.IsNullOrEmpty(levelData.VideoSubtitles.text));
        EngineHost.Frames(39);
        Assert.Equal("Now you wake alone in the crypt.", levelData.VideoSubtitles.text);
        // Once the intro ends, the game is expected to reach the Crypt.
        Arrive(Scenes.Crypt);
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
    }
}
