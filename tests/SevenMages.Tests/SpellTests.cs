/*
 * Casts each spell or maneuver through the buttons a player uses. It checks the effect against the
 * attack's own per-level tables, indexed by Level.ChosenLevel. Fight sets up a seeded fight
 * against a harmless 200-health undead on the square ahead, then waits for the player's turn. Cast
 * and Use click the action buttons and press the matching attack button, and Square clicks a
 * minimap square for spells that need a target block. Until and Rounds advance frames toward a
 * condition under a frame cap and then assert it, so a stuck fight fails instead of hanging. Buffs
 * are found in Level.Buffs, and a destroyed buff object marks the end of its rounds.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class SpellTests : GameTest
{
    static LevelData Level => LevelDataDependent.LevelData;

    /// <summary>
    /// The condition is checked before each frame and again after the loop, so a condition first
    /// met on the last frame still passes.
    /// </summary>
    static void Until(Func<bool> done, int frames = 900)
    {
        for (var i = 0; i < frames && !done(); i++)
            EngineHost.Frame();
        Assert.True(done());
    }

    static void Click(string name) { Program.Click(GameObject.Find(name)); EngineHost.Frame(); }

    /// <summary>
    /// Sends PointerDown then PointerUp to the component's object, a tap that goes through the
    /// object's pointer handlers.
    /// </summary>
    static void Press(Component target) { target.SendMessage("PointerDown"); target.SendMessage("PointerUp"); }

    /// <summary>
    /// Both must hold: the player is the current fighter and the fight buttons are enabled.
    /// </summary>
    static bool PlayersTurn(PlayerCharacter player) => Level.GetCurrentFighter() == player && Level.GroupControls.FightButtonsEnabled;

    // Rounds go by, the player's turns ended with the turn button, until done.
    static void Rounds(PlayerCharacter player, Func<bool> done) => Until(() =>
    {
        if (done()) return true;
        // Ends the player's turn each time it comes up, so enemy turns and buff counters keep
        // advancing, within 6000 frames.
        if (PlayersTurn(player)) Press(GameObject.Find("EndTurn").transform);
        return false;
    }, 6000);

    // A fight with a harmless undead of 200 health on the square ahead, on the player's turn (seeded).
    static PlayerCharacter Fight(out Enemy enemy, Action<Transform> extras = null, Attack.WeaponType held = Attack.WeaponType.None)
    {
        Enemy placed = null;
        Scenes.LevelExtras = (level, root) =>
        {
            // Extras run before Seed, so objects they add are already placed when the seed is set.
            // Block (10, 12) is made as an empty square behind the enemy, which the block-targeted
            // spells aim at. Zero minimum and maximum attack keep the enemy from hurting the hero.
            extras?.Invoke(root);
            Seed();
            Scenes.Block(root, 0, 10, 12);
            placed = Scenes.Enemy<Enemy>(Scenes.Block(root, 0, 10, 11), "npc_undead", 180);
            placed.PersistentData.Health = placed.PersistentData.MaxHealth = 200;
            placed.MinAttack = placed.MaxAttack = 0;
        };
        var player = Scenes.StartLevel();
        if (held != Attack.WeaponType.None)
        {
            // A halberd stands in for bows and a sword for any other type, with WeaponType
            // overwritten. Strength is raised to at least the item's requirement before
            // EquipHandItem, and Level.CloseAll runs before the wait for the turn.
            var item = UnityEngine.Object.Instantiate(Resources.Load<InventoryItem>(held == Attack.WeaponType.Bows ? "item_halberd" : "item_sword"));
            item.WeaponType = held;
            player.PersistentData.Strength = Mathf.Max(player.PersistentData.Strength, item.RequiredStrength);
            Level.Inventory.EquipHandItem(item, player);
            Level.CloseAll();
        }
        // Full energy before the first turn, so the first cast is paid for at its energy-limited
        // level.
        player.PersistentData.Energy = player.GetMaxEnergy();
        Until(() => PlayersTurn(player));
        enemy = placed;
        return player;
    }

    // The action menu: Spell, the element, a tap on the spell's button (its highest level the energy allows).
    static T Cast<T>(Attack.ElementType element) where T : Attack => Use<T>("Spell", element.ToString());

    static T Use<T>(params string[] buttons) where T : Attack
    {
        // Clicks the named buttons in order. It then presses the first attack button whose attack
        // is a T and returns that attack, so the test can read its tables at Level.ChosenLevel.
        foreach (var name in buttons)
            Click(name);
        var button = Level.AttackButtons.First(b => b.AssignedAttack is T);
        Press(button);
        EngineHost.Frame();
        return (T)button.AssignedAttack;
    }

    // A square of the minimap, by its grid coordinates around the group.
    static void Square(int x, int z)
    {
        var centre = Level.GetBlockByCoordinates(Level.GroupControls.transform.position);
        var map = UnityEngine.Object.FindObjectOfType<Minimap>().transform;
        // The minimap's last 81 children form a 9 by 9 grid, rows by x and columns by z, each
        // offset by Minimap.Distance around the group's block. For example, the group's own square
        // is child childCount - 81 + Distance * 9 + Distance. One step in z is the next child, and
        // one step in x is nine children on.
        Program.Click(map.GetChild(map.childCount - 81 + (x - centre.GridX + Minimap.Distance) * 9 + z - centre.GridZ + Minimap.Distance).gameObject);
        EngineHost.Frame();
    }

    /// <summary>
    /// Assert.Single both returns the buff and requires exactly one of that type.
    /// </summary>
    static T Buff<T>() where T : Buff => Assert.Single(Level.Buffs.OfType<T>());

    [Fact]
    public void MagicalShotAndEnergyDrainHitTheEnemyAheadAndTheDrainRefillsTheCaster()
    {
        var player = Fight(out var enemy);
        var shot = Cast<MagicalShot>(Attack.ElementType.Mind);
        // The damage is read at the level the button chose, and the enemy's health is checked once
        // its turn begins. For the drain, energy is set to 30, so the expected energy is 30 minus
        // the cost plus the gain, capped at the maximum. For example, a cost of 10, a gain of 15
        // and a maximum of 40 give min(40, 35) = 35.
        var damage = shot.MagicalAttack[Level.ChosenLevel];
        Until(() => Level.GetCurrentFighter() == enemy);
        Assert.Equal(200 - damage, enemy.GetHealth());
        Until(() => PlayersTurn(player));
        player.PersistentData.Energy = 30;
        var drain = Cast<EnergyDrain>(Attack.ElementType.Water);
        int level = Level.ChosenLevel, spent = 30 - drain.EnergyConsumption[level];
        Until(() => Level.GetCurrentFighter() == enemy);
        Assert.Equal(200 - damage - drain.DamageCaused[level], enemy.GetHealth());
        Assert.Equal(Mathf.Min(player.GetMaxEnergy(), spent + drain.EnergyGained[level]), player.GetEnergy());
    }

    [Fact]
    public void StormStrikesTheSquareChosenOnTheMinimap()
    {
        var player = Fight(out var enemy);
        var storm = Cast<Storm>(Attack.ElementType.Air);
        // Storm waits for a block. Clicking (10, 11), the enemy's square, ends the wait, and the
        // enemy loses the spell's MagicalAttack.
        Assert.True(Level.WaitingForBlockSelection);
        Square(10, 11);
        Assert.False(Level.WaitingForBlockSelection);
        Until(() => Level.GetCurrentFighter() == enemy);
        Assert.Equal(200 - storm.MagicalAttack[Level.ChosenLevel], enemy.GetHealth());
    }

    [Fact]
    public void MagicalWallRisesOnTheEdgeAheadWithTheLevelsHealth()
    {
        var player = Fight(out var enemy);
        var wall = Cast<MagicalWall>(Attack.ElementType.Earth);
        Until(() => Level.GetCurrentFighter() == enemy);
        // The raised wall must be the only breakable item in the level. Its health comes from
        // WallHealth, it faces North, and it is anchored on the caster's own block.
        var raised = Assert.Single(UnityEngine.Object.FindObjectsOfType<BreakableEnvironmentItem>());
        Assert.Equal(wall.WallHealth[Level.ChosenLevel], raised.GetHealth());
        Assert.Equal(AnchoredItem.CompassDirection.North, raised.Direction);
        Assert.Same(Level.GetBlockByCoordinates(player.GetRealPosition()), raised.ParentBlock);
    }

    [Fact]
    public void WebTrapHoldsTheNearestEnemyForItsTurnsAndControlMakesItFriendlyForItsRounds()
    {
        var player = Fight(out var enemy);
        var web = Cast<WebTrapSpell>(Attack.ElementType.Earth);
        // The web is aimed at the empty block (10, 12) behind the enemy, yet the trap takes the
        // enemy as the nearest one. Its count is checked to drop once the player's turn returns,
        // and the stun ends when the buff object is destroyed.
        Square(10, 12);
        Until(() => Level.GetCurrentFighter() == enemy);
        var trap = Buff<WebTrapBuff>();
        Assert.Same(enemy, trap.AssignedTarget);
        var turns = trap.PersistentData.RemainingRounds;
        Assert.Equal(web.ValidForTurns[Level.ChosenLevel], turns);
        Assert.True(enemy.IsStunned());
        Until(() => PlayersTurn(player));
        Assert.True(trap.PersistentData.RemainingRounds < turns);
        Rounds(player, () => !trap);
        Assert.False(enemy.IsStunned());

        // Control aimed at the enemy's square makes it friendly for ValidForRounds. With no
        // hostile left the fight ends, so up to eight Sleep presses pass rounds until the buff
        // expires and the enemy turns hostile again.
        Until(() => PlayersTurn(player));
        player.PersistentData.Energy = player.GetMaxEnergy();
        var control = Cast<ControlSpell>(Attack.ElementType.Mind);
        Square(10, 11);
        var buff = Buff<ControlBuff>();
        Assert.Equal(control.ValidForRounds[Level.ChosenLevel], buff.PersistentData.RemainingRounds);
        Assert.True(enemy.IsFriendly(player));
        Until(() => !Level.FightMode);
        for (var i = 0; i < 8 && buff; i++)
            { EngineHost.PressButton("Sleep"); EngineHost.Frames(30); }
        Assert.False(buff);
        Assert.False(enemy.IsFriendly(player));
    }

    [Fact]
    public void ABlockSpellWithNoEnemyToTakeSaysItFailedAndASpellBeyondTheEnergyIsRefused()
    {
        var player = Scenes.StartLevel();
        // No enemy is placed here. The web on (10, 11) has nothing to take, so the toast shows the
        // failed-spell row text and no buff exists.
        Click("ManualFight");
        player.PersistentData.Energy = player.GetMaxEnergy();
        Cast<WebTrapSpell>(Attack.ElementType.Earth);
        Square(10, 11);
        EngineHost.Frames(5);
        Assert.Equal(RowText("dialogue_spell_failed"), Level.ToastText.text);
        Assert.Empty(Level.Buffs);

        EngineHost.Frames(120);
        // With 2 energy the storm is refused: no block selection starts and the 2 energy is left
        // unspent.
        player.PersistentData.Energy = 2;
        var storm = Cast<Storm>(Attack.ElementType.Air);
        Assert.False(Level.WaitingForBlockSelection);
        Assert.Equal(2, player.GetEnergy());
    }

    [Fact]
    public void InvisibilityHidesTheChosenPlayerAndRaisesItsDefenceUntilItsRoundsRunOut()
    {
        var player = Fight(out var enemy);
        // The defence is read before casting. The spell waits for a character, and tapping the
        // hero's HUD picks the caster. While the buff lasts, defence is the old value plus the
        // level's boost, and it returns to the old value when the buff ends.
        int min = player.GetMinPhysicalDefense();
        var spell = Cast<InvisibilitySpell>(Attack.ElementType.Air);
        Assert.True(Level.WaitingForCharacterSelection);
        Press(player.Hud);
        Until(() => Level.GetCurrentFighter() == enemy);
        var buff = Buff<InvisibilityBuff>();
        Assert.Same(player, buff.AssignedTarget);
        Assert.Equal(spell.ValidForRounds[Level.ChosenLevel], buff.PersistentData.RemainingRounds);
        Assert.True(player.IsInvisible());
        Assert.Equal(min + spell.PhysicalDefenseBoost[Level.ChosenLevel], player.GetMinPhysicalDefense());
        Rounds(player, () => !buff);
        Assert.False(player.IsInvisible());
        Assert.Equal(min, player.GetMinPhysicalDefense());
    }
    [Fact]
    public void MagicalIllnessHurtsTheEnemyEveryRoundAndFrozenBloodSlowsItUntilItsRoundsRunOut()
    {
        var player = Fight(out var enemy);
        var illness = Cast<MagicalIllnessSpell>(Attack.ElementType.Water);
        Square(10, 12);
        Until(() => Level.GetCurrentFighter() == enemy);
        var sick = Buff<MagicalIllnessBuff>();
        var damage = illness.MagicalAttack[Level.ChosenLevel];
        Assert.Same(enemy, sick.AssignedTarget);
        // The round and the health are read at the start of the enemy's turn. Two full rounds
        // later, at the player's turn, the illness must have dealt exactly twice its
        // MagicalAttack.
        long round = Level.RoundCounter;
        var health = enemy.GetHealth();
        Rounds(player, () => Level.RoundCounter == round + 2 && PlayersTurn(player));
        Assert.Equal(health - 2 * damage, enemy.GetHealth());
        // DestroyImmediate removes the illness at once, before the frozen blood is cast.
        UnityEngine.Object.DestroyImmediate(sick.gameObject);
        player.PersistentData.Energy = player.GetMaxEnergy();
        var frozen = Cast<FrozenBloodSpell>(Attack.ElementType.Water);
        Square(10, 11);
        var buff = Buff<FrozenBloodBuff>();
        // Frozen blood lasts ValidForRounds plus the caster's water bonus. The enemy moves at half
        // speed until the buff ends, then at 1 again.
        Assert.Equal(frozen.ValidForRounds[Level.ChosenLevel] + player.GetElementBonus(Attack.ElementType.Water, false), buff.PersistentData.RemainingRounds);
        Assert.Equal(0.5f, enemy.EnemySpeed);
        Rounds(player, () => !buff);
        Assert.Equal(1f, enemy.EnemySpeed);
    }
    [Fact]
    public void IgnitionBurnsTheNeighbouringSquaresForARound()
    {
        var player = Fight(out var enemy);
        var ignition = Cast<IgnitionSpell>(Attack.ElementType.Fire);
        Until(() => Level.GetCurrentFighter() == enemy);
        var buff = Buff<IgnitionBuff>();
        // The burn covers the enemy's block and deals MagicalAttack once. Health is unchanged
        // after the buff ends, so later rounds do no further damage.
        Assert.Contains(Level.GetBlockByCoordinates(enemy.GetRealPosition()), buff.AffectedBlocks);
        Assert.Equal(200 - ignition.MagicalAttack[Level.ChosenLevel], enemy.GetHealth());
        Rounds(player, () => !buff);
        Assert.Equal(200 - ignition.MagicalAttack[Level.ChosenLevel], enemy.GetHealth());
    }

    [Fact]
    public void ThreeFirewormsOnTheEnemysSquareExplodeTogether()
    {
        var player = Fight(out var enemy);
        var total = 0;
        // One cast per player turn, each adding the newest worm's MagicalAttack to the total.
        // After each cast the worm count is worms % 3: 1, then 2, then 0 as the third makes all
        // three explode together for the summed damage.
        for (var worms = 1; worms <= 3; worms++)
        {
            player.PersistentData.Energy = player.GetMaxEnergy();
            Cast<FirewormSpell>(Attack.ElementType.Fire);
            total += Level.Buffs.OfType<FirewormBuff>().Last().PersistentExtras.MagicalAttack;
            Until(() => Level.GetCurrentFighter() == enemy);
            Assert.Equal(worms % 3, Level.Buffs.OfType<FirewormBuff>().Count());
            Until(() => PlayersTurn(player));
        }
        Assert.Equal(200 - total, enemy.GetHealth());
    }
    [Fact]
    public void AutomappingMapsTheSquaresInItsRange()
    {
        Transform far = null;
        // Block (10, 7) starts unmapped and must be mapped once the Automapping attack has
        // finished, so it lies within the spell's range.
        Scenes.LevelExtras = (level, root) => far = Scenes.Block(root, 0, 10, 7);
        var player = Scenes.StartLevel();
        Click("ManualFight");
        player.PersistentData.Energy = player.GetMaxEnergy();
        var block = far.GetComponent<BuildingBlock>();
        Assert.False(block.PersistentData.Mapped);
        Cast<Automapping>(Attack.ElementType.Mind);
        Until(() => !Level.AttackInProgress);
        Assert.True(block.PersistentData.Mapped);
    }


    [Fact]
    public void SummoningBringsTheLevelsEnemyAsAFriendlyFighterOnTheChosenSquare()
    {
        var player = Fight(out var enemy);
        // 100 energy for the cast. The summoned enemy must use the prefab path from SummonPaths at
        // the chosen level, be friendly, join the fight order, and stand on the spell's target
        // block.
        player.PersistentData.Energy = 100;
        var summoning = Cast<Summoning>(Attack.ElementType.Earth);
        Square(10, 12);
        Until(() => Level.Enemies.Any(e => e.PersistentData.Summoned));
        var summon = Assert.Single(Level.Enemies, e => e.PersistentData.Summoned);
        Assert.Equal(summoning.SummonPaths[Level.ChosenLevel], summon.PersistentData.PrefabPath);
        Assert.True(summon.IsFriendly(player));
        Assert.Contains(Level.FightOrderEntries, f => f.Fighter == summon);
        Assert.Equal(Level.GetBlockByCoordinates(summon.GetRealPosition()), summoning.TargetBlock);
    }

    [Fact]
    public void CallInBringsTheOtherGroupsMembersToTheCaster()
    {
        var player = Scenes.StartLevel();
        var mage = Recruit(player, 10, 8);
        Click("ManualFight");
        player.PersistentData.Energy = 100;
        Cast<CallIn>(Attack.ElementType.Air);
        // The mage is tapped only if the spell asks for a character. Afterwards the mage shares
        // the caster's group number and position.
        if (Level.WaitingForCharacterSelection) Press(mage.Hud);
        Until(() => !Level.AttackInProgress);
        Assert.Equal(player.PersistentData.GroupNumber, mage.PersistentData.GroupNumber);
        Assert.Equal(player.GetRealPosition(), mage.GetRealPosition());
    }

    [Fact]
    public void TrueVisionRevealsTheInvisibleAndTheHelpAreaAndEnemyStatsShowEveryEnemyUntilTheirRoundsRunOut()
    {
        InvisibleEnemy ghost = null;
        var player = Fight(out var enemy, root =>
        {
            // The ghost on block (10, 13) is invisible, harmless and held in place by the Fixed
            // guard. The help area on block (11, 10) carries the button_end_turn text key, whose
            // text the toast must show once true vision is cast.
            ghost = Scenes.Enemy<InvisibleEnemy>(Scenes.Block(root, 0, 10, 13), "npc_ghost_rider", 180);
            ghost.MinAttack = ghost.MaxAttack = 0;
            ghost.PersistentData.Guard = Enemy.GuardMode.Fixed;
            var help = new GameObject("HelpArea").AddComponent<HelpArea>();
            help.transform.position = Scenes.Block(root, 0, 11, 10).position;
            help.DisplayText = "button_end_turn";
        });
        Assert.True(ghost.IsInvisible());
        var vision = Cast<TrueVisionSpell>(Attack.ElementType.Mind);
        Until(() => Level.Buffs.OfType<TrueVisionBuff>().Any());
        var buff = Buff<TrueVisionBuff>();
        Assert.Same(player, buff.AssignedTarget);
        // True vision lasts ValidForRounds plus the caster's mind bonus and makes the ghost
        // visible. Enemy stats last 100 rounds plus the air bonus and hold every enemy's
        // EnemyStats.
        Assert.Equal(vision.ValidForRounds[Level.ChosenLevel] + player.GetElementBonus(Attack.ElementType.Mind, false), buff.PersistentData.RemainingRounds);
        Assert.False(ghost.IsInvisible());
        Assert.Equal(Level.GetText("button_end_turn"), Level.ToastText.text);

        Until(() => PlayersTurn(player));
        player.PersistentData.Energy = player.GetMaxEnergy();
        Cast<EnemyStatsSpell>(Attack.ElementType.Air);
        Until(() => Level.Buffs.OfType<EnemyStatsBuff>().Any());
        var stats = Buff<EnemyStatsBuff>();
        Assert.Equal(100 + player.GetElementBonus(Attack.ElementType.Air), stats.PersistentData.RemainingRounds);
        Assert.All(Level.Enemies, e => Assert.Contains(e.EnemyStats, stats.StatsInstances));
        // Both buffs are cut to one round so the test does not wait out 100 rounds. Once both are
        // gone the ghost is invisible again, and 120 frames later no enemy has a stats display.
        buff.PersistentData.RemainingRounds = stats.PersistentData.RemainingRounds = 1;
        Rounds(player, () => !buff && !stats);
        Assert.True(ghost.IsInvisible());
        EngineHost.Frames(120);
        Assert.All(Level.Enemies, e => Assert.False(e.EnemyStats));
    }

    [Fact]
    public void HitAndStunWithABluntWeaponStunsTheEnemyForItsTurns()
    {
        var player = Fight(out var enemy, held: Attack.WeaponType.Blunt);
        player.PersistentData.Energy = 100;
        // With a blunt weapon this maneuver is chosen at level 2. The stun lasts StunForTurns, and
        // its count is seen to drop while the enemy is still the current fighter, so the stunned
        // turn uses it up.
        var hit = Use<HitAndStun>("Maneuver");
        Assert.Equal(2, Level.ChosenLevel);
        Until(() => Level.GetCurrentFighter() == enemy);
        var stun = Buff<StunBuff>();
        Assert.Same(enemy, stun.AssignedTarget);
        Assert.Equal(hit.StunForTurns, stun.PersistentData.RemainingRounds);
        Assert.True(enemy.IsStunned());
        Until(() => stun.PersistentData.RemainingRounds < hit.StunForTurns);
        Assert.Same(enemy, Level.GetCurrentFighter());
        Rounds(player, () => !stun);
        Assert.False(enemy.IsStunned());
    }

    [Fact]
    public void FlamingWeaponSetsTheBowsArrowsAflameUntilItsRoundsRunOut()
    {
        var player = Fight(out var enemy, held: Attack.WeaponType.Bows);
        // The buff's target is chosen by tapping the hero's HUD, and it attaches to the hero's
        // primary weapon. The shot that follows must produce a projectile carrying a
        // UVTextureAnimator within 200 frames, then hurt the enemy.
        Cast<FlamingWeaponSpell>(Attack.ElementType.Fire);
        Press(player.Hud);
        Until(() => Level.GetCurrentFighter() == enemy);
        var buff = Buff<FlamingWeaponBuff>();
        Assert.Same(player.GetPrimaryWeapon(false), buff.AssignedItem);
        Until(() => PlayersTurn(player));
        player.PersistentData.Energy = 100;
        Use<SingleShot>("Maneuver");
        Until(() => UnityEngine.Object.FindObjectsOfType<Projectile>().Any(p => p.GetComponent<UVTextureAnimator>()), 200);
        Until(() => Level.GetCurrentFighter() == enemy);
        Assert.True(enemy.GetHealth() < 200);
        Rounds(player, () => !buff);
    }

    [Fact]
    public void WerewolfSpellTurnsTheFrontOfTheCrowdAheadIntoAWerewolfThatFightsWithItsClaws()
    {
        var player = Scenes.StartLevel();
        // Five recruits share the square ahead. Exactly one becomes a werewolf, with the spell's
        // portrait and a minimum attack of floor(strength / 10) times the multiplier; for example,
        // strength 34 and multiplier 3 give 9.
        var crowd = Enumerable.Range(0, 5).Select(i => Recruit(player, 10, 11)).ToList(); // only a crowd of more than four stops what is thrown at a square
        Click("ManualFight");
        player.PersistentData.Energy = 100;
        var spell = Cast<WerewolfSpell>(Attack.ElementType.Earth);
        Until(() => !Level.AttackInProgress);
        var wolf = crowd.Single(m => m.IsWerewolf());
        Assert.Same(spell.Portrait, wolf.AlternativePortrait);
        Assert.Equal(Mathf.Floor(wolf.GetStrength() / 10f) * spell.AttackNumberMultiplier, wolf.GetMinAttack());
        wolf.PersistentData.Energy = 100;
        Press(wolf.Hud);
        // As the werewolf the Spell button is disabled. Maneuver picks WerewolfClaws, takes energy
        // and plays a gfx_werewolf_claws attack animation.
        Click("ManualFight");
        Assert.False(GameObject.Find("Spell").GetComponent<UnityEngine.UI.Button>().interactable);
        var energy = wolf.PersistentData.Energy;
        Click("Maneuver");
        Assert.IsType<WerewolfClaws>(Level.ChosenAttack);
        Assert.True(wolf.PersistentData.Energy < energy);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Animation>(), a => a.name.StartsWith("gfx_werewolf_claws") && a.IsPlaying("Attack"));
    }
}
