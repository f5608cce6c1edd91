/*
 * Plays each melody through the on-screen Music controls and checks what it does each round to
 * energy, stats, enemies or the dead. Start builds the level and drops setup errors. Play equips
 * the melody's first supported instrument and taps its button. Step moves the party one square
 * forth or back, and outside a fight each step is a round that charges the melody's cost again.
 * Cost reads the per-round charge at the level the player actually reached. Enemies for the
 * melodies aimed at foes are added only after the melody has started.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class MusicTests : GameTest
{
    /// <summary>
    /// Re-read on every access, so it always follows the current level's LevelData.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;

    // The instrument prefab of each Attack.InstrumentType.
    static readonly string[] Instruments = { null, "item_drum_bohdran", "item_string_lute", "item_brass_trumpet", "item_bowed_violin", "item_woodwind_flute" };

    /// <summary>
    /// Click looks an object up by name, Tap takes a button already at hand; each then runs one
    /// frame.
    /// </summary>
    static void Click(string name) { Program.Click(GameObject.Find(name)); EngineHost.Frame(); }

    static void Tap(Component button) { Program.Click(button.gameObject); EngineHost.Frame(); }

    static PlayerCharacter Start(Action<Transform> extras = null)
    {
        // extras receives only the level's root; errors raised while the level loads are cleared
        // below, so each test's final check sees only its own.
        Scenes.LevelExtras = (level, root) => extras?.Invoke(root);
        var player = Scenes.StartLevel();
        EngineHost.Errors.Clear();
        return player;
    }

    static InventoryItem Hold(PlayerCharacter player, Attack.InstrumentType type)
    {
        // A fresh copy of the instrument prefab goes into a hand, and open windows are closed.
        var item = UnityEngine.Object.Instantiate(Resources.Load<InventoryItem>(Instruments[(int)type]));
        Level.Inventory.EquipHandItem(item, player);
        Level.CloseAll();
        return item;
    }

    // The melody's instrument in hand, then Manual Fight (outside a fight), Music and the melody's button: its highest level the energy allows.
    static MusicPlayer Play(PlayerCharacter player, string melody)
    {
        Hold(player, Level.SpellsController.GetAttackByName(melody).SupportedInstruments[0]);
        // Manual Fight is clicked only when neither fight mode is on, so Play also works in the
        // middle of a fight.
        if (!Level.FightMode && !Level.ManualFightMode)
            Click("ManualFight");
        Click("Music");
        // A plain click, unlike the long press in the maneuver tests, so no level is picked by
        // hand; 90 frames let the music player start before it is looked up.
        Tap(Level.AttackButtons.First(b => b.AssignedAttack.DisplayName == melody));
        EngineHost.Frames(90);
        return Level.GetMusicPlayerOfCharacter(player);
    }

    // A step of the party (outside a fight each step is a round): forth to [0][10; 11] and back.
    int _steps;
    void Step(int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            EngineHost.PressKey(_steps++ % 2 == 0 ? KeyCode.W : KeyCode.S);
            EngineHost.Frames(30);
        }
    }

    /// <summary>
    /// EnergyConsumption is indexed by the level held in the player's persistent data.
    /// </summary>
    static int Cost(MusicPlayer music) => music.Attack.EnergyConsumption[music.PersistentData.Level];

    [Fact]
    public void MelodyPlaysEachRoundAtItsCostAndPausesResumesAndStops()
    {
        var player = Start();
        var energy = player.GetEnergy();
        var music = Play(player, "music_protection");
        Assert.IsType<Protection>(music.Attack);
        Assert.Equal(2, music.PersistentData.Level);
        Assert.True(music.FadeVolume.AudioSource.isPlaying);
        Assert.Same(music.Attack.StringTrack, music.FadeVolume.AudioSource.clip);
        // Protection at level 2 costs 12 and charges at once: E − 12 after starting, then E − 24
        // after one step.
        Assert.Equal(energy - 12, player.GetEnergy());
        Step();
        Assert.Equal(energy - 24, player.GetEnergy());
        EngineHost.PressButton("Pause or Resume Music");
        EngineHost.Frame();
        // Pausing moves the melody from MusicPlayers to PausedMusicPlayers under its attack name;
        // a paused round charges nothing, so energy stays at E − 24.
        Assert.Empty(Level.MusicPlayers);
        Assert.Equal("music_protection", Assert.Single(Level.PausedMusicPlayers).AttackName);
        Step();
        Assert.Equal(energy - 24, player.GetEnergy());
        EngineHost.PressButton("Pause or Resume Music");
        EngineHost.Frames(90);
        // The player is looked up again after resuming, and the resumed melody charges 12 at once,
        // giving E − 36.
        music = Level.GetMusicPlayerOfCharacter(player);
        Assert.True(music.FadeVolume.AudioSource.isPlaying);
        Assert.Equal(energy - 36, player.GetEnergy());
        Click("StopMusic");
        // The stopped player is destroyed, which Unity's bool conversion reports as false.
        Assert.False(music);
        Assert.Empty(Level.MusicPlayers);
        Assert.Empty(EngineHost.Errors);
    }

    /// <summary>
    /// A bounded frame-by-frame wait that asserts the condition at the end, so a stalled turn fails
    /// the test instead of hanging it.
    /// </summary>
    static void Until(Func<bool> done, int frames = 900)
    {
        for (var i = 0; i < frames && !done(); i++)
            EngineHost.Frame();
        Assert.True(done());
    }

    static bool PlayersTurn(PlayerCharacter player) => Level.GetCurrentFighter() == player && Level.GroupControls.FightButtonsEnabled && !Level.AttackInProgress;

    [Fact]
    public void InAFightTheBardKeepsPlayingForATurnOrForAllHisTurns()
    {
        var player = Start(root =>
        {
            Seed(); // the player opens the fight
            Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 11), "npc_undead", 180);
        });
        Until(() => PlayersTurn(player));
        var music = Play(player, "music_protection");
        Until(() => PlayersTurn(player) && music.PersistentData.WillStop); // the bard's next turn: the melody ends unless kept
        var energy = player.GetEnergy();
        var keep = GameObject.Find("KeepPlaying").GetComponent<KeepPlayingButton>();
        Tap(keep);
        // A tap on Keep Playing pays one round's cost and clears WillStop.
        Assert.Equal(energy - Cost(music), player.GetEnergy());
        Assert.False(music.PersistentData.WillStop);
        Until(() => PlayersTurn(player) && music.PersistentData.WillStop);
        // Held for 30 frames, the button asks for confirmation; Keep Playing All then charges one
        // more round, E − 2 × Cost in total, and is remembered as the player's previous action.
        Program.Click(keep.gameObject, 30); // held: the long press
        Assert.True(Level.ConfirmingKeepPlayingAll);
        Click("KeepPlayingAll");
        Assert.Equal(energy - 2 * Cost(music), player.GetEnergy());
        Assert.Equal(PlayerCharacter.MemorizedAction.KeepPlayingAll, player.PreviousAction);
        Assert.True(music);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void RecoveryGivesEnergyEachRoundAndASwordTakenInTheFreeHandKeepsItPlaying()
    {
        var player = Start();
        var music = Play(player, "music_recovery");
        Level.Inventory.EquipHandItem(UnityEngine.Object.Instantiate(Resources.Load<InventoryItem>("item_sword")), player); // into the hand the flute leaves free
        var energy = player.GetEnergy();
        Step();
        // Recovery refunds 2 each round: with cost c, energy E becomes E − c + 2 after one step,
        // so the melody goes on with the sword in hand.
        Assert.Equal(energy - Cost(music) + 2, player.GetEnergy());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void MelodyWithoutAnInstrumentThatFitsIsRefusedAndItsBookArticleNamesTheInstrument()
    {
        var player = Start();
        var melody = Level.SpellsController.GetAttackByName("music_protection");
        // UseBy is called directly, with level 0 set beforehand in place of a button's choice; it
        // must refuse with no instrument and with a brass one.
        Level.ChosenLevel = 0;
        Assert.False(melody.UseBy(player));
        Hold(player, Attack.InstrumentType.Brass);
        Assert.False(melody.UseBy(player));
        Assert.Null(Level.GetMusicPlayerOfCharacter(player));
        Level.LearnedSpells.Add("music_protection");
        var text = new BookArticle { SpellDisplayName = "music_protection", DescriptionKey = "music_protection" };
        text.LoadSpell(Level);
        // The article's text must end with the instruments row, followed by the string
        // instrument's row.
        Assert.EndsWith(RowText("instruments") + ": " + RowText("instrument_string"), text.GetText(Level));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void HealRestoresHealthEachRound()
    {
        var player = Start();
        player.PersistentData.Health = player.GetMaxHealth() - 10;
        Play(player, "music_heal");
        Step();
        // From max − 10, playing plus one round brings health to max − 8.
        Assert.Equal(player.GetMaxHealth() - 8, player.GetHealth());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void CornucopiaFillsTheStomachEachRound()
    {
        var player = Start();
        player.PersistentData.Satiation = 20;
        Play(player, "music_cornucopia");
        Step();
        Assert.Equal(22, player.GetSatiation());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ProtectionMultipliesThePhysicalDefence()
    {
        var player = Start();
        player.PersistentData.Strength = 45;
        int min = player.GetMinPhysicalDefense(), max = player.GetMaxPhysicalDefense();
        Play(player, "music_protection");
        // Both defence bounds are read after strength is set to 45, and both must triple.
        Assert.Equal(new[] { min * 3, max * 3 }, new[] { player.GetMinPhysicalDefense(), player.GetMaxPhysicalDefense() });
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void SpeedUpRaisesTheSpeed()
    {
        var player = Start();
        var speed = player.GetSpeed();
        Play(player, "music_speed_up");
        Assert.Equal(speed + 2, player.GetSpeed());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void RushRaisesTheElementBonus()
    {
        var player = Start();
        Play(player, "music_rush");
        // The same call with its flag false and then true must differ by 2.
        Assert.Equal(player.GetElementBonus(Attack.ElementType.Fire, false) + 2, player.GetElementBonus(Attack.ElementType.Fire, true));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void MagicDefenseRaisesTheMagicalDefence()
    {
        var player = Start();
        var defence = player.GetMagicalDefense();
        Play(player, "music_magic_defense");
        // Defence rises by 2 but is capped at 0.95, compared to three decimal places.
        Assert.Equal(Mathf.Min(defence + 2f, 0.95f), player.GetMagicalDefense(), 3);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void BerserkMultipliesTheAttack()
    {
        var player = Start();
        int min = player.GetMinAttack(), max = player.GetMaxAttack();
        Play(player, "music_berserk");
        Assert.Equal(new[] { min * 3, max * 3 }, new[] { player.GetMinAttack(), player.GetMaxAttack() });
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void AngelWingsLiftThePartyAfterItsRounds()
    {
        var player = Start();
        Play(player, "music_angel_wings");
        Assert.False(player.IsFlying());
        Step();
        // The party does not fly as the melody starts, only after a round has passed.
        Assert.True(player.IsFlying());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void FightOrderShowsTheFightOrder()
    {
        var player = Start();
        Play(player, "music_protection");
        Assert.False(Level.FightOrderText.gameObject.activeSelf);
        // Protection is stopped first; only the fight order melody shows the fight order text.
        Click("StopMusic");
        Play(player, "music_fight_order");
        Assert.True(Level.FightOrderText.gameObject.activeSelf);
        Assert.Empty(EngineHost.Errors);
    }

    // An undead coming to the square ahead while the melody plays.
    static Enemy Undead() => Scenes.Enemy<Enemy>(Scenes.Block(GameObject.Find(Scenes.Crypt).transform, 0, 10, 12), "npc_undead", 180);

    [Fact]
    public void SongOfFearFrightensAndWeakensTheEnemyInRange()
    {
        var player = Start();
        Play(player, "music_song_of_fear");
        var enemy = Undead();
        Assert.True(player.IsFearedBy(enemy));
        // The enemy's max attack becomes the negative of its base value.
        Assert.Equal(-enemy.MaxAttack, enemy.GetMaxAttack());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void UnderminingLowersTheEnemysMagicalDefence()
    {
        var player = Start();
        Play(player, "music_undermining");
        var enemy = Undead();
        Assert.Equal(enemy.MagicalDefense - 2f, enemy.GetMagicalDefense(), 3);
        Assert.Empty(EngineHost.Errors);
    }

    static void Kill(Enemy enemy, PlayerCharacter player)
    {
        // Damage equal to the remaining health, scheduled in the player's name, kills the enemy,
        // so experience and drops go to the player; 60 frames let the death complete.
        enemy.SetScheduledDamage(player, enemy.GetHealth());
        enemy.HandleScheduledDamage();
        EngineHost.Frames(60);
    }

    [Fact]
    public void GeniusMultipliesTheExperienceOfAKill()
    {
        var player = Start();
        Play(player, "music_genius");
        var experience = player.PersistentData.Experience;
        var enemy = Undead();
        Kill(enemy, player);
        // The kill's experience drop counts three times.
        Assert.Equal(experience + enemy.ExperienceDrop * 3, player.PersistentData.Experience);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void LooterAddsItsLevelsDropsToTheKill()
    {
        var player = Start();
        Play(player, "music_looter");
        var enemy = Undead();
        // With the regular drops emptied, the antidote can only come from the level-3 list, and
        // exactly one must exist after the kill.
        enemy.ItemDrops = new System.Collections.Generic.List<EnvironmentItem>();
        enemy.LooterL3SpecificItemDrops = new System.Collections.Generic.List<EnvironmentItem> { Resources.Load<InventoryItem>("item_antidote") };
        Kill(enemy, player);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<InventoryItem>(), i => i.PersistentData.PrefabPath == "item_antidote");
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ResurrectionBringsTheDeadBackAfterItsRounds()
    {
        var player = Start();
        // A second character starts at the party's spot, gets two frames to start, and is then
        // made dead by zero health and deactivation.
        var friend = UnityEngine.Object.Instantiate(Resources.Load<PlayerCharacter>("player_female_player"));
        friend.transform.position = player.transform.position;
        EngineHost.Frames(2);
        friend.PersistentData.Health = 0;
        friend.gameObject.SetActive(false);
        Play(player, "music_resurrection");
        // The friend must still be down before each of the seven steps, so it stays dead through
        // six rounds and is back only after the seventh; energy is refilled each round so the cost
        // never stops the melody.
        for (var round = 1; round <= 7; round++)
        {
            Assert.False(friend.gameObject.activeSelf);
            player.PersistentData.Energy = player.GetMaxEnergy(); // the bard keeps paying
            Step();
        }
        Assert.True(friend.gameObject.activeSelf); // the third level's six rounds have passed
        Assert.True(friend.GetHealth() > 0);
        Assert.Empty(EngineHost.Errors);
    }
}
