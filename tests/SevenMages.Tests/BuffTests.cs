/*
 * Checks the Earth element's armor spell in the level scene by driving the game's own buttons and
 * fights. CastArmorOn clicks through the spell panel by name, sends pointer messages to the armor
 * button and then to the target's portrait, and requires exactly one ArmorBuff in the level's
 * buffs. The first test adds an undead through Scenes.LevelExtras before Scenes.StartLevel, waits
 * for the fight buttons, and checks the boost each round until the fight ends. The second test
 * casts, quick-saves and quick-loads, then checks that a new player object with the same id
 * carries an equal buff.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class BuffTests : GameTest
{
    /// <summary>
    /// An expression body is read afresh on every use, so after a quick load it gives whatever
    /// LevelDataDependent.LevelData holds then.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;

    /// <summary>
    /// GameObject.Find looks the object up by name; EngineHost.Frame runs once afterwards so the
    /// next click sees the panel this click opened.
    /// </summary>
    static void Click(string name) { Program.Click(GameObject.Find(name)); EngineHost.Frame(); }

    // The Spell button, the Earth element, the Armor button (its highest level the energy allows), then the target's portrait.
    static ArmorBuff CastArmorOn(PlayerCharacter target)
    {
        Click("Spell");
        Click("Earth");
        // First throws if no attack button holds an ArmorSpell, so the two clicks above must have
        // filled the buttons.
        var button = Level.AttackButtons.First(b => b.AssignedAttack is ArmorSpell);
        button.SendMessage("PointerDown");
        button.SendMessage("PointerUp");
        target.Hud.SendMessage("PointerDown");
        target.Hud.SendMessage("PointerUp");
        EngineHost.Frames(60);
        // Assert.Single fails on zero buffs and on two or more, so a buff left over from earlier
        // would also fail here.
        return Assert.IsType<ArmorBuff>(Assert.Single(Level.Buffs));
    }

    [Fact]
    public void ArmorRaisesThePlayersDefenceThroughTheFightsRoundsAndGoesWhenItEnds()
    {
        Enemy enemy = null;
        Scenes.LevelExtras = (level, root) =>
        {
            Seed(); // the player opens the fight
            enemy = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 11), "npc_undead", 180);
        };
        var player = Scenes.StartLevel();
        // The values before the cast, which every later check either adds 15 to or expects back.
        int min = player.GetMinPhysicalDefense(), max = player.GetMaxPhysicalDefense(), health = player.GetHealth();
        // The loop gives up silently after 100 frames if the fight buttons never come on.
        for (var i = 0; i < 100 && !Level.GroupControls.FightButtonsEnabled; i++)
            EngineHost.Frame();

        var buff = CastArmorOn(player);
        Assert.Same(player, buff.AssignedTarget);
        Assert.Equal(min + 15, player.GetMinPhysicalDefense()); // the third level's boost
        Assert.Equal(max + 15, player.GetMaxPhysicalDefense());

        var round = Level.RoundCounter;
        // `enemy &&` uses the Unity object's bool conversion, so the loop also ends once the
        // undead is destroyed.
        while (enemy && Level.RoundCounter < round + 10) // the undead's hits and the player's punches, round after round
        {
            for (var i = 0; i < 300 && !(Level.GroupControls.FightButtonsEnabled && Level.GetCurrentFighter() == player); i++)
                EngineHost.Frame();
            Assert.Contains(buff, Level.Buffs);
            Assert.Equal(max + 15, player.GetMaxPhysicalDefense());
            Level.HandSelection((int)LevelData.AttackMode.Physical);
            EngineHost.Frames(60);
        }
        // At least three rounds must have passed, so the unchanged health covers several enemy
        // turns.
        Assert.True(Level.RoundCounter > round + 2);
        Assert.Equal(health, player.GetHealth()); // the undead's 4-8 never got through

        for (var i = 0; i < 300 && Level.FightMode; i++)
            EngineHost.Frame();
        Assert.False(Level.FightMode);
        // Assert.False passes only if the buff object is null or destroyed.
        Assert.False(buff);
        Assert.Empty(Level.Buffs);
        Assert.Equal(min, player.GetMinPhysicalDefense());
        Assert.Equal(max, player.GetMaxPhysicalDefense());
    }

    [Fact]
    public void QuickSaveAndLoadBringTheArmorBackOnTheSamePlayer()
    {
        var player = Scenes.StartLevel();
        int min = player.GetMinPhysicalDefense(), max = player.GetMaxPhysicalDefense();
        // This test clicks ManualFight instead of waiting for an enemy's fight.
        Click("ManualFight");
        var buff = CastArmorOn(player);
        // Kept from the cast so the loaded buff is compared against whatever level the energy
        // allowed, not a fixed 15.
        int level = buff.PersistentData.Level, boost = buff.PhysicalDefense;

        EngineHost.PressButton("Quick Save");
        EngineHost.Frames(10);
        EngineHost.PressButton("Quick Load");
        EngineHost.Frames(60);

        var loaded = Level.ActivePlayer;
        // The loaded player is a new object with the old id, and the old buff is gone; the buff
        // found now must point at the new player as target and as caster.
        Assert.NotSame(player, loaded);
        Assert.Equal(player.UniqueObjectId, loaded.UniqueObjectId);
        Assert.False(buff);
        var back = Assert.IsType<ArmorBuff>(Assert.Single(Level.Buffs));
        Assert.Same(loaded, back.AssignedTarget);
        Assert.Same(loaded, back.Caster);
        Assert.IsType<ArmorSpell>(back.CastingSpell);
        Assert.Equal(level, back.PersistentData.Level);
        Assert.True(back.PersistentData.Permanent);
        Assert.Equal(min + boost, loaded.GetMinPhysicalDefense());
        Assert.Equal(max + boost, loaded.GetMaxPhysicalDefense());
    }
}
