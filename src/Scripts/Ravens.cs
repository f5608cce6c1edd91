using System;
using UnityEngine;

/// <summary>
/// Ravens
/// </summary>
[AddComponentMenu("Seven Mages/Game/Ravens")]
public class Ravens : BreakableEnvironmentItem
{
    /// <summary>
    /// The animation when idle
    /// </summary>
    public AnimationEntry IdleAnimation;

    /// <summary>
    /// The animation when he takes flight
    /// </summary>
    public AnimationEntry ShotAnimation;

    /// <summary>
    /// Optional reference to a tree to drop when the ravens flight off
    /// </summary>
    public FallingTree LinkedTree;

    /// <summary>
    /// Don't double initialize dependencies
    /// </summary>
    [NonSerialized]
    private bool _dependenciesChecked;

    /// <summary>
    /// Returns the hit position for targeting purposes
    /// </summary>
    public override Vector3 GetHitPosition()
    {
        return base.GetHitPosition(false);
    }

    /// <summary>
    /// Initialize defaults
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // This is set on every enable and overrides any stored value.
        PersistentData.DoNotDestroy = true;
        // Syncs the passable flags from the current health without playing animation.
        ToggleState(false);
    }

    /// <summary>
    /// Begin three breaking sequence. Overwritten
    /// </summary>
    /// <seealso cref="BreakableEnvironmentItem"/>
    protected override void Break()
    {
        CheckDependencies();

        if (ParticleFxPrefab)
        {
            var fx = Instantiate<ParticleSystemAutoDestroy>(ParticleFxPrefab, GetHitPosition(), GetRealRotation());
            fx.Trigger();
        }

        ToggleState(true);

        // Linked tree falling
        if (LinkedTree)
        {
            // The flag is set before FallDown is called so that call sees it.
            LinkedTree.BypassPartyCheck = true;
            LinkedTree.FallDown();
        }
    }

    /// <summary>
    /// Instant set open status. Overwritten
    /// </summary>
    /// <seealso cref="EnvironmentItem"/>
    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();
        CheckDependencies();

        AnimationState shot = Animation ? Animation["shot"] : null;

        if (shot)
        {
            // Speed 0 freezes the shot animation on its last frame. When the animation is
            // reversed, the last frame is time 0.
            shot.time = ShotAnimation.ReverseAnimation ? 0 : shot.length;
            shot.speed = 0;
            Animation.Play("shot");
            // The coroutine runs on LevelData, so disabling this component does not stop it.
            LevelData.StartCoroutine(StopAnimationLater());
        }

        ToggleState(false);
    }

    /// <summary>
    /// Instant set closed status. Overwritten
    /// </summary>
    /// <seealso cref="EnvironmentItem"/>
    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();
        CheckDependencies();

        AnimationState idle = Animation ? Animation["idle"] : null;

        if (idle)
        {
            idle.speed = 1;
            Animation.Play("idle");
        }

        ToggleState(false);
    }

    /// <summary>
    /// Toggles break state
    /// </summary>
    public void ToggleState(bool animate)
    {
        // Negative health is clamped to 0 before the flags are derived.
        if (PersistentData.Health < 0)
        {
            PersistentData.Health = 0;
        }

        // At zero health the ravens can be walked and thrown through, and they count as open.
        ThrowThrough = GetHealth() <= 0;
        WalkThrough = ThrowThrough;
        IsOpenOrMoved = GetHealth() <= 0;

        // Instant resyncs stop here and only update the flags.
        if (!Animation || !animate)
        {
            return;
        }

        var shotAnimationState = Animation["shot"];
        if (shotAnimationState)
        {
            // The reversed form plays from the end at speed -1 back to 0.
            shotAnimationState.speed = ShotAnimation.ReverseAnimation ? -1 : 1;
            shotAnimationState.time = ShotAnimation.ReverseAnimation ? shotAnimationState.length : 0;
            Animation.Play("shot");
        }

        if (ShotAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.clip = ShotAnimation.Sound;
            AudioSource.time = 0;
            AudioSource.Play();
        }
    }

    /// <summary>
    /// Initialize and validate dependencies
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }

        if (Animation)
        {
            if (IdleAnimation.Clip)
            {
                Animation.AddClip(IdleAnimation.Clip, "idle");
                // The clip is moved into the Animation once, and the field is cleared so it cannot
                // be added again.
                IdleAnimation.Clip = null;
            }

            if (ShotAnimation.Clip)
            {
                Animation.AddClip(ShotAnimation.Clip, "shot");
                ShotAnimation.Clip = null;
            }
        }

        _dependenciesChecked = true;
    }
}
