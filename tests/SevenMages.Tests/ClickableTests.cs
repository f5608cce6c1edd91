/*
 * Drives the level's interactive objects with the inputs a player makes and checks what follows.
 * Each test registers the item prefabs it needs, then Start builds the level with the test's own
 * objects placed around the party's block through a callback. After that, Tap, Hold, Take and Go
 * push taps, held items and moves through the engine host. Each of them advances frames so
 * animations and rounds can run before the assertions read the objects' state, the inventory, the
 * story events and the party. The static helpers share one level and one engine host, so the order
 * of calls inside a test matters, and each test ends with NoErrors on the log that Start cleared.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Action = InteractionEvent.EventAction;

/// <summary>
/// Start assigns Scenes.LevelExtras anew on each call, so the scene callback of an earlier test is
/// not carried into the next one.
/// </summary>
public class ClickableTests : GameTest
{
    /// <summary>
    /// Evaluated on each access rather than stored, so it returns whatever
    /// LevelDataDependent.LevelData holds at that moment.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;

    // An object of the level scene on the block [0][x; z] (the party stands on [0][10; 10], facing +z), with the collider a tap hits.
    static T Put<T>(Transform root, int x, int z, float side = 0, float ahead = 0) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        // With worldPositionStays false the new object keeps a zero local offset, so it sits at
        // the block's origin before the offsets below are applied.
        go.transform.SetParent(Scenes.Block(root, 0, x, z), false);
        // side moves the object along the block's local x and ahead along its local z; the lever's
        // -0.6 and 1.2 put it to the left and forward of the block's origin.
        go.transform.localPosition = new Vector3(side, 0, ahead);
        // Any T assignable to Door gets an Animation, added before T so it is already on the
        // object when T is attached.
        if (typeof(Door).IsAssignableFrom(typeof(T)))
            go.AddComponent<Animation>();
        var box = go.AddComponent<BoxCollider>();
        // The box is half a unit on each side and lifted one unit, so the area a tap can hit sits
        // above the object's origin rather than at it.
        box.center = Vector3.up;
        box.size = Vector3.one * 0.5f;
        // T goes on last, after the collider and any Animation.
        return go.AddComponent<T>();
    }

    // A lever on the wall ahead of the party, left of the way, its down events as the inspector lists them.
    static Lever PutLever(Transform root, params InteractionEvent[] down) => PutLever<Lever>(root, down);
    /// <summary>
    /// Generic so a Lever subtype such as BrokenLever gets the same place and the same down events.
    /// </summary>
    static T PutLever<T>(Transform root, params InteractionEvent[] down) where T : Lever
    {
        // The bell, sign, hook, pedestal, plant and graves in the tests below use this same block
        // and offsets, or the mirrored 0.6 for the right-hand side, to stand ahead of the party.
        var lever = Put<T>(root, 10, 10, -0.6f, 1.2f);
        lever.LeverDownEvents.AddRange(down);
        return lever;
    }

    /// <summary>
    /// Gives a parent a bare child object carrying one component; the tests use it for a
    /// watercourse switcher, a plant's inner sphere and lists of child objects such as diamonds and
    /// poles.
    /// </summary>
    static T Child<T>(Component parent) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Without an action the event toggles its target; the locked-door test relies on this so that
    /// the lever that failed to open the door later shuts it.
    /// </summary>
    static InteractionEvent Event(EnvironmentItem target, Action action = Action.Toggle) => new InteractionEvent { Target = target, Action = action };

    static void Start(Action<Transform> extras)
    {
        // The level argument is dropped; the test's objects are placed only under the root
        // transform.
        Scenes.LevelExtras = (level, root) => extras(root);
        Scenes.StartLevel();
        // Cleared once the level is up, so NoErrors judges only what is logged from here on.
        EngineHost.Errors.Clear();
    }

    // A tap as the player makes it: the pointer over the world behind the HUD, pressed at the object's screen position for a frame.
    static void Tap(Component item, int frames = 30)
    {
        var point = Program.ScreenPoint(item.gameObject);
        ExecuteEvents.Execute(GameObject.Find("HudCanvas/Background"), new PointerEventData(EventSystem.current) { position = point }, ExecuteEvents.pointerEnterHandler);
        EngineHost.ClickMouse(point);
        // Thirty frames by default; tests that wait on a longer animation or a projectile pass 60,
        // 90 or 300, and the graves test passes 10 to look while its animation still plays.
        EngineHost.Frames(frames);
    }

    static void Go(KeyCode key, int times = 1)
    {
        // Each press is followed by 30 frames so one move ends before the next starts. Timed
        // objects in these tests count their rounds by these moves: a self-closing door with
        // OpenRounds 2 is expected open after one move and shut after the second.
        for (var i = 0; i < times; i++)
        {
            EngineHost.PressKey(key);
            EngineHost.Frames(30);
        }
    }

    // An item of the project (its prefab path is its name), held in the hand as the inventory hands it out.
    static T Prefab<T>(string path) where T : InventoryItem
    {
        EngineHost.RegisterPrefab(path, () =>
        {
            // Each factory call builds a new object named after the path, carrying only the
            // component T.
            var item = new GameObject(path).AddComponent<T>();
            // PrefabPath and DisplayName both take the path; Take and the inventory checks below
            // find items by PrefabPath alone.
            item.PersistentData.PrefabPath = item.DisplayName = path;
            return item.gameObject;
        });
        return Resources.Load<T>(path);
    }

    static T Hold<T>(T prefab) where T : InventoryItem
    {
        // The hand gets a new copy, never the prefab, so a test can later assert the copy is
        // false, which for a Unity object means it has been destroyed, without destroying the
        // prefab that scene objects hold as RequiredItem.
        var item = UnityEngine.Object.Instantiate(prefab);
        Level.Inventory.PrepareItemToMoveAround(item);
        EngineHost.Frames(2);
        return item;
    }

    // The item of that kind the party carries, taken into the hand.
    static InventoryItem Take(string path)
    {
        // Single throws when the active player carries none or more than one such item, so taking
        // an item also checks that there is exactly one.
        var item = Level.InventoryItems.Single(i => i.PersistentData.PrefabPath == path && i.PersistentData.OwnerId == Level.ActivePlayer.UniqueObjectId);
        Level.Inventory.PrepareItemToMoveAround(item);
        EngineHost.Frames(2);
        return item;
    }

    // The project's text sheet has no rows for the items made here; anything else logged is a fault.
    static void NoErrors() => Assert.Empty(EngineHost.Errors.Where(e => !e.Contains("rowIds enumeration")));

    /// <summary>
    /// The door stands directly ahead on [10;11]. Toggling it while it is locked is expected to
    /// leave the lever up, and an empty-handed tap keeps it shut. The held key opens it and is
    /// destroyed, leaving the door walkable. After that the same lever's toggle swings the lever
    /// down and shuts the door.
    /// </summary>
    [Fact]
    public void LeverSpringsBackFromALockedDoorUntilItsKeyOpensIt()
    {
        Lever lever = null; LockedDoor door = null;
        var key = Prefab<InventoryItem>("key_iron");
        Start(root =>
        {
            door = Put<LockedDoor>(root, 10, 11);
            door.RequiredItem = key;
            door.OpenOnUnlock = true;
            lever = PutLever(root, Event(door));
        });
        Tap(lever);
        Assert.False(lever.IsOpenOrMoved);
        Tap(door);
        Assert.False(door.IsOpenOrMoved);
        var held = Hold(key);
        Tap(door);
        Assert.True(door.IsOpenOrMoved && door.WalkThrough);
        Assert.False(held);
        Tap(lever);
        Assert.True(lever.IsOpenOrMoved);
        Assert.False(door.IsOpenOrMoved);
        NoErrors();
    }

    /// <summary>
    /// The handle starts hidden, and the first tap, with nothing held, leaves the door at [12;12]
    /// shut. Fitting the handle uses up both the held item and that tap: it sets Fixed and shows
    /// the handle without pulling the lever. Only the third tap moves the door.
    /// </summary>
    [Fact]
    public void BrokenLeverWorksOnceItsHandleIsFitted()
    {
        BrokenLever lever = null; Door door = null; GameObject inner = null;
        var handle = Prefab<InventoryItem>("lever_handle");
        Start(root =>
        {
            door = Put<Door>(root, 12, 12);
            lever = PutLever<BrokenLever>(root, Event(door));
            lever.RequiredItem = handle;
            inner = new GameObject("Handle");
            inner.transform.SetParent(lever.transform, false);
            lever.InnerLever = inner;
        });
        Assert.False(inner.activeSelf);
        Tap(lever);
        Assert.False(door.IsOpenOrMoved);
        var held = Hold(handle);
        Tap(lever);
        Assert.True(lever.PersistentExtras.Fixed && inner.activeSelf);
        Assert.False(held);
        Assert.False(door.IsOpenOrMoved);
        Tap(lever);
        Assert.True(door.IsOpenOrMoved);
        NoErrors();
    }

    /// <summary>
    /// Without the story event "bridge_repaired", a tap only shows the MechanismBrokenText as a
    /// toast and the lever stays up. Once the event is added, the pull records
    /// "structures_shifted", and the rock on [9;12], carrying a MovableStructure, is expected under
    /// block [22;12].
    /// </summary>
    [Fact]
    public void StructureShiftingLeverPushesTheStructuresOnceTheStoryAllows()
    {
        StructureShiftingLever lever = null; EnvironmentItem rock = null;
        Start(root =>
        {
            lever = Put<StructureShiftingLever>(root, 10, 10, -0.6f, 1.2f);
            // Put adds an Animation only where T is a Door, so this lever gets its own here before
            // its pull clip is set.
            lever.gameObject.AddComponent<Animation>();
            lever.PullAnimation.Clip = new AnimationClip();
            lever.RequiredStoryEvent = "bridge_repaired";
            lever.OnPullStoryEvent = "structures_shifted";
            lever.MechanismBrokenText = "new_game";
            rock = Put<EnvironmentItem>(root, 9, 12);
            rock.gameObject.AddComponent<MovableStructure>();
            // The destination block is made here so the pushed rock has a block to be parented to.
            Scenes.Block(root, 0, 22, 12);
        });
        Tap(lever);
        Assert.Equal(Level.GetText("new_game"), Level.ToastText.text);
        Assert.False(lever.IsOpenOrMoved);
        Level.StoryEvents.Add("bridge_repaired");
        // Sixty frames give the pull and the push time to finish.
        Tap(lever, 60);
        Assert.True(lever.IsOpenOrMoved);
        Assert.Contains("structures_shifted", Level.StoryEvents);
        Assert.Equal("[0][22; 12]", rock.transform.parent.name);
        NoErrors();
    }

    /// <summary>
    /// The lever opens the door with OpenOrMove. After one move it still stands open; after the
    /// second, matching OpenRounds 2, it has shut by itself.
    /// </summary>
    [Fact]
    public void SelfClosingDoorShutsAfterItsRounds()
    {
        Lever lever = null; SelfClosingDoor door = null;
        Start(root =>
        {
            door = Put<SelfClosingDoor>(root, 12, 12);
            door.OpenRounds = 2;
            lever = PutLever(root, Event(door, Action.OpenOrMove));
        });
        Tap(lever);
        Assert.True(door.IsOpenOrMoved);
        Go(KeyCode.W);
        Assert.True(door.IsOpenOrMoved);
        Go(KeyCode.S);
        Assert.False(door.IsOpenOrMoved);
        NoErrors();
    }

    /// <summary>
    /// The door on [12;12] is expected among the children of block [15;12] as soon as the level
    /// starts, before any tap; the two extra blocks are made in the callback so they exist by then.
    /// The toggle then opens the door and makes it walkable.
    /// </summary>
    [Fact]
    public void ExtendedDoorSpansItsBlocks()
    {
        Lever lever = null; ExtendedDoor door = null; Transform far = null;
        Start(root =>
        {
            door = Put<ExtendedDoor>(root, 12, 12);
            lever = PutLever(root, Event(door));
            Scenes.Block(root, 0, 14, 12);
            far = Scenes.Block(root, 0, 15, 12);
        });
        Assert.Contains(door, far.GetComponent<BuildingBlock>().AllChildren);
        Tap(lever);
        Assert.True(door.IsOpenOrMoved && door.WalkThrough);
        NoErrors();
    }

    /// <summary>
    /// Nothing opens the door until the party steps forward onto the plate at [10;11], which fires
    /// PlatformWeightedEvents.
    /// </summary>
    [Fact]
    public void PlateOpensTheAutomaticDoorForAnUnarmedParty()
    {
        Platform plate = null; AutomaticDoor door = null;
        Start(root =>
        {
            door = Put<AutomaticDoor>(root, 12, 12);
            plate = Put<Platform>(root, 10, 11);
            plate.PlatformWeightedEvents.Add(Event(door, Action.OpenOrMove));
        });
        Assert.False(door.IsOpenOrMoved);
        Go(KeyCode.W);
        Assert.True(door.IsOpenOrMoved);
        NoErrors();
    }

    /// <summary>
    /// One lever fires two events in their listed order. The collapse on [12;12] starts walkable
    /// and, once dropped, blocks the way. The trap wall on [8;12] is pushed into block [9;12],
    /// which is made here so it exists.
    /// </summary>
    [Fact]
    public void LeverDropsTheCollapseAndPushesTheTrapWall()
    {
        Lever lever = null; Collapse collapse = null; TrapWall wall = null;
        Start(root =>
        {
            collapse = Put<Collapse>(root, 12, 12);
            wall = Put<TrapWall>(root, 8, 12);
            Scenes.Block(root, 0, 9, 12);
            lever = PutLever(root, Event(collapse, Action.OpenOrMove), Event(wall, Action.OpenOrMove));
        });
        Assert.True(collapse.WalkThrough);
        Tap(lever, 60);
        Assert.True(collapse.IsOpenOrMoved && !collapse.WalkThrough);
        Assert.Equal("[0][9; 12]", wall.transform.parent.name);
        NoErrors();
    }

    /// <summary>
    /// With Duration 2, a tap without the clapper changes nothing. With the clapper held, the tap
    /// rings the bell and turns the active player upside down, and the three moves after that are
    /// expected to end both.
    /// </summary>
    [Fact]
    public void BellWithItsClapperTurnsThePartyUpsideDownForItsRounds()
    {
        Bell bell = null;
        var clapper = Prefab<InventoryItem>("bell_clapper");
        Start(root =>
        {
            bell = Put<Bell>(root, 10, 10, -0.6f, 1.2f);
            bell.RequiredItem = clapper;
            bell.Duration = 2;
        });
        var player = Level.ActivePlayer;
        Tap(bell, 60);
        Assert.False(bell.Activated || player.IsUpsideDown);
        Hold(clapper);
        Tap(bell, 60);
        Assert.True(bell.Activated && player.IsUpsideDown);
        foreach (var key in new[] { KeyCode.S, KeyCode.W, KeyCode.S })
            Go(key);
        Assert.False(bell.Activated || player.IsUpsideDown);
        NoErrors();
    }

    /// <summary>
    /// The super bell needs no item: one tap marks it activated and breaks the mechanism's case.
    /// The held cogwheel then moves the mechanism on to CogwheelInserted, adds SetEvent to the
    /// story events and leaves the hand empty.
    /// </summary>
    [Fact]
    public void SuperBellBreaksTheMechanismCaseForItsCogwheel()
    {
        SuperBell bell = null; Mechanism mechanism = null;
        var cogwheel = Prefab<InventoryItem>("cogwheel");
        Start(root =>
        {
            mechanism = Put<Mechanism>(root, 10, 11, 0.6f);
            mechanism.RequiredItem = cogwheel;
            mechanism.SetEvent = "mechanism_repaired";
            bell = Put<SuperBell>(root, 10, 10, -0.6f, 1.2f);
            bell.Mechanism = mechanism;
        });
        Tap(bell);
        Assert.True(bell.PersistentSuperBellData.HasBeenActivated);
        Assert.Equal(Mechanism.State.CaseDestroyed, mechanism.PersistentExtras.MechanismState);
        Hold(cogwheel);
        Tap(mechanism);
        Assert.Equal(Mechanism.State.CogwheelInserted, mechanism.PersistentExtras.MechanismState);
        Assert.Contains("mechanism_repaired", Level.StoryEvents);
        Assert.False(Level.HeldItem);
        NoErrors();
    }

    /// <summary>
    /// Only the green flag has a pole prefab and events here. Inserting it opens the door and adds
    /// the pole's clone as the base's last child. Tapping again with an empty hand removes the
    /// flag, fires the removed events that shut the door, and puts a green flag back into the
    /// active player's inventory.
    /// </summary>
    [Fact]
    public void FlagInsertedInItsBaseDrivesItsEventsAndComesBack()
    {
        FlagBase flagBase = null; Door door = null;
        // The method group registers the three flag items in the order blue, green, red, which the
        // assignments below index.
        var flags = new[] { "flag_blue", "flag_green", "flag_red" }.Select(Prefab<InventoryItem>).ToArray();
        Start(root =>
        {
            door = Put<Door>(root, 12, 12);
            flagBase = Put<FlagBase>(root, 10, 11);
            flagBase.BlueInventoryPrefab = flags[0];
            flagBase.GreenInventoryPrefab = flags[1];
            flagBase.RedInventoryPrefab = flags[2];
            flagBase.GreenEnvironmentPrefab = new GameObject("flag_green_pole");
            flagBase.GreenInsertedEvents.Add(Event(door, Action.OpenOrMove));
            flagBase.GreenRemovedEvents.Add(Event(door, Action.CloseOrReturn));
        });
        Hold(flags[1]);
        Tap(flagBase);
        Assert.True(flagBase.PersistentFlagExtras.GreenInserted && door.IsOpenOrMoved);
        Assert.Equal("flag_green_pole(Clone)", flagBase.transform.GetChild(flagBase.transform.childCount - 1).name);
        Assert.False(Level.HeldItem);
        Tap(flagBase);
        Assert.False(flagBase.PersistentFlagExtras.GreenInserted || door.IsOpenOrMoved);
        Assert.Contains(Level.InventoryItems, i => i.PersistentData.PrefabPath == "flag_green" && i.PersistentData.OwnerId == Level.ActivePlayer.UniqueObjectId);
        NoErrors();
    }

    /// <summary>
    /// A sign shows its DisplayText as a toast. A log appends its texts to LogEntries, sets
    /// UnreadLog and replaces the toast with the "system_new_log_entry" text.
    /// </summary>
    [Fact]
    public void SignsAndLogsTellTheirTexts()
    {
        MessageSign sign = null; LogOnClick log = null;
        Start(root =>
        {
            sign = Put<MessageSign>(root, 10, 10, -0.6f, 1.2f);
            sign.DisplayText = "new_game";
            log = Put<LogOnClick>(root, 10, 10, 0.6f, 1.2f);
            log.LogTexts.Add("log_crypt_door");
        });
        Tap(sign);
        Assert.Equal(Level.GetText("new_game"), Level.ToastText.text);
        Tap(log);
        Assert.Equal(new[] { "log_crypt_door" }, Level.LogEntries);
        Assert.True(Level.UnreadLog);
        Assert.Equal(Level.GetText("system_new_log_entry"), Level.ToastText.text);
        NoErrors();
    }

    /// <summary>
    /// The broken sign shows DisplayTextBroken with its board hidden. Mending it with the held
    /// board destroys the board, reveals the inner mesh and destroys the item in ItemsToBreak, here
    /// a wall with 10 health. Afterwards the sign reads DisplayTextFixed.
    /// </summary>
    [Fact]
    public void BrokenSignMendedWithItsPartBreaksItsItems()
    {
        BrokenSign sign = null; BreakableEnvironmentItem wall = null;
        var board = Prefab<InventoryItem>("sign_board");
        Start(root =>
        {
            sign = Put<BrokenSign>(root, 10, 11);
            sign.RequiredItem = board;
            sign.DisplayTextBroken = "new_game";
            sign.DisplayTextFixed = "continue_game";
            sign.InnerMesh = new GameObject("Board");
            sign.InnerMesh.transform.SetParent(sign.transform, false);
            sign.ItemsToBreak.Add(wall = Put<BreakableEnvironmentItem>(root, 12, 12));
            wall.PersistentData.Health = 10;
        });
        Tap(sign);
        Assert.Equal(Level.GetText("new_game"), Level.ToastText.text);
        Assert.False(sign.InnerMesh.activeSelf);
        var held = Hold(board);
        Tap(sign);
        Assert.True(sign.IsOpenOrMoved && sign.InnerMesh.activeSelf);
        Assert.False(held);
        Assert.False(wall);
        Tap(sign);
        Assert.Equal(Level.GetText("continue_game"), Level.ToastText.text);
        NoErrors();
    }

    /// <summary>
    /// Ninety frames pass on the tap. The held cold bar is destroyed, and a hot bar appears among
    /// the active player's items, found by PrefabPath.
    /// </summary>
    [Fact]
    public void FirePlaceHeatsTheHeldItem()
    {
        FirePlace fire = null;
        var cold = Prefab<InventoryItem>("iron_bar");
        var hot = Prefab<InventoryItem>("iron_bar_hot");
        Start(root =>
        {
            fire = Put<FirePlace>(root, 10, 11);
            fire.RequiredItem = cold;
            fire.HeatedItem = hot;
        });
        var held = Hold(cold);
        Tap(fire, 90);
        Assert.False(held);
        Assert.Contains(Level.InventoryItems, i => i.PersistentData.PrefabPath == "iron_bar_hot" && i.PersistentData.OwnerId == Level.ActivePlayer.UniqueObjectId);
        NoErrors();
    }

    /// <summary>
    /// The apple comes out unowned, with an empty OwnerId, and lies where GetBlockByCoordinates
    /// finds a block at its position.
    /// </summary>
    [Fact]
    public void DispenserThrowsOutANewItem()
    {
        Dispenser dispenser = null;
        var apple = Prefab<InventoryItem>("apple");
        Start(root =>
        {
            dispenser = Put<Dispenser>(root, 10, 11);
            dispenser.ItemPrefab = apple;
        });
        Tap(dispenser, 60);
        var thrown = Level.InventoryItems.Single(i => i.PersistentData.PrefabPath == "apple");
        Assert.True(string.IsNullOrEmpty(thrown.PersistentData.OwnerId));
        Assert.NotNull(Level.GetBlockByCoordinates(thrown.transform.position));
        NoErrors();
    }

    /// <summary>
    /// The label and the purse both use the value times the multiplier: 25 × 2 = 50. So the label
    /// is money_template formatted with 50, and the purse grows by 50 when the coin is tapped and
    /// destroyed.
    /// </summary>
    [Fact]
    public void MoneyTappedGoesToThePurseWithItsLabel()
    {
        Money money = null;
        Start(root =>
        {
            money = Put<Money>(root, 10, 11);
            money.PersistentData.MoneyValue = 25;
            money.PersistentData.LooterMultiplier = 2;
        });
        var before = Level.Money;
        var label = money.GetComponentInChildren<UnityEngine.UI.Text>();
        Assert.Equal(string.Format(RowText("money_template"), 50), label.text);
        Assert.Contains("50", label.text);
        Tap(money);
        Assert.Equal(before + 50, Level.Money);
        Assert.False(money);
        NoErrors();
    }

    /// <summary>
    /// The fountain's child switcher and the stream share group 3. The inserted fish reverses the
    /// stream and lists 3 in ReversedWatercourses. With SwitchBackInRounds 2 the stream stays
    /// reversed after one move and switches back after the second.
    /// </summary>
    [Fact]
    public void FishInTheFountainReversesItsWatercourseForItsRounds()
    {
        FishFountain fountain = null; WaterStream stream = null;
        var fish = Prefab<InventoryItem>("fish");
        Start(root =>
        {
            fountain = Put<FishFountain>(root, 10, 11);
            fountain.RequiredItem = fish;
            fountain.Mode = FishFountain.FountainMode.ReversingFirth;
            fountain.SwitchBackInRounds = 2;
            Child<WatercourseSwitcher>(fountain).Group = 3;
            stream = Put<WaterStream>(root, 11, 11);
            stream.StreamGroup = 3;
        });
        var held = Hold(fish);
        Tap(fountain, 90);
        Assert.True(stream.Reversed);
        Assert.Contains(3, Level.ReversedWatercourses);
        Assert.False(held);
        Go(KeyCode.S);
        Assert.True(stream.Reversed);
        Go(KeyCode.W);
        Assert.False(stream.Reversed || Level.ReversedWatercourses.Contains(3));
        NoErrors();
    }

    /// <summary>
    /// With no switcher child and one round to wait, the moves before the fish and the tap itself
    /// leave group 0 out of ReversedWatercourses; only the move after insertion brings it in.
    /// </summary>
    [Fact]
    public void AFountainWithoutASwitcherOfItsOwnSwitchesBackOnlyWhenItsFishsRoundsRunOut()
    {
        FishFountain fountain = null;
        var fish = Prefab<InventoryItem>("fish");
        Start(root =>
        {
            fountain = Put<FishFountain>(root, 10, 11);
            fountain.RequiredItem = fish;
            fountain.Mode = FishFountain.FountainMode.OriginalSource;
            fountain.SwitchBackInRounds = 1;
        });
        Go(KeyCode.S);
        Go(KeyCode.W);
        Assert.DoesNotContain(0, Level.ReversedWatercourses);
        var held = Hold(fish);
        Tap(fountain, 90);
        Assert.False(held);
        Assert.DoesNotContain(0, Level.ReversedWatercourses);
        Go(KeyCode.S);
        Assert.Contains(0, Level.ReversedWatercourses);
        NoErrors();
    }

    /// <summary>
    /// The projector behind the party on [10;9] lights the direct door from the start. Hanging the
    /// mirror lights the reflected door instead and destroys the held mirror. A second,
    /// empty-handed tap takes it down, restores the direct projection and returns a mirror to the
    /// active player.
    /// </summary>
    [Fact]
    public void MirrorOnItsHookTurnsTheProjectorsLightToTheOtherDoor()
    {
        MirrorHook hook = null; ProjectedDoor direct = null, reflected = null;
        var mirror = Prefab<InventoryItem>("mirror");
        Start(root =>
        {
            direct = Put<ProjectedDoor>(root, 12, 12);
            reflected = Put<ProjectedDoor>(root, 8, 12);
            reflected.Group = 1;
            hook = Put<MirrorHook>(root, 10, 10, -0.6f, 1.2f);
            hook.RequiredItem = mirror;
            hook.LinkedDoor = reflected;
            var projector = Put<DoorProjector>(root, 10, 9);
            projector.LinkedDoor = direct;
            projector.LinkedHook = hook;
        });
        Assert.True(direct.PersistentExtras.Projected && !reflected.PersistentExtras.Projected);
        var held = Hold(mirror);
        Tap(hook);
        Assert.True(hook.IsOpenOrMoved && reflected.PersistentExtras.Projected && !direct.PersistentExtras.Projected);
        Assert.False(held);
        Tap(hook);
        Assert.True(direct.PersistentExtras.Projected && !reflected.PersistentExtras.Projected);
        Assert.Contains(Level.InventoryItems, i => i.PersistentData.PrefabPath == "mirror" && i.PersistentData.OwnerId == Level.ActivePlayer.UniqueObjectId);
        NoErrors();
    }

    /// <summary>
    /// The keel starts at 0 health, and a tap without the hammer changes nothing. With the hammer,
    /// Fixed is set, health becomes 1, RepairedEvents open the door, the held hammer is destroyed,
    /// and a clone of RepairedMesh is placed under the keel.
    /// </summary>
    [Fact]
    public void KeelRepairedWithItsToolDrivesItsEvents()
    {
        Keel keel = null; Door door = null;
        var hammer = Prefab<InventoryItem>("hammer");
        Start(root =>
        {
            door = Put<Door>(root, 12, 12);
            keel = Put<Keel>(root, 10, 11);
            keel.RepairToolItem = hammer;
            keel.PersistentData.Health = 0;
            keel.OriginalMesh = new GameObject("keel_original");
            keel.RepairedMesh = new GameObject("keel_repaired");
            keel.RepairedEvents.Add(Event(door, Action.OpenOrMove));
        });
        Tap(keel);
        Assert.False(keel.PersistentData.Fixed || door.IsOpenOrMoved);
        var held = Hold(hammer);
        Tap(keel);
        Assert.True(keel.PersistentData.Fixed && keel.GetHealth() == 1 && door.IsOpenOrMoved);
        Assert.False(held);
        Assert.NotNull(keel.transform.Find("keel_repaired(Clone)"));
        NoErrors();
    }

    /// <summary>
    /// Before anything is done, the open cage's group 2 reads int.MaxValue as its blood channel
    /// level. The pedestal gives a gemstone to the active player, which Take puts in the hand. Put
    /// into the cage over 300 frames, the gem closes the cage and is destroyed, and the channel
    /// drops to 0.
    /// </summary>
    [Fact]
    public void GemstoneFromThePedestalClosesTheOpenCageAndDrainsItsGroup()
    {
        GemstonePedestal pedestal = null; GemstoneCage cage = null;
        var gem = Prefab<InventoryItem>("gemstone");
        Start(root =>
        {
            pedestal = Put<GemstonePedestal>(root, 10, 10, -0.6f, 1.2f);
            pedestal.RequiredItem = gem;
            cage = Put<GemstoneCage>(root, 10, 10, 0.6f, 1.2f);
            cage.RequiredItem = gem;
            cage.Group = 2;
            cage.IsOpenOrMoved = true;
            cage.gameObject.AddComponent<Animation>();
            cage.PickAnimation.Clip = new AnimationClip();
        });
        Assert.Equal(int.MaxValue, Level.GetBloodChannelLevel(2));
        Tap(pedestal, 90);
        Assert.True(pedestal.IsOpenOrMoved);
        var taken = Take("gemstone");
        Tap(cage, 300);
        Assert.False(cage.IsOpenOrMoved || taken);
        Assert.Equal(0, Level.GetBloodChannelLevel(2));
        NoErrors();
    }

    /// <summary>
    /// The hot bar melts the glacier, making it walkable, and a cooled bar is returned to the
    /// active player. With MeltedRounds 2 the glacier is still melted after one move; after the
    /// second it refreezes, blocks again and is back at full health.
    /// </summary>
    [Fact]
    public void GlacierMeltsUnderTheHotItemAndRefreezesAfterItsRounds()
    {
        Glacier glacier = null;
        var hot = Prefab<InventoryItem>("iron_bar_hot");
        var cooled = Prefab<InventoryItem>("iron_bar");
        Start(root =>
        {
            glacier = Put<Glacier>(root, 10, 11);
            glacier.WalkThrough = false;
            glacier.RequiredItem = hot;
            glacier.CooledItem = cooled;
            glacier.MeltedRounds = 2;
        });
        var held = Hold(hot);
        EngineHost.Frames(90); // the glacier takes taps 3 s apart, counted from the clock's start
        Tap(glacier, 90);
        Assert.True(glacier.IsOpenOrMoved && glacier.WalkThrough);
        Assert.False(held);
        Assert.Contains(Level.InventoryItems, i => i.PersistentData.PrefabPath == "iron_bar" && i.PersistentData.OwnerId == Level.ActivePlayer.UniqueObjectId);
        Go(KeyCode.S);
        Assert.True(glacier.IsOpenOrMoved);
        Go(KeyCode.W);
        Assert.False(glacier.IsOpenOrMoved || glacier.WalkThrough);
        Assert.Equal(glacier.GetMaxHealth(), glacier.GetHealth());
        NoErrors();
    }

    /// <summary>
    /// The plant is tapped twice before its sphere is in the active player's inventory; the sphere
    /// then lights the spear and is destroyed. With RegrowTime 2, after two moves the plant yields
    /// a new sphere, and Single shows that exactly one exists, since the first is gone.
    /// </summary>
    [Fact]
    public void PlantsSphereLightsTheSpearAndThePlantRegrowsAfterItsRounds()
    {
        GlowingSpherePlant plant = null; GlowingSphereSpear spear = null;
        var sphere = Prefab<InventoryItem>("glowing_sphere");
        Start(root =>
        {
            plant = Put<GlowingSpherePlant>(root, 10, 10, -0.6f, 1.2f);
            plant.SpherePrefab = sphere;
            plant.RegrowTime = 2;
            plant.InnerSphere = Child<SmoothTools>(plant);
            spear = Put<GlowingSphereSpear>(root, 10, 10, 0.6f, 1.2f);
            spear.RequiredItem = sphere;
            spear.InnerSphere = new GameObject("Sphere");
            spear.InnerSphere.transform.SetParent(spear.transform, false);
        });
        Assert.False(spear.InnerSphere.activeSelf);
        Tap(plant, 60);
        Tap(plant, 60);
        var picked = Take("glowing_sphere");
        Tap(spear);
        Assert.True(spear.IsOpenOrMoved && spear.InnerSphere.activeSelf);
        Assert.False(picked);
        Go(KeyCode.S);
        Go(KeyCode.W);
        Tap(plant, 60);
        Assert.Single(Level.InventoryItems, i => i.PersistentData.PrefabPath == "glowing_sphere");
        NoErrors();
    }

    /// <summary>
    /// Ten frames after the first tap, both graves are open and the animation is still playing. A
    /// second tap leaves them open and the linked graves blocking; a third closes both, and the
    /// linked ones no longer block.
    /// </summary>
    [Fact]
    public void GravesOpenWithTheirLinkedGravesAndBlockWhenOpen()
    {
        Graves graves = null, linked = null;
        Start(root =>
        {
            graves = Put<Graves>(root, 10, 10, -0.6f, 1.2f);
            linked = Put<Graves>(root, 11, 11);
            graves.LinkedGraves = linked;
            foreach (var tomb in new[] { graves, linked })
            {
                tomb.gameObject.AddComponent<Animation>();
                // Each tomb gets one open clip and one close clip, and an Animation to play them.
                tomb.OpenAnimations.Add(new AnimationEntry { Clip = new AnimationClip() });
                tomb.CloseAnimations.Add(new AnimationEntry { Clip = new AnimationClip() });
            }
        });
        Tap(graves, 10);
        Assert.True(graves.IsOpenOrMoved && linked.IsOpenOrMoved && graves.Animation.isPlaying);
        Tap(graves, 60);
        Assert.True(graves.IsOpenOrMoved && linked.IsBlocking());
        Tap(graves);
        Assert.False(graves.IsOpenOrMoved || linked.IsOpenOrMoved || linked.IsBlocking());
        NoErrors();
    }

    /// <summary>
    /// The carousel gets four animation entries and four diamonds. Inserting the held diamond sets
    /// EyesVectorOffset to 2 and shows Diamonds[2] without opening a door. Each later tap turns it
    /// so the eyes face the next linked item, first the door at [11;11] and then the one at
    /// [10;12], closing the one left behind.
    /// </summary>
    [Fact]
    public void CarouselWithItsDiamondOpensWhatItsEyesFaceAsItTurns()
    {
        Carousel carousel = null; Door right = null, ahead = null;
        var diamond = Prefab<InventoryItem>("diamond");
        Start(root =>
        {
            carousel = Put<Carousel>(root, 10, 11);
            carousel.RequiredItem = diamond;
            carousel.gameObject.AddComponent<Animation>();
            carousel.Animations = Enumerable.Range(0, 4).Select(i => new AnimationEntry { Clip = new AnimationClip() }).ToList();
            carousel.Diamonds = Enumerable.Range(0, 4).Select(i => Child<Transform>(carousel).gameObject).ToList();
            carousel.LinkedItems.Add(right = Put<Door>(root, 11, 11));
            carousel.LinkedItems.Add(ahead = Put<Door>(root, 10, 12));
        });
        var held = Hold(diamond);
        Tap(carousel);
        Assert.False(held);
        Assert.Equal(2, carousel.PersistentExtras.EyesVectorOffset);
        Assert.True(carousel.Diamonds[2].activeSelf);
        Assert.False(right.IsOpenOrMoved || ahead.IsOpenOrMoved);
        Tap(carousel, 90);
        Assert.True(right.IsOpenOrMoved && !ahead.IsOpenOrMoved);
        Tap(carousel, 90);
        Assert.True(ahead.IsOpenOrMoved && !right.IsOpenOrMoved);
        NoErrors();
    }

    /// <summary>
    /// The poles fill InsertedPoles in order. After the first, the trap at [11;11] is still open;
    /// the second shows the second pole and shuts the trap.
    /// </summary>
    [Fact]
    public void TreeWithAllItsPolesClosesTheTrapDoorBesideIt()
    {
        TreeWithHoles tree = null; TrapDoor trap = null;
        var pole = Prefab<InventoryItem>("pole");
        Start(root =>
        {
            tree = Put<TreeWithHoles>(root, 10, 11);
            tree.RequiredItem = pole;
            tree.InsertedPoles.AddRange(Enumerable.Range(0, 2).Select(i => Child<Transform>(tree).gameObject));
            trap = Put<TrapDoor>(root, 11, 11);
            trap.IsOpenOrMoved = true;
        });
        var held = Hold(pole);
        Tap(tree);
        Assert.False(held);
        Assert.True(tree.InsertedPoles[0].activeSelf && !tree.InsertedPoles[1].activeSelf && trap.IsOpenOrMoved);
        Hold(pole);
        Tap(tree);
        Assert.True(tree.InsertedPoles[1].activeSelf);
        Assert.False(trap.IsOpenOrMoved);
        NoErrors();
    }

    /// <summary>
    /// Before any tap, 10 frames are enough for the tornado to destroy the plain crystal lying on
    /// its block and put a charged crystal among the inventory items. Firing a held charged crystal
    /// from the cannon, over 300 frames, is expected to dissolve the cloud, its tornado and the
    /// storm wall, which then lets the party through.
    /// </summary>
    [Fact]
    public void TornadoChargesTheCrystalAndTheCannonShotDissolvesTheStorm()
    {
        CrystalCannon cannon = null; StormCloud cloud = null; StormWall wall = null; Tornado tornado = null; Crystal lying = null;
        var charged = Prefab<Crystal>("crystal_charged");
        Start(root =>
        {
            tornado = Put<Tornado>(root, 11, 11);
            tornado.ChargedCrystalPrefab = charged.gameObject;
            lying = Put<Crystal>(root, 11, 11);
            lying.PersistentData.PrefabPath = "crystal";
            cloud = Put<StormCloud>(root, 12, 12);
            cloud.Tornado = tornado.gameObject;
            wall = Put<StormWall>(root, 11, 12);
            wall.StormCloud = cloud;
            wall.WalkThrough = false;
            cannon = Put<CrystalCannon>(root, 10, 11);
            cannon.RequiredItem = charged;
            cannon.StormCloud = cloud;
            cannon.CrystalProjectilePrefab = new GameObject("crystal_projectile");
            cannon.CrystalProjectilePrefab.AddComponent<Projectile>();
        });
        EngineHost.Frames(10);
        Assert.False(lying);
        Assert.Contains(Level.InventoryItems, i => i is Crystal && i.name == "crystal_charged");
        var held = Hold(charged);
        Tap(cannon, 300);
        Assert.False(held);
        Assert.True(cloud.PersistentStormCloudExtrasData.IsDissolved && tornado.PersistentTornadoExtrasData.IsDissolved);
        Assert.True(wall.WalkThrough && wall.PersistentStormWallExtrasData.IsDissolved);
        NoErrors();
    }

    /// <summary>
    /// The party starts with some satiation. A tap opens the bowl, drops the active player's
    /// satiation to 0, and throws the hidden ring out unowned onto a block.
    /// </summary>
    [Fact]
    public void SatiationDrainBowlEmptiesThePartysSatiationAndThrowsOutItsItem()
    {
        SatiationDrainBowl bowl = null;
        var ring = Prefab<InventoryItem>("ring");
        Start(root =>
        {
            bowl = Put<SatiationDrainBowl>(root, 10, 11);
            bowl.HiddenItem = ring;
        });
        Assert.True(Level.ActivePlayer.PersistentData.Satiation > 0);
        Tap(bowl, 60);
        Assert.True(bowl.IsOpenOrMoved);
        Assert.Equal(0, Level.ActivePlayer.PersistentData.Satiation);
        var thrown = Level.InventoryItems.Single(i => i.PersistentData.PrefabPath == "ring");
        Assert.True(string.IsNullOrEmpty(thrown.PersistentData.OwnerId));
        Assert.NotNull(Level.GetBlockByCoordinates(thrown.transform.position));
        NoErrors();
    }

    /// <summary>
    /// Damage is applied straight through SetScheduledDamage and HandleScheduledDamage, without a
    /// tap. The ravens object survives but is open and lets both walking and throwing through.
    /// </summary>
    [Fact]
    public void ShotRavensFlyOffAndFreeTheWay()
    {
        Ravens ravens = null;
        Start(root => ravens = Put<Ravens>(root, 11, 11));
        Assert.False(ravens.IsOpenOrMoved || ravens.WalkThrough);
        ravens.SetScheduledDamage(Level.ActivePlayer, 1);
        ravens.HandleScheduledDamage();
        Assert.True(ravens && ravens.IsOpenOrMoved && ravens.WalkThrough && ravens.ThrowThrough);
        NoErrors();
    }

    /// <summary>
    /// Walking onto the spikes on [10;11] costs the active player 5 health and puts 5 into blood
    /// channel 0, filling the pool. Within 120 frames the temple blood rises from -0.75 to 0, and
    /// the projected door materializes open. Stepping off lowers the spikes, and setting channel 0
    /// to 0 makes the door vanish within 30 frames.
    /// </summary>
    [Fact]
    public void BloodFromTheSpikesFillsTheTempleAndMaterializesTheProjectedDoor()
    {
        BloodSpikes spikes = null; ProjectedDoor door = null; TempleBlood blood = null; BloodPool pool = null;
        Start(root =>
        {
            spikes = Put<BloodSpikes>(root, 10, 11);
            spikes.DamageOnImpact = 5;
            door = Put<ProjectedDoor>(root, 12, 12);
            Put<DoorProjector>(root, 10, 9).LinkedDoor = door;
            blood = Put<TempleBlood>(root, 11, 11);
            pool = Put<BloodPool>(root, 11, 11);
        });
        var player = Level.ActivePlayer;
        var health = player.GetHealth();
        Assert.False(pool.IsFilled());
        Assert.Equal(-0.75f, blood.transform.localPosition.y, 2);
        Go(KeyCode.W);
        Assert.True(spikes.IsOpenOrMoved && pool.IsFilled());
        Assert.Equal(health - 5, player.GetHealth());
        Assert.Equal(5, Level.GetBloodChannelLevel(0));
        EngineHost.Frames(120);
        Assert.True(door.PersistentExtras.Materialized && door.IsOpenOrMoved);
        Assert.Equal(0f, blood.transform.localPosition.y, 2);
        Go(KeyCode.S);
        Assert.False(spikes.IsOpenOrMoved);
        Level.SetBloodLevel(0, 0, false);
        EngineHost.Frames(30);
        Assert.False(door.PersistentExtras.Materialized || door.IsOpenOrMoved);
        NoErrors();
    }

    /// <summary>
    /// The chest is a second component on an EnvironmentItem's object, and that item's open state
    /// is the lid. The first tap opens it, empties it and throws the apple out unowned. The second
    /// shuts the lid, and the third opens it again, with Single showing that no second apple came
    /// out.
    /// </summary>
    [Fact]
    public void TreasureChestThrowsOutItsContentsOnce()
    {
        TreasureChest chest = null;
        var apple = Prefab<InventoryItem>("apple");
        Start(root =>
        {
            chest = Put<EnvironmentItem>(root, 10, 11).gameObject.AddComponent<TreasureChest>();
            chest.Contents = new System.Collections.Generic.List<EnvironmentItem> { apple };
        });
        var lid = chest.GetComponent<EnvironmentItem>();
        Tap(chest, 60);
        Assert.True(lid.IsOpenOrMoved && chest.PersistentData.IsEmpty);
        var thrown = Level.InventoryItems.Single(i => i.PersistentData.PrefabPath == "apple");
        Assert.True(string.IsNullOrEmpty(thrown.PersistentData.OwnerId));
        Assert.NotNull(Level.GetBlockByCoordinates(thrown.transform.position));
        Tap(chest);
        Assert.False(lid.IsOpenOrMoved);
        Tap(chest, 60);
        Assert.True(lid.IsOpenOrMoved);
        Assert.Single(Level.InventoryItems, i => i.PersistentData.PrefabPath == "apple");
        NoErrors();
    }

    /// <summary>
    /// With DamageRange 1, the bomb on [14;14] reaches both enemies on the adjacent blocks [15;14]
    /// and [14;15]. Destroying it through scheduled damage, then running five frames, is expected
    /// to leave the undead at 10 health and the Fire-immune dog untouched.
    /// </summary>
    [Fact]
    public void SmashedBombDealsItsElementalDamageToAllButTheImmune()
    {
        BreakableEnvironmentItem bomb = null; Enemy hit = null, immune = null;
        Start(root =>
        {
            bomb = Put<BreakableEnvironmentItem>(root, 14, 14);
            bomb.DamageOnDestroy = 10;
            bomb.DamageRange = 1;
            bomb.DamageElement = Attack.ElementType.Fire;
            hit = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 15, 14), "npc_undead");
            immune = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 14, 15), "npc_dog");
            immune.ElementImmunity.Add(Attack.ElementType.Fire);
        });
        bomb.SetScheduledDamage(Level.ActivePlayer, 1);
        bomb.HandleScheduledDamage();
        EngineHost.Frames(5);
        Assert.False(bomb);
        Assert.Equal(10, hit.GetHealth());
        Assert.Equal(immune.GetMaxHealth(), immune.GetHealth());
        NoErrors();
    }

    /// <summary>
    /// Damage scheduled on the wall is not kept by it, so its ScheduledDamage stays 0; handling it
    /// lowers the linked beast's health instead.
    /// </summary>
    [Fact]
    public void FrozenWallPassesItsHitsToItsBeast()
    {
        FrozenWall wall = null; FrozenBeast beast = null;
        Start(root =>
        {
            wall = Put<FrozenWall>(root, 14, 14);
            beast = Scenes.Enemy<FrozenBeast>(Scenes.Block(root, 0, 14, 15), "npc_frozen_beast", 180);
            wall.LinkedBeast = beast;
        });
        var health = beast.GetHealth();
        wall.SetScheduledDamage(Level.ActivePlayer, 7);
        Assert.Equal(0, wall.ScheduledDamage);
        wall.HandleScheduledDamage();
        Assert.True(beast.GetHealth() < health);
        NoErrors();
    }
}
