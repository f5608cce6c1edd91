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
        InvisibleEnemy b = null;
        Scenes.LevelExtras = (level, root) =>
        {
            GameObject.Find("LevelData").GetComponent<LevelData>().URand = new UnityRandom(1);
            b = Scenes.Enemy<InvisibleEnemy>(Scenes.Block(root, 0, 10, 11), "npc_ghost_rider", 180);
        };
        var player = Scenes.StartLevel();
        for (var i = 0; i < 60; i++) { EngineHost.Frame(); if (i % 10 == 0) _out.WriteLine($"{i} fight={Level.FightMode} cur={Level.GetCurrentFighter()} tgt={b.FightTarget} hp={b.GetHealth()} range={b.InGameRange} st={b.GetStateName(b.EnemyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash)} endturn={GameObject.Find("EndTurn").GetComponent<ResizeAndAlignButton>().Visible}"); }
        _out.WriteLine("errors: " + string.Join("\n", EngineHost.Errors.Skip(1)));
    }
}
