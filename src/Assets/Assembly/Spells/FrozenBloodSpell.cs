/*
 * Freezes the enemy nearest to a block the player chooses. The enemy gets a timed buff, an
 * animated ice material, an ongoing particle effect, and EnemySpeed set to 0.5. UseBy clears
 * TargetBlock and asks LevelData for a block selection. DoVisibleActionLater then reads
 * TargetBlock, searches the level's characters for the closest eligible enemy, and replaces any
 * FrozenBlood buff already on it. It plays the cast effect, creates the new buff through
 * InstantiateBuff and rechecks fight mode. Whether or not an enemy was found, it finally ends the
 * turn in fight mode or clears AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Frozen Blood Spell", 1)]
public class FrozenBloodSpell : Attack
{
    public Material FxMaterial;
    public ParticleSystemAutoDestroy FxPrefab;
    public ParticleSystemStopAndDestroy OngoingFxPrefab;
    public FrozenBloodBuff AttachedBuff;
    public float UvAnimationSpeed = 0.1f; // zero means no animation
    /// <summary>
    /// Buff duration per spell level; only levels 0 to 2 are valid.
    /// </summary>
    public int[] ValidForRounds = new int[3] { 2, 4, 6 };

    /// <summary>
    /// No direct damage; only the inherited additional damage is returned.
    /// </summary>
    override public int GetDamageForTarget(Attackable target)
    {
        int damage = 0;
        return damage + GetAdditionalDamage(target);
    }

    override public bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }
        LevelDataDependent.LevelData.AttackInProgress = this;
        // Cleared so a block from an earlier cast is not reused; if no block is set,
        // DoVisibleActionLater skips straight to finishing the action.
        TargetBlock = null;
        LevelDataDependent.LevelData.WaitForBlockSelection(this);
        return true;
    }

    override public IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets = null)
    {
        yield return new WaitForSeconds(actionDelay);
        if (TargetBlock)
        {
            Enemy target = null;
            Vector3 blockCoordinates = TargetBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer);
            // Nearest-enemy search: only enemies on the active player's floor qualify. The minimap
            // and spell-affect checks run only for a closer candidate, so an enemy at 3 units
            // beats one at 5 only if it also passes both checks.
            double smallestDistance = double.MaxValue;
            for (int i = 0; i < LevelDataDependent.LevelData.Characters.Count; i++)
            {
                Character character = LevelDataDependent.LevelData.Characters[i];
                if (!(character is Enemy) || character.FloorNumber != LevelDataDependent.LevelData.ActivePlayer.FloorNumber)
                {
                    continue;
                }
                float distance = Vector3.Distance(blockCoordinates, character.transform.position);
                if (distance < smallestDistance)
                {
                    if (!LevelDataDependent.LevelData.IsOnMinimap(character))
                    {
                        continue;
                    }
                    Enemy enemy = (Enemy)character;
                    if (!enemy.IsAffectedBySpell(this))
                    {
                        continue;
                    }
                    target = enemy;
                    smallestDistance = distance;
                }
            }
            if (target != null)
            {
                // At most one existing FrozenBlood buff on the chosen enemy is removed,
                // immediately, so effects do not stack.
                for (int i = 0; i < LevelDataDependent.LevelData.Buffs.Count; i++)
                {
                    Buff buff = LevelDataDependent.LevelData.Buffs[i];
                    FrozenBloodBuff frozenBloodBuff = buff as FrozenBloodBuff;
                    if (frozenBloodBuff != null && frozenBloodBuff.AssignedTarget == target)
                    {
                        DestroyImmediate(frozenBloodBuff.gameObject);
                        break;
                    }
                }
                if (FxPrefab != null)
                {
                    ParticleSystemAutoDestroy castEffect = Instantiate(FxPrefab, target.GetHitPosition(true), Quaternion.identity) as ParticleSystemAutoDestroy;
                    if (castEffect != null)
                    {
                        castEffect.Trigger();
                    }
                }
                // The returned buff is not kept here; InstantiateBuff attaches it to the enemy
                // itself.
                InstantiateBuff(LevelDataDependent.LevelData.ChosenLevel, LevelDataDependent.LevelData.ActivePlayer, target);
                LevelDataDependent.LevelData.CheckFightMode();
                // The one-second pause happens only on a successful cast.
                yield return new WaitForSeconds(1);
            }
            else
            {
                // A chosen block with no eligible enemy near it shows the failure toast.
                LevelDataDependent.LevelData.ShowToast(LevelDataDependent.LevelData.GetText("dialogue_spell_failed"), 3);
            }
        }

        // finish level action
        if (LevelDataDependent.LevelData.CastedInFightMode)
        {
            LevelDataDependent.LevelData.FinishTurn(1f);
        }
        else
        {
            LevelDataDependent.LevelData.AttackInProgress = null;
        }
    }

    override public Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        FrozenBloodBuff result = Instantiate(AttachedBuff);
        // Duration is the level's rounds plus the caster's element bonus: level 0 with bonus 2
        // gives 2 + 2 = 4 rounds.
        result.PersistentData.RemainingRounds = ValidForRounds[level] + caster.GetElementBonus(Element, false);
        result.AssignedItem = null;
        result.PersistentData.Level = level;
        result.Caster = caster;
        result.PersistentData.LevelMultipliers = LevelMultipliers;
        result.Element = Element;
        result.FriendlyFire = FriendlyFire;
        result.CastingSpell = this;
        result.AssignedTarget = target;
        result.FxMaterial = FxMaterial;
        if (result.AssignedTarget != null)
        {
            // remove the existing animator if it exists
            WaterUvAnimation animator = result.AssignedTarget.GetComponent<WaterUvAnimation>();
            if (animator != null)
            {
                Destroy(animator);
            }

            // Only mesh and skinned mesh renderers get the ice material, so other renderers under
            // the enemy are left unchanged.
            Renderer[] renderers = result.AssignedTarget.GetComponentsInChildren<Renderer>();
            List<Renderer> validRenderers = new List<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    validRenderers.Add(renderer);
                }
            }
            WaterUvAnimation wua = result.AssignedTarget.gameObject.AddComponent<WaterUvAnimation>();
            Color tint = new Color(114f / 255, 151f / 255, 251f / 255);
            for (int i = 0; i < validRenderers.Count; i++)
            {
                Renderer renderer = validRenderers[i];
                LevelDataDependent.LevelData.AddMaterial(renderer, FxMaterial);
            }
            wua.Speed = UvAnimationSpeed;
            wua.MaterialNomber = 1;
            wua.Material = FxMaterial;
            // The buff is parented to the target at local zero so it moves with the enemy.
            result.transform.SetParent(target.transform);
            result.transform.localPosition = Vector3.zero;
            if (OngoingFxPrefab != null)
            {
                // The ongoing effect sits 0.2 above the hit position, is parented to the target,
                // and is scaled from the target's collider when there is one.
                result.FxInstance = Instantiate(OngoingFxPrefab, target.GetHitPosition() + Vector3.up * 0.2f, target.GetRealRotation()) as ParticleSystemStopAndDestroy;
                if (result.FxInstance != null)
                {
                    result.FxInstance.transform.SetParent(target.transform);
                    if (result.AssignedTarget.Collider != null)
                    {
                        result.FxInstance.transform.localScale = LevelDataDependent.LevelData.ColliderToScale(result.AssignedTarget.Collider);
                    }
                    result.FxInstance.StartEmissions();
                }
            }
            // Only Enemy targets have their speed changed.
            if (result.AssignedTarget is Enemy)
            {
                ((Enemy)result.AssignedTarget).EnemySpeed = 0.5f;
            }
        }
        return result;
    }
}
