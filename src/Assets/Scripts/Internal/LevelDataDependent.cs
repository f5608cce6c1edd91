/*
 * Gives scene objects shared access to the single LevelData instance, found on first use, and
 * caches their renderers, main material and first collider. CheckDependencies is the entry point:
 * OnEnable calls it, and it locates LevelData once for all instances through a static field before
 * scanning this object's hierarchy. Visibility, hit positions and collider switching read the
 * cached arrays, filling them through CheckRenderers if they are still empty. Subclasses that
 * override CheckDependencies call the base version first so LevelData is set before they use it.
 */
using System;
using UnityEngine;

[Serializable]
[AddComponentMenu("Seven Mages/Internal/Level Data Dependent")]
public class LevelDataDependent : MonoBehaviour
{
    /// <summary>
    /// Static, so one lookup serves every instance; once the found object is destroyed, Unity's
    /// null check reports it missing and the next CheckDependencies searches again.
    /// </summary>
    [NonSerialized] [HideInInspector] public static LevelData LevelData;
    [NonSerialized] [HideInInspector] public Renderer[] Renderers;
    [NonSerialized] [HideInInspector] public Material OriginalMaterial;
    /// <summary>
    /// Private to this class, so a subclass that keeps its own flag runs its extra checks
    /// independently of this one.
    /// </summary>
    [NonSerialized] bool _dependenciesChecked;
    [NonSerialized] [HideInInspector] public Collider Collider;
    [NonSerialized] [HideInInspector] public float ColliderHeight;
    [NonSerialized] [HideInInspector] public bool ManualUpdateWhenDisabled;
    [NonSerialized] [HideInInspector] public bool ManualUpdateReceiverAdded;
    [NonSerialized] [HideInInspector] public bool DelayedUpdateReceiverAdded;
    [NonSerialized] [HideInInspector] public bool AllItemsAdded;
    /// <summary>
    /// Starts true, matching renderers that begin enabled; ToggleRenderers relies on this flag and
    /// does nothing when asked for the state it already records.
    /// </summary>
    [NonSerialized] [HideInInspector] public bool CurrentVisibility = true;

    public virtual void OnEnable()
    {
        CheckDependencies();
    }

    public virtual void OnDestroy()
    {
        // Without a LevelData there are no receiver lists to leave.
        if (!LevelData)
        {
            return;
        }

        if (ManualUpdateReceiverAdded)
        {
            LevelData.ManualUpdateReceivers.Remove(this);
        }

        if (DelayedUpdateReceiverAdded)
        {
            LevelData.DelayedUpdateReceivers.Remove(this);
        }
    }

    public virtual void CheckDependencies()
    {
        if (!LevelData)
        {
            LevelData = FindObjectOfType<LevelData>();
            if (LevelData)
            {
                LevelData.CheckDependencies();
            }
        }

        if (_dependenciesChecked)
        {
            return;
        }

        CheckRenderers();

        if (Collider == null)
        {
            Collider = gameObject.GetComponentInChildren<Collider>();
            if (Collider)
            {
                // Enabled before reading bounds, since a disabled collider reports zero-size
                // bounds and the height would come out as 0.
                Collider.enabled = true;
                ColliderHeight = Collider.bounds.size.y;
            }
        }

        _dependenciesChecked = true;
    }

    public virtual void ManualUpdate()
    {
    }

    public virtual void DelayedUpdate()
    {
    }

    public virtual void ToggleRenderers(bool targetToggle)
    {
        if (targetToggle == CurrentVisibility)
        {
            return;
        }

        CheckRenderers();

        for (var index = 0; index < Renderers.Length; index++)
        {
            var r = Renderers[index];
            if (!r)
            {
                continue;
            }

            r.enabled = targetToggle;
        }

        CurrentVisibility = targetToggle;
    }

    public virtual void CheckRenderers()
    {
        if (Renderers == null || Renderers.Length <= 0)
        {
            // Includes inactive children. A non-empty array is kept, so renderers added later are
            // not picked up, while an empty result is rescanned on every call.
            Renderers = GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < Renderers.Length; index++)
            {
                var renderer = Renderers[index];
                // The first skinned renderer whose object carries no LevelDataDependent of its own
                // and whose name lacks wear, hair or beard (case-sensitive) supplies the material;
                // later matches are ignored because OriginalMaterial is then set.
                if (!OriginalMaterial && renderer is SkinnedMeshRenderer && !renderer.GetComponent<LevelDataDependent>() && 
                    !renderer.name.Contains("wear") && !renderer.name.Contains("hair") && !renderer.name.Contains("beard"))
                {
                    OriginalMaterial = renderer.sharedMaterials[0];
                }
            }

            if (!OriginalMaterial && Renderers.Length > 0)
            {
                OriginalMaterial = Renderers[0].sharedMaterials[0];
            }
        }
    }

    public virtual Vector3 GetHitPosition()
    {
        return GetHitPosition(false);
    }

    public virtual Vector3 GetHitPosition(bool elevate)
    {
        CheckRenderers();
        // Order of preference: collider center, then the first renderer's center, then the pivot
        // itself.
        if (Collider)
        {
            Collider.enabled = true;
            var colliderCenter = Collider.bounds.center;
            if (elevate)
            {
                // Scales the height above the pivot by 1.25, so pivot y 0 and center y 2 give 2.5.
                colliderCenter = new Vector3(colliderCenter.x, (colliderCenter.y - transform.position.y) * 1.25f + transform.position.y, colliderCenter.z);    
            }
        
            return colliderCenter;
        }

        if (Renderers.Length > 0)
        {
            var renderersCenter = Renderers[0].bounds.center;
            if (elevate)
            {
                renderersCenter = new Vector3(renderersCenter.x, (renderersCenter.y - transform.position.y) * 1.25f + transform.position.y, renderersCenter.z);    
            }

            return renderersCenter;
        }

        if (elevate)
        {
            // With nothing to measure, elevation is a fixed 1 unit above the pivot.
            return new Vector3(transform.position.x, transform.position.y + 1.0f, transform.position.z);
        }

        return transform.position;
    }

    public virtual void SwitchCollider(bool enable)
    {
        if (!Collider)
        {
            CheckDependencies();
        }

        if (Collider && Collider.enabled != enable)
        {
            Collider.enabled = enable;
        }
    }
}
