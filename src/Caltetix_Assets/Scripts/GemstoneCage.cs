using UnityEngine;
using System.Collections;

/// <summary>
/// Sets the position of the exchangeable item above this item instead of the player.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Gemstone Cage")]
public class GemstoneCage : ClickableEnvironmentItem
{
    /// <summary>
    /// A specific number to assign to the gemstone cage.
    /// All gemstone cages with the same number are going to tied up.
    /// </summary>
    public int Group;
    
    /// <summary>
    /// The particle system that will be instantiated once the exchange is complete.
    /// The created instance will be destroyed after the ParticleSystemAutoDestroy.AutoDestroyDelay is over.
    /// </summary>
    public ParticleSystemAutoDestroy ExchangeFxPrefab;
    
    /// <summary>
    /// The animation when the item that opens the cage is picked up.
    /// </summary>
    public AnimationEntry PickAnimation;
    
    /// <summary>
    /// An "idle" animation where the cage is actually not doing something but you still want to make
    /// use of the frame animation because you need to wrap it in a shared animation component.
    /// E.g. looking like a box that has an unmoving gem inside.
    /// </summary>
    public AnimationEntry IdleFrameAnimation;

    /// <summary>
    /// Not serialized, so every loaded instance starts unchecked and adds its clips to the
    /// Animation once.
    /// </summary>
    [System.NonSerialized]
    private bool _dependenciesChecked = false;

    /// <summary>
    /// Adds the cage to the group and level data and sets required values.
    /// </summary>
    public override void OnEnable()
    {
        // The base runs first, before this cage is registered and its group is checked.
        base.OnEnable();

        // add this cage to active gemstone cages list
        if (!LevelData.GemstoneCages.Contains(this))
        {
            // The list never holds duplicates. OnDestroy removes the cage again.
            LevelData.GemstoneCages.Add(this);
        }

        // add the group number to the list of assigned groups
        if (!LevelData.CageGroups.Contains(Group))
        {
            // Group numbers are only added here and never removed, even when the last cage of a
            // group is destroyed.
            LevelData.CageGroups.Add(Group);
        }

        // fix the status of this item (or the whole cage group)
        LevelData.CheckGemstoneCages(Group);
    }

    /// <summary>
    /// Additionally removes the current instance from the list of registered cages.
    /// </summary>
    public override void OnDestroy()
    {
        // Only the registration is skipped when LevelData is gone; the base cleanup still runs.
        if (LevelData)
        {
            LevelData.GemstoneCages.Remove(this);  
        }

        base.OnDestroy();
    }

    // set status to OpenOrMoved
    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();

        // check if the whole group of cages is opened
        LevelData.CheckGemstoneCages(Group);
    }

    // jump to last idle animation frame
    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();
        
        // make sure all dependencies are fine
        CheckDependencies();
        
        // The "idle" state exists only after CheckDependencies has added IdleFrameAnimation.Clip
        // under that name. Without it, the frame jump is skipped.
        AnimationState clip = !Animation ? null : Animation["idle"];
        if (clip)
        {
            // Speed 0 holds the clip on its final frame. For a reversed entry that frame is time
            // 0, otherwise clip.length.
            clip.time = IdleFrameAnimation.ReverseAnimation ? 0.0f : clip.length;
            clip.speed = 0.0f;
            Animation.Play("idle");

            // Started on LevelData, so the stop coroutine is tied to LevelData's lifetime rather
            // than this component's.
            LevelData.StartCoroutine(StopAnimationLater());
        }
    }

    // jump to first idle animation frame
    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();
        
        // make sure all dependencies are fine
        CheckDependencies();
        
        AnimationState clip = !Animation ? null : Animation["pick"];
        if (clip)
        {
            // The closed state is shown as the last frame of the "pick" clip, not the idle clip.
            clip.time = PickAnimation.ReverseAnimation ? 0.0f : clip.length;
            clip.speed = 0.0f;
            Animation.Play("pick");

            LevelData.StartCoroutine(StopAnimationLater());
        }
    }

    // the cage only handles clicks while it holds the item
    public override void ManualUpdate()
    {
        // the item cannot be clicked once it has been returned
        if (IsOpenOrMoved)
        {
            base.ManualUpdate();
        }
    }

    /// <summary>
    /// Starts the coroutine that moves the item that has been in the player's possession.
    /// There is no way to re-pick that item.
    /// </summary>
    public override void OnItemClicked()
    {
        // Only a cage that currently holds the item reacts. The click consumes it, and the flag
        // stays false afterwards.
        if (!IsOpenOrMoved)
        {
            return;
        }

        base.OnItemClicked();

        // The open frame is applied while the flag is still true, and only then is the flag
        // cleared.
        InvokeOpenOrMovedFrame();
        IsOpenOrMoved = false;
        
        // make the item a child of this object for now
        RequiredItemCandidate.transform.SetParent(transform);
        RequiredItemCandidate.SyncParents(); 

        // The item no longer belongs to anyone. It is destroyed at the end of CloseOrReturnLater.
        RequiredItemCandidate.PersistentData.OwnerId = null;

        // return item to level
        StartCoroutine(CloseOrReturnLater(RequiredItemCandidate));

        // since "RequiredItemHolder" got unassigned, this key cage isn't counted as required item
        // we need to update all potential block paths
        LevelData.UpdateStepSensitiveItems();
    }

    /// <summary>
    /// Moves the given item to the cube container.
    /// </summary>
    /// <returns>The time to wait in seconds.</returns>
    private IEnumerator CloseOrReturnLater(InventoryItem originalItem)
    {
        // put the gemstone in the fitting cube
        originalItem.SetTargetLocalPosition(new Vector3(0.0f, 0.306f, 0.78f));
        // The target pose is local to this cage, because the item was just parented to it.
        originalItem.SetTargetLocalRotation(Quaternion.Euler(90.0f, 0.0f, 0.0f));
        originalItem.SetTargetScale(Vector3.one * 1.25f);

        // insert gemstone into the interior
        yield return new WaitForSeconds(0.25f);

        // start the fx particle system
        if (ExchangeFxPrefab)
        {
            // The effect spawns at the gemstone's target pose, which is where the gemstone ends up
            // inside the cage.
            ParticleSystemAutoDestroy fx = Instantiate(ExchangeFxPrefab,
                                            originalItem.TargetTransform.position,
                                            originalItem.TargetTransform.rotation) as ParticleSystemAutoDestroy;

            if (fx)
            {
                fx.Trigger();
            }
        }

        // remove after effects
        yield return new WaitForSeconds(2.0f);
        // The item is destroyed 2.25 s after the click (0.25 s + 2.0 s).
        Destroy(originalItem.gameObject);

        // play pick animation
        if (!Animation)
        {
            yield break;
        }

        AnimationState clip = Animation["pick"];
        if (clip)
        {
            // Reversed entries play backwards from the end; other entries play forwards from time
            // 0.
            clip.speed = PickAnimation.ReverseAnimation ? -1 : 1;
            clip.time = PickAnimation.ReverseAnimation ? clip.length : 0.0f;
            Animation.Play("pick");
        }

        // play sound, but only if the audio source is active
        if (PickAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.clip = PickAnimation.Sound;
            AudioSource.time = 0.0f;
            AudioSource.Play();
        }

        // open gates
        yield return new WaitForSeconds(2.0f);
        // This group check runs 4.25 s after the click, after the pick clip has had 2 s to play.
        LevelData.CheckGemstoneCages(Group, true);
    }

    public override void CheckDependencies()
    {
        // also check the base dependencies
        base.CheckDependencies();

        // if everything was checked before, skip
        if (_dependenciesChecked)
        {
            return;
        }
        
        if (Animation)
        {
            // add clips to animation
            if (PickAnimation.Clip)
            {
                Animation.AddClip(PickAnimation.Clip, "pick");
                // The asset reference is dropped once the Animation holds it as "pick", so later
                // checks find nothing left to add.
                PickAnimation.Clip = null;
            }

            // add static animation
            if (IdleFrameAnimation.Clip)
            {
                Animation.AddClip(IdleFrameAnimation.Clip, "idle");
                IdleFrameAnimation.Clip = null;
            }
        }

        // stop checking again
        _dependenciesChecked = true;
    }
}
