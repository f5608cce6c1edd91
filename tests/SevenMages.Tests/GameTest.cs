using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world: tests run one at a time, each on a clean engine and its own save folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    /// <summary>
    /// A fresh folder per test, named by a new Guid, so no test reads saves left by another.
    /// </summary>
    readonly string _dataPath = Path.Combine(Path.GetTempPath(), "SevenMagesTest-" + Guid.NewGuid().ToString("N"));

    protected GameTest()
    {
        // Points the game's saves at this test's folder before the engine is reset.
        Environment.SetEnvironmentVariable("SEVENMAGES_DATA", _dataPath);
        EngineHost.ResetAll();
        // A hook left by the previous test would otherwise place its objects in this test's level.
        Scenes.LevelExtras = null;
    }

    // The level's dice (LevelData.URand), seeded as the level is built: the same rolls each run (the party moves first in a fight).
    protected static void Seed() => GameObject.Find("LevelData").GetComponent<LevelData>().URand = new UnityRandom(1);

    // A party member in the next group, on a square of the Crypt.
    protected static PlayerCharacter Recruit(PlayerCharacter player, int x, int z)
    {
        var square = Scenes.Block(GameObject.Find(Scenes.Crypt).transform, 0, x, z);
        var mage = UnityEngine.Object.Instantiate(Resources.Load<PlayerCharacter>("player_female_player"), square.position, Quaternion.identity);
        // One group number above the player's, so the mage forms a separate group.
        mage.PersistentData.GroupNumber = player.PersistentData.GroupNumber + 1;
        mage.OnEnable();
        return mage;
    }

    // A companion as a dialogue's #addchar recruits one: its prefab at the active player's square and group, with the equipment it comes with.
    protected static PlayerCharacter Recruit(string path, params string[] equipment)
    {
        var active = LevelDataDependent.LevelData.ActivePlayer;
        var recruit = UnityEngine.Object.Instantiate(Resources.Load<PlayerCharacter>(path));
        recruit.PresetEquipment.AddRange(equipment.Select(Resources.Load<InventoryItem>));
        recruit.transform.position = active.GetRealPosition();
        recruit.transform.rotation = active.GetRealRotation();
        recruit.PersistentData.GroupNumber = active.PersistentData.GroupNumber;
        recruit.OnEnable();
        EngineHost.Frames(3);
        return recruit;
    }

    // The text of a key's row in the sheet: a key without a row would be shown as the key itself.
    protected static string RowText(string key)
    {
        var text = LevelDataDependent.LevelData.GetText(key);
        // The text equals the key only when the sheet has no row for it.
        Assert.NotEqual(key, text);
        return text;
    }

    public void Dispose()
    {
        EngineHost.ResetAll();
        Scenes.LevelExtras = null;
        // The folder exists only once something was saved, hence the check; the delete is
        // recursive.
        if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
    }
}
