/*
 * Drives the inventory, merchant and character panels through simulated pointer, key and button
 * input on a started level, then asserts on equipment, ownership, money, learned spells and stats.
 * Screen points come from the bounds Bag exposes: Cell, Stock, Body, Slot and PortraitPoint turn
 * grid or overlay positions into screen coordinates. Drag marks the pointer as off the world
 * before pressing, moving and releasing over three frames. Tap marks it as over the world before
 * clicking. Start does not clear errors, so AssertNoErrors also covers anything raised while the
 * level started; every test but the merchant test ends with it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class InventoryTests : GameTest
{
    /// <summary>
    /// Both properties read the current level again on each use.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;
    static Inventory Bag => Level.Inventory;

    // The Crypt reached by the game's start path, with the job's objects placed in it as the level scene holds them.
    static PlayerCharacter Start(System.Action<Transform> extras = null)
    {
        Scenes.LevelExtras = (level, root) => extras?.Invoke(root);
        return Scenes.StartLevel();
    }

    // An item given as the game's own spawns give one (a chest, a preset): a new instance with its own id.
    static InventoryItem Give(string path, PlayerCharacter player)
    {
        // The copy gets a fresh Guid, so several items from one prefab, such as the six breads
        // below, have distinct ids.
        var item = Object.Instantiate(Resources.Load<InventoryItem>(path));
        item.UniqueObjectId = System.Guid.NewGuid().ToString();
        Bag.GiveItemToPlayer(item, player);
        return item;
    }

    // A drag as Inventory.ManualUpdate reads it: pressed on one point, moved past the threshold, released on the other.
    static void Drag(Vector2 from, Vector2 to)
    {
        // The pointer is first marked as leaving the world, so the press counts as a press on the
        // HUD.
        Hover(false, from);
        EngineHost.SetMouse(from, true);
        // One frame each for press, move and release; the move to the second point is what makes
        // the release a drop rather than a tap.
        EngineHost.Frame();
        EngineHost.SetMouse(to, true);
        EngineHost.Frame();
        EngineHost.SetMouse(to, false);
        EngineHost.Frame();
    }

    static Vector2 Cell(int x, int y)
    {
        var bounds = Bag.InventoryBounds;
        // The grid is 6 by 6, and y counts down from the top edge because screen y grows upward.
        // With x 100 and width 600, Cell(2, 0) has x = 100 + 100 * 2.5 = 350.
        return new Vector2(bounds.x + bounds.width / 6 * (x + 0.5f), bounds.yMax - bounds.height / 6 * (y + 0.5f));
    }

    // A merchant's stock cell on the overlay: its two columns under two rows kept for the portrait.
    static Vector2 Stock(int x, int y)
    {
        Rect overlay = Bag.OverlayBounds, bounds = Bag.InventoryBounds;
        float width = bounds.width / 6, height = bounds.height / 6;
        // Columns start 7.5% into the overlay and alternate with x % 2. Adding 2.5 to y skips the
        // two portrait rows and centres the point, so Stock(0, 1) lies 3.5 cell heights below the
        // overlay's top.
        return new Vector2(overlay.x + overlay.width * 0.075f + width * (x % 2 + 0.5f), overlay.yMax - height * (y + 2.5f));
    }

    static void Click(string path)
    {
        // The frame after the click lets the UI apply it before the next lookup.
        Program.Click(GameObject.Find(path));
        EngineHost.Frame();
    }

    // The character drawn on the overlay: its left half takes a one-handed item into the right hand.
    static Vector2 Body(bool rightHand = false)
    {
        var overlay = Bag.OverlayBounds;
        // The point is halfway down the overlay, at 0.6 of its width by default or 0.3 of its
        // width for the right hand.
        return new Vector2(overlay.x + overlay.width * (rightHand ? 0.3f : 0.6f), overlay.y + overlay.height / 2);
    }

    // An equipment slot on the character, placed as FixPositions places it (fractions of the character area from its top left).
    static Vector2 Slot(float x, float y)
    {
        Rect overlay = Bag.OverlayBounds, bounds = Bag.InventoryBounds;
        // Adding half a cell (width / 12, height / 12) moves the slot's corner to its centre.
        // Slot(0.2775, 0.395) lands about 0.269 of the overlay width from the left and 0.428 of
        // its height from the top, where the armor slot is.
        return new Vector2(overlay.x + overlay.width * (0.055f + 0.77f * x) + bounds.width / 12, overlay.yMax - overlay.height * (0.065f + 0.92f * y) + bounds.height / 12);
    }

    // A portrait on the inventory's left strip, as GetPortraitByCoordinates counts them.
    static Vector2 PortraitPoint(PlayerCharacter player)
    {
        var content = Bag.ContentBounds;
        // ContentBounds.yMin counts from the top, hence Screen.height minus it. Portraits split
        // the content height in sevenths, so index 1 is centred 1.5 sevenths down.
        return new Vector2((content.xMin + Bag.InventoryBounds.xMin) / 2, Screen.height - content.yMin - content.height * (player.PersistentData.PortraitIndex + 0.5f) / 7);
    }

    // The pointer entering or leaving the world behind the HUD (GroupControls.IsMouseOverHUD).
    static void Hover(bool world, Vector2 point)
    {
        // Pointer enter on HudCanvas/Background marks the pointer as over the world; pointer exit
        // marks it as over the HUD.
        var data = new PointerEventData(EventSystem.current) { position = point };
        var background = GameObject.Find("HudCanvas/Background");
        if (world)
            ExecuteEvents.Execute(background, data, ExecuteEvents.pointerEnterHandler);
        else
            ExecuteEvents.Execute(background, data, ExecuteEvents.pointerExitHandler);
    }

    // A tap on the world (a press and its release the frame after), then frames for what it starts.
    static void Tap(Vector3 point, int frames = 30)
    {
        Hover(true, point);
        EngineHost.ClickMouse(point);
        EngineHost.Frames(frames);
    }

    // A tap on the portrait as its pointer events reach the HUD.
    static void Portrait(PlayerCharacter player)
    {
        // Down and up in the same frame make a short tap. LongPress puts 20 frames between the
        // two.
        player.Hud.SendMessage("PointerDown");
        player.Hud.SendMessage("PointerUp");
    }

    /// <summary>
    /// On failure the message lists at most the first three errors.
    /// </summary>
    static void AssertNoErrors() => Assert.True(EngineHost.Errors.Count == 0, string.Join("\n", EngineHost.Errors.Take(3)));

    [Fact]
    public void KeyOpensTheInventoryWithTheModelThatTurnsAndThePortraitClosesIt()
    {
        var player = Start();
        Assert.False(Bag.gameObject.activeSelf);
        // The Inventory button opens the bag for the active player, who becomes the character the
        // overlay turns.
        EngineHost.PressButton("Inventory");
        EngineHost.Frames(2);
        Assert.True(Level.InventoryShown);
        Assert.Same(player, Bag.MovedCharacter);
        var angle = player.transform.localRotation.eulerAngles.y;
        // Holding Turn Left for two frames turns the model by 10 degrees, checked to two decimal
        // places, and a tap on the portrait then closes the inventory.
        EngineHost.SetButton("Turn Left", true);
        EngineHost.Frames(2);
        EngineHost.SetButton("Turn Left", false);
        Assert.Equal(angle + 10, player.transform.localRotation.eulerAngles.y, 2);
        Portrait(player);
        Assert.False(Level.InventoryShown);
        Assert.Null(Bag.MovedCharacter);
        AssertNoErrors();
    }

    [Fact]
    public void DragsEquipArmourAndBagHoldWeaponsAndMoveAndSwapItems()
    {
        Start();
        var mage = Recruit("player_female_lucias");
        var armor = Give("item_leather_armor", mage);
        var backpack = Give("item_backpack", mage);
        var sword = Give("item_sword", mage);
        var shield = Give("item_shield", mage);
        // After two taps on the mage's portrait the inventory is open with the mage active. The
        // four items fill cells (0,0) to (3,0) in the order they were given.
        Portrait(mage);
        Portrait(mage);
        Assert.True(Level.InventoryShown);
        Assert.Same(mage, Level.ActivePlayer);

        var defense = mage.GetMaxPhysicalDefense();
        // Armor adds 4 defense and the backpack raises the bag to 18 cells. The sword dropped on
        // the right half of the body goes to the right hand; the shield on the left half goes to
        // the left hand.
        Drag(Cell(0, 0), Body());
        Assert.True(armor.PersistentData.Equipped);
        Assert.Contains(armor, mage.EquippedItems);
        Assert.Equal(defense + 4, mage.GetMaxPhysicalDefense());
        Drag(Cell(1, 0), Body());
        Assert.Contains(backpack, mage.EquippedItems);
        Assert.Equal(18, Bag.GetSizeForPlayer(mage));
        Drag(Cell(2, 0), Body(true));
        Drag(Cell(3, 0), Body());
        Assert.Equal(LevelData.Hand.Right, sword.PersistentData.InHand);
        Assert.Equal(LevelData.Hand.Left, shield.PersistentData.InHand);
        Assert.Same(sword, mage.GetPrimaryWeapon());

        // The halberd fills the cell freed by the armor and is refused, so it stays on (0,0).
        var halberd = Give("item_halberd", mage);
        Drag(Cell(0, 0), Body());
        Assert.False(halberd.PersistentData.Equipped);
        Assert.Same(halberd, Bag.GetItemByCell(0, 0));
        Drag(Cell(0, 0), Cell(0, 0)); // a tap selects it: its info says why it is refused
        Assert.Equal("Attack: 5-9 (Strength: 12)", GameObject.Find("InfoPanel/Characteristics").GetComponent<Text>().text);
        // The toggle hides the worn armor's icon and keeps the backpack's icon; the second click
        // restores both.
        Click("CharacterOverlay/ToggleOverlaysButton");
        Assert.False(armor.InventoryIconInstance.gameObject.activeSelf);
        Assert.True(backpack.InventoryIconInstance.gameObject.activeSelf);
        Click("CharacterOverlay/ToggleOverlaysButton");
        defense = mage.GetMaxPhysicalDefense();
        // Dragging from the armor's slot to an empty cell unequips it and removes the same 4
        // defense.
        Drag(Slot(0.2775f, 0.395f), Cell(5, 2));
        Assert.False(armor.PersistentData.Equipped);
        Assert.Same(armor, Bag.GetItemByCell(5, 2));
        Assert.Equal(defense - 4, mage.GetMaxPhysicalDefense());

        // The bread takes the free cell (1,0) and is moved to (4,2). Dropping the halberd on it
        // swaps the two items.
        var bread = Give("item_bread", mage);
        Drag(Cell(1, 0), Cell(4, 2));
        Assert.Same(bread, Bag.GetItemByCell(4, 2));
        Drag(Cell(0, 0), Cell(4, 2));
        Assert.Same(halberd, Bag.GetItemByCell(4, 2));
        Assert.Same(bread, Bag.GetItemByCell(0, 0));
        AssertNoErrors();
    }

    [Fact]
    public void EatingDrinkingAndAnAntidoteRestoreTheEatersStatsAndCureThePoisonAndTheSerumTheWerewolf()
    {
        var player = Start();
        // Low satiation and health, plus the illness and werewolf buffs, make each item's effect
        // visible. The items sit in cells (0,0) to (3,0), and each is used up, so later cells keep
        // their places.
        player.PersistentData.Satiation = 5;
        player.PersistentData.Health = 5;
        var illness = new GameObject("buff_magical_illness").AddComponent<MagicalIllnessBuff>();
        illness.AssignedTarget = player;
        var werewolf = new GameObject("buff_werewolf").AddComponent<WerewolfBuff>();
        werewolf.AssignedTarget = player;
        var bread = Give("item_bread", player);
        Give("item_healing_potion", player);
        Give("item_antidote", player);
        Give("item_werewolf_serum", player);
        Portrait(player);
        Drag(Cell(0, 0), Body());
        // Bread brings satiation from 5 to 35 and the potion brings health from 5 to 25. The
        // antidote removes the illness after a frame but leaves the werewolf, which only the serum
        // ends.
        Assert.Equal(35, player.GetSatiation());
        Assert.False(bread);
        Drag(Cell(1, 0), Body());
        Assert.Equal(25, player.GetHealth());
        Drag(Cell(2, 0), Body());
        EngineHost.Frame();
        Assert.False(illness);
        Assert.True(player.IsWerewolf());
        Drag(Cell(3, 0), Body());
        EngineHost.Frame();
        Assert.False(player.IsWerewolf());
        Assert.Empty(Bag.GetItemsForOwner(player.UniqueObjectId));
        AssertNoErrors();
    }

    [Fact]
    public void ARuneTeachesItsSpellAndIsUsedUp()
    {
        var player = Start();
        var rune = Give("item_rune_ignition", player);
        Portrait(player);
        // Using the rune adds fire_ignition to the learned spells, shows its name in the toast and
        // destroys the rune.
        Assert.DoesNotContain("fire_ignition", Level.LearnedSpells);
        Drag(Cell(0, 0), Body());
        Assert.Contains("fire_ignition", Level.LearnedSpells);
        Assert.Contains(RowText("fire_ignition"), Level.ToastText.text);
        Assert.False(rune);
        AssertNoErrors();
    }

    [Fact]
    public void TheSlaverHornSummonsAMinionAtTheCallPointsSpawnPoints()
    {
        var player = Start(root =>
        {
            // The spawn point is on [0][11; 11] and the call point on the party's own square.
            // After the horn is used and 40 frames pass, exactly one dog must stand on block [11;
            // 11].
            var spawn = new GameObject("spawn").AddComponent<SpawnPoint>();
            spawn.transform.SetParent(Scenes.Block(root, 0, 11, 11), false);
            var call = new GameObject("call_point").AddComponent<CallPoint>();
            call.transform.SetParent(Scenes.Block(root, 0, 10, 10), false);
            call.AssignedSpawnPoints.Add(spawn);
        });
        var horn = Give("item_slaver_horn", player);
        Portrait(player);
        Drag(Cell(0, 0), Body());
        Assert.False(Level.InventoryShown);
        EngineHost.Frames(40);
        var dog = Assert.Single(Level.Enemies);
        Assert.Equal("npc_dog", dog.PersistentData.PrefabPath);
        Assert.Same(Level.GetBlockByCoordinates(new Vector3(11.5f, 0, 11.5f) * LevelData.SquareSize), Level.GetBlockByCoordinates(dog.transform.position));
        // The horn is not used up and stays with its owner.
        Assert.True(horn);
        Assert.Equal(player.UniqueObjectId, horn.PersistentData.OwnerId);
        AssertNoErrors();
    }

    [Fact]
    public void AnItemGoesToAMemberOnTheSameSquareByItsPortraitOrFromTheHand()
    {
        var player = Start();
        var mage = Recruit("player_female_lucias");
        var bread = Give("item_bread", player);
        var sword = Give("item_sword", player);
        Portrait(player);
        // Dropping the bread on another member's portrait hands it over, placed in that member's
        // cell (0,0).
        Drag(Cell(0, 0), PortraitPoint(mage));
        Assert.Equal(mage.UniqueObjectId, bread.PersistentData.OwnerId);
        Assert.Equal(new[] { 0, 0 }, new[] { bread.PersistentData.InventoryX, bread.PersistentData.InventoryY });

        // Dropping on the owner's own portrait takes the sword into the hand and closes the bag. A
        // tap on the mage's portrait then gives it to the mage.
        Drag(Cell(1, 0), PortraitPoint(player));
        Assert.Same(sword, Level.HeldItem);
        Assert.False(Level.InventoryShown);
        Portrait(mage);
        EngineHost.Frames(60);
        Assert.Null(Level.HeldItem);
        Assert.Equal(mage.UniqueObjectId, sword.PersistentData.OwnerId);
        Assert.Same(sword, Bag.GetPlayerItemIfAvailable(mage, "item_sword"));
        AssertNoErrors();
    }

    [Fact]
    public void ItemsArePickedUpHeldPutDownAndThrownInTheWorld()
    {
        InventoryItem sword = null;
        var player = Start(root =>
        {
            // Blocks [0][10; 12] to [0][10; 15] are built so that a thrown item has floor to land
            // on; the sword lies on [0][10; 11].
            for (var z = 12; z <= 15; z++)
                Scenes.Block(root, 0, 10, z);
            sword = Object.Instantiate(Resources.Load<InventoryItem>("item_sword"));
            sword.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
        });
        Tap(Program.ScreenPoint(sword.gameObject));
        Assert.Equal(player.UniqueObjectId, sword.PersistentData.OwnerId);
        Assert.Same(sword, Bag.GetItemByCell(0, 0));

        Portrait(player);
        // Holding the item removes its owner. Tapping the floor of [0][10; 11] puts it down on
        // that square.
        Drag(Cell(0, 0), PortraitPoint(player));
        Assert.Same(sword, Level.HeldItem);
        Assert.Null(sword.PersistentData.OwnerId);
        Tap(Program.ScreenPoint(Level.GetBlockByCoordinates(new Vector3(10.5f, 0, 11.5f) * LevelData.SquareSize).transform.Find("Floor").gameObject));
        Assert.Null(Level.HeldItem);
        Assert.Equal(11, Level.GetBlockByCoordinates(sword.TargetTransform.position).GridZ);

        Tap(Program.ScreenPoint(sword.gameObject));
        Portrait(player);
        Drag(Cell(0, 0), PortraitPoint(player));
        // A tap high in the middle of the screen throws the held item. It must land ownerless on
        // block z 14.
        Tap(new Vector3(Screen.width / 2f, Screen.height * 0.8f));
        Assert.Null(Level.HeldItem);
        Assert.Null(sword.PersistentData.OwnerId);
        Assert.Equal(14, Level.GetBlockByCoordinates(sword.TargetTransform.position).GridZ);
        AssertNoErrors();
    }

    [Fact]
    public void AFullInventoryDropsTheItemAndAHeldItemFixesTheSignItIsUsedOn()
    {
        BrokenSign sign = null;
        var player = Start(root =>
        {
            var body = new GameObject("broken_sign");
            body.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
            // The collider is raised one unit and the board starts hidden; the sign accepts only
            // item_sign_board.
            body.AddComponent<BoxCollider>().center = Vector3.up;
            var board = new GameObject("board");
            board.transform.SetParent(body.transform, false);
            board.SetActive(false);
            sign = body.AddComponent<BrokenSign>();
            sign.InnerMesh = board;
            sign.RequiredItem = Resources.Load<InventoryItem>("item_sign_board");
        });
        // The plank and five breads fill the six cells of a bag without a backpack. The seventh
        // item is dropped with no owner and a toast, and within 30 frames it lies on the party's
        // square.
        var plank = Give("item_sign_board", player);
        for (var i = 0; i < 5; i++)
            Give("item_bread", player);
        var dropped = Give("item_bread", player);
        Assert.Null(dropped.PersistentData.OwnerId);
        Assert.Equal(Level.GetText("inventory_full"), Level.ToastText.text);
        EngineHost.Frames(30);
        Assert.Same(Level.GetBlockByCoordinates(player.GetRealPosition()), Level.GetBlockByCoordinates(dropped.transform.position));

        Portrait(player);
        // The plank is taken into the hand, and tapping the sign with it opens the sign, shows the
        // board and uses up the plank.
        Drag(Cell(0, 0), PortraitPoint(player));
        Assert.Same(plank, Level.HeldItem);
        Tap(Program.ScreenPoint(sign.gameObject));
        Assert.True(sign.IsOpenOrMoved);
        Assert.True(sign.InnerMesh.activeSelf);
        Assert.False(plank);
        AssertNoErrors();
    }

    /// <summary>
    /// Nine goods, which make two stock pages, as the page counter checks.
    /// </summary>
    static readonly string[] Goods = { "item_sword", "item_bread", "item_shield", "item_halberd", "item_leather_armor", "item_backpack",
        "item_healing_potion", "item_antidote", "item_rune_ignition" };

    static Merchant PlaceMerchant(Transform root)
    {
        var body = new GameObject("npc_merchant");
        body.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
        // Turned 180 degrees, the merchant faces the party from [0][10; 11].
        body.transform.rotation = Quaternion.Euler(0, 180, 0);
        body.AddComponent<BoxCollider>().center = Vector3.up;
        var merchant = body.AddComponent<Merchant>();
        merchant.UniqueObjectId = "crypt_merchant";
        merchant.Charisma = 10;
        foreach (var path in Goods)
            merchant.Goods.Add(new Merchant.MerchantItem { ItemPrefab = Resources.Load<InventoryItem>(path), AlwaysInStock = true, MaximumAmount = path == "item_bread" ? 4 : -1 });
        return merchant;
    }

    [Fact]
    public void AMerchantSellsAndBuysAtCharismaPricesWithConfirmationAndPagesAndKeepsItsStock()
    {
        Merchant merchant = null;
        var player = Start(root =>
        {
            Seed(); // the bread's stock, rolled as the merchant wakes: two for the two purchases
            merchant = PlaceMerchant(root);
        });
        player.PersistentData.Charisma = 10;
        // Charisma and money are set so that the expected prices in the comments below hold.
        Level.Money = 60;
        Tap(Program.ScreenPoint(merchant.gameObject));
        Assert.True(Level.InventoryShown);
        Assert.Equal(Inventory.InventoryMode.Merchant, Bag.Mode);
        Assert.Equal("1/2", GameObject.Find("MerchantOverlay/PageNumber").GetComponent<Text>().text);
        Click("MerchantOverlay/NextPage");
        Assert.Equal("2/2", GameObject.Find("MerchantOverlay/PageNumber").GetComponent<Text>().text);
        Click("MerchantOverlay/PrevPage");
        Assert.Equal("1/2", GameObject.Find("MerchantOverlay/PageNumber").GetComponent<Text>().text);

        // A purchase first asks for confirmation. The sword costs 50, leaving 10 of the 60.
        Drag(Stock(0, 0), Cell(0, 0));
        Assert.NotNull(Level.ActiveMessageBox);
        Click("MessageBox/Yes");
        Assert.Equal(10, Level.Money); // 30 * (1 + 2 * (10 / 10 - 0.5) / 1.5)
        var sword = Bag.GetPlayerItemIfAvailable(player, "item_sword");
        Assert.NotNull(sword);

        // With 10 left, a second sword gets only an OK box, and money and the sword count stay
        // unchanged.
        Drag(Stock(0, 0), Cell(1, 0));
        Assert.Equal(MessageBoxButtons.OK, Level.ActiveMessageBox.Buttons);
        Click("MessageBox/OK");
        Assert.Equal(10, Level.Money);
        Assert.Single(Bag.GetPlayerItemsIfAvailable(player, "item_sword"));

        // The bread costs 3 and lowers the merchant's stock by one; money goes from 10 to 7.
        var bread = merchant.FindStockItem(Resources.Load<InventoryItem>("item_bread"), false, true);
        var stock = bread.PersistentData.Amount;
        Drag(Stock(0, 1), Cell(1, 0));
        Click("MessageBox/Yes");
        Assert.Equal(stock - 1, bread.PersistentData.Amount);
        Assert.Equal(7, Level.Money);

        // Selling the sword back adds 17 (16.67 rounded), so money goes from 7 to 24, and the
        // sword is destroyed.
        Drag(Cell(0, 0), Stock(1, 1));
        Click("MessageBox/Yes");
        Assert.Equal(24, Level.Money); // 30 * (1/3 + 4 * (10 / 10 - 0.5) / 9)
        Assert.False(sword);
        Assert.Null(Bag.GetPlayerItemIfAvailable(player, "item_sword"));
        AssertNoErrors();

        // After a quick save, one more bread lowers the stock to stock - 2. A quick load must
        // bring it back to stock - 1, so the stock is saved with the game. The stock item is found
        // again after loading.
        Click("CloseButton");
        EngineHost.PressButton("Quick Save");
        EngineHost.Frames(10);
        Tap(Program.ScreenPoint(merchant.gameObject));
        Drag(Stock(0, 1), Cell(2, 0));
        Click("MessageBox/Yes");
        Assert.Equal(stock - 2, bread.PersistentData.Amount);
        Click("CloseButton");
        EngineHost.PressButton("Quick Load");
        EngineHost.Frames(30);
        Assert.Equal(stock - 1, merchant.FindStockItem(Resources.Load<InventoryItem>("item_bread"), false, true).PersistentData.Amount);
    }

    // A long press on the portrait: the member's manual fight mode, its fight buttons open.
    static void LongPress(PlayerCharacter player)
    {
        // Holding the portrait for 20 frames counts as a long press and opens the member's fight
        // buttons.
        player.Hud.SendMessage("PointerDown");
        EngineHost.Frames(20);
        player.Hud.SendMessage("PointerUp");
    }

    // An attack button of the chosen kind, as its pointer events reach it.
    static void Use(string name)
    {
        // First throws if no button shows the attack, so a misspelled name fails the test. The 60
        // frames let the attack finish.
        var button = Level.AttackButtons.First(b => b.AssignedAttack && b.AssignedAttack.DisplayName == name);
        button.SendMessage("PointerDown");
        button.SendMessage("PointerUp");
        EngineHost.Frames(60);
    }

    [Fact]
    public void ClothesAndTheHeldWeaponShowOnTheModelsAndAttacksTrainTheirMastery()
    {
        WearItems villager = null;
        Start(root =>
        {
            // The villager on [0][9; 10] is built with only the skinned armor to check that
            // WearItems adds it as a named child with its material, its first child hidden.
            villager = new GameObject("npc_villager").AddComponent<WearItems>();
            villager.transform.SetParent(Scenes.Block(root, 0, 9, 10), false);
            villager.SkinnedItems = new[] { Resources.Load<GameObject>("wear_leather_armor") };
        });
        var clothes = villager.transform.Find("wear_leather_armor").GetComponent<SkinnedMeshRenderer>();
        Assert.StartsWith("wear_leather_armor", clothes.sharedMaterials[0].name);
        Assert.False(clothes.transform.GetChild(0).gameObject.activeSelf);

        var mage = Recruit("player_female_lucias", "item_sword", "item_leather_armor");
        var armor = mage.SelectEquipment(InventoryItem.Wearability.ArmorFull);
        // Armor worn by a party member gets its own skinned instance under the member's transform.
        Assert.Same(mage.transform, armor.WearableInstance.transform.parent);
        Assert.NotNull(armor.WearableInstance.GetComponent<SkinnedMeshRenderer>());
        mage.PersistentData.GatheredWeaponExperience[Attack.WeaponType.Blades] = 9;
        LongPress(mage);
        Click("Maneuver");
        var bone = Level.ManeuverAnimator.Bone;
        // While the slash plays, the sword sits under the maneuver animator's bone, and the bone
        // is empty again 60 frames later.
        var slash = Level.AttackButtons.First(b => b.AssignedAttack && b.AssignedAttack.DisplayName == "maneuver_basic_slash");
        slash.SendMessage("PointerDown");
        slash.SendMessage("PointerUp");
        Assert.Equal("item_sword", bone.GetComponentInChildren<InventoryItem>()?.PersistentData.PrefabPath);
        EngineHost.Frames(60);
        Assert.Equal(0, bone.childCount);
        Assert.Equal(1, mage.GetWeaponBonus(Attack.WeaponType.Blades)); // 9 + 1 + 0.5 * level 3 (index 2)

        LongPress(mage);
        Click("Spell");
        Click("Fire");
        Use("fire_fireball");
        // The fireball and the bard's drum melody each raise their progress counters, read as
        // text.
        Assert.Equal("5/10", mage.GetElementBonusRequirements(Attack.ElementType.Fire)); // 3 + 1 * 2
        var bard = Recruit("player_male_hoyt", "item_drum_bohdran");
        LongPress(bard);
        Click("Music");
        Use("music_heal");
        Assert.Equal("8/10", bard.GetInstrumentBonusRequirements(Attack.InstrumentType.Percussion)); // 5 + 1.5 * 2
        AssertNoErrors();
    }

    [Fact]
    public void ExperienceLevelsUpAndTheTalentsGoToTheStatsOnTheCharacteristicsPanel()
    {
        var player = Start();
        var talents = player.PersistentData.Talents;
        // Sixty experience reach level 2, show the level up toast and add 5 talents.
        player.AddExperience(60);
        Assert.Equal(2, player.PersistentData.Level);
        Assert.Equal(RowText("level_up"), Level.ToastText.text);
        Assert.Equal(talents + 5, player.PersistentData.Talents);
        int strength = player.GetStrength(), speed = player.GetSpeed(), magic = player.GetMagic(), charisma = player.GetCharisma();
        int health = player.GetMaxHealth();
        Portrait(player);
        Click("CharacterOverlay/StatsButton");
        var values = GameObject.Find("CharsPanel/ValuesLeft").GetComponent<Text>();
        // The panel's left column starts with the level and then experience out of 120.
        Assert.StartsWith("2\n" + player.GetExperience() + "/120", values.text);
        Click("CharsPanel/LevelUpButton");
        Assert.True(GameObject.Find("CharsPanel/Talents"));
        // Each of the four buttons adds one point to its stat, and health rises by 2 from the
        // earlier maximum.
        Click("CharsPanel/Talents/AddStrength");
        Click("CharsPanel/Talents/AddSpeed");
        Click("CharsPanel/Talents/AddMagic");
        Click("CharsPanel/Talents/AddCharisma");
        Assert.Equal(new[] { strength + 1, speed + 1, magic + 1, charisma + 1 }, new[] { player.GetStrength(), player.GetSpeed(), player.GetMagic(), player.GetCharisma() });
        Assert.Equal(health + 2, player.GetHealth());
        // Four of the granted talents are spent, so talents + 1 remain. Starting from 0 the loop
        // runs once, and the last click removes the talent and level up controls.
        for (var i = talents + 1; i > 0; i--)
            Click("CharsPanel/Talents/AddStrength");
        Assert.Equal(0, player.PersistentData.Talents);
        Assert.Null(GameObject.Find("CharsPanel/Talents"));
        Assert.Null(GameObject.Find("CharsPanel/LevelUpButton"));
        Assert.EndsWith("\n0", values.text);
        // The inventory button leaves the stats view and removes the panel.
        Click("CharacterOverlay/InventoryButton");
        Assert.Null(GameObject.Find("CharsPanel"));
        AssertNoErrors();
    }
}
