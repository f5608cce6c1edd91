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
        Enemy enemy = null;
        Scenes.LevelExtras = (level, root) =>
        {
            GameObject.Find("LevelData").GetComponent<LevelData>().URand = new UnityRandom(1);
            enemy = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 11, 11), "npc_undead", 270);
        };
        var player = Scenes.StartLevel();
        for (var i = 0; i < 300; i++)
        {
            if (Level.GetCurrentFighter() == player && GameObject.Find("EndTurn").GetComponent<ResizeAndAlignButton>().Visible) { GameObject.Find("EndTurn").SendMessage("PointerDown"); GameObject.Find("EndTurn").SendMessage("PointerUp"); }
            EngineHost.Frame();
            var st = enemy ? enemy.EnemyAnimator.GetCurrentAnimatorStateInfo(0) : default;
            if (i % 3 == 0) _out.WriteLine($"{i} fight={Level.FightMode} cur={Level.GetCurrentFighter()} enemy={enemy.transform.position} {enemy.transform.eulerAngles.y:F0} st={enemy.GetStateName(st.fullPathHash)} aip={enemy.ActionInProgress} used={enemy.FightActionUsed} tgt={enemy.FightTarget} smooth={enemy.SmoothingEnabled} php={player.GetHealth()} grid={enemy.GridX},{enemy.GridZ} p={player.GridX},{player.GridZ}");
        }
        _out.WriteLine("errors: " + string.Join("\n", EngineHost.Errors.Skip(1)));
    }
}
