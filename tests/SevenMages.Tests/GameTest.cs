using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world: tests run one at a time, each on a clean engine and its own save folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    readonly string _dataPath = Path.Combine(Path.GetTempPath(), "SevenMagesTest-" + Guid.NewGuid().ToString("N"));

    protected GameTest()
    {
        Environment.SetEnvironmentVariable("SEVENMAGES_DATA", _dataPath);
        EngineHost.ResetAll();
        Scenes.LevelExtras = null;
    }

    // A party member in the next group, on a square of the Crypt.
    protected static PlayerCharacter Recruit(PlayerCharacter player, int x, int z)
    {
        var square = Scenes.Block(GameObject.Find(Scenes.Crypt).transform, 0, x, z);
        var mage = UnityEngine.Object.Instantiate(Resources.Load<PlayerCharacter>("player_female_player"), square.position, Quaternion.identity);
        mage.PersistentData.GroupNumber = player.PersistentData.GroupNumber + 1;
        mage.OnEnable();
        return mage;
    }

    // The text of a key's row in the sheet: a key without a row would be shown as the key itself.
    protected static string RowText(string key)
    {
        var text = LevelDataDependent.LevelData.GetText(key);
        Assert.NotEqual(key, text);
        return text;
    }

    public void Dispose()
    {
        EngineHost.ResetAll();
        Scenes.LevelExtras = null;
        if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
    }
}
