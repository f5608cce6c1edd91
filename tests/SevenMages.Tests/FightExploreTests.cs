using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

class Hook : System.IO.TextWriter
{
    readonly System.IO.TextWriter _o; readonly ITestOutputHelper _h;
    public Hook(System.IO.TextWriter o, ITestOutputHelper h) { _o = o; _h = h; }
    public override System.Text.Encoding Encoding => _o.Encoding;
    public override void WriteLine(string v) { _o.WriteLine(v); if (v != null && v.Contains("Cannot return")) _h.WriteLine(System.Environment.StackTrace); }
}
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
            enemy = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 12), "npc_undead", 180);
        };
        var orig = System.Console.Out;
        System.Console.SetOut(new Hook(orig, _out));
        var player = Scenes.StartLevel();
        System.Console.SetOut(orig);
        _out.WriteLine("errors: " + string.Join("\n", EngineHost.Errors));
        for (var i = 0; i < 10; i++) EngineHost.Frame();
        var end = GameObject.Find("EndTurn");
        _out.WriteLine("endturn " + end + " visible=" + end.GetComponent<ResizeAndAlignButton>().Visible);
        end.SendMessage("PointerDown"); end.SendMessage("PointerUp");
        for (var i = 0; i < 400; i++)
        {
            EngineHost.Frame();
            var st = enemy ? enemy.EnemyAnimator.GetCurrentAnimatorStateInfo(0) : default;
            if (i % 5 == 0) _out.WriteLine($"{i} fight={Level.FightMode} cur={Level.GetCurrentFighter()} order={string.Join(",", Level.FightOrderEntries.Select(e => e.Fighter.name + ":" + e.Score))} idx={Level.FightOrderIndex} enemy={(enemy ? enemy.transform.position + " " + enemy.transform.eulerAngles.y + " st=" + enemy.GetStateName(st.fullPathHash) + " hp=" + enemy.GetHealth() + " aip=" + enemy.ActionInProgress : "dead")} player hp={player.GetHealth()} fb={Level.GroupControls.FightButtonsEnabled} flash={Level.FlashMessageText.text}");
        }
        _out.WriteLine("errors: " + string.Join("\n", EngineHost.Errors));
    }
}
