// Stand-in for the Unity player: the inventory part of the level's tools set (the Inventory canvas: cells, icons, the character
// and merchant overlays, the characteristics and talents panel) and the prefabs the inventory and the items load.
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static partial void InventoryTools(LevelData levelData, Transform tools)
    {
        var canvas = Canvas("Inventory", tools);
        var inventory = canvas.gameObject.AddComponent<Inventory>();
        Obj("Light", Obj("InventoryLight", canvas).transform).AddComponent<Light>();
        Corner(Img("ContentBackground", canvas).rectTransform);
        foreach (var container in new[] { "CellsContainer", "IconsContainer", "LabelsContainer", "ActiveIconContainer" })
            Full(Ui(container, canvas));

        var character = Corner(Img("CharacterOverlay", canvas).rectTransform);
        Full(Ui("PlayerCellsOverlay", character));
        Corner(Btn("StatsButton", character, null, inventory.SwapCharacteristics).image.rectTransform);
        Corner(Btn("InventoryButton", character, null, inventory.SwapCharacteristics).image.rectTransform);
        Corner(Btn("ToggleOverlaysButton", character, null, inventory.TogglePlayerOverlays).image.rectTransform);

        var merchant = Corner(Img("MerchantOverlay", canvas).rectTransform);
        Corner(Btn("PrevPage", merchant, null, inventory.PrevPage).image.rectTransform);
        Corner(Btn("NextPage", merchant, null, inventory.NextPage).image.rectTransform);
        var portrait = Corner(Ui("PortraitPanel", merchant));
        Corner(Img("FrameImage", portrait).rectTransform);
        Corner(Img("PortraitImage", portrait).rectTransform);
        Corner(Txt("Charisma", merchant, "").rectTransform);
        Corner(Txt("PageNumber", merchant, "").rectTransform);

        var info = Corner(Img("InfoPanel", canvas).rectTransform);
        Corner(Txt("Title", info, "").rectTransform);
        Corner(Txt("Characteristics", info, "").rectTransform);

        var chars = Corner(Img("CharsPanel", canvas).rectTransform);
        Corner(Btn("LevelUpButton", chars, null, inventory.ToggleTalents).image.rectTransform);
        foreach (var text in new[] { "Name", "TitlesLeft", "ValuesLeft", "TitlesRight", "ValuesRight", "AdditionalValuesRight" })
            Full(Txt(text, chars, ""));
        var talents = Corner(Img("Talents", chars).rectTransform);
        Corner(Btn("AddStrength", talents, "", inventory.AddStrength).image.rectTransform);
        Corner(Btn("AddSpeed", talents, "", inventory.AddSpeed).image.rectTransform);
        Corner(Btn("AddMagic", talents, "", inventory.AddMagic).image.rectTransform);
        Corner(Btn("AddCharisma", talents, "", inventory.AddCharisma).image.rectTransform);

        Corner(Img("SelectionFrame", canvas).rectTransform);
        Corner(Ui("Helper", canvas));

        RegisterInventoryPrefabs();
    }

    static GameObject _inventoryPrefabs;

    // Registered once after each engine reset (inside the scene's build, which keeps the label's smooth tools): the icon, cell and label prefabs, and the items (each with its inspector values).
    static void RegisterInventoryPrefabs()
    {
        if (_inventoryPrefabs)
            return;
        _inventoryPrefabs = Fading(Txt("inventory_item_world_label", null, "")).gameObject;
        EngineHost.RegisterPrefab("inventory_item_world_label", _inventoryPrefabs);
        Prefab("item_icon", () => Corner(Ui("item_icon", null)).gameObject.AddComponent<RawImage>().gameObject);
        Prefab("inventory_cell", () => Corner(Img("inventory_cell", null).rectTransform).gameObject);
        Prefab("stock_item_label", () => Corner(Txt("stock_item_label", null, "").rectTransform).gameObject);

        var leather = WearableMesh("wear_leather_armor");
        Item<InventoryItem>("item_sword", InventoryItem.Wearability.InOneHand, 30, i => { i.WeaponType = Attack.WeaponType.Blades; i.MinAttack = 3; i.MaxAttack = 5; }, "item_sword_onehanded");
        Item<InventoryItem>("item_shield", InventoryItem.Wearability.InOneHand, 20, i => { i.WeaponType = Attack.WeaponType.Shields; i.MinPhysicalDefense = 2; i.MaxPhysicalDefense = 3; }, "item_shield_round");
        Item<InventoryItem>("item_halberd", InventoryItem.Wearability.InBothHands, 50, i => { i.WeaponType = Attack.WeaponType.Pikes; i.MinAttack = 5; i.MaxAttack = 9; i.RequiredStrength = 12; });
        Item<InventoryItem>("item_leather_armor", InventoryItem.Wearability.ArmorFull, 40, i =>
        {
            i.MinPhysicalDefense = 2;
            i.MaxPhysicalDefense = 4;
            i.MaleWearableMesh = i.FemaleWearableMesh = leather;
        }, "item_armor_leather");
        Item<InventoryItem>("item_backpack", InventoryItem.Wearability.Baggage, 25, i => i.InventoryExpansion = 2, "item_bag_backpack");
        Item<InventoryItem>("item_bread", InventoryItem.Wearability.NotWearable, 2, i => { i.Consumable = true; i.Satiation = 30; }, "item_food_small");
        Item<InventoryItem>("item_healing_potion", InventoryItem.Wearability.NotWearable, 10, i => { i.Consumable = true; i.Health = 20; }, "item_potion_health");
        Item<InventoryItem>("item_antidote", InventoryItem.Wearability.NotWearable, 15, i => { i.Consumable = true; i.Healing = InventoryItem.HealingAbility.Poison; });
        Item<InventoryItem>("item_werewolf_serum", InventoryItem.Wearability.NotWearable, 30, i => { i.Consumable = true; i.Healing = InventoryItem.HealingAbility.Werewolf; });
        Item<InventoryItem>("item_sign_board", InventoryItem.Wearability.NotWearable, 5, null, "item_guidepost_detatched");
        Item<SpellRune>("item_rune_ignition", InventoryItem.Wearability.NotWearable, 80, i => i.AttachedSpell = Resources.Load<Attack>("fire_ignition"), "item_spell");
        Item<SlaverHorn>("item_slaver_horn", InventoryItem.Wearability.NotWearable, 100, i =>
        {
            i.Consumable = i.RetainOnConsume = true;
            i.MinionPrefab = Resources.Load<Enemy>("npc_dog");
            i.Sound = Resources.Load<AudioClip>("sound_slaver_horn");
        });
    }

    // An item as its prefab holds it: its collider (what a tap hits in the world), icon, path and name (a text key, the path by default), place on the body and price.
    static void Item<T>(string path, InventoryItem.Wearability wearable, int price, System.Action<T> values = null, string name = null) where T : InventoryItem => Prefab(path, () =>
    {
        var body = Obj(path, null);
        body.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.2f, 0.5f);
        var item = body.AddComponent<T>();
        item.PersistentData.PrefabPath = path;
        item.DisplayName = name ?? path;
        item.InventoryIcon = Resources.Load<Texture2D>("icon_" + path);
        item.Wearable = wearable;
        item.BasePrice = price;
        values?.Invoke(item);
        return body;
    });

    // The skinned mesh an item puts on the body (an asset of its own): the mesh renderer the wearer binds to its bones.
    static GameObject WearableMesh(string name)
    {
        var mesh = new GameObject(name);
        var part = new GameObject(name + "_mesh");
        part.transform.SetParent(mesh.transform, false);
        part.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { Resources.Load<Material>(name) };
        EngineHost.RegisterPrefab(name, mesh);
        return mesh;
    }

    // An element the inventory places itself: from the top left corner of its parent, its rect growing up and right.
    static RectTransform Corner(RectTransform rect)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = Vector2.zero;
        return rect;
    }
}
