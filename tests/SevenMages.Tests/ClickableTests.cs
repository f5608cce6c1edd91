using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Action = InteractionEvent.EventAction;

public class ClickableTests : GameTest
{
    static LevelData Level => LevelDataDependent.LevelData;

    // An object of the level scene on the block [0][x; z] (the party stands on [0][10; 10], facing +z), with the collider a tap hits.
    static T Put<T>(Transform root, int x, int z, float side = 0, float ahead = 0) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(Scenes.Block(root, 0, x, z), false);
        go.transform.localPosition = new Vector3(side, 0, ahead);
        if (typeof(Door).IsAssignableFrom(typeof(T)))
            go.AddComponent<Animation>();
        var box = go.AddComponent<BoxCollider>();
        box.center = Vector3.up;
        box.size = Vector3.one * 0.5f;
        return go.AddComponent<T>();
    }

    // A lever on the wall ahead of the party, left of the way, its down events as the inspector lists them.
    static Lever PutLever(Transform root, params InteractionEvent[] down) => PutLever<Lever>(root, down);
    static T PutLever<T>(Transform root, params InteractionEvent[] down) where T : Lever
    {
        var lever = Put<T>(root, 10, 10, -0.6f, 1.2f);
        lever.LeverDownEvents.AddRange(down);
        return lever;
    }

    static InteractionEvent Event(EnvironmentItem target, Action action = Action.Toggle) => new InteractionEvent { Target = target, Action = action };

    static void Start(Action<Transform> extras)
    {
        Scenes.LevelExtras = (level, root) => extras(root);
        Scenes.StartLevel();
        EngineHost.Errors.Clear();
    }

    // A tap as the player makes it: the pointer over the world behind the HUD, pressed at the object's screen position for a frame.
    static void Tap(Component item, int frames = 30)
    {
        var point = Program.ScreenPoint(item.gameObject);
        ExecuteEvents.Execute(GameObject.Find("HudCanvas/Background"), new PointerEventData(EventSystem.current) { position = point }, ExecuteEvents.pointerEnterHandler);
        EngineHost.ClickMouse(point);
        EngineHost.Frames(frames);
    }

    static void Go(KeyCode key, int times = 1)
    {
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
            var item = new GameObject(path).AddComponent<T>();
            item.PersistentData.PrefabPath = item.DisplayName = path;
            return item.gameObject;
        });
        return Resources.Load<T>(path);
    }

    static T Hold<T>(T prefab) where T : InventoryItem
    {
        var item = UnityEngine.Object.Instantiate(prefab);
        Level.Inventory.PrepareItemToMoveAround(item);
        EngineHost.Frames(2);
        return item;
    }

    // The project's text sheet has no rows for the items made here; anything else logged is a fault.
    static void NoErrors() => Assert.Empty(EngineHost.Errors.Where(e => !e.Contains("rowIds enumeration")));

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

    [Fact]
    public void StructureShiftingLeverPushesTheStructuresOnceTheStoryAllows()
    {
        StructureShiftingLever lever = null; EnvironmentItem rock = null;
        Start(root =>
        {
            lever = Put<StructureShiftingLever>(root, 10, 10, -0.6f, 1.2f);
            lever.gameObject.AddComponent<Animation>();
            lever.PullAnimation.Clip = new AnimationClip();
            lever.RequiredStoryEvent = "bridge_repaired";
            lever.OnPullStoryEvent = "structures_shifted";
            lever.MechanismBrokenText = "new_game";
            rock = Put<EnvironmentItem>(root, 9, 12);
            rock.gameObject.AddComponent<MovableStructure>();
            Scenes.Block(root, 0, 22, 12);
        });
        Tap(lever);
        Assert.Equal(Level.GetText("new_game"), Level.ToastText.text);
        Assert.False(lever.IsOpenOrMoved);
        Level.StoryEvents.Add("bridge_repaired");
        Tap(lever, 60);
        Assert.True(lever.IsOpenOrMoved);
        Assert.Contains("structures_shifted", Level.StoryEvents);
        Assert.Equal("[0][22; 12]", rock.transform.parent.name);
        NoErrors();
    }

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

    [Fact]
    public void FlagInsertedInItsBaseDrivesItsEventsAndComesBack()
    {
        FlagBase flagBase = null; Door door = null;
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
        Assert.Equal(string.Format(Level.GetText("money_template"), 50), label.text);
        Tap(money);
        Assert.Equal(before + 50, Level.Money);
        Assert.False(money);
        NoErrors();
    }
}
