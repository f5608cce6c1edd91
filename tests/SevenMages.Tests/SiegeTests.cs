/*
 * Builds a small village siege in the test level and plays it to a win or a loss. A LevelExtras
 * callback places spawn points, a mana-drain crystal, stairs, two dialogues and a Siege component
 * on blocks. Dialogues read their rows from a TextAsset registered with the engine host, so no
 * asset file is needed. Fights are settled by scheduling damage equal to a target's maximum
 * health, and rounds pass by stepping out of the fight. The tests then read the siege's persisted
 * flags, the exit's enabled state and the HUD texts.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SiegeTests : GameTest
{
    static LevelData Ld => LevelDataDependent.LevelData;

    /// <summary>
    /// Creates an object parented to block (x, z) at its local origin, then adds and returns the
    /// component T.
    /// </summary>
    static T Put<T>(Transform root, string name, int x, int z) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(Scenes.Block(root, 0, x, z), false);
        return go.AddComponent<T>();
    }

    static Dialogue Talk(Transform root, string name, int x, int z, string rows)
    {
        // Brackets around the rows make a JSON array. The resource is registered under
        // "name/name", and DialogueName is set to the same name.
        EngineHost.RegisterResource(name + "/" + name, () => new TextAsset("[" + rows + "]"));
        var talk = Put<Dialogue>(root, name, x, z);
        talk.DialogueName = name;
        talk.Speaker1Name = "speaker_elder";
        return talk;
    }

    // The village: two villagers (two needed), a raider in each of two waves with two rounds between them, a mana-drain crystal
    // for the second wave, an exit, the elder whose talk starts the siege (or it starts by itself), his thanks at the end.
    static PlayerCharacter Village(bool startsByItself)
    {
        Scenes.LevelExtras = (level, root) =>
        {
            // Each tuple gives prefab, wave and z, with every point at x 12. The object name joins
            // prefab and wave, so both gnome points share one name.
            foreach (var (prefab, wave, z) in new[] { ("npc_gnom", 1, 10), ("npc_gnom", 1, 11), ("npc_undead", 1, 13), ("npc_undead", 2, 13) })
            {
                var point = Put<VillageSpawnPoint>(root, prefab + wave, 12, z);
                point.EnemyPrefab = Resources.Load<Enemy>(prefab);
                point.WaveNumber = wave;
            }
            var crystal = Put<ManaDrainCrystal>(root, "crystal", 11, 12);
            // Health and maximum health are set together, so the crystal starts at full health.
            crystal.PersistentData.Health = crystal.PersistentData.MaxHealth = 30;
            crystal.EnergyDrainProjectilePrefab = Resources.Load<GameObject>("energy_drain");
            Put<Stairs>(root, "stairs_to_town", 9, 9).Type = EnvironmentItem.ItemType.StairsDown;
            Talk(root, "villagers", 11, 11, "{'Command':'#npc','TextKey':'gen_villagers_row000'},{'Command':'#startminigame','Variable1':'1'},{'Command':'#exitdialog'}");
            var siege = new GameObject("Siege").AddComponent<Siege>();
            siege.transform.SetParent(root, false);
            siege.NumberOfWaves = 2;
            siege.RequiredVillagers = 2;
            // One entry per wave. The 2 for the second wave is the count the first test reads on
            // the rounds-until-next-wave text once wave one falls.
            siege.TurnsBetweenRounds = new[] { 0, 2 };
            siege.ManaDrainCrystalWave = 2;
            siege.StartAutomaticallyAtStart = startsByItself;
            // The thanks dialogue, which the first test expects to be the active dialogue once the
            // siege is finished.
            siege.FinalDialogueInstance = Talk(root, "villagers_saved", 9, 10, "{'Command':'#npc','TextKey':'gen_villagers_row013'}");
        };
        return Scenes.StartLevel();
    }

    /// <summary>
    /// Single throws unless exactly one non-villager enemy exists, so this is called only while one
    /// wave's raider is up.
    /// </summary>
    static Enemy Raider() => Ld.Enemies.Single(e => !(e is Villager));

    static void Hit(Attackable target, Character attacker)
    {
        // Scheduling damage equal to the maximum health and applying it at once kills from full
        // health. The attacker may be null, as when a villager falls to no one in the pause.
        target.SetScheduledDamage(attacker, target.GetMaxHealth());
        target.HandleScheduledDamage();
        EngineHost.Frames(30);
    }

    // A step forth or back: a round out of the fight.
    static void Step(int direction)
    {
        // The direction is 1 or -1 for a single frame, then 60 frames for the move and the round
        // to finish.
        EngineHost.SetAxis("Vertical", direction);
        EngineHost.Frame();
        EngineHost.SetAxis("Vertical", 0);
        EngineHost.Frames(60);
    }

    /// <summary>
    /// Returns null for a hidden text, so a test can assert that a HUD line has gone.
    /// </summary>
    static string Hud(Text text) => text.gameObject.activeInHierarchy ? text.text : null;

    [Fact]
    public void TheSiegeIsWonWhenTheLastWaveFallsWithEnoughVillagersLeft()
    {
        var player = Village(true);
        var siege = Object.FindObjectOfType<Siege>();
        var exit = Object.FindObjectOfType<Stairs>().PersistentTeleportExtrasData;
        var crystal = Object.FindObjectOfType<ManaDrainCrystal>();
        // Lowered to 1 after the start, so losing one of the two villagers during the pause does
        // not lose the siege.
        siege.RequiredVillagers = 1;
        Assert.False(exit.IsEnabled);
        Assert.StartsWith("2 ", Hud(siege.VillagersLeftText));

        Hit(Raider(), player);
        Assert.All(Ld.Enemies.OfType<Villager>(), villager => Assert.True(villager.IsFriendly(player)));
        Assert.StartsWith("2 ", Hud(siege.RoundsUntilNextWaveText));
        // Each step out of the fight takes one round off the pause. A villager falling leaves that
        // count at 1 and drops the villagers count to 1.
        Step(1);
        Assert.StartsWith("1 ", Hud(siege.RoundsUntilNextWaveText));
        Hit(Ld.Enemies.OfType<Villager>().First(), null); // a villager falls in the pause: the pause goes on
        Assert.StartsWith("1 ", Hud(siege.RoundsUntilNextWaveText));
        Assert.StartsWith("1 ", Hud(siege.VillagersLeftText));
        Assert.Empty(Ld.Enemies.Where(e => !(e is Villager)));
        Assert.False(crystal.PersistentEnvironmentData.IsOpenOrMoved);
        // The second step ends the pause. Wave 2 brings its raider and, being the crystal's wave,
        // sets the crystal's IsOpenOrMoved.
        Step(-1);
        Assert.True(crystal.PersistentEnvironmentData.IsOpenOrMoved);
        Hit(Raider(), player);

        // Killing the last raider finishes the siege. The exit is enabled, the crystal destroyed
        // (a destroyed Unity object tests false), the villager line hidden, and the thanks
        // dialogue active.
        Assert.True(siege.PersistentSiegeExtrasData.IsFinished);
        Assert.True(exit.IsEnabled);
        Assert.False(crystal);
        Assert.Null(Hud(siege.VillagersLeftText));
        Assert.True(Ld.DialogueShown);
        Assert.Same(siege.FinalDialogueInstance, Ld.ActiveDialogue);
        Assert.True(player.GetHealth() > 0);
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void TheSiegeStartedByTheEldersTalkIsLostWhenTooFewVillagersSurvive()
    {
        var player = Village(false);
        var siege = Object.FindObjectOfType<Siege>();
        // Without the automatic start, the siege begins only through the villagers talk, whose
        // #startminigame row is clicked here.
        Assert.False(siege.PersistentSiegeExtrasData.HasStarted);
        Object.FindObjectsOfType<Dialogue>().Single(d => d.DialogueName == "villagers").OnItemClicked();
        EngineHost.Frames(60);

        // RequiredVillagers stays at 2, so losing one villager to the raider leaves too few. The
        // siege is not finished, game over is flashed, and the hero's health is 0.
        Hit(Ld.Enemies.OfType<Villager>().First(), Raider());

        Assert.StartsWith("1 ", Hud(siege.VillagersLeftText));
        Assert.False(siege.PersistentSiegeExtrasData.IsFinished);
        Assert.Equal(Ld.GetText("game_over"), Ld.FlashMessageText.text);
        Assert.Equal(0, player.GetHealth());
        EngineHost.Frames(60);
        Assert.Empty(EngineHost.Errors);
    }
}
