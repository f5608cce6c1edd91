/*
 * Toggles a chest between open and closed when it is clicked, playing the sound and animation clip
 * configured for each direction. On the first open that finds somewhere to drop items, it throws
 * its contents onto the surrounding blocks. Open collects target blocks from the close neighbours
 * of the chest's block and falls back to the chest's own block; if neither qualifies, the click
 * does nothing. The two Invoke…Frame methods pose a clip on its final frame with speed zero, so a
 * saved state can be shown without playing it. Every entry point calls CheckDependencies first,
 * because that call registers the clips under the names used here.
 */
using UnityEngine;

using System.Collections.Generic;

using System;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Treasure Chest")]
public class TreasureChest : ClickableItem
{
    public List<EnvironmentItem> Contents;
    public AnimationEntry OpenAnimation;
    public AnimationEntry CloseAnimation;
    public float ThrowingDelay;

    public PersistentChestData PersistentData = new PersistentChestData();
    
    /// <summary>
    /// Not serialized, so every loaded or instantiated copy starts false and registers its clips
    /// again on first use.
    /// </summary>
    [NonSerialized]
    bool _dependenciesChecked;

    public override void ManualUpdate()
    {
        CheckDependencies();

        // While the item's animation is playing, the base update is skipped entirely.
        if (EnvironmentItem && EnvironmentItem.Animation && EnvironmentItem.Animation.isPlaying)
            return;

        base.ManualUpdate();
    }

    public override void OnItemClicked()
    {
        CheckDependencies();

        // The click toggles on IsOpenOrMoved: an open chest closes and a closed one tries to open.
        if (EnvironmentItem.IsOpenOrMoved)
            Close();
        else
            Open();
    }

    public void InvokeOpenOrMovedFrame()
    {
        CheckDependencies();

        if (OpenAnimation == null)
            return;

        // Null when there is no Animation component or no clip is registered under the name, in
        // which case only the collider is switched.
        AnimationState openState = EnvironmentItem.Animation == null ? null : EnvironmentItem.Animation[OpenAnimation.ClipName];
        if (openState)
        {
            // Poses the clip's end state: a forward clip of length 1.2 gets time 1.2, while a
            // reversed clip ends at time 0. Speed 0 holds that pose.
            openState.time = OpenAnimation.ReverseAnimation ? 0f : openState.length;
            openState.speed = 0f;
            EnvironmentItem.Animation.Play(OpenAnimation.ClipName);
            LevelData.StartCoroutine(EnvironmentItem.StopAnimationLater());
        }

        // An open chest has its collider off; the closed frame turns it back on.
        SwitchCollider(false);
    }

    public void InvokeClosedOrReturnedFrame()
    {
        CheckDependencies();

        if (CloseAnimation == null)
            return;

        AnimationState closeState = EnvironmentItem.Animation == null ? null : EnvironmentItem.Animation[CloseAnimation.ClipName];
        if (closeState)
        {
            closeState.time = CloseAnimation.ReverseAnimation ? 0f : closeState.length;
            closeState.speed = 0f;
            EnvironmentItem.Animation.Play(CloseAnimation.ClipName);
            LevelData.StartCoroutine(EnvironmentItem.StopAnimationLater());
        }

        SwitchCollider(true);
    }

    void Open()
    {
        // Uses the parent block when there is one, otherwise looks the block up from the chest's
        // world position.
        BuildingBlock originBlock = EnvironmentItem && EnvironmentItem.ParentBlock ?
                                        EnvironmentItem.ParentBlock : LevelData.GetBlockByCoordinates(transform.position);
        List<BuildingBlock> targetBlocks = new List<BuildingBlock>();
        List<BuildingBlock> closeNeighbours = LevelData.GetCloseNeighbours(originBlock.FloorNumber,
                                                                            originBlock.GridX, originBlock.GridZ);
        for (int i = 0; i < closeNeighbours.Count; i++)
        {
            BuildingBlock block = closeNeighbours[i];
            LevelData.CheckAndAddTargetBlock(block, ref targetBlocks);
        }

        // The chest's own block is tried only when none of the close neighbours was accepted.
        if (targetBlocks.Count <= 0)
            LevelData.CheckAndAddTargetBlock(originBlock, ref targetBlocks);

        // With no target block the click is ignored: the state is not toggled, and no sound,
        // animation or tutorial event follows.
        if (targetBlocks.Count > 0)
        {
            EnvironmentItem.IsOpenOrMoved = true;
            AnimationEntry animationEntry = OpenAnimation;

            if (animationEntry != null &&
                animationEntry.Sound && EnvironmentItem.AudioSource && 
                EnvironmentItem.AudioSource.isActiveAndEnabled)
            {
                EnvironmentItem.AudioSource.clip = animationEntry.Sound;
                EnvironmentItem.AudioSource.time = 0f;
                EnvironmentItem.AudioSource.Play();
            }

            if (animationEntry != null && EnvironmentItem.Animation)
            {
                AnimationState openState = EnvironmentItem.Animation[animationEntry.ClipName];
                if (openState)
                {
                    // A reversed entry starts at the clip's end and plays at speed -1, so the clip
                    // runs backwards to its start.
                    if (animationEntry.ReverseAnimation)
                    {
                        openState.time = openState.length;
                        openState.speed = -1f;
                    }
                    else
                    {
                        openState.time = 0f;
                        openState.speed = 1f;
                    }

                    EnvironmentItem.Animation.Play(animationEntry.ClipName);
                }
            }

            // IsEmpty is set before the throw starts, so later opens never throw again. Closing
            // does not reset it, and the Contents list itself is left as it is.
            if (Contents.Count > 0 && !PersistentData.IsEmpty)
            {
                PersistentData.IsEmpty = true;
                StartCoroutine(LevelData.WaitAndThrowItems(ThrowingDelay, originBlock, targetBlocks, Contents,
                                                            1f, GetHitPosition(false)));
            }

            // Fired only when the open went ahead.
            LevelData.Tutorial.FireEvent("treasure_open");
        }
    }

    void Close()
    {
        // Closing has no target check, so it always flips the state, even with no sound or clip.
        EnvironmentItem.IsOpenOrMoved = false;
        AnimationEntry animationEntry = CloseAnimation;

        if (animationEntry != null && 
            animationEntry.Sound && EnvironmentItem.AudioSource && 
            EnvironmentItem.AudioSource.isActiveAndEnabled)
        {
            EnvironmentItem.AudioSource.clip = animationEntry.Sound;
            EnvironmentItem.AudioSource.time = 0f;
            EnvironmentItem.AudioSource.Play();
        }

        if (animationEntry != null && EnvironmentItem.Animation)
        {
            AnimationState closeState = EnvironmentItem.Animation[animationEntry.ClipName];
            if (closeState)
            {
                if(animationEntry.ReverseAnimation)
                {
                    closeState.time = closeState.length;
                    closeState.speed = -1f;
                }
                else
                {
                    closeState.time = 0f;
                    closeState.speed = 1f;
                }

                EnvironmentItem.Animation.Play(animationEntry.ClipName);
            }
        }
    }

    public override void CheckDependencies()
    {
        // The base check runs on every call. The part below runs only once per instance.
        base.CheckDependencies();

        if (_dependenciesChecked)
            return;

        EnvironmentItem.CheckDependencies();

        if (EnvironmentItem.Animation)
        {
            // A clip assigned to the entry is added to the Animation under the fixed name "open"
            // and then cleared from the entry, so from then on the entry refers to it by name
            // only.
            if (OpenAnimation.Clip)
            {
                OpenAnimation.ClipName = "open";
                EnvironmentItem.Animation.AddClip(OpenAnimation.Clip, OpenAnimation.ClipName);
                OpenAnimation.Clip = null;
            }

            if (CloseAnimation.Clip)
            {
                CloseAnimation.ClipName = "close";
                EnvironmentItem.Animation.AddClip(CloseAnimation.Clip, CloseAnimation.ClipName);
                CloseAnimation.Clip = null;
            }
        }

        _dependenciesChecked = true;
    }

    /// <summary>
    /// Chest state meant to persist. IsEmpty records that the contents have already been thrown.
    /// </summary>
    [System.Serializable]
    public class PersistentChestData
    {
        [HideInInspector]
        public string ItemId;

        [HideInInspector]
        public bool IsEmpty;
    }
}
