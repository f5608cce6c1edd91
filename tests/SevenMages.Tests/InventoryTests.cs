using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class InventoryTests : GameTest
{
    static LevelData Level => LevelDataDependent.LevelData;
    static Inventory Bag => Level.Inventory;

    static InventoryItem Give(string path, PlayerCharacter player)
    {
        var item = Object.Instantiate(Resources.Load<InventoryItem>(path));
        Bag.GiveItemToPlayer(item, player);
        return item;
    }

    // A party member as a dialogue's #addchar recruits one: the prefab (with its hand bones) at the active player's square and group.
    static PlayerCharacter Recruit()
    {
        EngineHost.RegisterPrefab("player_mage", () =>
        {
            var body = new GameObject("player_mage");
            foreach (var bone in new[] { "Bip001 R Hand", "Bip001 L Hand" })
                new GameObject(bone).transform.SetParent(body.transform, false);
            var mage = body.AddComponent<PlayerCharacter>();
            mage.PersistentData.PrefabPath = mage.PersistentData.DisplayName = "player_mage";
            mage.Gender = PlayerCharacter.CharacterGender.Female;
            return body;
        });
        var recruit = Object.Instantiate(Resources.Load<PlayerCharacter>("player_mage"));
        recruit.transform.position = Level.ActivePlayer.GetRealPosition();
        recruit.transform.rotation = Level.ActivePlayer.GetRealRotation();
        recruit.PersistentData.GroupNumber = Level.ActivePlayer.PersistentData.GroupNumber;
        recruit.OnEnable();
        EngineHost.Frames(2);
        return recruit;
    }

    // A drag as Inventory.ManualUpdate reads it: pressed on one point, moved past the threshold, released on the other.
    static void Drag(Vector2 from, Vector2 to)
    {
        EngineHost.SetMouse(from, true);
        EngineHost.Frame();
        EngineHost.SetMouse(to, true);
        EngineHost.Frame();
        EngineHost.SetMouse(to, false);
        EngineHost.Frame();
    }

    static Vector2 Cell(int x, int y)
    {
        var bounds = Bag.InventoryBounds;
        return new Vector2(bounds.x + bounds.width / 6 * (x + 0.5f), bounds.yMax - bounds.height / 6 * (y + 0.5f));
    }

    // The character drawn on the overlay: its left half takes a one-handed item into the right hand.
    static Vector2 Body(bool rightHand = false)
    {
        var overlay = Bag.OverlayBounds;
        return new Vector2(overlay.x + overlay.width * (rightHand ? 0.3f : 0.6f), overlay.y + overlay.height / 2);
    }

    // A tap on the portrait as its pointer events reach the HUD.
    static void Portrait(PlayerCharacter player)
    {
        player.Hud.SendMessage("PointerDown");
        player.Hud.SendMessage("PointerUp");
    }

    static void AssertNoErrors() => Assert.True(EngineHost.Errors.Count == 0, string.Join("\n", EngineHost.Errors.Take(3)));

    [Fact]
    public void KeyOpensTheInventoryWithTheModelThatTurnsAndThePortraitClosesIt()
    {
        var player = Scenes.StartLevel();
        Assert.False(Bag.gameObject.activeSelf);
        EngineHost.PressButton("Inventory");
        EngineHost.Frames(2);
        Assert.True(Level.InventoryShown);
        Assert.Same(player, Bag.MovedCharacter);
        var angle = player.transform.localRotation.eulerAngles.y;
        EngineHost.SetButton("Turn Left", true);
        EngineHost.Frames(2);
        EngineHost.SetButton("Turn Left", false);
        Assert.Equal(angle + 10, player.transform.localRotation.eulerAngles.y, 2);
        player.Hud.SingleClick();
        Assert.False(Level.InventoryShown);
        Assert.Null(Bag.MovedCharacter);
        AssertNoErrors();
    }

    [Fact]
    public void DragsEquipArmourAndBagHoldWeaponsAndMoveAndSwapItems()
    {
        Scenes.StartLevel();
        var mage = Recruit();
        var armor = Give("item_leather_armor", mage);
        var backpack = Give("item_backpack", mage);
        var sword = Give("item_sword", mage);
        var shield = Give("item_shield", mage);
        Portrait(mage);
        Portrait(mage);
        Assert.True(Level.InventoryShown);
        Assert.Same(mage, Level.ActivePlayer);

        var defense = mage.GetMaxPhysicalDefense();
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

        var bread = Give("item_bread", mage);
        var potion = Give("item_healing_potion", mage);
        Drag(Cell(0, 0), Cell(4, 2));
        Assert.Equal(new[] { 4, 2 }, new[] { bread.PersistentData.InventoryX, bread.PersistentData.InventoryY });
        Drag(Cell(1, 0), Cell(4, 2));
        Assert.Equal(new[] { 4, 2, 1, 0 }, new[] { potion.PersistentData.InventoryX, potion.PersistentData.InventoryY, bread.PersistentData.InventoryX, bread.PersistentData.InventoryY });
        AssertNoErrors();
    }

    [Fact]
    public void EatingDrinkingAndAnAntidoteRestoreTheEatersStatsAndCureThePoison()
    {
        var player = Scenes.StartLevel();
        player.PersistentData.Satiation = 5;
        player.PersistentData.Health = 5;
        var illness = new GameObject("buff_magical_illness").AddComponent<MagicalIllnessBuff>();
        illness.AssignedTarget = player;
        var bread = Give("item_bread", player);
        Give("item_healing_potion", player);
        Give("item_antidote", player);
        Portrait(player);
        Drag(Cell(0, 0), Body());
        Assert.Equal(35, player.GetSatiation());
        Assert.False(bread);
        Drag(Cell(1, 0), Body());
        Assert.Equal(25, player.GetHealth());
        Drag(Cell(2, 0), Body());
        EngineHost.Frame();
        Assert.False(illness);
        Assert.Empty(Bag.GetItemsForOwner(player.UniqueObjectId));
        AssertNoErrors();
    }

    [Fact]
    public void ARuneTeachesItsSpellAndIsUsedUp()
    {
        var player = Scenes.StartLevel();
        var rune = Give("item_rune_ignition", player);
        Portrait(player);
        Assert.DoesNotContain("fire_ignition", Level.LearnedSpells);
        Drag(Cell(0, 0), Body());
        Assert.Contains("fire_ignition", Level.LearnedSpells);
        Assert.Contains(Level.GetText("fire_ignition"), Level.ToastText.text);
        Assert.False(rune);
        AssertNoErrors();
    }

    [Fact]
    public void TheSlaverHornSummonsAMinionAtTheCallPointsSpawnPoints()
    {
        Scenes.LevelExtras = (level, root) =>
        {
            var spawn = new GameObject("spawn").AddComponent<SpawnPoint>();
            spawn.transform.SetParent(Scenes.Block(root, 0, 11, 11), false);
            var call = new GameObject("call_point").AddComponent<CallPoint>();
            call.transform.SetParent(Scenes.Block(root, 0, 10, 10), false);
            call.AssignedSpawnPoints.Add(spawn);
        };
        var player = Scenes.StartLevel();
        var horn = Give("item_slaver_horn", player);
        Portrait(player);
        Drag(Cell(0, 0), Body());
        Assert.False(Level.InventoryShown);
        EngineHost.Frames(40);
        var dog = Assert.Single(Level.Enemies);
        Assert.Equal("npc_dog", dog.PersistentData.PrefabPath);
        Assert.Same(Level.GetBlockByCoordinates(new Vector3(11.5f, 0, 11.5f) * LevelData.SquareSize), Level.GetBlockByCoordinates(dog.transform.position));
        Assert.True(horn);
        Assert.Equal(player.UniqueObjectId, horn.PersistentData.OwnerId);
        AssertNoErrors();
    }
}
