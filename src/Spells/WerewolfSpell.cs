/*
 * Turns the character in front of the party into a werewolf through a permanent buff.
 * GetAllTargets looks only at the block directly ahead. UseBy schedules damage on what it finds
 * and starts DoVisibleActionLater, which applies the damage and adds a WerewolfBuff to each
 * Character target. It then restores camera speed and head state before finishing the turn. For a
 * PlayerCharacter, InstantiateBuff also swaps in a werewolf model and portrait, removes equipment,
 * and may play a claws animation on the camera. The static prefabs it needs are loaded on first
 * use.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Werewolf Spell", 1)]
public class WerewolfSpell : Attack
{
    //*****************************ATTRIBUTES DECLARATION****************************//
    public WerewolfBuff AttachedBuff;
    public Sprite Portrait;

    /// <summary>
    /// Shared by all instances and filled from Resources by InitPrefabs when first needed.
    /// </summary>
    [HideInInspector]
    public static GameObject WerewolfPrefab;

    [HideInInspector]
    public static Animation ClawsPrefab;

    public float AttackNumberMultiplier = 3f;
    public float PhysicalDefenseMultiplier = 2f;

    //*****************************FUNCTIONS DECLARATION****************************//

    #region INHERITED FUNCTIONS

    public override List<Attackable> GetAllTargets()
    {
        var list = new List<Attackable>();

        var origin = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);

        var thrown =
            LevelData.GetBlockByCoordinates(
                LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));

        // Unlike BasicPhysicalAttack there is no wall-item fallback; with no block ahead the list
        // stays empty.
        if (thrown)
        {
            var obstruction =
                thrown.GetObstructionFrom(
                    origin,
                    new BuildingBlock.ObstructionRequest
                    {
                        Requester = this,
                        ThrowingObstructions = true,
                        IncludeEnemies = true,
                        IncludePlayers = true,
                        DelayBasicObstructions = true
                    });

            if (obstruction && obstruction.IsAffectedBySpell(this))
            {
                AddObstructionIfPossible(list, obstruction);
            }
        }

        return list;
    }

    public override int GetDamageForTarget(Attackable target)
    {
        return CalculatePhysicalDamage(target) + GetAdditionalDamage(target);
    }

    public override bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }

        LevelData.AttackInProgress = this;

        var targets = FindTargetsAndScheduleDamage();

        LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, targets));

        return true;
    }

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        // The camera shakes before damage is applied.
        LevelData.GroupControls.CameraSmoothTools.Shake(0.5f, 0.05f);

        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];

            target.HandleScheduledDamage();

            // Attackables that are not characters still take damage but get no buff.
            if (target is Character)
            {
                InstantiateBuff(LevelData.ChosenLevel, LevelData.ActivePlayer, target, null);
            }
        }

        yield return new WaitForSeconds(0.3f);

        // Camera movement speed and head state are reset 0.3 seconds after the hits.
        LevelData.GroupControls.CameraSmoothTools.MovementSpeedCoefficient = 1f;

        LevelData.GroupControls.SwitchHeadState(GroupControls.HeadState.Straight, true);

        if (LevelData.CastedInFightMode)
        {
            LevelData.FinishTurn(1f);
        }
        else
        {
            LevelData.AttackInProgress = null;
        }
    }

    public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        var werewolf = Instantiate(AttachedBuff);

        // The buff is given the largest int as its round count and is flagged Permanent.
        werewolf.PersistentData.RemainingRounds = int.MaxValue;

        werewolf.PersistentData.Permanent = true;

        werewolf.AssignedItem = null;

        werewolf.PersistentData.Level = level;

        werewolf.Caster = caster;

        werewolf.PersistentData.LevelMultipliers = LevelMultipliers;

        werewolf.Element = Element;

        werewolf.FriendlyFire = FriendlyFire;

        werewolf.CastingSpell = this;

        werewolf.AssignedTarget = target;

        // The buff is parented to the target at its origin, unlike WebTrapSpell where only the
        // effect is positioned.
        werewolf.transform.SetParent(target.transform);

        werewolf.transform.localPosition = Vector3.zero;

        // Must run before the WerewolfPrefab check below, which would otherwise see an unloaded
        // static field.
        InitPrefabs();

        var character = target as PlayerCharacter;

        if (character && WerewolfPrefab)
        {
            // CheckRenderers runs after Renderers is cleared and before the werewolf model is
            // created, so it cannot pick up the werewolf's renderer.
            character.Renderers = null;

            character.CheckRenderers();

            var go = Instantiate(WerewolfPrefab);

            go.transform.SetParent(character.transform);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // The portrait and the werewolf renderer are stored on the character before equipment
            // is removed and renderers are toggled.
            character.AlternativePortrait = Portrait;

            character.AlternativeMeshRenderer = go.GetComponentInChildren<Renderer>();

            // Inventory warnings are suppressed only around RemoveAllEquipment and set back to
            // false right after.
            LevelData.Inventory.SupressInventoryWarning = true;

            character.RemoveAllEquipment();

            LevelData.Inventory.SupressInventoryWarning = false;

            character.ToggleRenderers();

            if (!SkipVisualEffect && ClawsPrefab)
            {
                var animation =
                    Instantiate(ClawsPrefab, LevelData.GroupControls.PerspectiveCamera.transform.position,
                        LevelData.GroupControls.PerspectiveCamera.transform.rotation) as Animation;

                if (animation)
                {
                    animation.transform.SetParent(LevelData.GroupControls.PerspectiveCamera.transform);

                    // The claws animation is placed at a fixed offset and 90 degree yaw under the
                    // camera, and is destroyed after 3 seconds through DestroyObjectLater.
                    animation.transform.localPosition = new Vector3(0f, -1.55f, -0.1f);

                    animation.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);

                    animation.Play("Start");

                    // The flag is set only when the claws animation actually plays.
                    LevelData.VisualEffectInProgress = true;

                    LevelData.StartCoroutine(LevelData.DestroyObjectLater(animation.gameObject,
                        3f, true));
                }
            }

            // Reset after each player transformation, so a skip request covers only one
            // transformation.
            SkipVisualEffect = false;
        }

        return werewolf;
    }

    #endregion

    #region SPECIFIC FUNCTIONS

    /// <summary>
    /// Loads each static prefab from Resources only while it is unset, so later calls reuse the
    /// loaded assets.
    /// </summary>
    public static void InitPrefabs()
    {
        if (!WerewolfPrefab)
        {
            WerewolfPrefab = Resources.Load<GameObject>("player_werewolf");
        }

        if (!ClawsPrefab)
        {
            ClawsPrefab = Resources.Load<Animation>("gfx_werewolf_claws");
        }
    }

    #endregion
}
