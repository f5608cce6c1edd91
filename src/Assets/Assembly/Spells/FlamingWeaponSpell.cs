/*
 * Sets a chosen party member's primary weapon on fire for a number of rounds, adding a fire
 * material with a UV animation and a particle effect to the weapon. UseBy marks the attack in
 * progress and asks LevelData for a character selection. DoVisibleActionLater takes the chosen
 * character, removes a flaming buff already on that weapon, and creates a new one through
 * InstantiateBuff. If the target shares the active player's block, it plays a short weapon
 * showcase. Failures show a toast, and the action then ends the turn in fight mode or clears
 * AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Flaming Weapon Spell", 1)]
public class FlamingWeaponSpell : Attack
{
    public ParticleSystemStopAndDestroy FxPrefab;
    public Material FxMaterial;
    public AudioClip Sound;
    public FlamingWeaponBuff AttachedBuff;
    /// <summary>
    /// Both arrays are indexed by spell level, so only levels 0 to 2 are valid.
    /// </summary>
    public int[] ValidForRounds = new int[3] { 2, 4, 6 };
    public int[] MagicalAttack = new int[3] { 5, 10, 15 };

    /// <summary>
    /// The spell does no direct damage; only the inherited additional damage is returned.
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
        LevelDataDependent.LevelData.WaitForCharacterSelection(this);
        return true;
    }

    override public IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets = null)
    {
        // Only the first target counts, and only when it is a PlayerCharacter; any other case
        // falls through to the failure toast.
        PlayerCharacter target = targets != null && targets.Count > 0 ? targets[0] as PlayerCharacter : null;
        if (target != null)
        {
            // At most one existing buff on the same weapon is removed, immediately, before the
            // replacement is created, so the weapon does not carry two.
            for (int i = 0; i < LevelDataDependent.LevelData.Buffs.Count; i++)
            {
                Buff buff = LevelDataDependent.LevelData.Buffs[i];
                FlamingWeaponBuff flamingWeaponBuff = buff as FlamingWeaponBuff;
                if (flamingWeaponBuff != null && flamingWeaponBuff.AssignedItem == target.GetPrimaryWeapon(false))
                {
                    DestroyImmediate(flamingWeaponBuff.gameObject);
                    break;
                }
            }
            // The target is passed as the caster because InstantiateBuff assigns the weapon only
            // when the caster is a PlayerCharacter.
            Buff buffInstance = InstantiateBuff(LevelDataDependent.LevelData.ChosenLevel, target, null, target.GetPrimaryWeapon(false));
            // Showcase: the weapon is parented to the perspective camera with its scale reset,
            // eases to the holding position for 2 s, moves toward the target's inventory icon for
            // 0.5 s, then snaps into place and is held again.
            if (buffInstance.AssignedItem != null && target.SharesBlockWith(LevelDataDependent.LevelData.ActivePlayer))
            {
                buffInstance.AssignedItem.ToggleRenderers(true);
                buffInstance.AssignedItem.transform.SetParent(LevelDataDependent.LevelData.GroupControls.PerspectiveCamera.transform);
                buffInstance.AssignedItem.SyncParents();
                buffInstance.AssignedItem.transform.localScale = Vector3.one;
                buffInstance.AssignedItem.TargetTransform.localScale = Vector3.one;
                buffInstance.AssignedItem.SetInventoryStartingPosition();
                buffInstance.AssignedItem.SetTargetHoldingPosition();
                buffInstance.AssignedItem.SmoothingEnabled = true;
                yield return new WaitForSeconds(2f);
                buffInstance.AssignedItem.SetTargetLocalPosition(buffInstance.AssignedItem.GetInventoryIconPosition(target));
                yield return new WaitForSeconds(0.5f);
                buffInstance.AssignedItem.SmoothingEnabled = false;
                buffInstance.AssignedItem.Skip();
                // Holding the item again restores its full collider, as the existing comment
                // notes.
                target.HoldItemInHand(buffInstance.AssignedItem, buffInstance.AssignedItem.PersistentData.InHand); // to enable full collider again
                target.ToggleRenderers();
            }
            // A target without a primary weapon reaches here with no assigned item, which counts
            // as a failed cast.
            if (buffInstance.AssignedItem == null)
            {
                LevelDataDependent.LevelData.ShowToast(LevelDataDependent.LevelData.GetText("dialogue_spell_failed"), 3);
            }
        }
        else
        {
            LevelDataDependent.LevelData.ShowToast(LevelDataDependent.LevelData.GetText("dialogue_spell_failed"), 3);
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
        FlamingWeaponBuff result = Instantiate(AttachedBuff);
        // Duration is the level's rounds plus the active player's element bonus: level 2 with
        // bonus 1 gives 6 + 1 = 7 rounds.
        result.PersistentData.RemainingRounds = ValidForRounds[level] + LevelDataDependent.LevelData.ActivePlayer.GetElementBonus(Element, false);
        result.PersistentData.Level = level;
        result.Caster = caster;
        result.PersistentData.LevelMultipliers = LevelMultipliers;
        result.Element = Element;
        result.FriendlyFire = FriendlyFire;
        result.CastingSpell = this;
        // The whole per-level array is handed over rather than a single value.
        result.MagicalAttack = MagicalAttack;
        result.FxPrefab = FxPrefab;
        result.FxMaterial = FxMaterial;
        if (caster is PlayerCharacter)
        {
            result.AssignedItem = item;
        }
        if (result.AssignedItem != null)
        {
            // UV animation
            UVTextureAnimator animator = result.AssignedItem.GetComponent<UVTextureAnimator>();
            if (animator != null)
            {
                // destroy the animator script if it already exists
                Destroy(animator);
            }
            // The fire material is added to every renderer in the weapon. The animator then drives
            // the last material of the first renderer on a 16 by 8 frame sheet at 40 frames per
            // second.
            Renderer[] rs = result.AssignedItem.GetComponentsInChildren<Renderer>();
            if (rs != null && FxMaterial != null)
            {
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer tempRenderer = rs[i];
                    LevelDataDependent.LevelData.AddMaterial(tempRenderer, FxMaterial);
                }
                if (rs.Length > 0)
                {
                    UVTextureAnimator uva = result.AssignedItem.gameObject.AddComponent<UVTextureAnimator>();
                    uva.AnimatedMaterialsNotInstance = new Material[1] { rs[0].materials[rs[0].materials.Length - 1] };
                    uva.Columns = 16;
                    uva.Rows = 8;
                    uva.Fps = 40;
                    uva.OffsetMat = 127;
                    uva.InitDefaultVariables();
                }
            }
            // Any flame effect left from a previous buff is destroyed so that only the new one
            // emits.
            ParticleSystemStopAndDestroy existingFx = result.AssignedItem.GetComponentInChildren<ParticleSystemStopAndDestroy>();
            if (existingFx != null)
            {
                Destroy(existingFx.gameObject);
            }

            // FX
            if (FxPrefab != null)
            {
                // The effect spawns at the weapon and is parented to it, and each custom emitter
                // uses the weapon's first mesh as its emission shape, so the particles follow the
                // blade's form.
                ParticleSystemStopAndDestroy psstad = Instantiate(FxPrefab, result.AssignedItem.transform.position, result.AssignedItem.transform.rotation) as ParticleSystemStopAndDestroy;
                if (psstad != null)
                {
                    psstad.OnEnable();
                    for (int i = 0; i < psstad.CustomParticleSystems.Count; i++)
                    {
                        CustomMeshEmitter cme = psstad.CustomParticleSystems[i];
                        if (cme != null)
                        {
                            MeshFilter filter = result.AssignedItem.GetComponentInChildren<MeshFilter>();
                            if (filter != null)
                            {
                                cme.EmissionShapes = new Mesh[] { filter.mesh };
                            }
                        }
                    }
                    psstad.transform.SetParent(result.AssignedItem.transform);
                    psstad.StartEmissions();
                }
            }
        }
        return result;
    }
}
