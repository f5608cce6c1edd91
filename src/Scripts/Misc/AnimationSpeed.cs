using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sets animation speed.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Animation Speed", 1)]
public class AnimationSpeed : MonoBehaviour
{
    /// <summary>
    /// Multilplied with default speed (usually 1.0).
    /// </summary>
    public float DesiredSpeed = 1;

    /// <summary>
    /// Can be used for dynamic speed updates, do not forget to deactivate when done.
    /// </summary>
    public bool UpdateEveryFrame;

    /// <summary>
    /// Local cache for animation component.
    /// </summary>
    private Animation _animationComponent;

    public AnimationSpeed()
    {
    }

    private void OnEnable()
    {
        // Only the first Animation found on this object or its children is tuned. It is looked up
        // again on every enable.
        _animationComponent = GetComponentInChildren<Animation>();

        UpdateSpeed();

        // The speed is applied once now and once at the end of the frame, so a clip that other
        // components start this frame also gets it.
        StartCoroutine(UpdateLater());
    }

    /// <summary>
    /// Give others some time to initialize.
    /// </summary>
    private IEnumerator UpdateLater()
    {
        yield return new WaitForEndOfFrame();

        UpdateSpeed();
    }

    private void Update()
    {
        if (UpdateEveryFrame)
            UpdateSpeed();
    }

    public void UpdateSpeed()
    {
        // Unity's bool check also skips a cached component that has since been destroyed.
        if (!_animationComponent)
            return;

        // Only the first clip found playing gets DesiredSpeed, and other clips keep their speed.
        // When nothing plays, the name is empty and the state check below skips it.
        AnimationState state = _animationComponent[GetCurrentPlayingAnimationClipName(_animationComponent)];

        if (state)
            state.speed = DesiredSpeed;
    }

    public string GetCurrentPlayingAnimationClipName(Animation targetAnimation)
    {
        if (targetAnimation == null)
        {
            return null;
        }

        try
        {
            foreach (AnimationState state in targetAnimation)
            {
                if (targetAnimation.IsPlaying(state.name))
                {
                    return state.name;
                }
            }
        }
        catch (Exception)
        {
        }

        // An exception while enumerating also ends here, so callers cannot tell it apart from
        // nothing playing.
        return string.Empty;
    }
}
