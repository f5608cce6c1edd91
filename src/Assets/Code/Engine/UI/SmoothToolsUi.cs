/*
 * Animates a UI element's alpha, anchored position and uniform scale toward target values on each
 * manual update, using unscaled time so that pausing the game does not freeze it. The setters
 * change a target, clear the matching done flag and pass the same target on to every item in
 * SyncedItems. ManualUpdate advances whichever channels are enabled. Once fade, position and scale
 * all report done, Skip snaps them to their targets and picks the next target for pulsing fades,
 * pulsing scales and bouncing positions, so those effects keep looping. CheckDependencies finds
 * the components and seeds the targets from their current state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
[AddComponentMenu("Seven Mages/Internal/Smooth Tools UI", 1)]
public class SmoothToolsUi : LevelDataDependent
{
    /// <summary>
    /// Base time constant shared by all three channels. Each channel divides it by its own speed
    /// coefficient, so a larger coefficient gives a faster animation.
    /// </summary>
    [HideInInspector]
    public float AnimationSpeed = 0.15f;
    [HideInInspector]
    public RectTransform RectTransform;
    [HideInInspector]
    public Graphic Graphic;
    [HideInInspector]
    public Outline Outline;
    [HideInInspector]
    public BillboardRotation BillboardRotation;
    [HideInInspector]
    public Canvas Canvas;
    /// <summary>
    /// A gap below these thresholds counts as reached. The scale checks compare only the x
    /// component of scale.
    /// </summary>
    protected float FadeThreshold = 0.001f;
    protected float PositionThreshold = 0.0001f;
    protected float ScaleThreshold = 0.0001f;
    public bool SmoothingEnabled = false;
    public bool AnimateFade = false;
    public bool AnimatePosition = false;
    public bool AnimateScale = false;
    public bool OvershootPosition = false;
    public bool PulseFade = false;
    public float PulseFadeMin = 0.0f;
    public float PulseFadeMax = 1.0f;
    public bool PulseScale = false;
    public float PulseScaleMin = 0.9f;
    public float PulseScaleMax = 1.1f;
    public bool BouncePosition = false;
    public Vector3 BounceTarget = new Vector3(0, 0, 0);
    [HideInInspector]
    public float TargetFade = 1.0f;
    [HideInInspector]
    public float CurrentFade = 1.0f;
    [HideInInspector]
    public Vector3 TargetPosition = new Vector3(0, 0, 0);
    [HideInInspector]
    public Vector3 TargetScale = new Vector3(1, 1, 1);
    public float FadeSpeedCoefficient = 1.0f;
    public float MovementSpeedCoefficient = 10.0f;
    public float ScaleSpeedCoefficient = 0.25f;
    public List<SmoothToolsUi> SyncedItems = new List<SmoothToolsUi>();
    /// <summary>
    /// Per-channel done flags. IsStable and the early exit in ManualUpdate need all three to be
    /// true.
    /// </summary>
    private bool _fadeOk = false;
    private bool _positionOk = false;
    private bool _scaleOk = false;
    /// <summary>
    /// Not serialized, so a freshly loaded instance looks its components up again.
    /// </summary>
    [NonSerialized]
    private bool _dependenciesChecked = false;
    /// <summary>
    /// While this is true, TargetPosition holds the overshoot point and DesiredPosition holds the
    /// real destination, which GetRealTargetPosition reports.
    /// </summary>
    [HideInInspector]
    public bool OvershootInProgress = false;
    [HideInInspector]
    public Vector3 DesiredPosition;

    [HideInInspector]
    public bool DisableOnZeroAlpha = false;
    [HideInInspector]
    public bool DisableOnSkip = false;
    [HideInInspector]
    public bool FadeOutOnSkip = false;
    [HideInInspector]
    public bool ScaleBackOnSkip = false;

    public override void OnEnable()
    {
        base.OnEnable();
        // Starting at the low end and aiming at the high end starts the pulse; UpdateFade flips
        // the target each time an end is reached. If TargetFade already equals PulseFadeMax within
        // the threshold, SetTargetFade returns early and leaves _fadeOk as it was.
        if (PulseFade)
        {
            CurrentFade = PulseFadeMin;
            SetTargetFade(PulseFadeMax);
        }
        // SetTargetScale reads RectTransform.localScale, so RectTransform has to be assigned
        // before this runs.
        if (PulseScale)
        {
            SetTargetScale(new Vector3(PulseScaleMax, PulseScaleMax, PulseScaleMax));
        }
    }

    public override void CheckDependencies()
    {
        // The base check runs on every call; only this class's part is limited to once per
        // instance by the flag.
        base.CheckDependencies();
        if (_dependenciesChecked)
        {
            return;
        }
        // Components are looked up only when not already assigned. A newly found RectTransform or
        // Graphic seeds the targets from its current state, so nothing starts moving on its own.
        if (!RectTransform)
        {
            RectTransform = GetComponent<RectTransform>();
            if (RectTransform)
            {
                TargetPosition = RectTransform.anchoredPosition3D;
                TargetScale = RectTransform.localScale;
            }
        }
        if (!Graphic)
        {
            Graphic = GetComponent<Graphic>();
            if (Graphic)
            {
                CurrentFade = Graphic.color.a;
                TargetFade = CurrentFade;
            }
        }
        if (!Outline)
        {
            Outline = GetComponent<Outline>();
        }
        if (!BillboardRotation)
        {
            BillboardRotation = GetComponent<BillboardRotation>();
        }
        if (!Canvas)
        {
            Canvas = GetComponent<Canvas>();
        }
        // The flag keeps this object from being added to LevelData.ManualUpdateReceivers twice.
        if (!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
        _dependenciesChecked = true;
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();
        // Returns at once when smoothing is off or every channel is done.
        if (!SmoothingEnabled || (_fadeOk && _positionOk && _scaleOk))
        {
            return;
        }
        // A disabled fade channel counts as done, so it never holds back Skip.
        if (AnimateFade && !_fadeOk)
        {
            UpdateFade();
        }
        else
        {
            _fadeOk = true;
        }
        // Without a RectTransform the position and scale flags are never updated here, so this
        // method never reaches Skip.
        if (!RectTransform)
        {
            return;
        }
        float dist = AnimatePosition ? Vector3.Distance(RectTransform.anchoredPosition3D, TargetPosition) : 0;
        // Only the x axis is compared, so scale targets are treated as uniform.
        float dscale = AnimateScale ? Mathf.Abs(RectTransform.localScale.x - TargetScale.x) : 0;
        _positionOk = !AnimatePosition || dist <= PositionThreshold;
        _scaleOk = !AnimateScale || dscale <= ScaleThreshold;
        // Reaching the overshoot point swaps in the real destination and keeps the position
        // channel running for the return leg.
        if (_positionOk && OvershootInProgress)
        {
            TargetPosition = DesiredPosition;
            _positionOk = false;
            OvershootInProgress = false;
        }
        if (_fadeOk && _positionOk && _scaleOk)
        {
            Skip();
            return;
        }
        if (AnimatePosition)
        {
            // Speed in anchored units scales with screen height. With AnimationSpeed 0.15,
            // coefficient 10 and a 1080-pixel-high screen, this is 1080 × 10 / 0.15 / 100 = 720
            // units per second, or 11.52 units in a 16 ms frame.
            float animSpeed = Time.unscaledDeltaTime / (AnimationSpeed / MovementSpeedCoefficient) / (100.0f / Screen.height);
            // The outward leg runs at 1.5 times that speed and the return leg at half of it.
            if (OvershootInProgress)
            {
                animSpeed *= 1.5f;
            }
            else if (OvershootPosition)
            {
                animSpeed *= 0.5f;
            }
            RectTransform.anchoredPosition3D = Vector3.MoveTowards(RectTransform.anchoredPosition3D, TargetPosition, animSpeed);
        }
        if (AnimateScale)
        {
            // Scale moves linearly. With the defaults, dt / (0.15 / 0.25) is about 1.67 scale
            // units per second, so going from 1.0 to 1.1 takes about 0.06 s.
            RectTransform.localScale = Vector3.MoveTowards(RectTransform.localScale, TargetScale, Time.unscaledDeltaTime / (AnimationSpeed / ScaleSpeedCoefficient));
        }
    }

    public void UpdateFade()
    {
        // Lerp covers a fixed share of the remaining gap each frame. At 16 ms with the defaults, t
        // = 0.016 / 0.15 ≈ 0.107, so about 10.7% of the gap closes per frame, giving an ease-out.
        // Mathf.Lerp clamps t to 1, so a frame of 0.15 s or longer jumps straight to the target.
        CurrentFade = Mathf.Lerp(CurrentFade, TargetFade, Time.unscaledDeltaTime / (AnimationSpeed / FadeSpeedCoefficient));
        // The exponential approach never quite arrives, so the last sub-threshold gap is snapped
        // and the channel is marked done.
        if (Mathf.Abs(TargetFade - CurrentFade) < FadeThreshold)
        {
            CurrentFade = TargetFade;
            _fadeOk = true;
            // A fully transparent element switches off its Canvas and BillboardRotation;
            // SetTargetFade turns them back on.
            if (CurrentFade < FadeThreshold)
            {
                if (BillboardRotation)
                {
                    BillboardRotation.enabled = false;
                }
                if (Canvas)
                {
                    Canvas.enabled = false;
                }
            }
            // Flipping the target clears _fadeOk again, so a pulsing fade never counts as done.
            if (PulseFade)
            {
                if (Mathf.Abs(PulseFadeMin - CurrentFade) < FadeThreshold)
                {
                    SetTargetFade(PulseFadeMax);
                }
                else
                {
                    SetTargetFade(PulseFadeMin);
                }
            }
        }
        // The Outline alpha is overwritten with the same value, so the outline and the graphic
        // fade together.
        if (RectTransform && Graphic)
        {
            Graphic.color = new Color(Graphic.color.r, Graphic.color.g, Graphic.color.b, CurrentFade);
            if (Outline)
            {
                Outline.effectColor = new Color(Outline.effectColor.r, Outline.effectColor.g, Outline.effectColor.b, CurrentFade);
            }
        }
    }

    public void Skip()
    {
        // Setting CurrentFade first makes the gap zero, so UpdateFade takes its arrival branch: it
        // writes the alpha, hides the element at zero and flips a pulsing fade.
        CurrentFade = TargetFade;
        UpdateFade();
        if (RectTransform)
        {
            if (AnimatePosition)
            {
                RectTransform.anchoredPosition3D = TargetPosition;
                // Bounce alternates between the origin and BounceTarget. Unity's Vector3 equality
                // is approximate, so a position within about 1e-5 of zero counts as the origin.
                if (BouncePosition)
                {
                    if (RectTransform.anchoredPosition3D == Vector3.zero)
                    {
                        SetTargetPosition(BounceTarget);
                    }
                    else
                    {
                        SetTargetPosition(new Vector3(0, 0, 0));
                    }
                }
            }
            if (AnimateScale)
            {
                RectTransform.localScale = TargetScale;
                if (PulseScale)
                {
                    // At the minimum, go to the maximum; anywhere else, go to the minimum.
                    if (Mathf.Abs(PulseScaleMin - RectTransform.localScale.x) < ScaleThreshold)
                    {
                        SetTargetScale(new Vector3(PulseScaleMax, PulseScaleMax, PulseScaleMax));
                    }
                    else
                    {
                        SetTargetScale(new Vector3(PulseScaleMin, PulseScaleMin, PulseScaleMin));
                    }
                }
            }
        }
        // Linked items are skipped too. Each call recurses into its own SyncedItems, so the links
        // must not form a cycle.
        for (int i = 0; i < SyncedItems.Count; ++i)
        {
            SmoothToolsUi item = SyncedItems[i];
            item.Skip();
        }
        // These run after the snap, so the deactivation checks see the final alpha.
        if (DisableOnSkip)
        {
            ChangeActivation(false);
        }
        if (DisableOnZeroAlpha && CurrentFade <= FadeThreshold)
        {
            ChangeActivation(false);
        }
        // Lets an element show itself and then fade away again once it settles.
        if (FadeOutOnSkip && CurrentFade > FadeThreshold)
        {
            SetTargetFade(0.0f);
        }
        if (ScaleBackOnSkip)
        {
            // RectTransform is read here without a check, so ScaleBackOnSkip needs one to be
            // present.
            if (Math.Abs(RectTransform.localScale.x - 1) > ScaleThreshold)
            {
                SetTargetScale(Vector3.one);
            }
        }
    }

    public void ChangeActivation(bool active)
    {
        // Only objects whose own active flag differs are touched. Linked items go first and this
        // object goes last.
        for (int i = 0; i < SyncedItems.Count; ++i)
        {
            SmoothToolsUi item = SyncedItems[i];
            if (item.gameObject.activeSelf != active)
            {
                item.gameObject.SetActive(active);
            }
        }
        if (gameObject.activeSelf != active)
        {
            gameObject.SetActive(active);
        }
    }

    public virtual void SetTargetFade(float targetFade)
    {
        // Changes smaller than the threshold are ignored, so repeated calls with the same value
        // neither restart the channel nor reach the linked items.
        if (Mathf.Abs(targetFade - TargetFade) < FadeThreshold)
        {
            return;
        }
        TargetFade = targetFade;
        _fadeOk = false;
        for (int i = 0; i < SyncedItems.Count; ++i)
        {
            SmoothToolsUi item = SyncedItems[i];
            item.SetTargetFade(targetFade);
        }
        // These were switched off when alpha reached zero. They come back on here so a fade-in can
        // be seen.
        if (BillboardRotation)
        {
            BillboardRotation.enabled = true;
            BillboardRotation.ManualUpdate();
        }
        if (Canvas)
        {
            Canvas.enabled = true;
        }
    }

    public virtual void SetTargetScale(Vector3 targetScale)
    {
        // Only x is compared, so a change in y or z alone is ignored.
        if (Mathf.Abs(targetScale.x - TargetScale.x) < ScaleThreshold)
        {
            return;
        }
        // When the element already sits at the new scale, the target is stored, but the channel
        // stays done and linked items are not told.
        if (Mathf.Abs(RectTransform.localScale.x - targetScale.x) < ScaleThreshold)
        {
            TargetScale = targetScale;
            return;
        }
        TargetScale = targetScale;
        _scaleOk = false;
        for (int i = 0; i < SyncedItems.Count; ++i)
        {
            SmoothToolsUi item = SyncedItems[i];
            item.SetTargetScale(targetScale);
        }
    }

    public virtual void SetTargetPosition(Vector3 targetPosition)
    {
        if (Vector3.Distance(targetPosition, TargetPosition) < PositionThreshold)
        {
            return;
        }
        TargetPosition = targetPosition;
        _positionOk = false;
        // Linked items get the plain target and apply their own overshoot if they use it.
        for (int i = 0; i < SyncedItems.Count; ++i)
        {
            SmoothToolsUi item = SyncedItems[i];
            item.SetTargetPosition(targetPosition);
        }
        // Overshoot aims 50% past the destination. Moving from (0,0,0) to (100,0,0), the temporary
        // target becomes (150,0,0), and ManualUpdate later swaps in (100,0,0).
        if (OvershootPosition)
        {
            OvershootInProgress = true;
            DesiredPosition = targetPosition;
            Vector3 toTarget = TargetPosition - RectTransform.anchoredPosition3D;
            TargetPosition = TargetPosition + toTarget * 0.5f;
        }
    }

    /// <summary>
    /// Adopts the element's current alpha, position and scale as its targets and marks those
    /// channels done, which stops any running animation. Unity also calls a method with this name
    /// in the editor when the component is added or reset.
    /// </summary>
    public void Reset()
    {
        CheckDependencies();
        if (Graphic)
        {
            CurrentFade = Graphic.color.a;
            TargetFade = CurrentFade;
            _fadeOk = true;
        }
        if (RectTransform)
        {
            TargetPosition = RectTransform.anchoredPosition3D;
            _positionOk = true;
            TargetScale = RectTransform.localScale;
            _scaleOk = true;
        }
    }

    public bool IsStable()
    {
        return _fadeOk && _positionOk && _scaleOk;
    }

    /// <summary>
    /// During overshoot TargetPosition is the temporary point, so this reports where the element
    /// will actually settle.
    /// </summary>
    public Vector3 GetRealTargetPosition()
    {
        if (OvershootInProgress)
        {
            return DesiredPosition;
        }
        else
        {
            return TargetPosition;
        }
    }
}
