/*
 * Models an ice wall that stands in for a hidden FrozenBeast on the same block. Damage, attack,
 * defence and spell checks are passed on to LinkedBeast when one is linked, and the wall reports
 * int.MaxValue health while that beast stays hidden. When the beast's own damage handling returns
 * true, the wall plays its break animation and marks itself open or moved. The beast is found by
 * scanning hidden enemies that share the wall's block, and OnTransfered creates one from a
 * Resources prefab when none is found. Enabled walls keep themselves in LevelData.FrozenWalls.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Frozen Wall")]
public class FrozenWall : Attackable
{
    public AnimationEntry BreakAnimation;
    public FrozenBeast LinkedBeast;

    [System.NonSerialized]
    private bool _dependenciesChecked;

    [System.NonSerialized]
    private FrozenBeast _frozenBeastPrefab;

    public override void OnEnable()
    {
        base.OnEnable();
        // The Contains check stops a repeated enable from adding a duplicate.
        if (!LevelData.FrozenWalls.Contains(this))
        {
            LevelData.FrozenWalls.Add(this);
        }
    }

    public override void OnDestroy()
    {
        // The removal is skipped when LevelData is null or destroyed.
        if (LevelData)
        {
            LevelData.FrozenWalls.Remove(this);
        }
        base.OnDestroy();
    }

    public override void SetScheduledDamage(Character attacker, int damage)
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            // The beast's pending damage is cleared before the new amount is set, and the wall's
            // own stays 0, so all the damage lands on the beast.
            LinkedBeast.ScheduledDamage = 0;
            LinkedBeast.SetScheduledDamage(attacker, damage);
        }
        ScheduledDamage = 0;
    }

    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();
        AnimationState breakAnimation = Animation == null ? null : Animation["break"];
        if (breakAnimation)
        {
            // Speed 0 freezes the clip at its broken pose: the end, or the start when the
            // animation is set to run in reverse.
            breakAnimation.time = BreakAnimation.ReverseAnimation ? 0f : breakAnimation.length;
            breakAnimation.speed = 0;
            Animation.Play("break");
            LevelData.StartCoroutine(StopAnimationLater());
        }
    }

    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();
        AnimationState breakAnimation = Animation == null ? null : Animation["break"];
        if (breakAnimation)
        {
            // The same freeze at the intact pose, the opposite end from the broken one.
            breakAnimation.time = BreakAnimation.ReverseAnimation ? breakAnimation.length : 0f;
            breakAnimation.speed = 0;
            Animation.Play("break");
            LevelData.StartCoroutine(StopAnimationLater());
        }
    }

    public override bool HandleScheduledDamage()
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            // If the beast does not handle the damage, the wall's base handling decides the result
            // and the wall does not break.
            if (!LinkedBeast.HandleScheduledDamage())
            {
                return base.HandleScheduledDamage();
            }
        }
        else
        {
            // Without a linked beast the wall takes no damage.
            return false;
        }

        // The break plays only while the wall is not yet open, so later hits go straight to the
        // base handling.
        if (!IsOpenOrMoved && Animation)
        {
            AnimationState breakAnimation = Animation["break"];
            // A reversed break runs from the clip's end at speed -1, a normal one from 0 at speed
            // 1.
            breakAnimation.speed = BreakAnimation.ReverseAnimation ? -1f : 1f;
            breakAnimation.time = BreakAnimation.ReverseAnimation ? breakAnimation.length : 0;
            Animation.Play("break");

            if (BreakAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
            {
                AudioSource.clip = BreakAnimation.Sound;
                AudioSource.time = 0;
                AudioSource.Play();
            }

            IsOpenOrMoved = true;
        }

        return base.HandleScheduledDamage();
    }

    public override int GetMinAttack()
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            return LinkedBeast.GetMinAttack();
        }
        return base.GetMinAttack();
    }

    public override int GetMaxAttack()
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            return LinkedBeast.GetMaxAttack();
        }
        return base.GetMaxAttack();
    }

    public override int GetMinPhysicalDefense()
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            return LinkedBeast.GetMinPhysicalDefense();
        }
        return base.GetMinPhysicalDefense();
    }

    public override int GetMaxPhysicalDefense()
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            return LinkedBeast.GetMaxPhysicalDefense();
        }
        return base.GetMaxPhysicalDefense();
    }

    public override int GetPsychicalDefense()
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            return LinkedBeast.GetPsychicalDefense();
        }
        return base.GetPsychicalDefense();
    }

    public override float GetMagicalDefense()
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            return LinkedBeast.GetMagicalDefense();
        }
        return base.GetMagicalDefense();
    }

    public override int GetMaxHealth()
    {
        return int.MaxValue;
    }

    public override int GetHealth()
    {
        UpdateBeast();
        CheckDependencies();

        // While the linked beast is hidden the wall reports int.MaxValue health; otherwise, or
        // with no beast, it reports 0.
        if (LinkedBeast && LinkedBeast.PersistentData.Hidden)
        {
            return int.MaxValue;
        }
        return 0;
    }

    public override bool IsAffectedBySpell(Attack spell)
    {
        CheckDependencies();
        if (LinkedBeast)
        {
            return LinkedBeast.IsAffectedBySpell(spell);
        }
        return base.IsAffectedBySpell(spell);
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();
        // The beast link is retried on every call, while the setup below runs once per instance.
        UpdateBeast();

        if (_dependenciesChecked)
        {
            return;
        }

        //Unpack animations because we need to clone anyway (to share clips between target and name)
        if (Animation && (BreakAnimation.Clip))
        {
            // The clip is added to the Animation under "break" and the field is cleared, so a
            // later pass cannot add it again.
            Animation.AddClip(BreakAnimation.Clip, "break");
            BreakAnimation.Clip = null;
        }

        if (!_frozenBeastPrefab)
        {
            // Loaded once and kept for OnTransfered, which spawns it when no beast is found.
            _frozenBeastPrefab = Resources.Load<FrozenBeast>("npc_frozen_beast");
        }

        _dependenciesChecked = true;
    }

    private IEnumerator UpdateBeastLater()
    {
        yield return new WaitForEndOfFrame();
        // Defers the link search to the end of the current frame.
        UpdateBeast();
    }

    private void UpdateBeast()
    {
        if (!LinkedBeast)
        {
            // The wall's and each enemy's coordinates are refreshed first, so SharesBlockWith
            // compares current positions; the first hidden FrozenBeast found wins.
            UpdateCoordinates();
            for (int i = 0; i < LevelData.Enemies.Count; i++)
            {
                Enemy enemy = LevelData.Enemies[i];
                enemy.UpdateCoordinates();
                if (enemy is FrozenBeast && enemy.PersistentData.Hidden && enemy.SharesBlockWith(this))
                {
                    LinkedBeast = enemy as FrozenBeast;
                    break;
                }
            }
        }
    }

    //As we don't have any way to actually find the linked beast in the scene without linking,
    //we have to do that via code for the old wall to create one. Its coordinates then serve as
    //a lookup target for all future wall instances
    public void OnTransfered()
    {
        CheckDependencies();
        if (!LinkedBeast)
        {
            UpdateBeast();
        }

        if (!LinkedBeast)
        {
            // Spawned at the parent block's centre, turned 90 degrees from the wall, with that
            // rotation also set as its target and a new GUID as its id.
            LinkedBeast = (FrozenBeast)Instantiate(_frozenBeastPrefab, ParentBlock.GetCenterPosition(true, this), Quaternion.Euler(0, transform.rotation.eulerAngles.y + 90, 0));
            LinkedBeast.transform.rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y + 90, 0);
            LinkedBeast.SetTargetRotation(LinkedBeast.transform.rotation);
            LinkedBeast.UniqueObjectId = System.Guid.NewGuid().ToString();
            // OnEnable is called directly on the new beast right after it is created.
            LinkedBeast.OnEnable();
            LinkedBeast.FixForcedMovement();

            // Resets the wall to its closed, unbroken state.
            IsOpenOrMoved = false;
            FixOpenOrMoved();
        }
    }
}
