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
        Morighael b = null;
        Scenes.LevelExtras = (level, root) =>
        {
            GameObject.Find("LevelData").GetComponent<LevelData>().URand = new UnityRandom(1);
            b = Scenes.Enemy<Morighael>(Scenes.Block(root, 0, 10, 12), "npc_morighael", 180);
        };
        var player = Scenes.StartLevel();
        for (var i = 0; i < 300; i++) { EngineHost.Frame(); if (i % 10 == 0) _out.WriteLine($"{i} fight={Level.FightMode} cur={Level.GetCurrentFighter()} tgt={b.FightTarget} enc={b.PersistentBossExtras.Encountered} ff={b.PersistentBossExtras.FirstFightStarted} dlg={b.Dialogue} shown={Level.DialogueShown} active={Level.ActiveDialogue} st={b.GetStateName(b.EnemyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash)}"); }
        _out.WriteLine("errors: " + string.Join("\n", EngineHost.Errors.Skip(1)));
    }
}
