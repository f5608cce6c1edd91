using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FightTests : GameTest
{
    static LevelData Level => LevelDataDependent.LevelData;

    // An undead as the Crypt holds it: on the block before the party, facing it, its animator in the controller's Idle state.
    static Enemy PlaceEnemy(Transform root)
    {
        var body = new GameObject("npc_undead");
        body.transform.SetParent(Scenes.Block(root, 0, 10, 11), false);
        body.transform.rotation = Quaternion.Euler(0, 180, 0);
        var animator = body.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "npc_undead" };
        animator.Play("Idle");
        var enemy = body.AddComponent<Enemy>();
        enemy.DisplayName = enemy.PersistentData.PrefabPath = "npc_undead";
        enemy.PersistentData.Health = enemy.PersistentData.MaxHealth = 20;
        return enemy;
    }

    // The damage label every enemy instantiates (gui_enemy_blood): its icon and its number.
    static void RegisterBlood() => EngineHost.RegisterPrefab("gui_enemy_blood", () =>
    {
        var blood = new GameObject("gui_enemy_blood", typeof(RectTransform));
        blood.AddComponent<SmoothToolsUi>();
        new GameObject("Image", typeof(RectTransform), typeof(Image)).transform.SetParent(blood.transform, false);
        new GameObject("Text", typeof(RectTransform), typeof(Text)).transform.SetParent(blood.transform, false);
        return blood;
    });

    [Fact]
    public void LevelLoadWiresTheHudAttackButtonsAndMoney()
    {
        Scenes.StartLevel();
        Level.Money = 40;
        var before = Level;
        GlobalData.Instance.TransferBy(new Teleport.LevelExitData { TargetLevelName = Scenes.Crypt, TargetPointName = "crypt_from_town" }, Vector3.zero);
        for (var i = 0; i < 600 && (ReferenceEquals(Level, before) || GlobalData.Instance.IsTransfering || GlobalData.Instance.IsLoading); i++)
            EngineHost.Frame();
        var hud = GameObject.Find("HudCanvas").transform;
        Assert.Equal(Enumerable.Range(0, 6), Level.AttackButtons.Where(b => b.transform.parent == hud).Select(b => b.ResizeAndAlignButton.Order));
        Assert.Equal(new[] { 2, 1, 0 }, Level.AttackLevelButtons.Where(b => b.transform.parent.name == "ContainedButtons").Select(b => b.ResizeAndAlignButton.Order));
        Assert.Equal("40", GameObject.Find("MoneyBox/Amount").GetComponent<Text>().text);
    }

    [Fact]
    public void EnemyTakesThePlayersScheduledDamageAndDiesAtZeroAndACrateBreaks()
    {
        RegisterBlood();
        Enemy enemy = null;
        BreakableEnvironmentItem crate = null;
        Scenes.LevelExtras = (level, root) =>
        {
            enemy = PlaceEnemy(root);
            crate = new GameObject("crate").AddComponent<BreakableEnvironmentItem>();
            crate.transform.SetParent(Scenes.Block(root, 0, 9, 10), false);
            crate.PersistentData.Health = crate.PersistentData.MaxHealth = 5;
        };
        var player = Scenes.StartLevel();
        var experience = player.PersistentData.Experience;

        enemy.SetScheduledDamage(player, 4);
        enemy.SetScheduledDamage(player, 3);
        Assert.True(enemy.HandleScheduledDamage());
        Assert.Equal(13, enemy.GetHealth());
        Assert.Equal("7", enemy.GetComponentInChildren<Text>().text);
        Assert.Same(player, enemy.LastAttacker);
        enemy.SetScheduledDamage(player, 13);
        enemy.HandleScheduledDamage();
        EngineHost.Frames(2);
        Assert.False(enemy);
        Assert.DoesNotContain(enemy, Level.Enemies);
        Assert.Equal(experience + enemy.ExperienceDrop, player.PersistentData.Experience);

        crate.SetScheduledDamage(player, 2);
        crate.HandleScheduledDamage();
        Assert.Equal(3, crate.GetHealth());
        crate.SetScheduledDamage(player, 3);
        crate.HandleScheduledDamage();
        EngineHost.Frame();
        Assert.False(crate);
        Assert.DoesNotContain(crate, Level.BreakableItems);
    }

    [Fact]
    public void PlayerPunchesTheAdjacentEnemyInAFightAndTheTurnPasses()
    {
        RegisterBlood();
        // The bare-hand maneuver the spells controller names (values are the lead's to confirm in the prefab builders).
        EngineHost.RegisterPrefab("maneuver_punch", () =>
        {
            var punch = new GameObject("maneuver_punch").AddComponent<BasicPhysicalAttack>();
            punch.DisplayName = "maneuver_punch";
            punch.EnergyConsumption = new[] { 1, 2, 3 };
            return punch.gameObject;
        });
        Enemy enemy = null;
        Scenes.LevelExtras = (level, root) =>
        {
            var levelData = GameObject.Find("LevelData").GetComponent<LevelData>();
            levelData.URand = new UnityRandom(1); // with this seed the player opens the fight
            // ToolsEssentials parts the stand-in tools lack: the maneuver animator under the group and the spells controller.
            var animator = new GameObject("animation_physical_maneuvers");
            animator.transform.SetParent(GameObject.Find("GroupControls").transform, false);
            animator.AddComponent<ManeuverAnimator>();
            new GameObject("Bone001").transform.SetParent(animator.transform, false);
            var spells = new GameObject("SpellsController");
            spells.transform.SetParent(levelData.transform.parent, false);
            spells.AddComponent<SpellsController>().HandManeuverName = "maneuver_punch";
            enemy = PlaceEnemy(root);
        };
        var player = Scenes.StartLevel();
        for (var i = 0; i < 100 && !Level.GroupControls.FightButtonsEnabled; i++)
            EngineHost.Frame();
        Assert.True(Level.FightMode);
        Assert.Same(player, Level.GetCurrentFighter());
        int min = player.GetMinAttack(), max = player.GetMaxAttack(), energy = player.GetEnergy();

        Level.HandSelection((int)LevelData.AttackMode.Physical); // the Maneuver button: bare hands pick the hand maneuver at its highest level
        Assert.IsType<BasicPhysicalAttack>(Level.ChosenAttack);
        Assert.Equal(energy - 3, player.GetEnergy());
        EngineHost.Frames(60);
        Assert.InRange(20 - enemy.GetHealth(), Mathf.RoundToInt(min * 2f), Mathf.RoundToInt(max * 2f));
        Assert.Same(player, enemy.LastAttacker);
        Assert.Same(enemy, Level.GetCurrentFighter());
        Assert.Null(Level.AttackInProgress);
    }
}
