/*
 * Drives the party's weapon maneuvers and one water spell through real fight turns, then checks
 * who was hurt, pushed or pulled and where the party stands. Fight lays a cross of blocks around
 * the party, places harmless, fixed-guard undead with 500 health on the given squares, and equips
 * a weapon whose type is overwritten. Use turns the party to a yaw, opens the action's attack
 * buttons, long-presses one attack and picks its level, checking the energy charged. Each test
 * alternates Use and TurnPasses: TurnPasses waits for the enemies' turn before the checks, and the
 * next Use waits for the player's turn again. Facing angles follow Unity's yaw: 0 looks to +z, 90
 * to +x, 180 to −z and 270 to −x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class ManeuverTests : GameTest
{
    /// <summary>
    /// Re-read on every access, so it always follows the LevelData of the level now running.
    /// </summary>
    static LevelData Level => LevelDataDependent.LevelData;

    /// <summary>
    /// Set by Fight from StartLevel; PlayersTurn and Use compare against this character and charge
    /// it, so Fight must run first.
    /// </summary>
    PlayerCharacter _player;

    /// <summary>
    /// Steps one frame at a time until the condition holds or the frame budget runs out, then
    /// asserts it, so a stalled turn fails the test instead of hanging it.
    /// </summary>
    static void Until(Func<bool> done, int frames = 900)
    {
        for (var i = 0; i < frames && !done(); i++)
            EngineHost.Frame();
        Assert.True(done());
    }

    /// <summary>
    /// Use waits on all three conditions before turning the party and again after, so no input is
    /// given while an attack is still playing out.
    /// </summary>
    bool PlayersTurn() => Level.GetCurrentFighter() == _player && Level.GroupControls.FightButtonsEnabled && !Level.AttackInProgress;

    // The party (at [0][10; 10], opening the fight) with harmless undead standing guard on the squares given (blocks laid up to them), the weapon in hand.
    Enemy[] Fight(string weapon, Attack.WeaponType type, params (int x, int z)[] squares)
    {
        // Filled by the LevelExtras callback below, not here; the same array instance is returned,
        // so tests see the enemies that the callback created.
        var enemies = new Enemy[squares.Length];
        Scenes.LevelExtras = (level, root) =>
        {
            Seed();
            // Row z = 10 and column x = 10, each from 7 to 14, make a cross through the party's
            // square that gives floor to every square the tests use, such as the bump target (10,
            // 14) and the charge's end (8, 10).
            for (var x = 7; x <= 14; x++) Scenes.Block(root, 0, x, 10);
            for (var z = 7; z <= 14; z++) Scenes.Block(root, 0, 10, z);
            for (var i = 0; i < squares.Length; i++)
            {
                var enemy = enemies[i] = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, squares[i].x, squares[i].z), "npc_undead", 180);
                // Zero attack keeps the party unhurt over the enemies' turns, and 500 health is
                // the baseline that Hurt compares against.
                enemy.MinAttack = enemy.MaxAttack = 0;
                enemy.PersistentData.Health = enemy.PersistentData.MaxHealth = 500;
                enemy.PersistentData.Guard = Enemy.GuardMode.Fixed;
            }
        };
        _player = Scenes.StartLevel();
        if (weapon != null)
        {
            // The weapon type is overwritten on a fresh instance, so one prefab serves several
            // classes: the sword as Blades or Blunt, the halberd as Pikes or Bows.
            var item = UnityEngine.Object.Instantiate(Resources.Load<InventoryItem>(weapon));
            item.WeaponType = type;
            // Strength is raised to the item's requirement but never lowered.
            _player.PersistentData.Strength = Mathf.Max(_player.PersistentData.Strength, item.RequiredStrength);
            Level.Inventory.EquipHandItem(item, _player);
            Level.CloseAll();
        }
        Until(PlayersTurn);
        // Errors logged during setup are dropped, so each test's final Assert.Empty covers only
        // what its own actions log.
        EngineHost.Errors.Clear();
        return enemies;
    }

    // The player's next turn, facing the angle: the action button (and element), the weapon's catalogue on the attack buttons, the maneuver held for its levels and the level's button.
    Attack Use(string name, int level, float facing, Func<List<Attack>> catalogue = null, string mode = "Maneuver", string element = null)
    {
        Until(PlayersTurn);
        // Turn gives the signed shortest turn from the current yaw; the next wait lets the
        // rotation settle within one degree and the turn return to the player.
        Level.GroupControls.RotateBy(Turn(Level.GroupControls.transform.rotation.eulerAngles.y, facing));
        Until(() => Mathf.Abs(Turn(Level.GroupControls.transform.rotation.eulerAngles.y, facing)) < 1f && PlayersTurn());
        // Energy is reset to 100 before the reading, so a run of maneuvers never runs dry and the
        // charge below is measured from a known value.
        _player.PersistentData.Energy = 100;
        var energy = _player.GetEnergy();
        // mode names the action button ("Maneuver" or "Spell") and element an optional sub-button
        // such as "Water"; each click gets a frame so the attack buttons can lay out.
        Program.Click(GameObject.Find(mode));
        EngineHost.Frame();
        if (element != null)
        {
            Program.Click(GameObject.Find(element));
            EngineHost.Frame();
        }
        var shown = Level.AttackButtons.Where(b => b.ResizeAndAlignButton.Visible).ToList();
        if (catalogue != null)
            Assert.Equal(catalogue().OrderBy(a => a.DisplayName), shown.Select(b => b.AssignedAttack).OrderBy(a => a.DisplayName));
        var button = shown.Single(b => b.AssignedAttack.DisplayName == name);
        // Pointer down with no pointer up for 20 frames is a long press, which must open the level
        // choice.
        button.SendMessage("PointerDown");
        EngineHost.Frames(20);
        Assert.True(Level.ChoosingAttackLevel);
        // Level buttons run highest first: Order is 2 − level, so level 2 is the button at order 0
        // and level 0 the one at order 2.
        Program.Click(Level.AttackLevelButtons.Single(b => b.ResizeAndAlignButton.Order == 2 - level).gameObject);
        // The charge must be exactly the chosen level's EnergyConsumption entry.
        Assert.Equal(energy - button.AssignedAttack.EnergyConsumption[level], _player.GetEnergy());
        return button.AssignedAttack;
    }

    /// <summary>
    /// Returns the signed difference in [−180, 180); e.g. from 350 to 10: (10 − 350) % 360 = −340,
    /// + 540 = 200, % 360 = 200, − 180 = 20, a 20° turn rather than −340°. The +540 keeps the
    /// second % positive, since C#'s % keeps the sign of the dividend.
    /// </summary>
    static float Turn(float from, float to) => ((to - from) % 360 + 540) % 360 - 180;

    // The attack's turn ends: the enemies' turn comes.
    static void TurnPasses() => Until(() => Level.GetCurrentFighter() is Enemy && !Level.AttackInProgress);

    /// <summary>
    /// Taking a Component lets the party's GroupControls be located as well as enemies.
    /// </summary>
    static (int x, int z) Square(Component character)
    {
        var block = Level.GetBlockByCoordinates(character.transform.position);
        return (block.GridX, block.GridZ);
    }

    static bool Hurt(Enemy enemy) => enemy.GetHealth() < 500;

    [Fact]
    public void BladeManeuversSlashAndUncoverSlashRepeatedlyAndSwirlAroundTheParty()
    {
        var e = Fight("item_sword", Attack.WeaponType.Blades, (10, 11), (9, 10), (11, 10));
        Assert.IsType<SlashAndUncover>(Use("maneuver_slash_and_uncover", 2, 0, Level.SpellsController.GetBladeManeuvers));
        TurnPasses();
        Assert.True(Hurt(e[0]) && !Hurt(e[1]) && !Hurt(e[2]));
        Assert.Equal(0.75f, e[0].UncoverValue);

        Assert.IsType<MultipleSlashes>(Use("maneuver_multiple_slashes", 0, 270));
        TurnPasses();
        Assert.True(Hurt(e[1]) && !Hurt(e[2]));

        // e[0] is already hurt, so the swirl is checked by a further drop against this snapshot.
        var health = e[0].GetHealth();
        Assert.IsType<Swirl>(Use("maneuver_swirl", 1, 0));
        TurnPasses();
        Assert.True(e[0].GetHealth() < health && Hurt(e[2]));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void BluntManeuversBumpStunSwirlBumpingAndChargeThroughTheFoe()
    {
        var e = Fight("item_sword", Attack.WeaponType.Blunt, (10, 11), (9, 10), (10, 9), (11, 10));
        Assert.IsType<Bump>(Use("maneuver_bump", 2, 0, Level.SpellsController.GetBluntManeuvers));
        TurnPasses();
        Assert.Equal((10, 14), Square(e[0])); // three squares at the highest level; a bump hurts only by magic
        Assert.False(Hurt(e[0]));

        Assert.IsType<HitAndStun>(Use("maneuver_hit_and_stun", 2, 270));
        TurnPasses();
        Assert.True(Hurt(e[1]) && e[1].IsStunned());

        // Facing 180 looks behind; each foe hit is pushed one square outward: (10, 9) to (10, 8)
        // and (11, 10) to (12, 10).
        Assert.IsType<SwirlBump>(Use("maneuver_swirl_bump", 0, 180));
        TurnPasses();
        Assert.True(Hurt(e[2]) && Hurt(e[3]));
        Assert.Equal((10, 8), Square(e[2]));
        Assert.Equal((12, 10), Square(e[3]));

        var health = e[1].GetHealth();
        Assert.IsType<UnstoppableAttack>(Use("maneuver_unstoppable_attack", 0, 270));
        TurnPasses();
        Assert.True(e[1].GetHealth() < health);
        // The charge passed through the foe at (9, 10) and left the party two squares from its
        // start.
        Assert.Equal((8, 10), Square(Level.GroupControls));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void PikeManeuversStabTwoSquaresPullAndThrowThePikeThatComesBack()
    {
        var e = Fight("item_halberd", Attack.WeaponType.Pikes, (10, 12), (8, 10), (13, 10), (10, 9));
        Assert.IsType<LongStab>(Use("maneuver_long_stab", 0, 0, Level.SpellsController.GetPikesManeuvers));
        TurnPasses();
        Assert.True(Hurt(e[0]));
        Assert.Equal((10, 12), Square(e[0]));

        Assert.IsType<LongStabAndPull>(Use("maneuver_long_stab_and_pull", 0, 0));
        TurnPasses();
        // The pull draws the foe from two squares ahead, (10, 12), to the adjacent (10, 11).
        Assert.Equal((10, 11), Square(e[0]));

        Assert.IsType<SwirlPull>(Use("maneuver_swirl_pull", 0, 270));
        TurnPasses();
        Assert.True(Hurt(e[1]));
        Assert.Equal((9, 10), Square(e[1]));

        var pike = Level.ActiveWeapon;
        Assert.IsType<ThrowAndReturn>(Use("maneuver_throw_and_return", 0, 90));
        TurnPasses();
        Assert.True(Hurt(e[2]));
        // The pike that comes back must be the same instance as before the throw; the i && filter
        // skips empty or destroyed slots through Unity's bool conversion.
        Assert.Same(pike, _player.EquippedItems.Single(i => i && i.WeaponType == Attack.WeaponType.Pikes));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void BowManeuversShootAlongTheLineThroughItAroundAndFromFoeToFoe()
    {
        var e = Fight("item_halberd", Attack.WeaponType.Bows, (10, 13), (12, 10), (13, 10), (7, 10), (10, 9));
        Assert.IsType<SingleShot>(Use("maneuver_single_shot", 0, 0, Level.SpellsController.GetBowsManeuvers));
        TurnPasses();
        Assert.True(Hurt(e[0]) && !Hurt(e[1]));

        var health = e[0].GetHealth();
        Assert.IsType<MultipleShots>(Use("maneuver_multiple_shots", 0, 0));
        TurnPasses();
        Assert.True(e[0].GetHealth() < health);

        Assert.IsType<UnstoppableShot>(Use("maneuver_unstoppable_shot", 0, 90));
        TurnPasses();
        // The unstoppable shot passes (12, 10) and also hits (13, 10) behind it.
        Assert.True(Hurt(e[1]) && Hurt(e[2]));

        health = e[0].GetHealth();
        Assert.IsType<SwirlShots>(Use("maneuver_swirl_shots", 0, 0));
        TurnPasses();
        Assert.True(e[0].GetHealth() < health && Hurt(e[3])); // the turn passes as the last arrow lands

        var healths = e.Select(x => x.GetHealth()).ToArray();
        var wandering = Assert.IsType<WanderingShot>(Use("maneuver_wandering_shot", 0, 0));
        TurnPasses();
        // The number of enemies that lost health since the snapshot must equal the level-0 entry
        // of TargetsToHit.
        Assert.Equal(wandering.TargetsToHit[0], e.Where((x, i) => x.GetHealth() < healths[i]).Count());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void ShieldManeuversGuardTheBearerMarkTheFoeBrawlOnAndFlyAtTheFarFoe()
    {
        var e = Fight("item_shield", Attack.WeaponType.Shields, (10, 11), (10, 12), (7, 10));
        Assert.IsType<BigShieldManeuver>(Use("maneuver_big_shield", 2, 0, Level.SpellsController.GetShieldsManeuvers));
        TurnPasses();
        Assert.Contains(Level.Buffs, b => b is BigShieldBuff && b.Caster == _player);

        Assert.IsType<EyeForEye>(Use("maneuver_eye_for_eye", 0, 0));
        // Waits until the foe ahead carries two EyeForEye rounds before awaiting the enemies'
        // turn.
        Until(() => e[0].EyeForEyeRounds == 2);
        TurnPasses();

        Assert.IsType<Brawl>(Use("maneuver_brawl", 0, 0));
        TurnPasses();
        Assert.True(Hurt(e[0]) && Hurt(e[1]) && !Hurt(e[2]));

        Assert.IsType<LivingWeapon>(Use("maneuver_living_weapon", 0, 270));
        TurnPasses();
        Assert.True(Hurt(e[2]));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void HurricaneStrikesAheadLeftAndThenRightButNotBehind()
    {
        var e = Fight("item_shield", Attack.WeaponType.Shields, (10, 11), (9, 10), (11, 10), (10, 9));
        Assert.IsType<Hurricane>(Use("maneuver_hurricane", 1, 0));
        TurnPasses();
        Assert.True(Hurt(e[0]) && Hurt(e[1]) && Hurt(e[2]) && !Hurt(e[3]));
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void FrozenAttackFreezesTheFoeAhead()
    {
        var e = Fight(null, Attack.WeaponType.None, (10, 11));
        var frozen = Assert.IsType<FrozenAttack>(Use("water_frozen_attack", 1, 0, null, "Spell", "Water"));
        TurnPasses();
        // Damage must be exact: 500 minus the level-1 magical attack minus the player's water
        // bonus.
        Assert.Equal(500 - frozen.MagicalAttack[1] - _player.GetElementBonus(Attack.ElementType.Water), e[0].GetHealth());
        Assert.Empty(EngineHost.Errors);
    }

    [Fact]
    public void AManeuverTheRequirementsRefuseLeadsBackToTheActionsAndKeepsTheTurn()
    {
        var e = Fight("item_sword", Attack.WeaponType.Blades, (10, 11));
        _player.PersistentData.Energy = 0;
        Program.Click(GameObject.Find("Maneuver"));
        EngineHost.Frame();
        var swirl = Level.AttackButtons.Single(b => b.ResizeAndAlignButton.Visible && b.AssignedAttack is Swirl);
        // At zero energy the swirl is still shown, but it cannot be pressed.
        Assert.False(swirl.interactable);
        swirl.SendMessage("PointerDown");
        swirl.SendMessage("PointerUp");
        EngineHost.Frame();
        // A full press and release on the refused button must leave neither the attack choice nor
        // the level choice open.
        Assert.False(Level.ChoosingAttack || Level.ChoosingAttackLevel);
        Level.GroupControls.UseAttack(Level.SpellsController.GetAttackByName("maneuver_single_shot")); // a bow's maneuver repeated with a sword in hand
        EngineHost.Frames(60);
        // After 60 frames the turn is still the player's, nothing was spent and the foe is unhurt.
        Assert.True(PlayersTurn());
        Assert.Equal(0, _player.GetEnergy());
        Assert.False(Hurt(e[0]));
    }
}
