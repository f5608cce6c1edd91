/*
 * Drives exploration of a level end to end: grid movement and turning, head lean, the minimap and
 * map screen, fast and world travel, party splitting, sleep and many environment items. Each test
 * calls Start, which loads the crypt level and lets a callback place extra blocks and objects
 * under the level root as it is built; Put and Scenes.Block place them on grid squares. Input goes
 * through EngineHost keys, buttons, mouse and pointer events, each followed by enough frames for
 * moves and animations to end. Results are then read back as the party's grid Square. Levels added
 * with Register are removed again in Dispose.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using UnityEngine.EventSystems;
using Image = UnityEngine.UI.Image;

public class ExploreTests : GameTest, IDisposable
{
    /// <summary>
    /// Both properties are read anew on each access, so after a level load they reach the new
    /// level's data.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;
    static GroupControls Group => Level.GroupControls;

    // The party starts on [0][10; 10] facing +z (north), the blocks [9..11][9..11] around it.
    static PlayerCharacter Start(Action<Transform> extras = null)
    {
        // This must be set before StartLevel so the callback runs while the level is built. The
        // lambda drops the level name, so a callback meant for one level checks root.name, and a
        // null extras adds nothing.
        Scenes.LevelExtras = (level, root) => extras?.Invoke(root);
        var player = Scenes.StartLevel();
        // Errors logged while loading are dropped, so Assert.Empty(EngineHost.Errors) judges only
        // what the test itself did.
        EngineHost.Errors.Clear();
        return player;
    }

    /// <summary>
    /// The default of 30 frames lets one step or turn finish; tests pass fewer frames to look at a
    /// move still under way or to catch a transfer before it completes.
    /// </summary>
    static void Key(KeyCode key, int frames = 30) { EngineHost.PressKey(key); EngineHost.Frames(frames); }
    static void Button(string name, int frames = 30) { EngineHost.PressButton(name); EngineHost.Frames(frames); }
    /// <summary>
    /// Floors the horizontal position divided by the square size to grid indices, with z becoming
    /// the second component; a group at (11.5, 0, 10.5) times SquareSize gives (11, 10).
    /// </summary>
    static Vector2 Square => new Vector2(Mathf.Floor(Group.transform.position.x / LevelData.SquareSize), Mathf.Floor(Group.transform.position.z / LevelData.SquareSize));

    [Fact]
    public void KeysMoveTurnAndBounceOnTheGrid()
    {
        Start();
        var compass = GameObject.Find("Compass").transform;
        // W steps north from [10; 10] to [10; 11].
        Key(KeyCode.W);
        Assert.Equal(new Vector2(10, 11), Square);
        // Facing east (90°), the compass keeps North shown and fades West out.
        Button("Turn Right");
        Assert.Equal(90f, Group.transform.eulerAngles.y, 1);
        Assert.Equal(0f, compass.Find("West").GetComponent<SmoothToolsUi>().TargetFade);
        Assert.Equal(1f, compass.Find("North").GetComponent<SmoothToolsUi>().TargetFade);
        // Strafing right while facing east moves south, back to [10; 10].
        Key(KeyCode.D);
        Assert.Equal(new Vector2(10, 10), Square);
        Key(KeyCode.W);
        // No block lies east of [11; 10], so the second step bounces; after only 10 frames the
        // party is still counted on [11; 10].
        Key(KeyCode.W, 10);
        Assert.Equal(new Vector2(11, 10), Square);
        // Twenty more frames finish the bounce: the group is back on the centre of [11; 10] and
        // movement is unlocked again.
        EngineHost.Frames(20);
        Assert.Equal(new Vector3(11.5f, 0, 10.5f) * LevelData.SquareSize, Group.transform.position);
        Assert.False(Group.MovementLocked);
        // S, while facing east, steps back west.
        Key(KeyCode.S);
        Assert.Equal(new Vector2(10, 10), Square);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ArrowsChosenInTheSettingsMoveAndTurnThePartyAStepATap()
    {
        Start();
        Click("MenuButton");
        Click("Buttons/Settings");
        // Turns on the on-screen arrows; Click here is this class's own, which finds the object by
        // name and runs five frames.
        Click("ArrowsToggle");
        Click("CloseButton");
        // Each arrow does one step or turn per tap: forward to the north, then a right turn to
        // face east, then a strafe right to the south.
        Tap("ControlArrows/GoForward");
        Assert.Equal(new Vector2(10, 11), Square);
        Tap("ControlArrows/TurnRight");
        Assert.Equal(90f, Group.transform.eulerAngles.y, 1);
        Tap("ControlArrows/StrafeRight");
        Assert.Equal(new Vector2(10, 10), Square);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void LeanLooksDownAndBack()
    {
        Start();
        var eye = Group.GetComponentInChildren<Camera>().transform;
        // Scrolling up lowers the head to the Floor state, with the camera pitched 50° down; Lean
        // brings it back to Straight at 4°. Both angles are compared to whole degrees.
        EngineHost.SetScroll(new Vector2(0, 1));
        EngineHost.Frames(30);
        Assert.Equal(GroupControls.HeadState.Floor, Group.CurrentHeadState);
        Assert.Equal(50f, eye.localEulerAngles.x, 0);
        Button("Lean");
        Assert.Equal(GroupControls.HeadState.Straight, Group.CurrentHeadState);
        Assert.Equal(4f, eye.localEulerAngles.x, 0);
    }

    // Pointer events as the event system routes them to the object's handlers.
    static void Pointer<T>(GameObject go, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler =>
        ExecuteEvents.ExecuteHierarchy(go, new PointerEventData(EventSystem.current) { position = go.transform.position }, handler);
    static void Click(string name) { Program.Click(GameObject.Find(name)); EngineHost.Frames(5); }
    // A HUD element tapped: held down for a frame, as a finger rests on it.
    static void Tap(string name) { Program.Click(GameObject.Find(name), 1); EngineHost.Frames(30); }
    /// <summary>
    /// Single fails the test if the map shows no square, or more than one, for the block at [x; z].
    /// </summary>
    static MapSquare MapSquareAt(int x, int z) => Level.Map.SquaresCanvas.GetComponentsInChildren<MapSquare>().Single(s => s.AssignedBlock.GridX == x && s.AssignedBlock.GridZ == z);

    // The group draggable dropped on a map square or a world sector.
    static void Drop(GameObject target, int frames = 30)
    {
        var group = GameObject.Find("Map/Group");
        // Press on the group, enter the target, then release on the group: the target is entered
        // between press and release, as when the pointer drags over it.
        Pointer(group, ExecuteEvents.pointerDownHandler);
        Pointer(target, ExecuteEvents.pointerEnterHandler);
        Pointer(group, ExecuteEvents.pointerUpHandler);
        EngineHost.Frames(frames);
    }

    static void Type(string text)
    {
        // The field's text is set directly and Return submits it.
        Level.Map.MapInput.InputField.text = text;
        Key(KeyCode.Return, 5);
    }

    [Fact]
    public void MinimapFollowsTheAutomap()
    {
        Start();
        var minimap = GameObject.Find("Minimap").GetComponent<Minimap>();
        // Minimap children are read as rows of nine indexed by x offset, each row stepping through
        // the z offsets, with the party at (4, 4). Cell(0, 1) is child 4 × 9 + 5 = 41, the square
        // north of the party.
        Image Cell(int dx, int dz) => minimap.transform.GetChild((4 + dx) * 9 + 4 + dz).GetComponent<UnityEngine.UI.Image>();
        // Facing north, the square ahead shows the EmptySquare sprite while the one behind still
        // shows Level.EmptySprite.
        Assert.Equal(minimap.GroupArrow, Cell(0, 0).sprite);
        Assert.Equal(minimap.EmptySquare, Cell(0, 1).sprite);
        Assert.Equal(Level.EmptySprite, Cell(0, -1).sprite);
        Button("Turn Right");
        Button("Turn Right");
        // Turned to face south, the arrow is rotated 180° and the square south of the party is now
        // drawn; [10; 13], which has no block, stays blank.
        Assert.Equal(180f, Cell(0, 0).rectTransform.eulerAngles.z, 1);
        Assert.Equal(minimap.EmptySquare, Cell(0, -1).sprite);
        Assert.Equal(Level.EmptySprite, Cell(0, 3).sprite);
    }

    [Fact]
    public void MapScreenFloorsPanAndZoom()
    {
        // Adds a block on floor 1 above the party's square.
        Start(root => Scenes.Block(root, 1, 10, 10));
        Level.WorldMapUnlocked = true;
        Button("Map");
        var map = Level.Map;
        Assert.True(Level.MapShown);
        Assert.Equal(4, map.SquaresCanvas.GetComponentsInChildren<MapSquare>().Length);
        // The squares canvas is offset so that the party's square, scaled by the canvas scale,
        // lands at its centre.
        Assert.Equal(-MapSquareAt(10, 10).Square.rectTransform.anchoredPosition3D * map.SquaresCanvas.localScale.x, map.SquaresCanvas.anchoredPosition3D);
        var groundTitle = map.Title.text;
        Click("Upstairs");
        Assert.Equal(1, map.CurrentFloorNumber);
        Assert.NotEqual(groundTitle, map.Title.text);
        // Floor 1 has a block but shows no map squares.
        Assert.Empty(map.SquaresCanvas.GetComponentsInChildren<MapSquare>());
        Click("Downstairs");
        // A second Downstairs still leaves floor 0 shown.
        Click("Downstairs");
        Assert.Equal(0, map.CurrentFloorNumber);
        var scale = map.SquaresCanvas.localScale.x;
        // Scrolling down zooms out by a factor of 1.15: a scale of 1 becomes about 0.870.
        EngineHost.SetScroll(new Vector2(0, -1));
        EngineHost.Frame();
        Assert.Equal(scale / 1.15f, map.SquaresCanvas.localScale.x, 3);
        var position = map.SquaresCanvas.anchoredPosition3D;
        // With the map open, D pans the canvas left instead of moving the party, which stays on
        // [10; 10].
        Key(KeyCode.D, 1);
        Assert.True(map.SquaresCanvas.anchoredPosition3D.x < position.x);
        Assert.Equal(new Vector2(10, 10), Square);
        // Switch enters world mode, where the crypt has its own sector.
        Click("Switch");
        Assert.True(map.WorldMode);
        Assert.True(map.WorldCanvas.Find(Scenes.Crypt).GetComponent<MapWorldSector>());
        Key(KeyCode.Escape, 5);
        Assert.False(Level.MapShown);
    }

    [Fact]
    public void MapNotesAddedAndDeleted()
    {
        Start();
        Button("Map");
        var addNote = GameObject.Find("Map/AddNote");
        // A press and release on AddNote open the note input.
        Pointer(addNote, ExecuteEvents.pointerDownHandler);
        Pointer(addNote, ExecuteEvents.pointerUpHandler);
        Assert.True(Level.Map.MapInput.gameObject.activeSelf);
        // Submitting the text creates the note on the map and stores its data in the crypt's floor
        // 0 notes.
        Type("Lever here");
        var note = Level.Map.SquaresCanvas.GetComponentsInChildren<MapDraggable>().Single();
        Assert.Equal("Lever here", note.GetComponent<UnityEngine.UI.Text>().text);
        Assert.Contains(note.PersistentData, Level.GetFloorMap(Scenes.Crypt, 0).Notes);
        // Dragging the note 300 pixels up with the button held shows the delete area; releasing
        // over that area removes the note.
        Pointer(note.gameObject, ExecuteEvents.pointerDownHandler);
        EngineHost.SetMouse(Vector3.zero, true);
        EngineHost.Frame();
        EngineHost.SetMouse(new Vector3(0, 300, 0), true);
        EngineHost.Frame();
        Assert.True(Level.Map.DeleteArea.gameObject.activeSelf);
        Pointer(Level.Map.DeleteArea.gameObject, ExecuteEvents.pointerEnterHandler);
        EngineHost.SetMouse(new Vector3(0, 300, 0), false);
        Pointer(note.gameObject, ExecuteEvents.pointerUpHandler);
        // Two frames let the destroy take effect; Unity converts a destroyed object to false.
        EngineHost.Frames(2);
        Assert.False(note);
        Assert.Empty(Level.GetFloorMap(Scenes.Crypt, 0).Notes);
    }

    [Fact]
    public void FastTravelToAVisitedSquare()
    {
        Start();
        // Stepping to [10; 11] and back makes that square visited; [11; 11] never is.
        Key(KeyCode.W);
        Key(KeyCode.S);
        Button("Map");
        Drop(MapSquareAt(11, 11).gameObject);
        // Dropping the group on an unvisited square only shows a toast.
        Assert.Equal(RowText("map_block_not_visited"), Level.ToastText.text);
        // On a visited square, the map closes and the party is moved there.
        Drop(MapSquareAt(10, 11).gameObject);
        Assert.False(Level.MapShown);
        Assert.Equal(new Vector2(10, 11), Square);
    }

    const string Town = "Town";
    const string Tower = "Tower";
    /// <summary>
    /// Removes the Town and Tower entries from the static Scenes.Levels table so they do not carry
    /// into other tests, then runs Dispose().
    /// </summary>
    void IDisposable.Dispose() { Scenes.Levels.Remove(Town); Scenes.Levels.Remove(Tower); Dispose(); }
    /// <summary>
    /// Maps a level name to its entry point and [floor, x, z], with x and z always 10.
    /// </summary>
    static void Register(string level, string point, int floor) => Scenes.Levels[level] = new System.Collections.Generic.KeyValuePair<string, int[]>(point, new[] { floor, 10, 10 });

    // An object of the level scene on the block [floor][x; z].
    static T Put<T>(Transform root, int floor, int x, int z) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        // SetParent with worldPositionStays false keeps the zero local position, so the object
        // sits at the block's origin.
        go.transform.SetParent(Scenes.Block(root, floor, x, z), false);
        return go.AddComponent<T>();
    }

    static void Arrive(string level)
    {
        // Waits at most 300 frames until the level is loaded and loading has ended; five more
        // frames let it settle.
        for (var i = 0; i < 300 && (Application.loadedLevelName != level || GlobalData.Instance.IsLoading); i++)
            EngineHost.Frame();
        EngineHost.Frames(5);
        Assert.Equal(level, Application.loadedLevelName);
    }

    /// <summary>
    /// Points at town_from_crypt, the entry point that Register gives the Town level in these
    /// tests.
    /// </summary>
    static Teleport.LevelExitData ToTown => new Teleport.LevelExitData { TargetLevelName = Town, TargetPointName = "town_from_crypt" };

    [Fact]
    public void TeleportAndStairsMoveTheParty()
    {
        Start(root =>
        {
            // A teleport on [10; 11] leads to [9; 9] facing south, and up stairs on [9; 10] lead
            // to the same square on floor 1.
            var teleport = Put<Teleport>(root, 0, 10, 11);
            teleport.Type = EnvironmentItem.ItemType.Floor;
            teleport.Target = Put<PlayerPoint>(root, 0, 9, 9);
            teleport.TargetAngle = 180;
            var stairs = Put<Stairs>(root, 0, 9, 10);
            stairs.Type = EnvironmentItem.ItemType.StairsUp;
            stairs.Target = Put<PlayerPoint>(root, 1, 9, 10);
        });
        // W onto the teleport lands the party on [9; 9] facing 180°. S then backs it north from
        // there onto the stairs and up to floor 1.
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(9, 9), Square);
        Assert.Equal(180f, Group.transform.eulerAngles.y, 1);
        Key(KeyCode.S, 60);
        Assert.Equal(1, Group.FloorNumber);
        Assert.Equal(new Vector2(9, 10), Square);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void LevelExitCarriesThePartyThroughTheLoadingScreen()
    {
        Register(Town, "town_from_crypt", 0);
        // The callback is also handed other levels' roots, so only the crypt's root gets the exit.
        var player = Start(root => { if (root.name == Scenes.Crypt) Put<Teleport>(root, 0, 10, 11).ExitData = ToTown; });
        // Health is set to 5 so that it can be checked after the level change.
        player.PersistentData.Health = 5;
        // One frame only: the loop then waits up to 60 frames for the transfer to begin, so the
        // loading screen is seen mid-transfer.
        Key(KeyCode.W, 1);
        for (var i = 0; i < 60 && !GlobalData.Instance.IsTransfering; i++)
            EngineHost.Frame();
        Assert.True(GlobalData.Instance.LoadingCanvas.gameObject.activeInHierarchy);
        Assert.StartsWith(Level.GetText("system_tooltip"), GlobalData.Instance.Tooltip.Text.text);
        Arrive(Town);
        Assert.Equal("Hero", Level.ActivePlayer.GetName());
        Assert.Equal(5, Level.ActivePlayer.GetHealth());
        // The party enters Town at its registered point [0][10; 10], with the same name and
        // health.
        Assert.Equal(new Vector2(10, 10), Square);
    }

    [Fact]
    public void WorldMapShowsAndTravelsToAnotherRegion()
    {
        Register(Town, "town_from_crypt", 0);
        // The exit to Town is a Wall-type Teleport on the party's own square.
        Start(root => { if (root.name == Scenes.Crypt) { var exit = Put<Teleport>(root, 0, 10, 10); exit.Type = EnvironmentItem.ItemType.Wall; exit.ExitData = ToTown; } });
        Level.WorldMapUnlocked = true;
        GlobalData.Instance.AvailableLevels.Add(Town);
        Button("Map");
        Click("Switch");
        var town = Level.Map.WorldCanvas.Find(Town).GetComponent<MapWorldSector>();
        // Pressing a sector in world mode opens that level's map and leaves world mode.
        Pointer(town.ChildButton.gameObject, ExecuteEvents.pointerDownHandler);
        Pointer(town.ChildButton.gameObject, ExecuteEvents.pointerUpHandler);
        EngineHost.Frames(5);
        Assert.Equal(Town, Level.Map.CurrentLevelName);
        Assert.False(Level.Map.WorldMode);
        Click("Switch");
        // Dropping the group on the sector travels instead; one frame after the drop, the transfer
        // is already running.
        Drop(Level.Map.WorldCanvas.Find(Town).GetComponent<MapWorldSector>().ChildButton.gameObject, 1);
        Assert.True(GlobalData.Instance.IsTransfering);
        Arrive(Town);
    }

    [Fact]
    public void ActiveMemberIsSwitchedByKeysAndPortraits()
    {
        var hero = Start();
        var friend = Recruit("player_female_lucias");
        // Next and Previous Character cycle the active member; a single click on a portrait
        // selects that member without opening the inventory.
        Button("Next Character", 5);
        Assert.Equal(friend, Level.ActivePlayer);
        Button("Previous Character", 5);
        Assert.Equal(hero, Level.ActivePlayer);
        friend.Hud.SingleClick();
        Assert.Equal(friend, Level.ActivePlayer);
        Assert.False(Level.InventoryShown);
    }

    [Fact]
    public void PartySplitsAndRegroups()
    {
        var hero = Start();
        var friend = Recruit("player_female_lucias");
        // D with the split modifier held splits the party into two groups.
        EngineHost.SetButton("Split Group Modifier", true);
        Key(KeyCode.D, 5);
        EngineHost.SetButton("Split Group Modifier", false);
        Assert.NotEqual(friend.PersistentData.GroupNumber, hero.PersistentData.GroupNumber);
        Assert.True(Level.HasMoreGroups());
        // The hero's group walks on to [10; 11] while the friend stays on [10; 10].
        Key(KeyCode.W);
        Assert.Equal(new Vector2(10, 11), Square);
        Assert.Equal(Level.GetBlockByAnchor(0, 10, 10), Level.GetBlockByCoordinates(friend.GetRealPosition()));
        // Back on the friend's square, the regroup button joins both groups.
        Key(KeyCode.S);
        Button("Regroup Square Members", 5);
        Assert.Equal(friend.PersistentData.GroupNumber, hero.PersistentData.GroupNumber);
        Assert.False(Level.HasMoreGroups());
    }

    // A portrait pressed, dragged one drag threshold sideways over frames and released, as its pointer hooks on the HUD take it.
    static void DragPortrait(PlayerCharacter player, int direction)
    {
        var from = Program.ScreenPoint(player.Hud.Portrait.gameObject);
        EngineHost.SetMouse(from, true);
        player.Hud.PointerDown();
        EngineHost.Frame();
        // The pointer is held one GlobalDragThreshold away for two frames and then released there,
        // so the move counts as a drag.
        EngineHost.SetMouse(from + Vector3.right * direction * LevelData.GlobalDragThreshold, true);
        EngineHost.Frames(2);
        EngineHost.SetMouse(from + Vector3.right * direction * LevelData.GlobalDragThreshold, false);
        player.Hud.PointerUp();
        EngineHost.Frames(5);
    }

    [Fact]
    public void PortraitDraggedSplitsAndRegroupsTheParty()
    {
        var hero = Start();
        var friend = Recruit("player_female_lucias");
        // Dragging right puts the friend in the group numbered one above the hero's; dragging left
        // joins them again.
        DragPortrait(friend, 1);
        Assert.Equal(hero.PersistentData.GroupNumber + 1, friend.PersistentData.GroupNumber);
        Assert.True(Level.HasMoreGroups());
        Key(KeyCode.W);
        Assert.Equal(new Vector2(10, 11), Square);
        Assert.Equal(Level.GetBlockByAnchor(0, 10, 10), Level.GetBlockByCoordinates(friend.GetRealPosition()));
        Key(KeyCode.S);
        DragPortrait(friend, -1);
        Assert.Equal(hero.PersistentData.GroupNumber, friend.PersistentData.GroupNumber);
        Assert.False(Level.HasMoreGroups());
    }

    // Tapping the lillipad tree ahead hands its leaf to the active player; the bare tree gives no other until it regrows.
    [Fact]
    public void LillipadTreeGivesALillipad()
    {
        // Registers a prefab under item_lillipad whose object has a MobileBridge, so
        // Resources.Load finds it.
        EngineHost.RegisterPrefab("item_lillipad", () => new GameObject("item_lillipad").AddComponent<MobileBridge>().gameObject);
        LillipadTree tree = null;
        var hero = Start(root =>
        {
            tree = Put<LillipadTree>(root, 0, 10, 11);
            tree.LillipadPrefab = Resources.Load<MobileBridge>("item_lillipad");
            // A collider lifted one unit gives the tap something to hit.
            tree.gameObject.AddComponent<BoxCollider>().center = Vector3.up;
        });
        // The first tap gives the hero an expirable MobileBridge; the second tap, on the bare
        // tree, leaves the count at one.
        Tap(tree, 90);
        var leaf = Level.Inventory.GetItemsForOwner(hero.UniqueObjectId).OfType<MobileBridge>().Single();
        Assert.True(leaf.PersistentData.Expirable);
        Tap(tree, 90);
        Assert.Single(Level.Inventory.GetItemsForOwner(hero.UniqueObjectId).OfType<MobileBridge>());
    }

    // The gathering dialogue, instantiated as the boss does its dialogue prefab, brings the split party, healed, into one group on its square.
    [Fact]
    public void GatheringDialogueRegroupsTheSplitParty()
    {
        var hero = Start();
        var friend = Recruit("player_female_lucias");
        EngineHost.SetButton("Split Group Modifier", true);
        Key(KeyCode.D, 5);
        EngineHost.SetButton("Split Group Modifier", false);
        friend.PersistentData.Health = 1;
        // Registered so that Resources.Load returns a prefab carrying GatheringDialogue, which is
        // then instantiated on the centre of [10; 11].
        EngineHost.RegisterPrefab("dialogue_gathering", () => new GameObject("dialogue_gathering").AddComponent<GatheringDialogue>().gameObject);
        UnityEngine.Object.Instantiate(Resources.Load<GatheringDialogue>("dialogue_gathering"), new Vector3(10.5f, 0, 11.5f) * LevelData.SquareSize, Quaternion.identity);
        // Two frames later the friend, who had 1 health, is in the hero's group, fully healed, and
        // on [10; 11].
        EngineHost.Frames(2);
        Assert.Equal(hero.PersistentData.GroupNumber, friend.PersistentData.GroupNumber);
        Assert.Equal(friend.GetMaxHealth(), friend.GetHealth());
        Assert.Equal(Level.GetBlockByAnchor(0, 10, 11), Level.GetBlockByCoordinates(friend.transform.position));
    }

    [Fact]
    public void SleepRestoresTheRestedAndRefusesTheHungry()
    {
        var hero = Start();
        hero.PersistentData.Health = 1;
        // With satiation at 0, sleep is refused with a toast; at full satiation, sleep starts and
        // input is disabled.
        hero.PersistentData.Satiation = 0;
        Button("Sleep", 5);
        Assert.Equal(Level.GetText("cant_sleep_hungry"), Level.ToastText.text);
        Assert.False(Level.Sleeping);
        hero.PersistentData.Satiation = hero.GetMaxSatiation();
        Button("Sleep", 5);
        Assert.True(Level.Sleeping);
        Assert.True(Group.DisableUserInput);
        // Up to 3000 frames are allowed for sleep to end; by then health is full and input is
        // back.
        for (var i = 0; i < 3000 && Level.Sleeping; i++)
            EngineHost.Frame();
        Assert.Equal(hero.GetMaxHealth(), hero.GetHealth());
        Assert.False(Group.DisableUserInput);
    }

    /// <summary>
    /// Wraps the given flags, or none, in a list for the ConditionalTarget fields.
    /// </summary>
    static System.Collections.Generic.List<InteractionEvent.NamedFlag> Flags(params InteractionEvent.NamedFlag[] flags) => flags.ToList();

    [Fact]
    public void ConditionalTeleportFollowsItsFlags()
    {
        ConditionalTeleport teleport = null;
        Start(root =>
        {
            teleport = Put<ConditionalTeleport>(root, 0, 10, 11);
            teleport.Type = EnvironmentItem.ItemType.Floor;
            // The first target needs Flag1 and the second needs nothing; the test expects the
            // second to be used before the flag is set and the first after.
            teleport.ConditionalTargets = new System.Collections.Generic.List<ConditionalTeleport.ConditionalTarget>
            {
                new ConditionalTeleport.ConditionalTarget { Target = Put<PlayerPoint>(root, 0, 9, 9), RequiredFlags = Flags(InteractionEvent.NamedFlag.Flag1), ForbiddenFlags = Flags(), TargetAngle = 0 },
                new ConditionalTeleport.ConditionalTarget { Target = Put<PlayerPoint>(root, 0, 11, 9), RequiredFlags = Flags(), ForbiddenFlags = Flags(), TargetAngle = 0 },
            };
        });
        // Without the flag, W leads to [11; 9]. After the flag is set, W to [11; 10], A to [10;
        // 10] and W back onto the teleport reach [9; 9].
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(11, 9), Square);
        teleport.SetFlag(InteractionEvent.NamedFlag.Flag1);
        Key(KeyCode.W);
        Key(KeyCode.A);
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(9, 9), Square);
    }

    // A trap door of the upper floor (the party arrives on [1][10; 10] of a tower) drops onto the block under it.
    [Fact]
    public void OpenTrapDoorDropsThePartyWithImpactDamage()
    {
        Register(Tower, "tower_top", 1);
        // Set directly rather than through Start, and limited to Tower: a landing block on floor 0
        // lies under the open trap door on floor 1.
        Scenes.LevelExtras = (level, root) =>
        {
            if (level != Tower)
                return;
            Scenes.Block(root, 0, 10, 11);
            var trapdoor = Put<TrapDoor>(root, 1, 10, 11);
            trapdoor.Type = EnvironmentItem.ItemType.Floor;
            trapdoor.DamageOnImpact = 3;
            trapdoor.IsOpenOrMoved = true;
        };
        // StartLevel(Tower) enters at the point Register gave, [10; 10] on floor 1.
        var hero = Scenes.StartLevel(Tower);
        hero.PersistentData.Health = 20;
        // Falling costs DamageOnImpact: 20 - 3 = 17.
        Key(KeyCode.W, 90);
        Assert.Equal(0, Group.FloorNumber);
        Assert.Equal(new Vector2(10, 11), Square);
        Assert.Equal(17, hero.GetHealth());
        Assert.False(Group.DisableUserInput);
    }

    [Fact]
    public void TombIsPushedUntilSomethingStopsIt()
    {
        MovableTomb tomb = null;
        Start(root =>
        {
            // Block [10; 12] gives the tomb room for one push; there is no block past it.
            Scenes.Block(root, 0, 10, 12);
            tomb = Put<MovableTomb>(root, 0, 10, 11);
            tomb.Type = EnvironmentItem.ItemType.ItemOnFloor;
        });
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(10, 11), Square);
        Assert.Equal(Level.GetBlockByAnchor(0, 10, 12), Level.GetBlockByCoordinates(tomb.transform.position));
        // With no block at [10; 13], the tomb cannot move again, so the party stays where it is.
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(10, 11), Square);
        Assert.Equal(Level.GetBlockByAnchor(0, 10, 12), Level.GetBlockByCoordinates(tomb.transform.position));
    }

    // A stream on the party's square turns any step into the stream's flow; where it flows nowhere, the step bounces back.
    [Fact]
    public void DirectionalStreamCarriesTheParty()
    {
        Start(root =>
        {
            // Both streams are turned 90°, so they flow east.
            Put<DirectionalStream>(root, 0, 10, 10).transform.rotation = Quaternion.Euler(0, 90, 0);
            Put<DirectionalStream>(root, 0, 11, 10).transform.rotation = Quaternion.Euler(0, 90, 0);
        });
        // W on [10; 10] is carried east to [11; 10]. A there is carried east too, toward [12; 10],
        // where no block lies, so the party bounces back.
        Key(KeyCode.W);
        Assert.Equal(new Vector2(11, 10), Square);
        Key(KeyCode.A);
        Assert.Equal(new Vector2(11, 10), Square);
    }

    // A tree the party walks into falls over the chasm ahead and becomes its bridge.
    [Fact]
    public void FallingTreeFallsWhenWalkedInto()
    {
        FallingTree tree = null;
        Start(root =>
        {
            tree = Put<FallingTree>(root, 0, 10, 11);
            tree.Type = EnvironmentItem.ItemType.ItemOnFloor;
            // The Fall clip is added empty so the tree has an animation to play.
            var animation = tree.gameObject.AddComponent<Animation>();
            animation.AddClip(new AnimationClip { name = "Fall" }, "Fall");
        });
        // The first W knocks the tree over but leaves the party in place; the second W crosses.
        Key(KeyCode.W, 60);
        Assert.True(tree.IsOpenOrMoved);
        Assert.Equal(new Vector2(10, 10), Square);
        Key(KeyCode.W);
        Assert.Equal(new Vector2(10, 11), Square);
    }

    // The first step into the swamp sinks the party to the waist; the next one through it swallows the party, hurt, to the swamp's exit.
    [Fact]
    public void SwampSinksThenSwallowsTheParty()
    {
        var hero = Start(root =>
        {
            var exit = Put<PlayerPoint>(root, 0, 11, 9);
            // Both swamp squares share one exit, [11; 9], and 2 damage.
            foreach (var z in new[] { 11, 12 })
            {
                var swamp = Put<Swamp>(root, 0, 10, z);
                swamp.Type = EnvironmentItem.ItemType.Floor;
                swamp.Target = exit;
                swamp.DamageOnImpact = 2;
                swamp.IsOpenOrMoved = true;
            }
        });
        hero.PersistentData.Health = 20;
        // The first step half-drowns the party without damage. The second step, onto [10; 12],
        // sends the party to the exit with 20 - 2 = 18 health and clears HalfDrowned.
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(10, 11), Square);
        Assert.True(hero.PersistentData.HalfDrowned);
        Assert.Equal(20, hero.GetHealth());
        Key(KeyCode.W, 90);
        Assert.Equal(new Vector2(11, 9), Square);
        Assert.Equal(18, hero.GetHealth());
        Assert.False(hero.PersistentData.HalfDrowned);
    }

    // A tap as the player makes it: the pointer over the world behind the HUD, pressed at the object's screen position.
    static void Tap(Component item, int frames = 60)
    {
        var point = Program.ScreenPoint(item.gameObject);
        // Pointer enter on the HUD background comes first, then the mouse click at the object's
        // screen point.
        ExecuteEvents.Execute(GameObject.Find("HudCanvas/Background"), new PointerEventData(EventSystem.current) { position = point }, ExecuteEvents.pointerEnterHandler);
        EngineHost.ClickMouse(point);
        EngineHost.Frames(frames);
    }

    // The liana over the chasm ahead swings the party from its near side to its far side.
    [Fact]
    public void LianaSwingsThePartyAcross()
    {
        Liana liana = null;
        Start(root =>
        {
            // [10; 12] is the far side; the liana, its collider, its Way1 and Way2 clips and its
            // Cam_point child sit on [10; 11].
            Scenes.Block(root, 0, 10, 12);
            liana = Put<Liana>(root, 0, 10, 11);
            liana.transform.rotation = Quaternion.Euler(0, 90, 0);
            var box = liana.gameObject.AddComponent<BoxCollider>();
            box.center = Vector3.up;
            var animation = liana.gameObject.AddComponent<Animation>();
            foreach (var way in new[] { "Way1", "Way2" })
                animation.AddClip(new AnimationClip { name = way }, way);
            new GameObject("Cam_point").transform.SetParent(liana.transform, false);
        });
        // One tap swings the party to [10; 12] and gives input back.
        Tap(liana, 90);
        Assert.Equal(new Vector2(10, 12), Square);
        Assert.False(Group.DisableUserInput);
    }

    // A flowing waterfall washes the party onto its left bank; from there a step into it crosses to its right bank.
    [Fact]
    public void WaterfallWashesThePartyAside()
    {
        Start(root =>
        {
            // Banks lie on both sides of the waterfall square [10; 11].
            Scenes.Block(root, 0, 9, 11);
            Scenes.Block(root, 0, 11, 11);
            var waterfall = Put<Waterfall>(root, 0, 10, 11);
            waterfall.Type = EnvironmentItem.ItemType.Floor;
            waterfall.IsOpenOrMoved = true;
        });
        // W washes the party to [9; 11]. D, while facing north there, steps east into the
        // waterfall and crosses to [11; 11].
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(9, 11), Square);
        Key(KeyCode.D, 60);
        Assert.Equal(new Vector2(11, 11), Square);
        Assert.False(Group.DisableUserInput);
    }

    // A working rocket jump throws the party up to its target on the floor above.
    [Fact]
    public void RocketJumpThrowsThePartyUp()
    {
        Start(root =>
        {
            var jump = Put<RocketJump>(root, 0, 10, 11);
            jump.Type = EnvironmentItem.ItemType.Floor;
            jump.Target = Put<PlayerPoint>(root, 1, 10, 11);
            jump.IsOpenOrMoved = true;
        });
        // W onto [10; 11] throws the party to the same square on floor 1.
        Key(KeyCode.W, 90);
        Assert.Equal(1, Group.FloorNumber);
        Assert.Equal(new Vector2(10, 11), Square);
        Assert.False(Group.DisableUserInput);
    }

    // A remote teleport is no floor trap: stepped on it does nothing; as the wall ahead it takes the party, blind and still, to its target.
    [Fact]
    public void RemoteTeleportTakesThePartyFromTheWallAhead()
    {
        Start(root =>
        {
            Scenes.Block(root, 0, 10, 12);
            // Two remote teleports share [10; 11]: a floor one aimed at [11; 9], and a wall one,
            // turned 90° and not walk-through, aimed at [9; 9].
            var floor = Put<RemoteTeleport>(root, 0, 10, 11);
            floor.Type = EnvironmentItem.ItemType.Floor;
            floor.Target = Put<PlayerPoint>(root, 0, 11, 9);
            var wall = Put<RemoteTeleport>(root, 0, 10, 11);
            wall.Type = EnvironmentItem.ItemType.Wall;
            wall.WalkThrough = false;
            wall.transform.rotation = Quaternion.Euler(0, 90, 0);
            wall.Target = Put<PlayerPoint>(root, 0, 9, 9);
        });
        // The party ends on [10; 11] because the floor teleport does nothing. The next W faces the
        // wall teleport; input stays disabled during the trip and is back 60 frames later at [9;
        // 9].
        Key(KeyCode.W, 60);
        Assert.Equal(new Vector2(10, 11), Square);
        Key(KeyCode.W, 5);
        Assert.True(Group.DisableUserInput);
        EngineHost.Frames(60);
        Assert.Equal(new Vector2(9, 9), Square);
        Assert.False(Group.DisableUserInput);
    }

    // Water streams flow only under water, each way its switcher turned them.
    [Fact]
    public void WaterStreamCarriesThePartyUnderWater()
    {
        WaterStream stream = null;
        Start(root =>
        {
            stream = Put<WaterStream>(root, 0, 10, 10);
            stream.transform.rotation = Quaternion.Euler(0, 90, 0);
        });
        // With no underwater EnvironmentDamage, the stream is ignored and W goes north.
        Key(KeyCode.W);
        Assert.Equal(new Vector2(10, 11), Square);
        Key(KeyCode.S);
        // Once an underwater EnvironmentDamage exists and the stream is reversed, W on [10; 10] is
        // carried west to [9; 10].
        new GameObject("Water").AddComponent<EnvironmentDamage>().IsUnderwater = true;
        stream.Reversed = true;
        Key(KeyCode.W);
        Assert.Equal(new Vector2(9, 10), Square);
    }

    // A lever on the wall ahead of the party's square [floor][10; 10], its down events as the inspector lists them.
    static Lever PutLever(Transform root, int floor, params InteractionEvent[] down)
    {
        var lever = Put<Lever>(root, floor, 10, 10);
        lever.transform.localPosition = new Vector3(-0.6f, 0, 1.2f);
        var box = lever.gameObject.AddComponent<BoxCollider>();
        box.center = Vector3.up;
        box.size = Vector3.one * 0.5f;
        lever.LeverDownEvents.AddRange(down);
        return lever;
    }

    static Elevator PutElevator(Transform root, int floor)
    {
        var elevator = Put<Elevator>(root, floor, 10, 10);
        elevator.Type = EnvironmentItem.ItemType.Floor;
        // An Animation component and empty clips give the elevator animations to play when it
        // leaves or returns.
        elevator.gameObject.AddComponent<Animation>();
        elevator.LeavingAnimation = new AnimationEntry { Clip = new AnimationClip() };
        elevator.ReturningAnimation = new AnimationEntry { Clip = new AnimationClip() };
        return elevator;
    }

    // The lever below sends the elevator up with the party; the lever above calls it back down with them.
    [Fact]
    public void ElevatorCarriesThePartyUpAndBack()
    {
        Lever down = null, up = null;
        Start(root =>
        {
            var lower = PutElevator(root, 0);
            var upper = PutElevator(root, 1);
            lower.LinkedElevator = upper;
            upper.LinkedElevator = lower;
            // Both levers target the lower elevator: the one below sends it up with OpenOrMove,
            // and the one above brings it back with CloseOrReturn.
            down = PutLever(root, 0, new InteractionEvent { Target = lower, Action = InteractionEvent.EventAction.OpenOrMove });
            up = PutLever(root, 1, new InteractionEvent { Target = lower, Action = InteractionEvent.EventAction.CloseOrReturn });
        });
        // Each ride gets 120 frames, and each tap lands the party on [10; 10] of the other floor.
        Tap(down, 120);
        Assert.Equal(1, Group.FloorNumber);
        Assert.Equal(new Vector2(10, 10), Square);
        Tap(up, 120);
        Assert.Equal(0, Group.FloorNumber);
        Assert.False(Group.DisableUserInput);
    }

    // The dragon lies at the chasm's edge [10; 11..12]: the party boards it, flies one square, lands by the far bank and steps off.
    [Fact]
    public void DragonFliesThePartyOverTheChasm()
    {
        DragonTransport dragon = null;
        Start(root =>
        {
            foreach (var (x, z) in new[] { (10, 11), (10, 12), (9, 12), (11, 12) })
                Scenes.Block(root, 0, x, z).GetComponent<BuildingBlock>().IsAbbys = true;
            Scenes.Block(root, 0, 10, 13);
            dragon = Put<DragonTransport>(root, 0, 10, 10);
            dragon.PersistentDragonExtras = new DragonTransport.PersistentDragonTransportExtras();
            // The dragon sits half a square north within [10; 10].
            dragon.transform.localPosition = new Vector3(0, 0, LevelData.SquareSize / 2);
        });
        // W boards the dragon and flies to [10; 11]. The party then faces 90°, which Turn Left
        // brings back to 0°, north.
        Key(KeyCode.W, 60);
        Assert.Equal(DragonTransport.State.Flying, dragon.DragonState);
        Assert.Equal(new Vector2(10, 11), Square);
        Button("Turn Left");
        Assert.Equal(0f, Group.transform.eulerAngles.y, 1);
        Key(KeyCode.W, 60);
        Assert.Equal(DragonTransport.State.Landed, dragon.DragonState);
        // The second W lands the dragon; the third steps the party off onto [10; 13].
        Key(KeyCode.W, 60);
        Assert.Equal(DragonTransport.State.Unboarded, dragon.DragonState);
        Assert.Equal(new Vector2(10, 13), Square);
    }

    // The lever lowers the drawbridge over the chasm square [10; 11]: its trap door closes and the way north opens.
    [Fact]
    public void DrawBridgeLoweredByItsLeverIsCrossed()
    {
        DrawBridge bridge = null; TrapDoor chasm = null; Lever lever = null;
        Start(root =>
        {
            Scenes.Block(root, 0, 10, 12);
            chasm = Put<TrapDoor>(root, 0, 10, 11);
            chasm.Type = EnvironmentItem.ItemType.Floor;
            chasm.IsOpenOrMoved = true;
            bridge = Put<DrawBridge>(root, 0, 10, 11);
            bridge.Type = EnvironmentItem.ItemType.Door;
            bridge.WalkThrough = false;
            // The bridge is a closed door on [10; 11], turned 90°, over the open trap door; the
            // lever toggles it.
            bridge.transform.rotation = Quaternion.Euler(0, 90, 0);
            bridge.gameObject.AddComponent<Animation>();
            bridge.OpenAnimation = new AnimationEntry { Clip = new AnimationClip() };
            bridge.CloseAnimation = new AnimationEntry();
            lever = PutLever(root, 0, new InteractionEvent { Target = bridge, Action = InteractionEvent.EventAction.Toggle });
        });
        // Lowering the bridge closes the trap door, and two presses of W cross [10; 11] to [10;
        // 12].
        Tap(lever, 90);
        Assert.False(chasm.IsOpenOrMoved);
        Key(KeyCode.W);
        Key(KeyCode.W);
        Assert.Equal(new Vector2(10, 12), Square);
    }

    [Fact]
    public void WorldTravelIsRefusedWhileThePartyIsSplit()
    {
        Register(Town, "town_from_crypt", 0);
        var hero = Start(root => { if (root.name == Scenes.Crypt) { var exit = Put<Teleport>(root, 0, 10, 10); exit.Type = EnvironmentItem.ItemType.Wall; exit.ExitData = ToTown; } });
        Recruit("player_female_lucias");
        EngineHost.SetButton("Split Group Modifier", true);
        Key(KeyCode.D, 5);
        EngineHost.SetButton("Split Group Modifier", false);
        Level.WorldMapUnlocked = true;
        GlobalData.Instance.AvailableLevels.Add(Town);
        Button("Map");
        Click("Switch");
        // With the party split, dropping on the Town sector shows the regroup toast and starts no
        // transfer.
        Drop(Level.Map.WorldCanvas.Find(Town).GetComponent<MapWorldSector>().ChildButton.gameObject, 1);
        Assert.Equal(RowText("map_regroup"), Level.ToastText.text);
        Assert.False(GlobalData.Instance.IsTransfering);
    }

    [Fact]
    public void SleepIsRefusedWithAnEnemyNearAndWhereForbidden()
    {
        Enemy beast = null;
        // A passive beast one square north is close enough to refuse sleep.
        Start(root => { beast = Scenes.Enemy<FrozenBeast>(Scenes.Block(root, 0, 10, 11), "npc_frozen_beast", 180); beast.PersistentData.Passive = true; });
        Button("Sleep", 5);
        Assert.Equal(Level.GetText("cant_sleep_enemy_nearby"), Level.ToastText.text);
        // Once hidden, the beast no longer counts; an EnvironmentDamage object that is not
        // underwater then makes the spot forbidden.
        beast.PersistentData.Hidden = true;
        new GameObject("Lava").AddComponent<EnvironmentDamage>();
        EngineHost.Frames(2);
        Button("Sleep", 5);
        Assert.Equal(Level.GetText("cant_sleep_here"), Level.ToastText.text);
        Assert.False(Level.Sleeping);
    }

    // A mobile bridge put down from the hand on the open trap door ahead closes it under the party's way.
    [Fact]
    public void MobileBridgePutOnTheChasmIsCrossed()
    {
        TrapDoor chasm = null; MobileBridge bridge = null;
        Start(root =>
        {
            Scenes.Block(root, 0, 10, 12);
            chasm = Put<TrapDoor>(root, 0, 10, 11);
            chasm.Type = EnvironmentItem.ItemType.Floor;
            chasm.IsOpenOrMoved = true;
            bridge = Put<MobileBridge>(root, 0, 9, 9);
        });
        // The bridge is put in hand and prepared for moving before the tap.
        Level.HeldItem = bridge;
        Level.Inventory.PrepareItemToMoveAround(bridge);
        EngineHost.Frames(5);
        // Tapping the Floor child of [10; 11] puts the bridge there, empties the hand and closes
        // the trap door.
        Tap(Level.GetBlockByAnchor(0, 10, 11).transform.Find("Floor"));
        Assert.Null(Level.HeldItem);
        Assert.False(chasm.IsOpenOrMoved);
        Key(KeyCode.W);
        Key(KeyCode.W);
        Assert.Equal(new Vector2(10, 12), Square);
    }
}
