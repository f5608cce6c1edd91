using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class FightExploreTests : GameTest
{
    readonly ITestOutputHelper _out;
    public FightExploreTests(ITestOutputHelper o) { _out = o; }
    static LevelData Level => LevelDataDependent.LevelData;

    [Fact]
    public void Explore()
    {
        FrozenBeast b = null; FrozenWall ice = null;
        Scenes.LevelExtras = (level, root) =>
        {
            GameObject.Find("LevelData").GetComponent<LevelData>().URand = new UnityRandom(1);
            b = Scenes.Enemy<FrozenBeast>(Scenes.Block(root, 0, 10, 11), "npc_frozen_beast", 180);
            b.PersistentData.Hidden = true;
            ice = new GameObject("ice").AddComponent<FrozenWall>();
            ice.transform.SetParent(b.transform.parent, false);
            ice.transform.rotation = Quaternion.Euler(0, 270, 0);
            ice.Type = EnvironmentItem.ItemType.Wall;
            ice.WalkThrough = ice.ThrowThrough = false;
        };
        var player = Scenes.StartLevel();
        EngineHost.Frames(30);
        _out.WriteLine($"ice dir={ice.Direction} linked={ice.LinkedBeast} hp={ice.GetHealth()} grid={ice.GridX},{ice.GridZ} fight={Level.FightMode} hidden={b.PersistentData.Hidden} rot={Level.GroupControls.transform.eulerAngles.y}");
        var punch = Level.SpellsController.GetHandManeuver();
        _out.WriteLine("targets: " + string.Join(",", punch.GetAllTargets()));
        Program.Click(GameObject.Find("ManualFight"));
        Program.Click(GameObject.Find("Maneuver"));
        for (var i = 0; i < 60; i++) { EngineHost.Frame(); if (i % 10 == 0) _out.WriteLine($"{i} fight={Level.FightMode} hidden={b.PersistentData.Hidden} hp={b.GetHealth()} aip={Level.AttackInProgress} manual={Level.ManualFightMode}"); }
        _out.WriteLine("errors: " + string.Join("\n", EngineHost.Errors.Skip(1)));
    }
}
