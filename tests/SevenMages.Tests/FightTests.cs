/*
 * Drives whole fights through the engine host, frame by frame, and checks the outcome of each one.
 * Each test sets Scenes.LevelExtras before calling Scenes.StartLevel, because the callback runs
 * while the level is built and is where the enemies, walls and points are placed and the local
 * variables assigned. The tests then click HUD buttons by object name or press input buttons, and
 * poll with Until while engine frames pass. PlayersTurn, UntilEnemysTurn and UntilTurnOf move the
 * fight order forward by ending the party's turns through the EndTurn button. Enemy turns play out
 * on their own. StartWith places one enemy on square (10, 11) facing 180 degrees, and StartFight
 * also waits until the player may act.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class FightTests : GameTest
{
    /// <summary>
    /// Read again on every access, so after a level transfer or a quick load it yields the new
    /// LevelData. The transfer test keeps the old reference and compares against it to see the
    /// switch.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;

    /// <summary>
    /// Runs one engine frame per pass until done holds or the frame budget (900 by default) is
    /// spent. The assertion then calls done once more, so done runs one extra time after it first
    /// returns true. A done that is still false at the end fails the test.
    /// </summary>
    static void Until(Func<bool> done, int frames = 900)
    {
        // Passing frames = 0 skips straight to the assertion, which tests the current state only.
        for (var i = 0; i < frames && !done(); i++)
            EngineHost.Frame();
        Assert.True(done());
    }

    /// <summary>
    /// GameObject.Find returns only active objects, so the named button must be active in the
    /// hierarchy. A button that is merely hidden by its ResizeAndAlignButton is still found.
    /// </summary>
    static void Click(string name) => Program.Click(GameObject.Find(name));

    static void EndTurn() => Click("EndTurn");

    // The player's turn as the HUD shows it: the turn button is up.
    static bool PlayersTurn(PlayerCharacter player) => (player ? Level.GetCurrentFighter() == player : Level.GetCurrentFighter() is PlayerCharacter) && Shows("EndTurn");

    // Turns go by until an enemy's comes: the player's own turns are ended with the turn button.
    static void UntilEnemysTurn(Func<bool> also = null) => Until(() =>
    {
        // Ends any party member's turn, not only the lead's, so parties with more than one member
        // also pass through to the enemy.
        if (PlayersTurn(null)) EndTurn();
        // The extra condition is checked only on an enemy's turn. If that turn ends before the
        // condition holds, the party's next turns are ended again until a later enemy turn meets
        // both.
        return Level.GetCurrentFighter() is Enemy && (also == null || also());
    });

    /// <summary>
    /// Ends the turns of other party members but never an enemy's, and stops once the given
    /// member's turn shows on the HUD.
    /// </summary>
    static void UntilTurnOf(PlayerCharacter player) => Until(() =>
    {
        if (PlayersTurn(null) && Level.GetCurrentFighter() != player) EndTurn();
        return PlayersTurn(player);
    });

    /// <summary>
    /// The tests delete this file or wait for it to appear, to watch the autosave at the end of a
    /// fight and to have a file for the quick load.
    /// </summary>
    static string SaveFile => Path.Combine(Application.persistentDataPath, "11.sav");

    [Fact]
    public void EnemyNoticesThePartyFightsInSpeedOrderAndItsDeathEndsTheFightWithTheFlashAndAutosave()
    {
        Enemy enemy = null;
        // The enemy starts two squares ahead, at (10, 12), one square farther than the StartWith
        // placement, so it has to step to z 11 before it can strike.
        Scenes.LevelExtras = (level, root) => enemy = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 12), "npc_undead", 180);
        var player = Scenes.StartLevel();
        Until(() => Level.FlashMessageText.text == "Fight!");
        Assert.True(Level.FightMode);
        var order = Level.FightOrderEntries;
        // Both sets are sorted by name, so the check holds whichever of the two is faster.
        Assert.Equal(new Character[] { player, enemy }.OrderBy(c => c.name), order.Select(e => e.Fighter).OrderBy(c => c.name));
        // Entries run from the highest score down, and the first entry is the fighter whose turn
        // opens the fight.
        Assert.True(order[0].Score >= order[1].Score);
        Assert.Same(order[0].Fighter, Level.GetCurrentFighter());
        var health = player.GetHealth();
        // Keeps ending the player's turns until the enemy has stepped to z 11 and landed a hit. It
        // stops on the player's turn, so the Maneuver click below acts as the player.
        Until(() =>
        {
            var done = enemy.GridZ == 11 && player.GetHealth() < health;
            if (PlayersTurn(player) && !done) EndTurn();
            return PlayersTurn(player) && done;
        });
        // Removed before the kill, so the file awaited at the end can only come from the save made
        // after the fight.
        File.Delete(SaveFile);
        enemy.PersistentData.Hurt = true;
        // With Hurt set and 1 health left, a single punch kills it.
        enemy.PersistentData.Health = 1;
        Click("Maneuver");
        Until(() => !Level.FightMode);
        // Unity's bool conversion on an object is false once the object is destroyed.
        Assert.False(enemy);
        Assert.Equal("The fight is over", Level.FlashMessageText.text);
        Assert.Empty(Level.FightOrderEntries);
        Until(() => File.Exists(SaveFile));
    }

    [Fact]
    public void LevelLoadWiresTheHudAttackButtonsAndMoney()
    {
        Scenes.StartLevel();
        Level.Money = 40;
        var before = Level;
        // Moves the party to the crypt through the same call a level exit uses, with the money set
        // just before.
        GlobalData.Instance.TransferBy(new Teleport.LevelExitData { TargetLevelName = Scenes.Crypt, TargetPointName = "crypt_from_town" }, Vector3.zero);
        // Waits up to 600 frames for a new LevelData with no transfer or loading under way. On a
        // timeout nothing is asserted here, and the Find calls below fail instead.
        for (var i = 0; i < 600 && (ReferenceEquals(Level, before) || GlobalData.Instance.IsTransfering || GlobalData.Instance.IsLoading); i++)
            EngineHost.Frame();
        var hud = GameObject.Find("HudCanvas").transform;
        // The six attack buttons parented directly to the HUD must carry the orders 0 to 5 in list
        // order.
        Assert.Equal(Enumerable.Range(0, 6), Level.AttackButtons.Where(b => b.transform.parent == hud).Select(b => b.ResizeAndAlignButton.Order));
        // The attack level buttons inside ContainedButtons run in reverse, 2, 1, 0. The spell test
        // picks Order 2 and gets level 0.
        Assert.Equal(new[] { 2, 1, 0 }, Level.AttackLevelButtons.Where(b => b.transform.parent.name == "ContainedButtons").Select(b => b.ResizeAndAlignButton.Order));
        // The 40 set on the old level must reach the new level's money box.
        Assert.Equal("40", GameObject.Find("MoneyBox/Amount").GetComponent<Text>().text);
    }

    [Fact]
    public void EnemyTakesThePlayersScheduledDamageAndDiesAtZeroAndACrateBreaks()
    {
        Enemy enemy = null;
        BreakableEnvironmentItem crate = null;
        Scenes.LevelExtras = (level, root) =>
        {
            enemy = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 11), "npc_undead", 180);
            crate = new GameObject("crate").AddComponent<BreakableEnvironmentItem>();
            crate.transform.SetParent(Scenes.Block(root, 0, 9, 10), false);
            // Health and MaxHealth are both 5, so the crate is at full health with a small pool.
            crate.PersistentData.Health = crate.PersistentData.MaxHealth = 5;
        };
        var player = Scenes.StartLevel();
        var experience = player.PersistentData.Experience;

        // Two scheduled hits add up before they are handled: 4 + 3 = 7, so an enemy at 20 health
        // ends at 13 and its floating text shows the sum, "7".
        enemy.SetScheduledDamage(player, 4);
        enemy.SetScheduledDamage(player, 3);
        Assert.True(enemy.HandleScheduledDamage());
        Assert.Equal(13, enemy.GetHealth());
        Assert.Equal("7", enemy.GetComponentInChildren<Text>().text);
        Assert.Same(player, enemy.LastAttacker);
        // 13 equals the health left, so this hit brings it to 0. Two frames then let the
        // destruction and the removal from Level.Enemies complete.
        enemy.SetScheduledDamage(player, 13);
        enemy.HandleScheduledDamage();
        EngineHost.Frames(2);
        Assert.False(enemy);
        Assert.DoesNotContain(enemy, Level.Enemies);
        // With a single party member, the whole experience drop goes to the player.
        Assert.Equal(experience + enemy.ExperienceDrop, player.PersistentData.Experience);

        // The crate goes 5 to 3, then takes exactly the 3 left, and one frame later it is gone and
        // out of Level.BreakableItems.
        crate.SetScheduledDamage(player, 2);
        crate.HandleScheduledDamage();
        Assert.Equal(3, crate.GetHealth());
        crate.SetScheduledDamage(player, 3);
        crate.HandleScheduledDamage();
        EngineHost.Frame();
        Assert.False(crate);
        Assert.DoesNotContain(crate, Level.BreakableItems);
    }

    [Fact]
    public void PlayerPunchesTheAdjacentEnemyInAFightAndTheTurnPasses()
    {
        var player = StartFight(out var enemy);
        int min = player.GetMinAttack(), max = player.GetMaxAttack(), energy = player.GetEnergy();

        Click("Maneuver"); // bare hands: the hand maneuver at its highest level
        // With no weapon equipped, the maneuver button yields a WerewolfClaws attack, and it costs
        // 3 energy.
        Assert.IsType<WerewolfClaws>(Level.ChosenAttack);
        Assert.Equal(energy - 3, player.GetEnergy());
        EngineHost.Frames(60);
        // The enemy starts at 20 health. The damage must lie between the player's attack bounds
        // doubled and rounded: with bounds of 3 and 5 it must be 6 to 10.
        Assert.InRange(20 - enemy.GetHealth(), Mathf.RoundToInt(min * 2f), Mathf.RoundToInt(max * 2f));
        Assert.Same(player, enemy.LastAttacker);
        // After the punch resolves, the turn belongs to the enemy and no attack is left running.
        Assert.Same(enemy, Level.GetCurrentFighter());
        Assert.Null(Level.AttackInProgress);
    }

    // The fighter in a fight with an undead on the square ahead, with the first turn (seeded).
    // An enemy of a kind on the square ahead of the party, facing it; the party moves first (seeded).
    static T StartWith<T>(string path, out PlayerCharacter player, Action<T> setup = null, int difficulty = 1) where T : Enemy
    {
        // The callback runs during the level build. The setup action sees the enemy right after it
        // is placed and before the level starts, so flags such as Passive or Hidden are in force
        // from the first frame.
        T enemy = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            enemy = Scenes.Enemy<T>(Scenes.Block(root, 0, 10, 11), path, 180);
            setup?.Invoke(enemy);
        };
        // The difficulty goes to the level start. The hard-enemy test passes 2.
        player = Scenes.StartLevel(difficulty: difficulty);
        return enemy;
    }

    static PlayerCharacter StartFight(out Enemy enemy)
    {
        // Does not end any turns. If the enemy moves first, this waits until its turn is over.
        enemy = StartWith<Enemy>("npc_undead", out var player);
        Until(() => PlayersTurn(player));
        return player;
    }

    /// <summary>
    /// Checks the visibility flag rather than whether the object is active, because Find needs the
    /// button active even while it is hidden.
    /// </summary>
    static bool Shows(string name) => GameObject.Find(name).GetComponent<ResizeAndAlignButton>().Visible;

    /// <summary>
    /// Two frames after the press let the input be handled before the caller's next check.
    /// </summary>
    static void Press(string button) { EngineHost.PressButton(button); EngineHost.Frames(2); }

    [Fact]
    public void SpellMenuGoesElementAttackLevelStepsBackWithCancelAndCastsTheChosenLevel()
    {
        var player = StartFight(out var enemy);
        int energy = player.GetEnergy(), health = enemy.GetHealth();
        Click("Spell");
        // The Spell button opens the element choice and hides the other fight buttons such as
        // Maneuver.
        Assert.True(Level.ChoosingElement && Shows("Fire") && !Shows("Maneuver"));
        Click("Fire");
        var fireball = Level.AttackButtons.First(b => b.AssignedAttack is Fireball);
        // Choosing fire shows four attack buttons in the attack selection state.
        Assert.Equal(4, Level.AttackButtons.Count(b => b.ResizeAndAlignButton.Visibility == ResizeAndAlignButton.ButtonVisibility.AttackSelection));
        // A PointerDown with no PointerUp, held for 20 frames, opens the level choice. The true
        // vision and enemy stats tests send down then up at once, which casts straight away.
        fireball.SendMessage("PointerDown");
        EngineHost.Frames(20);
        Assert.True(Level.ChoosingAttackLevel);
        // Each Cancel steps back one menu: level choice to attack choice, then attack choice to
        // element choice.
        Press("Cancel");
        Assert.True(Level.ChoosingAttack);
        Press("Cancel");
        Assert.True(Level.ChoosingElement);
        Click("Fire");
        fireball.SendMessage("PointerDown");
        EngineHost.Frames(20);
        // The level button with Order 2 is level 0, matching the reversed 2, 1, 0 order. Energy is
        // charged at EnergyConsumption[0].
        Program.Click(Level.AttackLevelButtons.Single(b => b.ResizeAndAlignButton.Order == 2).gameObject);
        Assert.Equal(0, Level.ChosenLevel);
        Assert.Equal(energy - fireball.AssignedAttack.EnergyConsumption[0], player.GetEnergy());
        Until(() => Level.GetCurrentFighter() == enemy);
        Assert.True(enemy.GetHealth() < health);
    }

    static InventoryItem Equip(string path, PlayerCharacter player, LevelData.Hand hand)
    {
        // Instantiate works on a clone, so equipping never changes the loaded resource itself.
        var item = UnityEngine.Object.Instantiate(Resources.Load<InventoryItem>(path));
        Level.Inventory.EquipHandItem(item, player, hand);
        return item;
    }

    [Fact]
    public void KeysPickTheManeuverThenEachHandsAttackAndTheRepeatKeyReplaysBoth()
    {
        var player = StartFight(out var enemy);
        // 500 health keeps the enemy alive through two rounds of sword and shield blows.
        enemy.PersistentData.Health = enemy.PersistentData.MaxHealth = 500;
        Equip("item_sword", player, LevelData.Hand.Right);
        Equip("item_shield", player, LevelData.Hand.Left);
        Until(() => Level.GetCurrentFighter() == enemy); // changing weapons took the turn
        Until(() => PlayersTurn(player));
        Press("Fight Menu");
        EngineHost.Frame();
        Press("Turn Left"); // from the first highlight (Spell) to Maneuver
        Press("Submit");
        // With an item in each hand, the maneuver asks for a hand first, and both hand buttons
        // show.
        Assert.True(Level.ChoosingHand && Shows("RightHandButton") && Shows("LeftHandButton"));
        // Turn Right moves the highlight to the right hand, which holds the sword. Its menu shows
        // five attack buttons.
        Press("Turn Right");
        Press("Submit");
        Assert.Equal(LevelData.Hand.Right, Level.ActiveHand);
        Assert.Equal(5, Level.AttackButtons.Count(b => b.ResizeAndAlignButton.Visible));
        // Submit takes the highlighted attack, the sword's basic slash.
        Press("Submit");
        var slash = Level.ChosenAttack;
        Assert.Equal("maneuver_basic_slash", slash.DisplayName);
        // After the first hand's attack the menu comes back for the other hand, flagged as the
        // secondary attack, with the left hand active.
        Until(() => Level.SecondaryAttack && Level.ChoosingAttack);
        Assert.Equal(LevelData.Hand.Left, Level.ActiveHand);
        Press("Submit");
        var shield = Level.ChosenAttack;
        Assert.Equal("maneuver_big_shield", shield.DisplayName);

        Until(() => Level.GetCurrentFighter() == enemy);
        Until(() => PlayersTurn(player));
        int energy = player.GetEnergy(), health = enemy.GetHealth();
        // Replays both hand attacks of the last turn. The energy drops by the index 2 cost of
        // each, the same level the Submit presses picked.
        Press("Repeat Previous Turn");
        Until(() => Level.GetCurrentFighter() == enemy);
        Assert.Equal(energy - slash.EnergyConsumption[2] - shield.EnergyConsumption[2], player.GetEnergy());
        Assert.True(enemy.GetHealth() < health);
    }

    /// <summary>
    /// Maps the character's real position to its grid block and returns that block's z.
    /// </summary>
    static int SquareZ(Character character) => Level.GetBlockByCoordinates(character.GetRealPosition()).GridZ;

    [Fact]
    public void TapEndsTheTurnMovingSpendsTurnsAndALongPressConfirmsPassingTheRest()
    {
        var player = StartFight(out var enemy);
        player.PersistentData.Speed = 45; // three turns a round from the next round on
        EndTurn();
        Until(() => Level.GetCurrentFighter() == enemy);
        Until(() => PlayersTurn(player));
        // With speed 45 the player gets three steps in the new round.
        Assert.Equal(3, Level.GetCurrentFighterSteps());
        // Move mode shows EndTurn and hides Maneuver.
        Click("Move");
        Assert.True(Shows("EndTurn") && !Shows("Maneuver"));
        // One frame with the vertical axis held at -1 steps the party back one square, from z 10
        // to z 9, and spends one of the three steps.
        EngineHost.SetAxis("Vertical", -1);
        EngineHost.Frame();
        EngineHost.SetAxis("Vertical", 0);
        Until(() => SquareZ(player) == 9);
        Assert.Equal(2, Level.GetCurrentFighterSteps());
        EndTurn(); // a tap while moving keeps the turns left
        Assert.True(PlayersTurn(player) && Shows("Maneuver"));
        // Sends only the pointer-down event, with no pointer-up, so 20 frames later the button
        // counts as held and asks to confirm passing every remaining turn.
        ExecuteEvents.Execute(GameObject.Find("EndTurn"), new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
        EngineHost.Frames(20); // held: the long press
        Assert.True(Level.ConfirmingPassAllTurns && Shows("PassAllTurns"));
        Click("PassAllTurns");
        Until(() => Level.GetCurrentFighter() == enemy);
        // After the pass, the player must not appear in any fight order entry from the current
        // index onward.
        Assert.DoesNotContain(player, Level.FightOrderEntries.Skip(Level.FightOrderIndex).Select(e => e.Fighter));
    }

    [Fact]
    public void ManualFightPunchWakesAPassiveEnemyAndFastForwardHoldsForEnemyTurns()
    {
        // A passive enemy on the square ahead does not start a fight on its own, which the check
        // after 30 frames confirms.
        var enemy = StartWith<Enemy>("npc_undead", out var player, e => e.PersistentData.Passive = true);
        EngineHost.Frames(30);
        Assert.False(Level.FightMode);
        // ManualFight offers Maneuver outside a fight. Striking wakes the enemy, clears Passive
        // and starts the normal fight.
        Click("ManualFight");
        Assert.True(Level.ManualFightMode && Shows("Maneuver"));
        Click("Maneuver");
        Until(() => Level.FightMode && !Level.ManualFightMode);
        Assert.False(enemy.PersistentData.Passive);
        // FastForward is offered during an enemy turn and sets the time scale to 2.
        UntilEnemysTurn(() => Shows("FastForward"));
        Click("FastForward");
        Until(() => Time.timeScale == 2f && Shows("StandardSpeed"));
        // On the player's turn the scale is back at 1. On the next enemy turn StandardSpeed shows
        // again, so fast forward is still on, and clicking it restores scale 1.
        Until(() => PlayersTurn(player) && Time.timeScale == 1f);
        UntilEnemysTurn(() => Shows("StandardSpeed"));
        Click("StandardSpeed");
        Until(() => Time.timeScale == 1f && Shows("FastForward"));
    }

    // An undead that hits for 10, waiting until the party is ready.
    static void Hitter(Enemy enemy)
    {
        enemy.MinAttack = enemy.MaxAttack = 10;
        enemy.PersistentData.Passive = true;
    }

    [Fact]
    public void HardEnemiesHitTwiceAsHardAndAFallenMemberDropsItsItemsForTheOtherGroupToTakeOver()
    {
        // Difficulty 2 starts the hard level.
        var enemy = StartWith<Enemy>("npc_undead", out var player, Hitter, 2);
        var mage = Recruit(player, 10, 9);
        var sword = Equip("item_sword", player, LevelData.Hand.Right);
        player.PersistentData.Speed = 0;
        enemy.PersistentData.Passive = false;
        UntilEnemysTurn();
        // The assigned health also lands in the local. Say the minimum physical defense is 3: one
        // raw hit is 7, doubled 14, so health is 15 and one hit leaves exactly 1.
        var health = player.PersistentData.Health = 2 * (10 - player.GetMinPhysicalDefense()) + 1; // the enemy's raw hit doubled, and 1
        Until(() => player.GetHealth() < health);
        Assert.Equal(1, player.GetHealth());
        // The next hit drops the player to 0, and the fallen member's object is deactivated.
        UntilEnemysTurn(() => !player.gameObject.activeSelf);
        Assert.Equal(0, player.GetHealth());
        // The fallen member's sword is unparented and marked unequipped.
        Assert.Null(sword.transform.parent);
        Assert.False(sword.PersistentData.Equipped);
        // Control passes to the recruited mage, and its group becomes the active group.
        Assert.Same(mage, Level.ActivePlayer);
        Assert.Equal(mage.PersistentData.GroupNumber, Level.GetActiveGroup());
    }

    [Fact]
    public void TheLastMemberFallingIsGameOverAndLoadingTheAutosaveUndoesIt()
    {
        var enemy = StartWith<Enemy>("npc_undead", out var player, Hitter);
        // Waits for the autosave to exist first, so the quick load below has a file to read.
        Until(() => File.Exists(SaveFile));
        player.PersistentData.Health = 1;
        enemy.PersistentData.Passive = false;
        // Ends the player's turns until the HUD container goes inactive, which is how game over
        // shows here.
        Until(() =>
        {
            if (PlayersTurn(null)) EndTurn();
            return !Level.HudContainer.gameObject.activeSelf;
        });
        Assert.Equal(0, Level.GetLivingPlayersCount());
        Assert.Equal("Game over", Level.FlashMessageText.text);
        // A target fade of 1 keeps the game over message on screen. After the load it drops to 0.
        Assert.Equal(1f, Level.FlashMessageSmoothTools.TargetFade);
        Press("Quick Load");
        Until(() => !GlobalData.Instance.IsLoading && Level.GetLivingPlayersCount() > 0);
        EngineHost.Frames(5);
        Assert.True(Level.ActivePlayer.GetHealth() > 1);
        Assert.True(Level.HudContainer.gameObject.activeSelf);
        Assert.Equal(0f, Level.FlashMessageSmoothTools.TargetFade);
    }

    [Fact]
    public void TheFoeSeenInAFightEntersTheBestiaryAndItsDeathSharesItsExperienceAndThrowsItsLoot()
    {
        var enemy = StartWith<Enemy>("npc_undead", out var player, e =>
        {
            Hitter(e);
            e.ItemDrops = new List<EnvironmentItem> { Resources.Load<InventoryItem>("item_bread") };
        });
        // The second member is a clone of the female player placed on the player's square with the
        // same group number. OnEnable is then called directly.
        var mage = UnityEngine.Object.Instantiate(Resources.Load<PlayerCharacter>("player_female_player"));
        mage.transform.position = player.GetRealPosition();
        mage.PersistentData.GroupNumber = player.PersistentData.GroupNumber;
        mage.OnEnable();
        // The discovery value is -1 before this kind is seen, and 0 once the fight has reached the
        // player's turn.
        Assert.Equal(-1, Level.GetEnemyDiscovery("npc_undead"));
        enemy.PersistentData.Passive = false;
        UntilTurnOf(player);
        Assert.Equal(0, Level.GetEnemyDiscovery("npc_undead"));
        int experience = player.GetExperience(), mageExperience = mage.GetExperience();
        enemy.PersistentData.Hurt = true;
        enemy.PersistentData.Health = 1;
        Click("Maneuver");
        Until(() => !enemy);
        // The drop is split by integer division between the two members: a drop of 15 gives each
        // 7.
        Assert.Equal(experience + enemy.ExperienceDrop / 2, player.GetExperience());
        Assert.Equal(mageExperience + enemy.ExperienceDrop / 2, mage.GetExperience());
        // Instantiated copies get a suffix on their name, so the bread is matched by prefix. It
        // must come to rest on z 11, where the enemy stood.
        Until(() => UnityEngine.Object.FindObjectsOfType<InventoryItem>().Any(i => i.name.StartsWith("item_bread") && Level.GetBlockByCoordinates(i.transform.position)?.GridZ == 11));
    }

    [Fact]
    public void AnEnemyOffTheLineFindsItsWayWalkingAndTurningToStrike()
    {
        Enemy enemy = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            // Starts diagonal to the party at (11, 11) facing 270, so it cannot strike from where
            // it stands.
            enemy = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 11, 11), "npc_undead", 270);
        };
        var player = Scenes.StartLevel();
        var health = player.GetHealth();
        UntilEnemysTurn(() => player.GetHealth() < health);
        var square = Level.GetBlockByCoordinates(enemy.transform.position);
        // To strike it must have stepped onto one of the two squares next to both, (10, 11) or
        // (11, 10).
        Assert.True(square.GridX == 10 && square.GridZ == 11 || square.GridX == 11 && square.GridZ == 10);
        // The yaw is rounded and taken modulo 360 so it compares as a whole degree with
        // TargetAngleOf.
        Assert.Equal(Level.TargetAngleOf(enemy, player), Mathf.RoundToInt(enemy.transform.eulerAngles.y) % 360);
    }

    [Fact]
    public void AMountainPigsBlowPushesThePartyBackASquare()
    {
        StartWith<MountainPig>("npc_mountain_pig", out var player);
        var health = player.GetHealth();
        UntilEnemysTurn(() => player.GetHealth() < health);
        // The pig's hit moves the party from z 10 back to z 9.
        Until(() => SquareZ(player) == 9);
    }

    [Fact]
    public void WildMagesHitThroughTheirProjectileAndTheDrainHealsTheMage()
    {
        WildMageDrain drain = null;
        var mage = StartWith<WildMageProjectile>("npc_wild_mage_fire", out var player, m =>
        {
            // The water mage stands at (9, 10) facing 90 degrees, hurt down to 5 health with a
            // magical attack of 8.
            drain = Scenes.Enemy<WildMageDrain>(Scenes.Block(m.transform.parent.parent, 0, 9, 10), "npc_wild_mage_water", 90);
            drain.PersistentData.Hurt = true;
            drain.PersistentData.Health = 5;
            drain.MagicalAttack = 8;
        });
        var health = player.GetHealth();
        // Waits for the fire mage's turn with a projectile in flight. The party's health is still
        // untouched at that point, and it drops only later, when the projectile arrives.
        UntilEnemysTurn(() => Level.GetCurrentFighter() == mage && UnityEngine.Object.FindObjectsOfType<Projectile>().Length > 0);
        Assert.Equal(health, player.GetHealth());
        Until(() => player.GetHealth() < health);
        UntilEnemysTurn(() => Level.GetCurrentFighter() == drain && drain.GetHealth() > 5);
        // The drain heals its caster by its magical attack: 5 + 8 = 13.
        Assert.Equal(13, drain.GetHealth());
    }

    [Fact]
    public void ASummonerCallsItsMinionsOntoFreeSquaresAndIntoTheFightOrder()
    {
        GenericSummoner summoner = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            summoner = Scenes.Enemy<GenericSummoner>(Scenes.Block(root, 0, 10, 12), "npc_summoner", 180);
        };
        Scenes.StartLevel();
        // Waits until at least one minion is attached and no summon is still running.
        UntilEnemysTurn(() => summoner.AttachedMinions.Count > 0 && !summoner.SummonInProgress);
        var minion = summoner.AttachedMinions[0];
        Assert.Equal("npc_undead", minion.PersistentData.PrefabPath);
        Assert.Contains(minion, Level.FightOrderEntries.Select(e => e.Fighter));
        // The minion's square must hold exactly one character, so no two summons share a square.
        Assert.Single(Level.GetBlockCharacters(Level.GetBlockByCoordinates(minion.transform.position), minion));
    }

    [Fact]
    public void ATrollCrawlsOutToStrikeAndDigsInEndingTheFightWhenThePartyStepsAway()
    {
        var troll = StartWith<Troll>("npc_troll", out var player);
        // The troll starts out of the ground. It is ground bound after its strike and free again
        // once the fight ends.
        Assert.False(troll.IsGroundBound);
        var health = player.GetHealth();
        UntilEnemysTurn(() => player.GetHealth() < health);
        Assert.True(troll.IsGroundBound);
        UntilTurnOf(player);
        Click("Move");
        EngineHost.SetAxis("Vertical", -1);
        EngineHost.Frame();
        EngineHost.SetAxis("Vertical", 0);
        // Stepping back one square ends the fight. The troll then plays its CrawlIn state.
        Until(() => !Level.FightMode);
        Assert.False(troll.IsGroundBound);
        Assert.Equal("CrawlIn", troll.GetStateName(troll.EnemyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash));
    }

    [Fact]
    public void StrikingTheIceStartsAFightInBulletTimeAndTheFrozenBeastBreaksOutOnItsTurn()
    {
        var beast = StartWith<FrozenBeast>("npc_frozen_beast", out var player, b =>
        {
            b.PersistentData.Hidden = true;
            // The frozen wall sits on the beast's square, turned to 270 degrees and closed to
            // walking and throwing.
            var ice = new GameObject("ice").AddComponent<FrozenWall>(); // the wall ahead, the beast frozen in it
            ice.transform.SetParent(b.transform.parent, false);
            ice.transform.rotation = Quaternion.Euler(0, 270, 0);
            ice.Type = EnvironmentItem.ItemType.Wall;
            ice.WalkThrough = ice.ThrowThrough = false;
        });
        EngineHost.Frames(30);
        Assert.False(Level.FightMode);
        Click("ManualFight");
        Click("Maneuver");
        Until(() => Level.FightMode);
        // Striking the ice starts the fight at a target speed of 0.05, and the same blow already
        // hurts the beast.
        Assert.Equal(0.05f, Level.TargetSpeed);
        Assert.True(beast.GetHealth() < beast.GetMaxHealth());
        // On its turn the beast stops being hidden and plays Unhide, and the target speed returns
        // to at least 1.
        UntilEnemysTurn(() => !beast.PersistentData.Hidden);
        Until(() => beast.GetStateName(beast.EnemyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash) == "Unhide");
        Until(() => Level.TargetSpeed >= 1f);
    }

    [Fact]
    public void AnInvisibleEnemyDodgesBlowsUntilTrueVisionUncoversIt()
    {
        var ghost = StartWith<InvisibleEnemy>("npc_ghost_rider", out var player);
        // Replaced after the level start, so the dodge rolls in this fight follow a fixed
        // sequence.
        Level.Random = new System.Random(3);
        UntilTurnOf(player);
        Assert.Same(ghost.InvisibleBodyMaterial, ghost.BodyMesh.sharedMaterials[0]);
        // While invisible, the ghost's minimum attack is 1.5 times its base, rounded: a base of 6
        // gives 9.
        Assert.Equal(Mathf.RoundToInt(ghost.MinAttack * 1.5f), ghost.GetMinAttack());
        var health = ghost.GetHealth();
        Click("Maneuver");
        UntilTurnOf(player);
        // The ghost's health is unchanged, so with this sequence the punch is dodged.
        Assert.Equal(health, ghost.GetHealth());
        Click("Spell");
        Click("Mind");
        var vision = Level.AttackButtons.First(b => b.AssignedAttack is TrueVisionSpell);
        // Pointer down followed at once by pointer up casts at once instead of opening the level
        // choice.
        vision.SendMessage("PointerDown");
        vision.SendMessage("PointerUp");
        Until(() => !ghost.IsInvisible());
        Assert.Same(ghost.VisibleBodyMaterial, ghost.BodyMesh.sharedMaterials[0]);
        // Once seen, the ghost shows its visible material and attacks at its base value.
        Assert.Equal(ghost.MinAttack, ghost.GetMinAttack());
    }

    [Fact]
    public void TheEnemyStatsSpellLabelsEnemiesWithTheirStatsAndTeachesTheBestiary()
    {
        var player = StartFight(out var enemy);
        Click("Spell");
        Click("Air");
        var spell = Level.AttackButtons.First(b => b.AssignedAttack is EnemyStatsSpell);
        spell.SendMessage("PointerDown");
        spell.SendMessage("PointerUp");
        Until(() => enemy.EnemyStats);
        // Casting the stats spell raises this kind's discovery to 3, and the label shows its
        // Level3 section, not Level1.
        Assert.Equal(3, Level.GetEnemyDiscovery("npc_undead"));
        var stats = enemy.EnemyStats.transform;
        Assert.True(stats.Find("Level3").gameObject.activeSelf && !stats.Find("Level1").gameObject.activeSelf);
        // The stats line reads "min-max/0", built from the enemy's attack bounds.
        Assert.Equal($"{enemy.MinAttack}-{enemy.MaxAttack}/0", stats.Find("Level3/Stats").GetComponent<Text>().text);
        enemy.SetScheduledDamage(player, 5);
        enemy.HandleScheduledDamage();
        // 5 damage from 20 leaves 15, so the health bar fill is 15 / 20 = 0.75.
        Assert.Equal(15f / 20f, stats.Find("Level3/Health").GetComponent<Image>().fillAmount);
        var lifes = stats.Find("Level3/Lifes").GetComponent<Text>().text;
        Assert.Equal(string.Format(RowText("enemy_lifes_template"), 15, 20), lifes);
        // Checks both numbers in the text directly as well as through the template comparison
        // above.
        Assert.True(lifes.Contains("15") && lifes.Contains("20"), lifes);
        Assert.Equal(string.Format(RowText("enemy_resistance_template"), Level.GetText("none")), stats.Find("Level3/Resistance").GetComponent<Text>().text);
    }

    [Fact]
    public void AnAmbushSpawnsItsEnemyAtTheEnemyPointAndItJoinsTheFight()
    {
        Scenes.LevelExtras = (level, root) =>
        {
            var point = new GameObject("ambush_point").AddComponent<EnemyPoint>();
            point.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
            point.transform.rotation = Quaternion.Euler(0, 180, 0);
            point.EnemyPrefab = Resources.Load<Enemy>("npc_undead");
            point.TriggerKey = "crypt_ambush";
        };
        Scenes.StartLevel();
        EngineHost.Frames(30);
        Assert.Empty(Level.Enemies);
        // A key that matches no point spawns nothing.
        Level.TriggerEnemyPoints("other_ambush");
        Assert.Empty(Level.Enemies);
        Level.TriggerEnemyPoints("crypt_ambush"); // as a dialogue's #showenemy row does
        var enemy = Assert.Single(Level.Enemies);
        // The spawned enemy takes the point's square, (10, 11), and its 180 degree rotation, then
        // joins the fight order.
        Assert.Equal(new Vector2(10, 11), new Vector2(enemy.GridX, enemy.GridZ));
        Assert.Equal(180, Mathf.RoundToInt(enemy.transform.eulerAngles.y));
        Until(() => Level.FightMode && Level.FightOrderEntries.Any(e => e.Fighter == enemy));
    }

    [Fact]
    public void AFixedGuardHoldsItsSquareUntilItHasAFoeThenTakesItsTargetGuardMode()
    {
        var guard = StartWith<GuardChangingEnemy>("npc_forest_guardian", out var player, g =>
        {
            g.PersistentData.Guard = Enemy.GuardMode.Fixed;
            g.TargetGuardMode = Enemy.GuardMode.Patrol;
            g.PersistentData.Passive = true;
        });
        EngineHost.Frames(30);
        // While passive, the guard stays in Fixed mode. Once it has a fight target, it switches to
        // its TargetGuardMode, Patrol.
        Assert.Equal(Enemy.GuardMode.Fixed, guard.PersistentData.Guard);
        guard.PersistentData.Passive = false;
        Until(() => guard.FightTarget);
        Until(() => guard.PersistentData.Guard == Enemy.GuardMode.Patrol);
    }

    [Fact]
    public void AStormKnightsLightningChainsToTheMemberBehindItsTarget()
    {
        var knight = StartWith<StormKnight>("npc_storm_warrior", out var player, k => k.PersistentData.Passive = true);
        var mage = Recruit(player, 10, 9);
        int health = player.GetHealth(), mageHealth = mage.GetHealth();
        knight.PersistentData.Passive = false;
        // The mage is recruited at (10, 9), the square behind the player. A hit on the player must
        // also hurt the mage, and an effect must target the mage's object.
        UntilEnemysTurn(() => player.GetHealth() < health);
        Assert.True(mage.GetHealth() < mageHealth);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<EffectSettings>(), e => e.Target == mage.gameObject);
    }

    [Fact]
    public void ASlaverOnItsCallPointCallsItsDogsToTheSpawnPoints()
    {
        Slaver slaver = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            var call = new GameObject("call_point").AddComponent<CallPoint>();
            // The call point shares the slaver's square at (10, 12). Its only spawn point is at
            // (11, 11).
            call.transform.SetParent(Scenes.Block(root, 0, 10, 12), false);
            var spawn = new GameObject("spawn_point").AddComponent<SpawnPoint>();
            spawn.transform.SetParent(Scenes.Block(root, 0, 11, 11), false);
            call.AssignedSpawnPoints.Add(spawn);
            slaver = Scenes.Enemy<Slaver>(Scenes.Block(root, 0, 10, 12), "npc_slaver", 180);
        };
        Scenes.StartLevel();
        UntilEnemysTurn(() => slaver.AttachedMinions.Count > 0 && !slaver.SummonInProgress);
        // Exactly one dog is called, it appears on the spawn point's square, and the slaver stays
        // on its call point.
        var dog = Assert.Single(slaver.AttachedMinions);
        Assert.Equal("npc_dog", dog.PersistentData.PrefabPath);
        Assert.Equal(new Vector2(11, 11), new Vector2(Level.GetBlockByCoordinates(dog.transform.position).GridX, Level.GetBlockByCoordinates(dog.transform.position).GridZ));
        Assert.Equal(new Vector2(10, 12), new Vector2(slaver.GridX, slaver.GridZ));
    }

    [Fact]
    public void ANecromancerRaisesItsDeadOnASquareAtTheEdgeFacingInward()
    {
        Necromancer necromancer = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            necromancer = Scenes.Enemy<Necromancer>(Scenes.Block(root, 0, 10, 12), "npc_necromancer", 180);
        };
        Scenes.StartLevel();
        UntilEnemysTurn(() => necromancer.AttachedMinions.Count > 0);
        var dead = necromancer.AttachedMinions[0];
        var square = Level.GetBlockByCoordinates(dead.transform.position);
        // The outward direction is the first of the four compass directions with no neighbouring
        // block.
        var outward = new[] { AnchoredItem.CompassDirection.North, AnchoredItem.CompassDirection.East, AnchoredItem.CompassDirection.South, AnchoredItem.CompassDirection.West }
            .First(d => !square.GetNeighbourByDirection(d));
        // The raised dead must face the opposite way: if the outward angle is 90, its yaw must be
        // 270.
        Assert.Equal((Mathf.RoundToInt(Level.DirectionToAngle(outward)) + 180) % 360, Mathf.RoundToInt(dead.transform.eulerAngles.y) % 360);
        Assert.Equal(Animator.StringToHash("Base Layer.StandUp"), dead.EnemyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash);
    }

    /// <summary>
    /// Looks up the name of the current state on the enemy animator's first layer.
    /// </summary>
    static string State(Enemy enemy) => enemy.GetStateName(enemy.EnemyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash);

    [Fact]
    public void ALavaWormCrawlsOutWithItsDirtToStrike()
    {
        var worm = StartWith<LavaWorm>("npc_lava_worm", out var player);
        // Exactly one object with the dirt prefix must exist. It must be in the same CrawlOut
        // state as the worm.
        var dirt = UnityEngine.Object.FindObjectsOfType<SmoothTools>().Single(s => s.name.StartsWith("npc_lava_worm_dirt")).GetComponent<Animator>();
        var health = player.GetHealth();
        UntilEnemysTurn(() => State(worm) == "CrawlOut");
        Assert.Equal(Animator.StringToHash("Base Layer.CrawlOut"), dirt.GetCurrentAnimatorStateInfo(0).fullPathHash);
        Until(() => player.GetHealth() < health);
        Assert.True(worm.IsGroundBound);
        // The whole crawl-out and strike must run without logged errors.
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void AFlyingEnemyLandsBesideAWallAndFightsOnTheGround()
    {
        FlyingEnemy gargoyle = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            var wall = new GameObject("wall").AddComponent<EnvironmentItem>();
            wall.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
            // The wall stands on (10, 11) at rotation 0, closed to walking and throwing, and the
            // gargoyle waits behind it at (10, 12).
            wall.transform.rotation = Quaternion.Euler(0, 0, 0);
            wall.Type = EnvironmentItem.ItemType.Wall;
            wall.WalkThrough = wall.ThrowThrough = false;
            gargoyle = Scenes.Enemy<FlyingEnemy>(Scenes.Block(root, 0, 10, 12), "npc_gargoyle", 180);
        };
        var player = Scenes.StartLevel();
        // In the air it uses TurnsInAir. Once it has landed on (10, 11) and is fighting on the
        // ground, it uses Turns, and its state name starts with "Ground".
        Assert.Equal(gargoyle.TurnsInAir, gargoyle.GetTurns());
        var health = player.GetHealth();
        UntilEnemysTurn(() => gargoyle.IsGroundBound && player.GetHealth() < health);
        Assert.StartsWith("Ground", State(gargoyle));
        Assert.Equal(new Vector2(10, 11), new Vector2(gargoyle.GridX, gargoyle.GridZ));
        Assert.Equal(gargoyle.Turns, gargoyle.GetTurns());
    }

    [Fact]
    public void StrikingMedusaBackfiresTwiceOnTheStrikerAndLeavesHerUnhurt()
    {
        var medusa = StartWith<Medusa>("npc_medusa", out var player);
        EngineHost.Frames(30);
        int health = player.GetHealth(), medusaHealth = medusa.GetHealth();
        Click("ManualFight");
        Click("Maneuver");
        // The party's blow comes back at the striker while Medusa's health stays the same.
        Until(() => player.GetHealth() < health);
        Assert.Equal(medusaHealth, medusa.GetHealth());
        // Two equal hits sum to an even loss, for instance 4 + 4 = 8.
        Assert.Equal(0, (health - player.GetHealth()) % 2);
        Assert.DoesNotContain(EngineHost.Errors, e => e.Contains("Medusa"));
    }

    [Fact]
    public void MedusaOutsideAFightSeeksTheLitSpearBeyondHerPatrolRangeAsFarAsTheGameDistance()
    {
        Medusa medusa = null;
        GlowingSphereSpear spear = null;
        Scenes.LevelExtras = (level, root) =>
        {
            // Lays a straight corridor at x 10 from z 12 to z 19 so Medusa has a path to the
            // spear.
            for (var z = 12; z <= 19; z++)
                Scenes.Block(root, 0, 10, z);
            medusa = Scenes.Enemy<Medusa>(Scenes.Block(root, 0, 10, 12), "npc_medusa");
            spear = new GameObject("spear").AddComponent<GlowingSphereSpear>();
            spear.transform.SetParent(Scenes.Block(root, 0, 10, 19), false);
            spear.InnerSphere = new GameObject("Sphere");
            spear.IsOpenOrMoved = true;
        };
        Scenes.StartLevel();
        // The spear's feeding square is (10, 18), six squares from Medusa's start at z 12.
        spear.FeedingBlock = Level.GetBlockByAnchor(0, 10, 18);
        // At six squares only her game distance reaches the spear. Her sight plus one and her
        // patrol range both fall short.
        Assert.True(medusa.GameDistance >= 6 && Math.Max(medusa.SightDistance + 1, medusa.PatrolRange) < 6);
        // Outside a fight an enemy steps as the party steps: the party follows her, in its game range.
        for (var i = 0; i < 10 && medusa.GridZ != 18; i++)
        {
            EngineHost.PressKey(KeyCode.W);
            EngineHost.Frames(30);
        }
        // She reaches z 18 and no fight has started.
        Assert.Equal(18, medusa.GridZ);
        Assert.False(Level.FightMode);
    }

    [Fact]
    public void AFormationLosesItsWarriorsAndItsStrengthAsItsHealthFalls()
    {
        var formation = StartWith<EnemyFormation>("npc_terracotta_warriors", out var player);
        // At full health the formation has four members and its base attack. Half its maximum
        // health in damage leaves two members and its attack halved and rounded.
        Assert.Equal(4, formation.GetComponentsInChildren<EnemyFormationMember>().Length);
        Assert.Equal(formation.MinAttack, formation.GetMinAttack());
        formation.SetScheduledDamage(player, formation.GetMaxHealth() / 2);
        formation.HandleScheduledDamage();
        EngineHost.Frames(2);
        Assert.Equal(2, formation.GetComponentsInChildren<EnemyFormationMember>().Length);
        Assert.Equal(Mathf.RoundToInt(formation.MinAttack / 2f), formation.GetMinAttack());
        var member = formation.GetComponentInChildren<EnemyFormationMember>();
        // The remaining members play Attack together with the formation's own animator.
        UntilEnemysTurn(() => member.Animator.GetCurrentAnimatorStateInfo(0).IsName("Attack"));
        Assert.True(formation.EnemyAnimator.GetCurrentAnimatorStateInfo(0).IsName("Attack"));
    }

    [Fact]
    public void AMermaidAcrossTheWaterSingsThePartyOneSquareTowardsHer()
    {
        Mermaid mermaid = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            // Seeded through the LevelData found by name, since the level is still being built
            // when this runs.
            GameObject.Find("LevelData").GetComponent<LevelData>().Random = new System.Random(1);
            // An open trap door on (10, 11) lies between the party and the mermaid.
            new GameObject("water").AddComponent<TrapDoor>().transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
            mermaid = Scenes.Enemy<Mermaid>(Scenes.Block(root, 0, 10, 12), "npc_mermaid", 180);
        };
        var player = Scenes.StartLevel();
        UntilEnemysTurn(() => State(mermaid) == "Sing");
        // Her song pulls the party from z 10 to z 11.
        Until(() => SquareZ(player) == 11);
    }

    // A water square as the levels lay it: an abyss block whose floor is an open trap door (the water's surface).
    static void Water(Transform root, int x, int z)
    {
        var square = Scenes.Block(root, 0, x, z);
        // The abyss flag and the open floor trap door together make the square water.
        square.GetComponent<BuildingBlock>().IsAbbys = true;
        var water = new GameObject("water").AddComponent<TrapDoor>();
        water.transform.SetParent(square, false);
        water.Type = EnvironmentItem.ItemType.Floor;
        water.IsOpenOrMoved = true;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AHoveringEnemyCrossesTheWaterToStrikeWhereAWalkerCannot(bool hovers)
    {
        Enemy enemy = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            Water(root, 10, 11);
            var square = Scenes.Block(root, 0, 10, 12);
            enemy = hovers ? Scenes.Enemy<HoveringEnemy>(square, "npc_fire_elemental", 180) : Scenes.Enemy<Enemy>(square, "npc_undead", 180);
        };
        var player = Scenes.StartLevel();
        var health = player.GetHealth();
        // The hoverer is awaited until it strikes. For the walker, 300 frames pass and then it
        // must still be on z 12, with no fight and no damage.
        if (hovers)
            UntilEnemysTurn(() => player.GetHealth() < health);
        else
            EngineHost.Frames(300);
        Assert.Equal(hovers, Level.FightMode);
        Assert.Equal(hovers ? 11 : 12, enemy.GridZ);
        Assert.Equal(hovers, player.GetHealth() < health);
    }

    [Fact]
    public void AnEarthMageStrikesFromAfarOverItsAllysHeadWithItsEffectOnThePartysSquare()
    {
        WildMageBlock mage = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            // The undead on (10, 11) stands between the party and the earth mage on (10, 12).
            Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 11), "npc_undead", 180);
            mage = Scenes.Enemy<WildMageBlock>(Scenes.Block(root, 0, 10, 12), "npc_wild_mage_earth", 180);
        };
        var player = Scenes.StartLevel();
        UntilEnemysTurn(() => Level.GetCurrentFighter() == mage);
        var health = player.GetHealth();
        Until(() => player.GetHealth() < health);
        // The mage hurts the party during its own turn without leaving z 12.
        Assert.Same(mage, Level.GetCurrentFighter());
        Assert.Equal(12, mage.GridZ);
        var fx = UnityEngine.Object.FindObjectsOfType<ParticleSystemAutoDestroy>().Where(f => f.name.StartsWith("npc_wild_mage_earth_fxprefab"));
        // At least one of its effect objects must sit on the party's square.
        Assert.Contains(Level.GetBlockByCoordinates(player.GetRealPosition()), fx.Select(f => Level.GetBlockByCoordinates(f.transform.position)));
    }

    [Fact]
    public void MorighaelGreetsThePartyAndHisDefeatPlaysTheOutroThenTheCredits()
    {
        Morighael boss = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            boss = Scenes.Enemy<Morighael>(Scenes.Block(root, 0, 10, 12), "npc_morighael", 180);
        };
        var player = Scenes.StartLevel();
        // Meeting the boss marks him encountered and opens his dialogue. The fight begins after it
        // closes, then a second dialogue follows.
        Until(() => boss.PersistentBossExtras.Encountered && Level.DialogueShown);
        Assert.Same(boss.Dialogue, Level.ActiveDialogue);
        Until(() => !Level.DialogueShown);
        Until(() => boss.PersistentBossExtras.FirstFightStarted);
        Until(() => !Level.DialogueShown);
        UntilTurnOf(player);
        // Scheduled damage equal to his whole health defeats him at once.
        boss.SetScheduledDamage(player, boss.GetHealth());
        boss.HandleScheduledDamage();
        Until(() => Level.BossDefeated);
        Until(() => !boss);
        // The outro video plays, Skip jumps to the credits, and no living enemy is left in the
        // level.
        Until(() => Level.VideoContainer.activeSelf);
        Click("Skip");
        Until(() => Level.CreditsShown);
        Assert.DoesNotContain(Level.Enemies, e => e && e.GetHealth() > 0);
    }
}
