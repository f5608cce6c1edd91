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

    public void Dispose()
    {
        EngineHost.ResetAll();
        Scenes.LevelExtras = null;
        if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
    }
}
