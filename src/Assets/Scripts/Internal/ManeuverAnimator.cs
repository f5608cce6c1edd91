/*
 * Plays a named animation clip with an optional sound and, while it runs, holds a copy of an
 * inventory item on the child bone named Bone001. PlayAnimationWithItem drives the sequence: it
 * attaches the copy through AttachWeaponOfTemplate and, unless the object's name contains static,
 * starts a coroutine that calls DetachWeapons once the clip's length has passed.
 */
using System;
using System.Collections;
using UnityEngine;

public class ManeuverAnimator : LevelDataDependent
{
    [HideInInspector] public Animation Animation;
    [HideInInspector] public AudioSource AudioSource;
    [HideInInspector] public Transform Bone;
    [NonSerialized] bool _dependenciesChecked;
    public bool Loop;

    public override void CheckDependencies()
    {
        // Base call first: it sets LevelData, which the audio mixer group and bone lookup below
        // need.
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }

        if (Animation == null)
        {
            Animation = GetComponent<Animation>();
        }

        if (AudioSource == null)
        {
            AudioSource = GetComponent<AudioSource>();
            if (AudioSource)
            {
                AudioSource.dopplerLevel = 0.0F;
                AudioSource.outputAudioMixerGroup = LevelData.AudioFxGroup;
            }
        }

        if (Bone == null)
        {
            Bone = LevelData.FindChildByName(transform, "Bone001");
        }

        _dependenciesChecked = true;
    }

    public float PlayAnimationWithItem(string clipName, AudioClip sound, InventoryItem item)
    {
        return PlayAnimationWithItem(clipName, sound, item, new Vector3(1.0f, 1.0f, 1.0f));
    }

    public float PlayAnimationWithItem(string clipName, AudioClip sound, InventoryItem item, Vector3 scale)
    {
        CheckDependencies();
        if (sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.clip = sound;
            AudioSource.time = 0.0f;
            AudioSource.Play();
        }

        if (Animation == null)
        {
            return 0f;
        }

        // An unknown clip name yields a null state and a 0 return, but any sound above has already
        // started.
        var animationState = Animation[clipName];
        if (animationState == null)
        {
            return 0f;
        }

        // Rewinds and resets speed so each call plays from the start at normal rate.
        animationState.time = 0f;
        animationState.speed = 1f;
        Animation.Play(clipName);

        // Attach this to (hand) bone
        if (item)
        {
            AttachWeaponOfTemplate(item, scale);
        }

        if (!name.Contains("static"))
        {
            StartCoroutine(DetachLater(animationState.length));
        }

        return animationState.length;
    }

    IEnumerator DetachLater(float delay)
    {
        yield return new WaitForSeconds(delay);
        DetachWeapons();
    }

    public void DetachWeapons()
    {
        CheckDependencies();
        // Walks backwards because DestroyImmediate detaches each child at once, shifting the
        // indices of the rest.
        for (var index = Bone.transform.childCount - 1; index >= 0; index--)
        {
            DestroyImmediate(Bone.GetChild(index).gameObject);
        }
    }

    public void AttachWeaponOfTemplate(InventoryItem item, Vector3 scale)
    {
        DetachWeapons();
        if (item == null)
        {
            return;
        }

        var instance = Instantiate(item, Bone.position, Quaternion.Euler(0, 0, 0)) as InventoryItem;
        if (instance == null)
        {
            return;
        }

        // Instantiate does not copy this non-serialized flag, so the template's value is copied
        // over; otherwise a hidden template's disabled renderers would stay off, because
        // ToggleRenderers(true) would see true and skip.
        instance.CurrentVisibility = item.CurrentVisibility;
        instance.SmoothingEnabled = false;
        instance.ToggleRenderers(true);
        instance.transform.localScale = scale;
        instance.SetTargetScale(scale);
        instance.transform.SetParent(Bone);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.Euler(0, 0, 0);
        // Only a collider on the copy's root object is removed.
        var instanceCollider = instance.GetComponent<Collider>();
        if (instanceCollider)
        {
            DestroyImmediate(instanceCollider);
        }
    }
}
