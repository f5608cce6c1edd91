using System;
using System.Collections.Generic;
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

    static bool Shown(string text) => Program.ScreenTexts().Any(t => t.Contains(text));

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
        Assert.Empty(EngineHost.Errors);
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
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void StructureShiftingLeverPushesTheStructuresOnceTheStoryAllows()
    {
        StructureShiftingLever lever = null; EnvironmentItem rock = null;
        Start(root =>
        {
            lever = Put<StructureShiftingLever>(root, 10, 10, -0.6f, 1.2f);
            lever.RequiredStoryEvent = "bridge_repaired";
            lever.OnPullStoryEvent = "structures_shifted";
            lever.MechanismBrokenText = "new_game";
            rock = Put<EnvironmentItem>(root, 9, 12);
            rock.gameObject.AddComponent<MovableStructure>();
            Scenes.Block(root, 0, 14, 12);
        });
        Tap(lever);
        Assert.Equal(Level.GetText("new_game"), Level.ToastText.text);
        Assert.False(lever.IsOpenOrMoved);
        Level.StoryEvents.Add("bridge_repaired");
        Tap(lever, 60);
        Assert.True(lever.IsOpenOrMoved);
        Assert.Contains("structures_shifted", Level.StoryEvents);
        Assert.Equal("[0][14; 12]", rock.transform.parent.name);
        Assert.Empty(EngineHost.Errors);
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
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ExtendedDoorSpansItsBlocks()
    {
        Lever lever = null; ExtendedDoor door = null;
        Start(root =>
        {
            door = Put<ExtendedDoor>(root, 12, 12);
            lever = PutLever(root, Event(door));
            Scenes.Block(root, 0, 13, 12);
            Scenes.Block(root, 0, 14, 12);
        });
        var far = Level.GetBlockByAnchor(0, 14, 12);
        Assert.Contains(door, far.AllChildren);
        Tap(lever);
        Assert.True(door.IsOpenOrMoved && door.WalkThrough);
        Assert.Empty(EngineHost.Errors);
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
        Console.WriteLine($"DBG grp={Level.GroupControls.transform.position} plate={plate.FloorNumber},{plate.GridX},{plate.GridZ} plats={Level.Platforms.Count} p={Level.ActivePlayer.GridX},{Level.ActivePlayer.GridZ} w={plate.PersistentExtras.WeightedLastTime}");
        Assert.True(plate.PersistentExtras.ActivatedLastTime);
        Assert.True(door.IsOpenOrMoved);
        Assert.Empty(EngineHost.Errors);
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
        Assert.Empty(EngineHost.Errors);
    }
}
