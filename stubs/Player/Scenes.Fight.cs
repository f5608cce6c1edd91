// Stand-in for the Unity player: the fight part of the level's tools set (the spells controller naming every maneuver, spell and
// melody, the maneuver animators under the group, the HUD's fight buttons and siege texts) and the fight prefabs the scripts load:
// the attacks with the buffs, projectiles and effects they hold, gui_enemy_blood, and the enemies (each with its animator controller).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class Scenes
{
    // SpellsController's inspector arrays: each prefab path with the class its prefab carries.
    static readonly Dictionary<string, string[]> AttackNames = new Dictionary<string, string[]>
    {
        ["Blade"] = new[] { "maneuver_basic_slash:BasicPhysicalAttack", "maneuver_edge_slash:BasicPhysicalAttack", "maneuver_multiple_slashes:MultipleSlashes", "maneuver_slash_and_uncover:SlashAndUncover", "maneuver_swirl:Swirl" },
        ["Blunt"] = new[] { "maneuver_blunt_hit:BasicPhysicalAttack", "maneuver_bump:Bump", "maneuver_hit_and_stun:HitAndStun", "maneuver_swirl_bump:SwirlBump", "maneuver_unstoppable_attack:UnstoppableAttack" },
        ["Bows"] = new[] { "maneuver_single_shot:SingleShot", "maneuver_multiple_shots:MultipleShots", "maneuver_swirl_shots:SwirlShots", "maneuver_unstoppable_shot:UnstoppableShot", "maneuver_wandering_shot:WanderingShot" },
        ["Pikes"] = new[] { "maneuver_stab:BasicPhysicalAttack", "maneuver_long_stab:LongStab", "maneuver_long_stab_and_pull:LongStabAndPull", "maneuver_swirl_pull:SwirlPull", "maneuver_throw_and_return:ThrowAndReturn" },
        ["Shields"] = new[] { "maneuver_big_shield:BigShieldManeuver", "maneuver_brawl:Brawl", "maneuver_eye_for_eye:EyeForEye", "maneuver_living_weapon:LivingWeapon", "maneuver_hurricane:Hurricane" },
        ["Fire"] = new[] { "fire_fireball:Fireball", "fire_ignition:IgnitionSpell", "fire_flaming_weapon:FlamingWeaponSpell", "fire_fireworm:FirewormSpell" },
        ["Water"] = new[] { "water_frozen_attack:FrozenAttack", "water_energy_drain:EnergyDrain", "water_frozen_blood:FrozenBloodSpell", "water_magical_illness:MagicalIllnessSpell" },
        ["Earth"] = new[] { "earth_armor:ArmorSpell", "earth_web_trap:WebTrapSpell", "earth_magical_wall:MagicalWall", "earth_summoning:Summoning", "earth_werewolf:WerewolfSpell" },
        ["Air"] = new[] { "air_enemy_stats:EnemyStatsSpell", "air_storm:Storm", "air_invisibility:InvisibilitySpell", "air_call_in:CallIn" },
        ["Mind"] = new[] { "mind_magical_shot:MagicalShot", "mind_true_vision:TrueVisionSpell", "mind_automapping:Automapping", "mind_control:ControlSpell" },
        ["Music"] = new[] { "music_heal:Heal", "music_protection:Protection", "music_speed_up:SpeedUp", "music_rush:Rush", "music_recovery:Recovery", "music_song_of_fear:SongOfFear",
            "music_undermining:Undermining", "music_magic_defense:MagicDefense", "music_berserk:Berserk", "music_looter:Looter", "music_genius:Genius", "music_fight_order:FightOrder",
            "music_cornucopia:Cornucopia", "music_angel_wings:AngelWings", "music_moses:Moses", "music_resurrection:Resurrection" },
        ["Hand"] = new[] { "maneuver_werewolf_claws:WerewolfClaws" }, // the hand's maneuver, first of the maneuvers LevelData learns from the start
    };

    // The enemies the level code, the summoners and the saves load by path: class, health, attack min-max, turns, experience.
    static readonly string[] EnemyKinds =
    {
        "npc_undead Enemy 20 4 8 1 10", "npc_dog Enemy 12 3 6 2 8", "npc_crabman Enemy 30 5 9 1 15", "npc_halfgiant Enemy 60 8 14 1 30",
        "npc_werewolf Enemy 40 7 12 2 25", "npc_drowned_soldier GuardChangingEnemy 25 5 9 1 12", "npc_forest_guardian GuardChangingEnemy 50 6 12 1 25",
        "npc_dragonhound FlyingEnemy 35 6 11 2 20", "npc_gargoyle FlyingEnemy 45 6 10 1 22", "npc_griffon FlyingEnemy 40 7 12 2 24", "npc_pegasus FlyingEnemy 30 4 8 2 18",
        "npc_fire_elemental HoveringEnemy 35 6 10 1 20", "npc_frozen_beast FrozenBeast 50 8 12 1 30", "npc_ghost_rider InvisibleEnemy 35 6 11 1 25",
        "npc_gnom Villager 10 1 3 1 0", "npc_lava_worm LavaWorm 40 7 11 1 25", "npc_mermaid Mermaid 30 4 8 1 20", "npc_morighael Morighael 300 10 20 2 500",
        "npc_mountain_pig MountainPig 30 5 9 1 15", "npc_necromancer Necromancer 40 4 8 1 30", "npc_slaver Slaver 40 5 9 1 30", "npc_storm_warrior StormKnight 50 7 12 1 30",
        "npc_terracotta_warriors EnemyFormation 80 6 10 1 40", "npc_troll Troll 60 8 14 1 35", "npc_wild_mage_air WildMageProjectile 25 3 6 1 20",
        "npc_wild_mage_fire WildMageProjectile 25 3 6 1 20", "npc_wild_mage_earth WildMageBlock 25 3 6 1 20", "npc_wild_mage_mind WildMageDrain 25 3 6 1 20",
        "npc_wild_mage_water WildMageDrain 25 3 6 1 20",
    };

    static GameObject _fightPrefabs;

    static Type GameType(string name) => typeof(Attack).Assembly.GetType(name);

    static partial void FightTools(LevelData levelData, Transform tools)
    {
        RegisterFightPrefabs();
        var spells = Obj("SpellsController", tools).AddComponent<SpellsController>();
        spells.EnemyAttackNames = new string[0];
        foreach (var entry in AttackNames)
        {
            // Each row's names, without the class part, fill a SpellsController field named from
            // the row: Blade's maneuver_ names go to BladeManeuverNames, Fire's to FireSpellNames,
            // and the single Hand name to HandManeuverName.
            var names = entry.Value.Select(n => n.Split(':')[0]).ToArray();
            if (entry.Key == "Hand")
                spells.HandManeuverName = names[0];
            else
                typeof(SpellsController).GetField(entry.Key + (names[0].StartsWith("maneuver_") ? "ManeuverNames" : "SpellNames")).SetValue(spells, names);
        }

        // The first-person maneuver animations (the hand bone holds the weapon while a clip plays) and their static variant.
        var group = tools.Find("GroupControls");
        foreach (var path in new[] { "animation_physical_maneuvers", "animation_physical_maneuvers_static" })
        {
            var animator = Obj(path, group);
            var animation = animator.AddComponent<Animation>();
            foreach (var clip in ManeuverClips())
                animation.AddClip(new AnimationClip { name = clip, length = 0.8f }, clip);
            animator.AddComponent<AudioSource>().playOnAwake = false;
            animator.AddComponent<ManeuverAnimator>();
            Obj("Bone001", animator.transform);
        }

        // The HUD's fight buttons: the action row, the hands and elements, enemy-turn speed, and the pass-all confirmation.
        var hud = tools.Find("HudCanvas");
        var end = Img("EndTurn", hud).gameObject; // a tap ends the turn, a long press asks to pass all turns: its pointer events go to the button
        var turn = end.AddComponent<TurnEndButton>();
        var trigger = end.AddComponent<EventTrigger>();
        foreach (var entry in new[] { (EventTriggerType.PointerDown, (Action)turn.PointerDown), (EventTriggerType.PointerUp, turn.PointerUp) })
        {
            trigger.triggers.Add(new EventTrigger.Entry { eventID = entry.Item1 });
            trigger.triggers[trigger.triggers.Count - 1].callback.AddListener(data => entry.Item2());
        }
        FightButton(end, ResizeAndAlignButton.ButtonVisibility.ActiveAndMovingPlayerOnly, 0, "button_end_turn");
        FightButton("Move", hud, ResizeAndAlignButton.ButtonVisibility.ActiveRealFighterOnly, 1, "button_move", () => levelData.GroupControls.Move());
        FightButton("Music", hud, ResizeAndAlignButton.ButtonVisibility.ActiveFighterOnly, 2, "button_music", () => levelData.HandSelection((int)LevelData.AttackMode.Music))
            .GetComponent<ResizeAndAlignButton>().AdditionalCondition = ResizeAndAlignButton.InteractibilityCondition.HasInstrument;
        FightButton("Spell", hud, ResizeAndAlignButton.ButtonVisibility.ActiveFighterOnly, 3, "button_spell", () => levelData.HandSelection((int)LevelData.AttackMode.Magic))
            .GetComponent<ResizeAndAlignButton>().AdditionalCondition = ResizeAndAlignButton.InteractibilityCondition.NotWerewolf;
        FightButton("Maneuver", hud, ResizeAndAlignButton.ButtonVisibility.ActiveFighterOnly, 4, "button_maneuver", () => levelData.HandSelection((int)LevelData.AttackMode.Physical));
        FightButton("ManualFight", hud, ResizeAndAlignButton.ButtonVisibility.BasePeaceOnly, 0, "button_manual_fight", () => levelData.GroupControls.EnterManualFightMode());
        foreach (var hand in new[] { LevelData.Hand.Right, LevelData.Hand.Left })
        {
            var button = hud.Find(hand + "HandButton").gameObject;
            button.AddComponent<Image>();
            button.AddComponent<Button>().onClick.AddListener(() => levelData.AttackSelection((int)hand));
            FightButton(button, ResizeAndAlignButton.ButtonVisibility.HandSelection, (int)hand, hand == LevelData.Hand.Right ? "button_right_hand" : "button_left_hand");
        }
        for (var element = Attack.ElementType.Fire; element <= Attack.ElementType.Mind; element++)
        {
            var chosen = (int)element;
            FightButton(element.ToString(), hud, ResizeAndAlignButton.ButtonVisibility.ElementSelection, Attack.ElementType.Mind - element, "element_" + element.ToString().ToLowerInvariant(),
                () => levelData.MagicalAttackSelectionBridge(chosen)).GetComponent<Image>().sprite = Spr("gui_element_" + element.ToString().ToLowerInvariant());
        }
        FightButton("FastForward", hud, ResizeAndAlignButton.ButtonVisibility.StandardEnemyTurnOnly, 0, null, () => levelData.FastForward(true));
        FightButton("StandardSpeed", hud, ResizeAndAlignButton.ButtonVisibility.FastEnemyTurnOnly, 0, null, () => levelData.StandardSpeed(true));
        FightButton("PassAllTurns", hud.Find("ContainedButtons"), ResizeAndAlignButton.ButtonVisibility.PassAllTurnsConfirmation, 0, null, levelData.PassAllTurns)
            .GetComponent<ResizeAndAlignButton>().Alignment = ResizeAndAlignButton.ButtonAlignment.Contained;

        // The siege's texts (a level's Siege finds them and shows them while it runs).
        var siege = Ui("SiegeCanvas", hud);
        siege.gameObject.AddComponent<SiegeHudResize>();
        Txt("VillagersLeft", siege, "");
        Txt("RoundsUntilNextWave", siege, "");
    }

    static GameObject FightButton(string name, Transform parent, ResizeAndAlignButton.ButtonVisibility visibility, int order, string text, UnityEngine.Events.UnityAction onClick) =>
        FightButton(Btn(name, parent, null, onClick).gameObject, visibility, order, text);

    static GameObject FightButton(GameObject button, ResizeAndAlignButton.ButtonVisibility visibility, int order, string text)
    {
        Smooth(button);
        var align = button.AddComponent<ResizeAndAlignButton>();
        align.Visibility = visibility;
        align.Order = order;
        align.Text = text;
        return button;
    }

    /// <summary>
    /// A class whose fresh instance holds an AnimationNames list yields one clip per slot of the
    /// list's capacity (a capacity of 3 on maneuver_swirl gives maneuver_swirl_1 to _3). A class
    /// with an AnimationName field yields the bare prefab name, and any other yields none.
    /// </summary>
    static IEnumerable<string> ManeuverClips() => AttackNames.Values.SelectMany(v => v).Select(n => n.Split(':')).SelectMany(n =>
    {
        var type = GameType(n[1]);
        var list = type.GetField("AnimationNames")?.GetValue(Activator.CreateInstance(type)) as List<string>;
        return list != null ? Enumerable.Range(1, list.Capacity).Select(i => n[0] + "_" + i) : type.GetField("AnimationName") != null ? new[] { n[0] } : new string[0];
    });

    // Registered once after each engine reset (the prefabs stay assets while levels load).
    static void RegisterFightPrefabs()
    {
        // _fightPrefabs doubles as the flag: the blood prefab built by Load is stored there, and
        // the rest register only while it is unset.
        if (_fightPrefabs)
            return;
        Load(() =>
        {
            var blood = Ui("gui_enemy_blood", null);
            Smooth(blood.gameObject);
            Img("Image", blood);
            Txt("Text", blood, "");
            _fightPrefabs = blood.gameObject;
        });
        EngineHost.RegisterPrefab("gui_enemy_blood", _fightPrefabs);
        foreach (var entry in AttackNames)
            for (var i = 0; i < entry.Value.Length; i++)
            {
                var parts = entry.Value[i].Split(':');
                var kind = entry.Key;
                var index = i;
                Prefab(parts[0], () => AttackPrefab(parts[0], GameType(parts[1]), kind, index));
            }
        // The werewolf's body and the claws over the camera (blank art): WerewolfSpell.InitPrefabs loads them.
        Prefab("player_werewolf", () => { var body = Obj("player_werewolf", null); body.AddComponent<MeshRenderer>().sharedMaterials = new[] { Resources.Load<Material>("player_werewolf_skin") }; return body; });
        Prefab("gfx_werewolf_claws", () =>
        {
            var claws = Obj("gfx_werewolf_claws", null).AddComponent<Animation>();
            foreach (var clip in new[] { "Start", "Attack" })
                claws.AddClip(new AnimationClip { name = clip, length = 1f }, clip);
            return claws.gameObject;
        });
        foreach (var kind in EnemyKinds)
        {
            var values = kind.Split(' ');
            Prefab(values[0], () => EnemyBody(null, values[0], GameType(values[1])).gameObject);
        }
    }

    // An attack prefab: its names, icons, costs growing with its place in its row, the weapon or element of its row, and what it holds.
    static GameObject AttackPrefab(string name, Type type, string kind, int index)
    {
        var attack = (Attack)Obj(name, null).AddComponent(type);
        attack.DisplayName = name;
        attack.Icon = Spr("gui_" + name);
        attack.BookIcon = Spr("book_" + name);
        if (Enum.TryParse<Attack.WeaponType>(kind == "Blade" ? "Blades" : kind, out var weapon))
            attack.SupportedWeapon = weapon;
        else if (Enum.TryParse<Attack.ElementType>(kind, out var element))
            attack.Element = element;
        // Music costs 4 at any index. An attack whose Element is set costs 3 plus its index
        // (fire_ignition, index 1, costs 4, giving 4, 8 and 12), and the others cost 1 plus their
        // index.
        var cost = kind == "Music" ? 4 : attack.Element != Attack.ElementType.None ? 3 + index : 1 + index;
        attack.EnergyConsumption = new[] { cost, cost * 2, cost * 3 };
        if (kind == "Music")
            attack.SupportedInstruments = new[] { (Attack.InstrumentType)(index % 5 + 1) };
        attack.FriendlyFire = attack is WerewolfSpell; // the werewolf's bite is for the party's own members too
        if (attack is EnemyStatsSpell stats)
            stats.StatsPrefab = StatsPrefab(name + "_statsprefab");
        Fill(attack, name);
        if (attack is Summoning summoning)
            summoning.SummonPaths.AddRange(new[] { "npc_dog", "npc_undead", "npc_halfgiant" });
        return attack.gameObject;
    }

    // The stats the enemy stats spell puts over each enemy: a root for each spell level with the health bar and the texts it fills.
    static EnemyStats StatsPrefab(string name)
    {
        var stats = Ui(name, null).gameObject.AddComponent<EnemyStats>();
        foreach (var level in new[] { "Level1", "Level2", "Level3" })
        {
            var root = Ui(level, stats.transform);
            Img("Health", root);
            foreach (var text in new[] { "Lifes", "Stats", "Resistance" })
                Txt(text, root, "");
        }
        EngineHost.RegisterPrefab(name, stats.gameObject);
        return stats;
    }

    // The references a prefab's inspector holds: animation names, and the effect, buff and projectile prefabs (each an asset of its own).
    static void Fill(Component owner, string name)
    {
        // Only fields still null, plus AnimationName and AnimationNames whatever they hold, are
        // filled. Values the caller set before, such as a worm's DirtPrefab or a boss's
        // DialoguePrefab, are kept.
        foreach (var field in owner.GetType().GetFields().Where(f => !f.IsStatic && (f.GetValue(owner) == null || f.Name.StartsWith("AnimationName"))))
        {
            var type = field.FieldType;
            if (field.Name == "AnimationName")
                field.SetValue(owner, name);
            else if (field.Name == "AnimationNames")
            {
                var list = (List<string>)field.GetValue(owner);
                list.AddRange(Enumerable.Range(1, list.Capacity).Select(i => name + "_" + i));
            }
            else if (type == typeof(Sprite))
                field.SetValue(owner, Spr(name + "_" + field.Name.ToLowerInvariant()));
            else if (type == typeof(Material))
                field.SetValue(owner, Resources.Load<Material>(name + "_" + field.Name.ToLowerInvariant()));
            else if ((field.Name.Contains("Prefab") || field.Name == "AttachedBuff") && (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) && !type.IsAbstract))
            {
                var asset = new GameObject(name + "_" + field.Name.ToLowerInvariant());
                // A field typed SmoothTools, or named with Projectile, gets a Projectile on its
                // asset, which also serves as the field's component when its type accepts it.
                // Otherwise a component of the field's type is added.
                var projectile = type == typeof(SmoothTools) || field.Name.Contains("Projectile") ? asset.AddComponent<Projectile>() : null;
                if (projectile)
                    asset.AddComponent<MeshRenderer>().sharedMaterials = new[] { Resources.Load<Material>(asset.name) };
                var component = type == typeof(GameObject) ? null : projectile && type.IsInstanceOfType(projectile) ? projectile : asset.AddComponent(type);
                EngineHost.RegisterPrefab(asset.name, asset);
                field.SetValue(owner, type == typeof(GameObject) ? asset : (object)component);
            }
        }
    }

    // An enemy as a level scene holds it: on its block, facing the angle, with its stats, its animator and controller, and what it holds.
    public static T Enemy<T>(Transform block, string path, float angle = 0f) where T : Enemy => (T)EnemyBody(block, path, typeof(T), angle);

    static Enemy EnemyBody(Transform block, string path, Type type, float angle = 0f)
    {
        // The kind's line gives health, attack range, turns and experience by position. For
        // npc_dog that is 12 health, 3 to 6 attack, 2 turns and 8 experience. A path not listed
        // takes the npc_undead figures.
        var values = (EnemyKinds.FirstOrDefault(k => k.StartsWith(path + " ")) ?? path + " Enemy 20 4 8 1 10").Split(' ');
        var body = Obj(path, block);
        body.transform.rotation = Quaternion.Euler(0, angle, 0);
        var animator = body.AddComponent<Animator>();
        animator.applyRootMotion = true;
        animator.runtimeAnimatorController = Controller(path, type);
        body.AddComponent<AudioSource>().playOnAwake = false;
        var enemy = (Enemy)body.AddComponent(type);
        enemy.DisplayName = enemy.PersistentData.PrefabPath = path;
        enemy.PersistentData.Health = enemy.PersistentData.MaxHealth = int.Parse(values[2]);
        enemy.MinAttack = int.Parse(values[3]);
        enemy.MaxAttack = int.Parse(values[4]);
        enemy.Turns = int.Parse(values[5]);
        enemy.ExperienceDrop = int.Parse(values[6]);
        if (enemy is Villager)
            enemy.PersistentData.Friendly = true; // the villagers a siege spawns are on the party's side
        if (enemy is WildMageBlock)
            enemy.AttackDistance = 3; // casts onto its target's square from afar
        if (enemy is LavaWorm worm)
        {
            var dirt = new GameObject(path + "_dirt");
            var controller = Controller(path + "_dirt", type); // the worm's states without their events: the dirt has no script to receive them
            foreach (var state in controller.States)
                state.Events = new AnimationEvent[0];
            dirt.AddComponent<Animator>().runtimeAnimatorController = controller;
            worm.DirtPrefab = dirt.AddComponent<SmoothTools>();
            EngineHost.RegisterPrefab(dirt.name, dirt);
        }
        if (enemy is Morighael boss)
        {
            var talk = new GameObject(path + "_dialogue").AddComponent<Dialogue>();
            talk.DialogueName = "Morighael";
            talk.Speaker1Name = path;
            EngineHost.RegisterPrefab(talk.name, talk.gameObject);
            boss.DialoguePrefab = talk;
            boss.EncounterAnchor = "encounter";
            boss.FirstFightAnchor = "first_fight";
            boss.CrystalsAnchor = "crystals";
        }
        if (enemy is EnemyFormation formation)
            formation.MemberPrefabs = Enumerable.Range(1, 4).Select(i =>
            {
                var member = new GameObject(path + "_member" + i);
                member.AddComponent<Animator>().runtimeAnimatorController = Controller(member.name, typeof(Enemy));
                member.AddComponent<AudioSource>().playOnAwake = false;
                EngineHost.RegisterPrefab(member.name, member);
                return member.AddComponent<EnemyFormationMember>();
            }).ToList();
        if (enemy is SummonerBase summoner)
            summoner.MinionPrefab = Resources.Load<Enemy>(type == typeof(Slaver) ? "npc_dog" : "npc_undead");
        Fill(enemy, path);
        if (enemy is InvisibleEnemy invisible)
        {
            (invisible.BodyMesh = Obj("Body", body.transform).AddComponent<SkinnedMeshRenderer>()).sharedMaterials = new[] { invisible.VisibleBodyMaterial };
            (invisible.WeaponMesh = Obj("Weapon", body.transform).AddComponent<SkinnedMeshRenderer>()).sharedMaterials = new[] { invisible.VisibleWeaponMaterial };
        }
        return enemy;
    }

    // The controller asset of an enemy kind: the states its code triggers and waits for; Walk and the turns carry their root motion,
    // the attacks deal the scheduled damage halfway (DealDamage), Die ends with DestroyEnemy and stays.
    static RuntimeAnimatorController Controller(string name, Type type)
    {
        var controller = new RuntimeAnimatorController { name = name };
        // Flying kinds get a Ground copy of each action except Unhide, StandUp and Summon, reached
        // by the same trigger from GroundIdle, plus Land and TakeOff between the two idles.
        var flying = typeof(FlyingEnemy).IsAssignableFrom(type) || typeof(HoveringEnemy).IsAssignableFrom(type) || typeof(Mermaid).IsAssignableFrom(type);
        var actions = new List<string> { "Walk", "TurnLeft", "TurnRight", "Attack", "Hit" };
        if (typeof(SummonerBase).IsAssignableFrom(type)) actions.Add("Summon");
        if (typeof(Morighael).IsAssignableFrom(type)) actions.AddRange(new[] { "LongAttack", "Die" });
        if (typeof(Troll).IsAssignableFrom(type) || typeof(LavaWorm).IsAssignableFrom(type)) actions.AddRange(new[] { "CrawlOut", "CrawlIn" });
        if (typeof(Mermaid).IsAssignableFrom(type)) actions.Add("Sing");
        actions.AddRange(new[] { "Unhide", "StandUp" });
        controller.AddState("Idle", 1f, true);
        foreach (var ground in flying ? new[] { "", "Ground" } : new[] { "" })
            foreach (var action in actions.Where(a => ground == "" || a != "Unhide" && a != "StandUp" && a != "Summon"))
            {
                // Turns last 0.5 and the rest 1. Any action ending in Attack, LongAttack included,
                // fires DealDamage halfway, and Die fires DestroyEnemy at its end.
                var state = controller.AddState(ground + action, action.StartsWith("Turn") ? 0.5f : 1f, false,
                    action.EndsWith("Attack") ? new[] { new AnimationEvent { time = 0.5f, functionName = "DealDamage" } } : action == "Die" ? new[] { new AnimationEvent { time = 1f, functionName = "DestroyEnemy" } } : new AnimationEvent[0]);
                state.Exit = action == "Die" ? "Die" : ground == "" ? "Idle" : "GroundIdle";
                state.Move = action == "Walk" ? Vector3.forward * LevelData.SquareSize : Vector3.zero;
                state.Turn = action == "TurnLeft" ? -90f : action == "TurnRight" ? 90f : 0f;
                if (ground != "") controller.AddTransition(action, ground + action, "GroundIdle");
            }
        if (flying)
        {
            controller.AddState("GroundIdle", 1f, true);
            controller.AddState("Land").Exit = "GroundIdle";
            controller.AddState("TakeOff").Exit = "Idle";
            controller.AddTransition("Land", "Land", "Idle");
            controller.AddTransition("TakeOff", "TakeOff", "GroundIdle");
        }
        foreach (var action in actions)
            controller.AddTransition(action, action);
        return controller;
    }
}
