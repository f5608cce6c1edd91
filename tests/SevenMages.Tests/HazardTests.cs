/*
 * Tests round-based hazards, siege wave objects and level triggers on a level started through
 * Scenes.StartLevel. Each test places its objects through the LevelExtras callback, moves the
 * party, then asserts on health, energy, HUD icons, toast text and whether objects still exist.
 * Put, Siege, Hazard, ItemPrefab and Prefab build the scene objects and registered prefabs that
 * the tests need. Start installs the extras before the level starts and then clears errors, so
 * each test's final Assert.Empty(EngineHost.Errors) covers only what its own steps raised. Step
 * uses the instance counter _steps to alternate between a forward and a backward move.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class HazardTests : GameTest
{
    /// <summary>
    /// A property rather than a stored field, so it reads LevelDataDependent.LevelData again on
    /// each use and always sees the level started last.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;

    // An object of the level scene on the block [0][x; z] (the party starts on [0][10; 10], facing +z).
    static T Put<T>(Transform root, int x, int z, string name = null) where T : Component
    {
        // When no name is given, the object is named after the component type.
        var go = new GameObject(name ?? typeof(T).Name);
        // Because worldPositionStays is false, the object keeps a zero local position and sits at
        // the origin of block [0][x; z].
        go.transform.SetParent(Scenes.Block(root, 0, x, z), false);
        return go.AddComponent<T>();
    }

    static PlayerCharacter Start(Action<Transform> extras)
    {
        // The level argument is dropped and only the scene root reaches extras; the callback must
        // be set before StartLevel so the objects exist when the level starts.
        Scenes.LevelExtras = (level, root) => extras(root);
        var player = Scenes.StartLevel();
        // Errors raised during startup are discarded here, so a test fails only on errors caused
        // after this point.
        EngineHost.Errors.Clear();
        return player;
    }

    // A step of the party (outside a fight each step is a round); Step goes forth to [0][10; 11] and back.
    static void Go(KeyCode key)
    {
        EngineHost.PressKey(key);
        // The 30 frames after each key press give the move time to finish before the next
        // assertion reads the result.
        EngineHost.Frames(30);
    }

    /// <summary>
    /// xUnit makes a new test-class instance for each test, so every test starts from step zero.
    /// </summary>
    int _steps;
    void Step(int count = 1)
    {
        for (var i = 0; i < count; i++)
            Go(_steps++ % 2 == 0 ? KeyCode.W : KeyCode.S);
    }

    // An item prefab as the project holds it (its name is its text key).
    static T ItemPrefab<T>(string path, InventoryItem.Wearability wearable = InventoryItem.Wearability.ArmorFull) where T : InventoryItem
    {
        // The factory registered under path builds an item whose PrefabPath and DisplayName are
        // both path; Resources.Load then looks it up by that same path.
        EngineHost.RegisterPrefab(path, () =>
        {
            var item = new GameObject(path).AddComponent<T>();
            item.PersistentData.PrefabPath = item.DisplayName = path;
            item.Wearable = wearable;
            return item.gameObject;
        });
        return Resources.Load<T>(path);
    }

    // A new item of the prefab, worn as the inventory puts it on.
    static T Wear<T>(PlayerCharacter player, T prefab) where T : InventoryItem
    {
        // The item is instantiated so that the registered prefab itself is never equipped, only a
        // fresh copy of it.
        var item = UnityEngine.Object.Instantiate(prefab);
        Level.Inventory.EquipWearableItem(item, player);
        return item;
    }

    static GameObject Prefab(string path)
    {
        // A bare object registered as a prefab, for fields such as projectile prefabs that only
        // need something to spawn.
        EngineHost.RegisterPrefab(path, () => new GameObject(path));
        return Resources.Load<GameObject>(path);
    }

    // The village siege that switches the wave's hazards on, started at the given wave.
    static Siege Siege(Transform root, int wave)
    {
        // The siege sits on [0][12; 12], off the two squares the steps use.
        var siege = Put<Siege>(root, 12, 12);
        siege.StartingWave = wave;
        siege.SpawnVillagersAtStart = false;
        // All eight gaps between rounds are set to 3 turns.
        siege.TurnsBetweenRounds = new[] { 3, 3, 3, 3, 3, 3, 3, 3 };
        return siege;
    }

    // The level's own fire (or water), on its root.
    static EnvironmentDamage Hazard(Transform root, bool underwater = false)
    {
        // The default is fire, or water when underwater is true. The theory below overwrites all
        // three flags itself.
        var hazard = new GameObject("EnvironmentDamage").AddComponent<EnvironmentDamage>();
        hazard.transform.SetParent(root, false);
        hazard.IsBurning = !underwater;
        hazard.IsUnderwater = underwater;
        return hazard;
    }

    /// <summary>
    /// GetComponentsInChildren without includeInactive skips inactive objects, so only icons
    /// currently shown are returned.
    /// </summary>
    static HudIcon.IconType[] Icons(PlayerCharacter player) => player.Hud.GetComponentsInChildren<HudIcon>().Select(i => i.Type).ToArray();

    [Fact]
    public void EachStepIsARoundThatRegainsEnergyAndGrowsHunger()
    {
        var player = Start(root => { });
        // Energy starts 10 below its maximum so that a gain can be seen.
        player.PersistentData.Energy = player.GetMaxEnergy() - 10;
        int energy = player.GetEnergy(), satiation = player.GetSatiation();
        // Three rounds leave energy and satiation unchanged; the fourth step makes RoundCounter 4
        // and moves each stat by one point.
        Step(3);
        Assert.Equal(new[] { energy, satiation }, new[] { player.GetEnergy(), player.GetSatiation() });
        Step();
        Assert.Equal(4, Level.RoundCounter);
        Assert.Equal(new[] { energy + 1, satiation - 1 }, new[] { player.GetEnergy(), player.GetSatiation() });
        // With satiation at zero, the next four rounds cost exactly one health point and show the
        // Hungry icon.
        player.PersistentData.Satiation = 0;
        int health = player.GetHealth();
        Step(4);
        Assert.Equal(health - 1, player.GetHealth());
        Assert.Contains(HudIcon.IconType.Hungry, Icons(player));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void BuffsAndExpirableItemsRunOutWithTheRounds()
    {
        var leafPrefab = ItemPrefab<MobileBridge>("item_swamp_lilyleaf", InventoryItem.Wearability.NotWearable);
        var player = Start(root => { });
        var buff = new GameObject("buff_armor").AddComponent<ArmorBuff>();
        buff.AssignedTarget = player;
        buff.PersistentData.RemainingRounds = 2;
        var leaf = UnityEngine.Object.Instantiate(leafPrefab);
        // The leaf is placed on [0][11; 10], beside the party's path, so the party never steps on
        // it.
        leaf.SetTargetPosition(Level.GetBlockByAnchor(0, 11, 10).GetCenterPosition(true));
        leaf.Skip();
        leaf.PersistentData.Expirable = true;
        leaf.PersistentData.RemainingRounds = 2;
        // The buff and the leaf both start with 2 remaining rounds: they survive one step and are
        // gone after the second step plus 60 frames. Unity's bool conversion is false once an
        // object is destroyed.
        Step();
        Assert.True(buff && leaf);
        Step();
        EngineHost.Frames(60);
        Assert.False(buff);
        Assert.False(leaf);
        Assert.Empty(EngineHost.Errors);
    }

    [Theory]
    [InlineData(HudIcon.IconType.Burning)]
    [InlineData(HudIcon.IconType.Freezing)]
    [InlineData(HudIcon.IconType.Drowning)]
    public void TheLevelsFireFrostOrWaterHurtsEachRound(HudIcon.IconType kind)
    {
        // Exactly one flag matches kind. At 3 damage a round, Step(2) costs 6 health, and the icon
        // named by kind must show.
        var player = Start(root =>
        {
            var hazard = Hazard(root);
            hazard.IsBurning = kind == HudIcon.IconType.Burning;
            hazard.IsFreezing = kind == HudIcon.IconType.Freezing;
            hazard.IsUnderwater = kind == HudIcon.IconType.Drowning;
            hazard.Damage = 3;
        });
        var health = player.GetHealth();
        Step(2);
        Assert.Equal(health - 6, player.GetHealth());
        Assert.Contains(kind, Icons(player));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void TheProtectiveItemOrSquareKeepsTheHazardOff()
    {
        var armor = ItemPrefab<InventoryItem>("item_frozen_armor");
        var player = Start(root =>
        {
            // Block [0][10; 11] is made protective, so the first step lands on a safe square. The
            // step back to [0][10; 10] costs 5, the hazard's damage when it is left unset.
            Hazard(root).ProtectiveItem = armor;
            Scenes.Block(root, 0, 10, 11).GetComponent<BuildingBlock>().IsProtective = true;
        });
        var health = player.GetHealth();
        Step();
        Assert.Equal(health, player.GetHealth());
        Assert.DoesNotContain(HudIcon.IconType.Burning, Icons(player));
        Step();
        Assert.Equal(health - 5, player.GetHealth());
        // Once the protective item is worn, two more rounds cost nothing and no Burning icon
        // shows.
        Wear(player, armor);
        Step(2);
        Assert.Equal(health - 5, player.GetHealth());
        Assert.DoesNotContain(HudIcon.IconType.Burning, Icons(player));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void UnderWaterTheDrySpotOfTheMosesMelodyKeepsThePartyFromDrowning()
    {
        var player = Start(root => Hazard(root, true));
        var moses = Level.SpellsController.GetAttackByName("music_moses");
        // Only InstrumentType.None is listed, and the Assert.True on UseBy checks that the melody
        // can still be played here.
        moses.SupportedInstruments = new[] { Attack.InstrumentType.None };
        Level.ChosenLevel = 0;
        Assert.True(moses.UseBy(player));
        var health = player.GetHealth();
        // Two steps visit both [0][10; 11] and [0][10; 10], and neither costs health or shows
        // Drowning.
        Step(2);
        Assert.Equal(health, player.GetHealth());
        Assert.DoesNotContain(HudIcon.IconType.Drowning, Icons(player));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void PoisonousMistOfTheSiegeWaveHurtsWhoStandsInItAndSpreadsToTheNextMist()
    {
        PoisonousMist first = null, next = null;
        var player = Start(root =>
        {
            PoisonousMist Mist(int x)
            {
                // Two mists stand on [0][10; 11] and [0][11; 11]. Only the first is handed to the
                // wave 7 siege, which starts it playing when the level starts.
                var mist = Put<ParticleSystem>(root, x, 11, "poisonous_mist").gameObject;
                mist.AddComponent<ParticleSystemStopAndDestroy>();
                var poison = mist.AddComponent<PoisonousMist>();
                // With RoundsToSpread at 2, the neighbour is still off after one round and plays
                // after the second.
                poison.RoundsToSpread = 2;
                return poison;
            }
            first = Mist(10);
            next = Mist(11);
            Siege(root, 7).PoisonousMist = first;
        });
        var health = player.GetHealth();
        Assert.True(first.GetComponent<ParticleSystem>().isPlaying);
        // The first step ends inside the first mist and costs 5 health.
        Step();
        Assert.Equal(health - 5, player.GetHealth());
        Assert.False(next.GetComponent<ParticleSystem>().isPlaying);
        Step();
        Assert.True(next.GetComponent<ParticleSystem>().isPlaying);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ManaDrainCrystalOfTheSiegeWaveDrainsEnergyEachRoundUntilSmashed()
    {
        ManaDrainCrystal crystal = null;
        var player = Start(root =>
        {
            Siege(root, 6);
            crystal = Put<ManaDrainCrystal>(root, 11, 11, "village_manadrain_crystal");
            crystal.EnergyDrainProjectilePrefab = Prefab("energy_drain_projectile");
            // Health and MaxHealth of 30 let a single 30-point hit destroy the crystal.
            crystal.PersistentData.Health = crystal.PersistentData.MaxHealth = 30;
        });
        var energy = player.GetEnergy();
        // While the wave 6 crystal stands, one round drains 10 energy.
        Step();
        Assert.Equal(energy - 10, player.GetEnergy());
        // The 30 scheduled damage equals the crystal's health, and 5 frames let the destruction
        // happen. The following round must drain nothing, so energy stays 10 below its start.
        crystal.SetScheduledDamage(player, 30);
        crystal.HandleScheduledDamage();
        EngineHost.Frames(5);
        Step();
        Assert.False(crystal);
        Assert.Equal(energy - 10, player.GetEnergy());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void DragonPondTakesTheProtectiveItemOfWhoStepsIn()
    {
        var armor = ItemPrefab<InventoryItem>("item_frozen_armor");
        var player = Start(root =>
        {
            Hazard(root).ProtectiveItem = armor;
            // The pond lies on [0][10; 11], the square the first step enters.
            Put<DragonPond>(root, 10, 11, "dragon_pond");
        });
        Wear(player, armor);
        var health = player.GetHealth();
        // Stepping in removes the worn armor and costs no health that round. The next round, now
        // unprotected, costs the fire's 5.
        Step();
        Assert.Empty(player.EquippedItems);
        Assert.Equal(health, player.GetHealth());
        Step();
        Assert.Equal(health - 5, player.GetHealth());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void BelfryHealsTheEnemiesEveryOtherRoundWhileItsGuardLives()
    {
        Belfry belfry = null;
        var player = Start(root =>
        {
            Siege(root, 1);
            // Spawn points on [0][20; 20] and [0][21; 20] are far from the party. The undead one
            // is linked to the belfry, and its enemy becomes belfry.LinkedEnemy.
            VillageSpawnPoint Spawn(string name, int x)
            {
                var point = Put<VillageSpawnPoint>(root, x, 20);
                point.EnemyPrefab = Resources.Load<Enemy>(name);
                return point;
            }
            Spawn("npc_dog", 20);
            belfry = Put<Belfry>(root, 20, 21, "belfry");
            belfry.LinkedSpawnPoint = Spawn("npc_undead", 21);
        });
        var dog = Level.Enemies.First(e => e.name.StartsWith("npc_dog"));
        var guard = belfry.LinkedEnemy;
        Assert.NotNull(guard);
        // The dog is marked hurt with 5 health. The first round leaves it at 5 and the second
        // restores it to full, which is the every-other-round rhythm.
        dog.PersistentData.Hurt = true;
        dog.PersistentData.Health = 5;
        Step();
        Assert.Equal(5, dog.GetHealth());
        Step();
        Assert.Equal(dog.GetMaxHealth(), dog.GetHealth());
        // The guard takes damage equal to its health and 60 frames pass. After that, two rounds no
        // longer heal the dog and the level is not in fight mode.
        guard.SetScheduledDamage(player, guard.GetHealth());
        guard.HandleScheduledDamage();
        EngineHost.Frames(60);
        dog.PersistentData.Health = 5;
        Step(2);
        Assert.Equal(5, dog.GetHealth());
        Assert.False(Level.FightMode);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void NoFlyDoorClosesWhileAFlyerIsNearAndOpensOnceItIsGone()
    {
        NoFlyDoor door = null;
        Enemy bat = null;
        var player = Start(root =>
        {
            door = Put<NoFlyDoor>(root, 11, 11, "no_fly_door");
            door.gameObject.AddComponent<Animation>();
            door.Type = EnvironmentItem.ItemType.Door;
            // The door starts open and must close on the first step while the gargoyle on [0][15;
            // 11] is near.
            door.IsOpenOrMoved = true;
            bat = Scenes.Enemy<FlyingEnemy>(Scenes.Block(root, 0, 15, 11), "npc_gargoyle");
        });
        Step();
        Assert.False(door.IsOpenOrMoved);
        Assert.False(door.WalkThrough);
        // The gargoyle gets damage equal to its health. After 60 frames and one more step the door
        // must be open again.
        bat.SetScheduledDamage(player, bat.GetHealth());
        bat.HandleScheduledDamage();
        EngineHost.Frames(60);
        Step();
        Assert.True(door.IsOpenOrMoved);
        Assert.Empty(EngineHost.Errors);
    }

    // The dragon on [0][10; 14] facing the party, with three warnings; the item that makes it let the party pass.
    static InventoryItem DragonGate()
    {
        var charm = ItemPrefab<InventoryItem>("item_dragon_nerves");
        Start(root =>
        {
            var gate = Put<DragonGate>(root, 10, 14, "dragon_gate");
            // A 180 degree turn makes the gate on [0][10; 14] face -z, toward the party, which
            // faces +z.
            gate.transform.rotation = Quaternion.Euler(0, 180, 0);
            gate.ProtectiveItem = charm;
            gate.TextWarnings.AddRange(new[] { "dragon_gate_first_warning", "dragon_gate_second_warning", "dragon_gate_final_warning" });
            Scenes.Block(root, 0, 10, 12);
        });
        return charm;
    }

    [Fact]
    public void DragonGateWarnsTheApproachingPartyAndKillsItTwoSquaresAway()
    {
        // These moves use Go directly, so _steps is untouched. The party goes back to [0][10; 9]
        // and returns to [0][10; 10], where the second warning shows. On [0][10; 11] the final
        // warning shows, and on [0][10; 12], two squares from the gate, every member dies.
        DragonGate();
        Go(KeyCode.S);
        Go(KeyCode.W);
        Assert.Equal(Level.GetText("dragon_gate_second_warning"), Level.ToastText.text);
        Go(KeyCode.W);
        Assert.Equal(Level.GetText("dragon_gate_final_warning"), Level.ToastText.text);
        Go(KeyCode.W);
        EngineHost.Frames(90);
        Assert.Empty(Level.GetLivingPlayers());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void DragonGateLetsThePartyWithItsItemPass()
    {
        var charm = DragonGate();
        var player = Level.ActivePlayer;
        // Wearing the charm, the party walks three squares to [0][10; 13], next to the gate. No
        // warning toast appears and the party stays alive.
        Wear(player, charm);
        Go(KeyCode.W);
        Go(KeyCode.W);
        Go(KeyCode.W);
        EngineHost.Frames(90);
        Assert.Equal("", Level.ToastText.text);
        Assert.True(player.GetHealth() > 0);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ShacklesOfLightDrainTheWearersEnergyEachRound()
    {
        // The shackles are registered as gloves so the inventory equips them in a glove slot.
        var shackles = ItemPrefab<ShacklesOfLight>("item_shackles_of_light", InventoryItem.Wearability.Gloves);
        var player = Start(root => { });
        Wear(player, shackles);
        var energy = player.GetEnergy();
        // Two rounds drain 10 energy in total and show the Chained icon.
        Step(2);
        Assert.Equal(energy - 10, player.GetEnergy());
        Assert.Contains(HudIcon.IconType.Chained, Icons(player));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void SharpSticksHurtWhoFallsOntoThemThroughATrapdoor()
    {
        var player = Start(root =>
        {
            var trapdoor = Put<TrapDoor>(root, 10, 11, "trapdoor");
            trapdoor.Type = EnvironmentItem.ItemType.Floor;
            // The trapdoor starts open on [0][10; 11] and points at the sticks on [0][12; 25].
            trapdoor.IsOpenOrMoved = true;
            var sticks = Put<SharpSticks>(root, 12, 25, "sharp_sticks");
            sticks.Type = EnvironmentItem.ItemType.ItemOnFloor;
            sticks.StickDamage = 7;
            trapdoor.Target = sticks;
        });
        var health = player.GetHealth();
        // The step onto the trapdoor and 60 frames move the party, read from GroupControls, to
        // [0][12; 25] and cost the 7 StickDamage.
        Step();
        EngineHost.Frames(60);
        Assert.Equal(health - 7, player.GetHealth());
        Assert.Same(Level.GetBlockByAnchor(0, 12, 25), Level.GetBlockByCoordinates(Level.GroupControls.transform.position));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void UnderwaterBubblesShowOnlyWhenNearAndInFront()
    {
        ParticleSystem bubbles = null;
        Start(root =>
        {
            Hazard(root, true);
            // The bubbles stand on [0][10; 16], straight ahead of the party. They stay off six
            // squares away, play from five squares on [0][10; 11], and stop again after the step
            // back.
            var effect = Put<UnderwaterEffect>(root, 10, 16, "underwater_bubbles");
            bubbles = new GameObject("Bubbles").AddComponent<ParticleSystem>();
            bubbles.transform.SetParent(effect.transform, false);
        });
        Assert.False(bubbles.isPlaying);
        Step();
        Assert.True(bubbles.isPlaying);
        Step();
        Assert.False(bubbles.isPlaying);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void EnvironmentEffectPlaysOnlyWhenNearAndInFront()
    {
        ParticleSystem fire = null;
        Start(root =>
        {
            fire = Put<ParticleSystem>(root, 10, 15, "torch_fire");
            // With MaxSquareDistance at 4, the torch on [0][10; 15] is 5 squares away at the start
            // and stays off. From [0][10; 11] it is 4 away and plays; after the step back it
            // stops.
            fire.gameObject.AddComponent<EnvironmentEffect>().MaxSquareDistance = 4;
        });
        Assert.False(fire.isPlaying);
        Step();
        Assert.True(fire.isPlaying);
        Step();
        Assert.False(fire.isPlaying);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void WatermillOfTheSiegeWaveSilencesMelodiesUntilSmashed()
    {
        Watermill mill = null;
        var player = Start(root =>
        {
            Siege(root, 3);
            mill = Put<Watermill>(root, 11, 12, "watermill");
            mill.gameObject.AddComponent<AudioSource>();
            // The mill gets an AudioSource and a clip, and the first assertion checks that it is
            // already playing once the wave 3 siege starts.
            mill.InterferenceSound = new AudioClip { name = "sound_watermill" };
            mill.PersistentData.Health = mill.PersistentData.MaxHealth = 10;
        });
        var song = Level.SpellsController.GetAttackByName("music_recovery");
        song.SupportedInstruments = new[] { Attack.InstrumentType.None };
        Assert.True(mill.AudioSource.isPlaying);
        // While the mill stands, the recovery melody cannot be used. Ten damage, equal to its
        // health, destroys it within 5 frames, and the melody becomes usable again.
        Assert.False(song.CanUse(player, 0));
        mill.SetScheduledDamage(player, 10);
        mill.HandleScheduledDamage();
        EngineHost.Frames(5);
        Assert.False(mill);
        Assert.True(song.CanUse(player, 0));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void HelpAreaShowsItsTextToTrueSightOnEntering()
    {
        var player = Start(root =>
        {
            var help = Put<HelpArea>(root, 10, 13, "help_area");
            help.DisplayText = "true_seeing_dragon_1";
        });
        // The true vision buff lasts 5 rounds. No text shows before the first step, and after it
        // the help area's text appears as the toast.
        var vision = new GameObject("buff_true_vision").AddComponent<TrueVisionBuff>();
        vision.AssignedTarget = player;
        vision.PersistentData.RemainingRounds = 5;
        EngineHost.Frames(3);
        Assert.Equal("", Level.ToastText.text);
        Step();
        Assert.Equal(Level.GetText("true_seeing_dragon_1"), Level.ToastText.text);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void TutorialAreaHidesItsTutorialEventsOutsideIt()
    {
        // The event is hidden only after the step back to [0][10; 10]. It is not hidden on [0][10;
        // 11], before or after.
        Start(root => Put<TutorialArea>(root, 10, 13, "tutorial_area").FencedTutorialEvents.Add("lean"));
        Step();
        Assert.DoesNotContain("lean", Level.HiddenTutorialEvents);
        Step();
        Assert.Contains("lean", Level.HiddenTutorialEvents);
        Step();
        Assert.DoesNotContain("lean", Level.HiddenTutorialEvents);
        Assert.Empty(EngineHost.Errors);
    }
}
