using UnityEngine;

/// <summary>
/// Renderer-based fade effects, like dissolving into particles.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Dissolver", 1)]
public class Dissolver : MonoBehaviour
{
    /// <summary>
    /// Starting dissolve level.
    /// </summary>
    private float _currentFade = 0.65f;

    private Renderer[] _childRenderers;

    /// <summary>
    /// Ending dissolve level.
    /// </summary>
    private float _targetFade = 0.65f;

    /// <summary>
    /// Cache for processing termination.
    /// </summary>
    private bool _fadeOk;

    /// <summary>
    /// When it's ready, rendered object can simply be destroyed without any remaining visuals.
    /// </summary>
    [HideInInspector]
    public bool DestroyOnSkip;

    /// <summary>
    /// Normalized speed in (X - oldX) / Time.deltaTime.
    /// </summary>
    public float Speed = 1;

    public void OnEnable()
    {
        _childRenderers = GetComponentsInChildren<Renderer>();
        // Target is reset to current, so enabling starts no fade until SetTargetFade is called.
        _targetFade = _currentFade;
    }

    public void Update()
    {
        if (!_fadeOk)
        {
            UpdateFade();
        }
    }

    public void UpdateFade()
    {
        if (_childRenderers == null)
        {
            return;
        }

        // This is an exponential approach: each frame covers deltaTime * Speed of the remaining
        // gap. At Speed 1 and 60 fps that is about 1.7% per frame.
        _currentFade =  Mathf.Lerp(_currentFade, _targetFade, Time.deltaTime * Speed);

        // Within 0.01 the value snaps to target, and Update stops calling this.
        if (Mathf.Abs(_targetFade - _currentFade) < 0.01f)
        {
            // complete transition
            _currentFade = _targetFade;
            // DestroyOnSkip fires when any fade completes, not only after Skip. Destroy is
            // deferred, so the materials below are still written this frame.
            _fadeOk = true;

            // delete regardless of where it's on hierarchy
            if (DestroyOnSkip)
                Destroy(gameObject);
        }

        for (int i = 0; i < _childRenderers.Length; i++)
        {
            Renderer rend = _childRenderers[i];
            if (!rend)
            {
                continue;
            }
            // Reading materials gives per-renderer instances, so shared materials are left
            // unchanged.
            for (int j = 0; j < rend.materials.Length; j++)
            {
                Material material = rend.materials[j];
                if (!material)
                {
                    continue;
                }
                //  new design
                material.SetFloat("_DissolvePower", _currentFade);
                //  old design
                material.SetFloat("_Cutoff", NormalizeFade(_currentFade));
            }
        }
    }

    public void Skip()
    {
        // This jumps to the target and applies it at once. With DestroyOnSkip set, the object is
        // destroyed.
        _currentFade = _targetFade;
        UpdateFade();
    }

    public void SetCurrentFade(float currentFade)
    {
        _currentFade = currentFade;
    }

    public void SetTargetFade(float targetFade)
    {
        _targetFade = targetFade;
        // A new target restarts the per-frame updates.
        _fadeOk = false;
    }

    public void Hide()
    {
        // 0.65 is fully shown and -0.5 fully dissolved, the same range Appear uses in reverse.
        SetCurrentFade(0.65f);
        SetTargetFade(-0.5f);
    }

    public void Appear()
    {
        SetCurrentFade(-0.5f);
        SetTargetFade(0.65f);
    }

    /// <summary>
    /// Special method for fade process in the standard (desktop) shader.
    /// </summary>
    public float NormalizeFade(float mobileFade)
    {
        // This maps [-0.5, 0.65] to [0, 1], then takes sqrt(1 - x). For example, 0.65 gives 0 and
        // -0.5 gives 1. Inputs above 0.65 give NaN.
        mobileFade += 0.5f;
        mobileFade /= 1.15f;

        return Mathf.Sqrt(1f - mobileFade);
    }
}
