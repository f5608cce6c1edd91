/*
 * Hidden, passable object that becomes visible and solid once it falls. OpenOrMove is redirected
 * to Fall, which shakes the camera, plays CollapseSound once and shows the object. The open and
 * closed frames reapply the shown or hidden state without these effects.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Collapse")]
public class Collapse : EnvironmentItem
{
    public AudioClip CollapseSound;
    [System.NonSerialized]
    private bool _dependenciesChecked;

    public override void OnEnable()
    {
        // Starts hidden, without a collider and passable for walking and throwing, before the base
        // enabling runs.
        ToggleRenderers(false);
        SwitchCollider(false);
        ThrowThrough = true;
        WalkThrough = true;

        base.OnEnable();
    }

    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();

        ToggleRenderers(true);
        SwitchCollider(true);
        ThrowThrough = false;
        WalkThrough = false;
    }

    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();

        ToggleRenderers(false);
        SwitchCollider(false);
        ThrowThrough = true;
        WalkThrough = true;
    }

    public override void OpenOrMove()
    {
        Fall();
    }

    public virtual void Fall()
    {
        // Already fallen: only the visible state is reapplied, with no shake or sound.
        if (IsOpenOrMoved)
        {
            InvokeOpenOrMovedFrame();
            return;
        }

        CheckDependencies();
        LevelData.GroupControls.CameraSmoothTools.Shake(1f, 0.05f);
        if (AudioSource && AudioSource.isActiveAndEnabled && CollapseSound)
        {
            AudioSource.clip = CollapseSound;
            AudioSource.time = 0f;
            // Looping is turned off so the sound plays once even if the source was set to loop.
            AudioSource.loop = false;
            AudioSource.Play();
        }
        ToggleRenderers(true);
        SwitchCollider(true);
        ThrowThrough = false;
        WalkThrough = false;
        // Marks the object as fallen, so a later Fall only restores its state.
        IsOpenOrMoved = true;
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }

        _dependenciesChecked = true;
    }
}
