/*
 * Story tests that start a level, optionally place a speaker through Scenes.LevelExtras, and then
 * drive the game with simulated keys, clicks, scrolling and frames. Static helpers share the same
 * pattern: step frames until a condition holds, then assert on LevelData state and on the texts on
 * screen. Talks, book pages, tutorials, transfers and the intro each get one test. Every test ends
 * by requiring that EngineHost logged no errors.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StoryTests : GameTest
{
    static LevelData Level => LevelDataDependent.LevelData;

    // The innkeeper (or another speaker) stands on the square in front of the Crypt's entry: walking into him starts the talk.
    static void Innkeeper(Transform root, string dialogueName = "InnkeeperIn", string speakerName = "speaker_inkeeper")
    {
        var body = new GameObject(speakerName, typeof(BoxCollider));
        body.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
        var dialogue = body.AddComponent<Dialogue>();
        dialogue.DialogueName = dialogueName;
        dialogue.Speaker1Name = speakerName;
        dialogue.WalkThrough = false;
    }

    /// <summary>
    /// Checks the condition before each frame, so nothing advances if it already holds. It stops
    /// after n frames without failing; the assertions that follow catch a timeout.
    /// </summary>
    static void Frames(int n, System.Func<bool> until)
    {
        for (var i = 0; i < n && !until(); i++)
            EngineHost.Frame();
    }

    static void Talk()
    {
        // Movement must be unlocked before W can step the player forward into the speaker placed
        // in front of the entry.
        Frames(300, () => !Level.GroupControls.MovementLocked);
        EngineHost.PressKey(KeyCode.W);
        // The talk counts as settled once the dialogue is shown and every scheduled row has been
        // reached, for example CurrentIndex 3 of 3 rows. No Quote may still be loading, so all
        // replies exist before the test reads them.
        Frames(300, () => Level.DialogueShown && Level.DialogueCanvas.CurrentIndex >= Level.DialogueCanvas.ScheduledRows.Count && !Object.FindObjectsOfType<Quote>().Any(q => q.LoadingMode));
    }

    /// <summary>
    /// Only quotes that carry a Button are answer choices; the rest are plain lines of the talk.
    /// </summary>
    static Quote[] Replies() => Object.FindObjectsOfType<Quote>().Where(q => q.GetComponent<Button>()).ToArray();

    /// <summary>
    /// Joining every screen text into one string lets Contains look for a line anywhere on screen.
    /// </summary>
    static string Shown() => string.Join(" | ", Program.ScreenTexts());

    static void Click(string name)
    {
        // Five frames after the click let the UI react before the next step.
        Program.Click(GameObject.Find(name));
        EngineHost.Frames(5);
    }

    static void Arrive()
    {
        // Level is tested for truth as well, because Unity objects convert to false while missing
        // or destroyed. The ten extra frames let the new level settle once the player exists.
        Frames(900, () => !GlobalData.Instance.IsTransfering && !GlobalData.Instance.IsLoading && Level && Level.ActivePlayer);
        EngineHost.Frames(10);
    }

    [Fact]
    public void PayingTheInnkeeperCarriesOutTheRowCommandsAndTheNextTalkResumesFromItsHistory()
    {
        Scenes.LevelExtras = (level, root) => Innkeeper(root);
        Scenes.StartLevel();
        // 80 gold covers the 50 gold price, so the paying reply is offered and leaves 30
        // afterwards.
        Level.Money = 80;
        Talk();
        Assert.Contains("Welcome to my inn, traveller! A bed and a warm meal cost 50 gold.", Shown());
        Assert.Equal(new[] { true, false, true }, Replies().Select(r => r.GetComponent<Button>().interactable));

        // The first reply is the paying one; clicking it runs the row commands and ends the talk.
        Program.Click(Replies()[0].gameObject);
        Frames(300, () => !Level.DialogueShown);
        Assert.False(Level.DialogueShown);
        Assert.Equal(30, Level.Money);
        Assert.True(Level.WorldMapUnlocked);
        Assert.Equal(new[] { "gen_diary_log_03_info0" }, Level.LogEntries);
        Assert.Contains("innkeeper_paid", Level.StoryEvents);

        // The second talk replays the earlier rows from history. Money staying at 30 shows they
        // are not charged again.
        Talk();
        var shown = Shown();
        foreach (var line in new[] { "Welcome to my inn", "Here are 50 gold, I will stay.", "You gave away 50 gold.", "Take this old map too", "Your room is ready." })
            Assert.Contains(line, shown);
        Assert.Equal(30, Level.Money);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void AddcharInATalkBringsTheCompanionIntoTheActivePlayersGroup()
    {
        // A two-row talk is registered under the Glenead resource. The #npc row speaks, and the
        // #addchar row adds the player_female_glenead companion.
        EngineHost.RegisterResource("Glenead/Glenead", () => new TextAsset("[" +
            "{\"RowId\":\"row002\",\"Anchor\":\"\",\"Command\":\"#npc\",\"Variable1\":\"\",\"Variable2\":\"\",\"Variable3\":\"\",\"TextKey\":\"gen_glenead_row002\"}," +
            "{\"RowId\":\"row003\",\"Anchor\":\"\",\"Command\":\"#addchar\",\"Variable1\":\"player_female_glenead\",\"Variable2\":\"\",\"Variable3\":\"\",\"TextKey\":\"\"}]"));
        // The speaker's dialogue name is "Glenead", so the talk loads the rows registered above.
        Scenes.LevelExtras = (level, root) => Innkeeper(root, "Glenead", "speaker_glenead");
        var hero = Scenes.StartLevel();
        Talk();
        var glenead = Assert.Single(Level.Players, p => p.PersistentData.PrefabPath == "player_female_glenead");
        Assert.Equal(hero.PersistentData.GroupNumber, glenead.PersistentData.GroupNumber);
        // The companion joins in the hero's group and on the hero's square.
        Assert.Equal(hero.GetRealPosition(), glenead.GetRealPosition());
        Assert.Contains(string.Format(RowText("dialogue_new_member"), RowText("player_female_glenead")), Shown());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void TalkStartedAtTheLeaveAnchorSendsThePartyOutAndTheInnkeeperStaysGoneOnReturn()
    {
        Scenes.LevelExtras = (level, root) => Innkeeper(root);
        Scenes.StartLevel();
        // Starting at the "leave" anchor skips the greeting and jumps straight to the innkeeper
        // sending the party away.
        Object.FindObjectOfType<Dialogue>().StartFromAnchor("leave");
        Frames(300, () => Shown().Contains("Close the dialogue to continue."));
        Assert.Contains("Then off with you, I have no room for idlers!", Shown());

        Click("CloseButton");
        // Closing this talk removes the Dialogue component, which is why no Dialogue is found
        // afterwards.
        Assert.False(Object.FindObjectOfType<Dialogue>());
        // The transfer starts some frames after closing, so the test waits for it before waiting
        // for arrival.
        Frames(300, () => GlobalData.Instance.IsTransfering);
        Arrive();
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        // Back in the Crypt, the level's only dialogue is kept but inactive, so the innkeeper does
        // not reappear.
        Assert.False(Assert.Single(Level.Dialogues).gameObject.activeSelf);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void UnreadLogBlinksTheLibraryUntilReadThenPagesTurnAndTheBestiaryShowsOnlyMetEnemies()
    {
        Scenes.StartLevel();
        var entries = new[] { "gen_diary_log_00_start0", "gen_diary_log_00_start1", "gen_diary_log_00_start2", "gen_diary_log_01_chest", "gen_diary_log_03_info0" };
        Level.LogEntries.AddRange(entries);
        Level.UnreadLog = true;
        Level.DiscoveredEnemies.Add("npc_undead", 0);
        var button = GameObject.Find("LibraryButton").GetComponent<Image>();
        // Samples the button sprite over 40 frames: two distinct sprites mean it blinks, one means
        // it is steady.
        System.Func<int> sprites = () => Enumerable.Range(0, 40).Select(i => { EngineHost.Frame(); return button.sprite; }).Distinct().Count();
        Assert.Equal(2, sprites());

        Click("LibraryButton");
        Frames(60, () => !Level.Library.LoadingInProgress);
        Assert.Equal("Log", Level.ActiveBook.BookName);
        Assert.False(Level.UnreadLog);
        Assert.Equal(1, sprites());
        Assert.Contains("I woke up in the crypt", Shown());
        Assert.DoesNotContain("The innkeeper gave me an old map", Shown());

        // The mouse is set to three quarters of the screen width before the background click. The
        // test expects this click to turn to the next page.
        EngineHost.SetMouse(new Vector3(Screen.width * 0.75f, Screen.height / 2f), false);
        Click("BookBackground");
        Frames(60, () => !Level.Library.LoadingInProgress);
        Assert.Contains("The innkeeper gave me an old map", Shown());
        Assert.DoesNotContain("I woke up in the crypt", Shown());

        // Each W press moves to the next book: Log, then Rules, then Bestiary.
        EngineHost.PressKey(KeyCode.W);
        EngineHost.Frames(5);
        Assert.Equal("Rules", Level.ActiveBook.BookName);
        EngineHost.PressKey(KeyCode.W);
        Frames(60, () => Level.ActiveBook.BookName == "Bestiary" && !Level.Library.LoadingInProgress);
        Assert.Contains("Undead", Shown());
        // Only npc_undead was marked as discovered, so the bestiary lists the Undead but not the
        // Necromancer.
        Assert.DoesNotContain("Necromancer", Shown());
        Assert.Empty(EngineHost.Errors);
    }

    static void Lean()
    {
        // The test treats one frame of upward scroll, then one frame of downward scroll, as a
        // lean. The scroll is reset to zero afterwards so no further input follows.
        EngineHost.SetScroll(new Vector2(0, 1));
        EngineHost.Frame();
        EngineHost.SetScroll(new Vector2(0, -1));
        EngineHost.Frame();
        EngineHost.SetScroll(Vector2.zero);
        EngineHost.Frames(5);
    }

    [Fact]
    public void LeaningShowsItsHintAtTheFirstPortraitUntilDismissedAndThenItStaysAway()
    {
        Scenes.StartLevel();
        var tutorial = Level.Tutorial;
        Lean();
        Assert.True(tutorial.Panel.gameObject.activeSelf);
        Assert.StartsWith("Leaning, you see what lies on the floor", tutorial.Panel.GetComponentInChildren<Text>().text);
        Assert.True(tutorial.ManualShown);
        // The hint arrow is parented to the first HUD's handle, which marks the first portrait.
        Assert.Same(Level.Huds[0].Handle.transform, tutorial.Arrow.parent);

        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.Frames(5);
        Assert.False(tutorial.Panel.gameObject.activeSelf);
        // Escape records the hint's row id as dismissed, and that keeps the second lean below from
        // showing it again.
        Assert.Contains("row000", Level.DismissedTutorialRowIds);
        Lean();
        Assert.False(tutorial.Panel.gameObject.activeSelf);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void IntroPlaysWithItsVoiceOverAndWhenItEndsTheNewGameGoesOnToTheCrypt()
    {
        Scenes.Start();
        Click("NewGame");
        Click("Normal");
        Click("Male");
        var configurator = Level.ConfiguratorCanvas;
        configurator.NameInput.text = "Hero";
        // The field text and the end-edit callback are both set, so the configurator receives the
        // name.
        configurator.NameInput.onEndEdit.Invoke("Hero");
        configurator.Draggable.CalculateBaseValues(true);
        Click("Submit");
        Assert.True(Level.VideoContainer.activeSelf);
        var voice = Level.GroupControls.CameraAudioSource;
        // The clip name matches the male choice made above.
        Assert.Equal("intro_en_male", voice.clip.name);
        Assert.True(voice.isPlaying);

        // Up to 600 frames are allowed for the intro to end before the game loads the Crypt.
        Frames(600, () => Application.loadedLevelName == Scenes.Crypt);
        Arrive();
        Assert.Equal(Scenes.Crypt, Application.loadedLevelName);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void EachLoadingScreenShowsTheNextTipAndTheNextLevelKeepsTheCount()
    {
        Scenes.StartLevel();
        var tips = new[] { "Sleeping restores health", "A blinking book means", "Charisma opens replies" };
        var index = Level.UserSettings.TooltipIndex;
        for (var i = 0; i < 2; i++)
        {
            // The transfer targets the Crypt from inside the Crypt. Each loop therefore reloads
            // the same level and shows one loading screen.
            GlobalData.Instance.TransferBy(new Teleport.LevelExitData { TargetLevelName = Scenes.Crypt, TargetPointName = "crypt_from_town" }, Vector3.zero);
            EngineHost.Frame();
            // Tips rotate by index modulo the three tips. For example, a starting index of 2 shows
            // tips[2] first and then tips[0].
            Assert.Contains("Tip: " + tips[(index + i) % tips.Length], Shown());
            Arrive();
        }
        // The stored index grows by one for each loading screen without wrapping: 2 becomes 4.
        // This also shows that the count carries over into the reloaded level.
        Assert.Equal(index + 2, Level.UserSettings.TooltipIndex);
        Assert.Empty(EngineHost.Errors);
    }
}
