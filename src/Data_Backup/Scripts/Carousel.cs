/*
 * Rotating carousel that, once fed an item, marks one of four directions with a diamond and opens
 * the linked items lying on that side. The first click with a held candidate item consumes it and
 * fixes that direction relative to where the group stands. Later clicks play the next turn clip,
 * advance CurrentAnimationIndex and close all linked items; two seconds later they open the items
 * now facing the marked direction. CheckDependencies must run before any clip is played, because
 * it registers the clips on the Animation as turn_0, turn_1 and so on. The index and the direction
 * are saved as JSON extras.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Carousel")]
public class Carousel : ClickableEnvironmentItem
{
    /// <summary>
    /// Saved state. EyesVectorOffset stays -1 until a direction is marked and afterwards holds the
    /// diamond index 0 to 3.
    /// </summary>
    [Serializable]
    public class PersistentCarouselExtras
    {
        [HideInInspector]
        public int CurrentAnimationIndex;
        [HideInInspector]
        public int EyesVectorOffset = -1;
    }

    [HideInInspector]
    public PersistentCarouselExtras PersistentExtras;
    public List<AnimationEntry> Animations;
    public List<GameObject> Diamonds;
    public List<EnvironmentItem> LinkedItems = new List<EnvironmentItem>();
    [NonSerialized]
    private bool _dependenciesChecked;

    /// <summary>
    /// Directions used by OpenInEyesDirection: index 0 is forward, 1 right, 2 back and 3 left.
    /// </summary>
    private static readonly List<Vector3> Vectors = new List<Vector3>
    {
        Vector3.forward,
        Vector3.right,
        Vector3.back,
        Vector3.left
    };

    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();

        InvokeRotationFrame();
    }

    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();

        InvokeRotationFrame();
    }

    /// <summary>
    /// Restores the look without animation when a saved open or closed frame is reapplied. The last
    /// played turn clip is pinned at its end, the marked diamond is shown, and linked items snap
    /// closed and then open in the marked direction.
    /// </summary>
    private void InvokeRotationFrame()
    {
        CheckDependencies();

        // The last played turn is the one before the current index; with 4 clips and index 0 this
        // wraps from -1 to 4 + -1 = 3.
        int animationIndex = PersistentExtras.CurrentAnimationIndex - 1;
        if (animationIndex < 0)
        {
            animationIndex = Animations.Count + animationIndex;
        }
        AnimationState state = Animation == null ? null : Animation["turn_" + animationIndex];
        if (state)
        {
            // Time at the clip's length with speed 0 holds the final pose of the turn;
            // StopAnimationLater runs on LevelData as its coroutine host.
            state.time = state.length;
            state.speed = 0;
            Animation.Play("turn_" + animationIndex);
            LevelData.StartCoroutine(StopAnimationLater());
        }

        for (int i = 0; i < Diamonds.Count; i++)
        {
            GameObject gameObject = Diamonds[i];
            gameObject.SetActive(i == PersistentExtras.EyesVectorOffset);
        }

        CloseAll(false);
        OpenInEyesDirection(false);
    }

    public override void OnEnable()
    {
        base.OnEnable();

        CheckDependencies();

        transform.rotation = Quaternion.identity;
        SetTargetRotation(Quaternion.identity);

        // With this false, the base click check lets clicks through with or without a held item
        // while RequiredItem is unset.
        DisableInteractionsWithoutItem = false;
    }

    /// <summary>
    /// The body runs once. Each clip is added to Animation as turn_&lt;index&gt; and then cleared
    /// from its entry, so it is not registered again; linked items check their own dependencies
    /// too.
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
            for (int i = 0; i < Animations.Count; i++)
            {
                AnimationEntry entry = Animations[i];

                if (entry.Clip)
                {
                    Animation.AddClip(entry.Clip, "turn_" + i);
                    entry.Clip = null;
                }
            }
        }

        for (int i = 0; i < LinkedItems.Count; i++)
        {
            EnvironmentItem item = LinkedItems[i];

            if (item)
            {
                item.CheckDependencies();
            }
        }

        _dependenciesChecked = true;
    }

    public override void OnItemClicked()
    {
        CheckDependencies();

        // Clicks during a turn are ignored, so the index cannot advance mid-animation.
        if (Animation && Animation.isPlaying)
        {
            return;
        }

        // First use with an item: the item is destroyed before any side is tested, then the
        // diamond facing the group is lit. Sides are tested front, right, back, left, adding 0 to
        // 3 to the current index mod 4. For example, index 2 with the group on the right gives
        // (2+1)%4 = 3. If no side matches, the click falls through to a normal turn.
        if (PersistentExtras.EyesVectorOffset < 0 && RequiredItemCandidate)
        {
            Destroy(RequiredItemCandidate.gameObject);
            for (int i = 0; i < Diamonds.Count; i++)
            {
                GameObject gameObject = Diamonds[i];
                gameObject.SetActive(false);
            }
            bool frontSide = LevelData.IsOnSideOfMe(transform, LevelData.GroupControls.transform.position, transform.forward);
            if (frontSide)
            {
                int index = PersistentExtras.CurrentAnimationIndex % 4;
                // C# % keeps the sign of the dividend, so a negative result is shifted into 0 to
                // 3.
                if (index < 0)
                {
                    index = 4 + index;
                }
                Diamonds[index].SetActive(true);
                PersistentExtras.EyesVectorOffset = index;
                OpenInEyesDirection(true);
                return;
            }
            bool rightSide = LevelData.IsOnSideOfMe(transform, LevelData.GroupControls.transform.position, transform.right);
            if (rightSide)
            {
                int index = (PersistentExtras.CurrentAnimationIndex + 1) % 4;
                if (index < 0)
                {
                    index = 4 + index;
                }
                Diamonds[index].SetActive(true);
                PersistentExtras.EyesVectorOffset = index;
                OpenInEyesDirection(true);
                return;
            }
            bool backSide = LevelData.IsOnSideOfMe(transform, LevelData.GroupControls.transform.position, transform.forward * -1);
            if (backSide)
            {
                int index = (PersistentExtras.CurrentAnimationIndex + 2) % 4;
                if (index < 0)
                {
                    index = 4 + index;
                }
                Diamonds[index].SetActive(true);
                PersistentExtras.EyesVectorOffset = index;
                OpenInEyesDirection(true);
                return;
            }
            bool leftSide = LevelData.IsOnSideOfMe(transform, LevelData.GroupControls.transform.position, transform.right * -1);
            if (leftSide)
            {
                int index = (PersistentExtras.CurrentAnimationIndex + 3) % 4;
                if (index < 0)
                {
                    index = 4 + index;
                }
                Diamonds[index].SetActive(true);
                PersistentExtras.EyesVectorOffset = index;
                OpenInEyesDirection(true);
                return;
            }
        }

        // Linked items close with animation only when there is an Animation to play the turn.
        CloseAll(Animation);

        if (Animation)
        {
            // CurrentAnimationIndex must index into Animations here; the wrap below keeps it in
            // range.
            AnimationEntry entry = Animations[PersistentExtras.CurrentAnimationIndex];
            AnimationState state = Animation["turn_" + PersistentExtras.CurrentAnimationIndex];
            // Reversed entries play backwards from the clip's end.
            state.speed = entry.ReverseAnimation ? -1 : 1;
            state.time = entry.ReverseAnimation ? state.length : 0;
            Animation.Play("turn_" + PersistentExtras.CurrentAnimationIndex);
            if (entry.Sound && AudioSource && AudioSource.isActiveAndEnabled)
            {
                AudioSource.clip = entry.Sound;
                AudioSource.time = 0;
                AudioSource.Play();
            }
            // Advance and wrap; with 4 clips, index 3 becomes 0.
            PersistentExtras.CurrentAnimationIndex++;
            if (PersistentExtras.CurrentAnimationIndex >= Animations.Count)
            {
                PersistentExtras.CurrentAnimationIndex = 0;
            }
            // Items reopen only after the 2-second wait, so the turn has time to play first.
            StartCoroutine(EvaluateRotationLater());
        }
        else
        {
            // Without an Animation the turn is instant and the items snap open.
            PersistentExtras.CurrentAnimationIndex++;
            if (PersistentExtras.CurrentAnimationIndex >= Animations.Count)
            {
                PersistentExtras.CurrentAnimationIndex = 0;
            }
            OpenInEyesDirection(false);
        }
    }

    private IEnumerator EvaluateRotationLater()
    {
        yield return new WaitForSeconds(2f);

        OpenInEyesDirection(true);
    }

    private void CloseAll(bool animate)
    {
        for (int i = 0; i < LinkedItems.Count; i++)
        {
            EnvironmentItem item = LinkedItems[i];
            if (item == null)
            {
                continue;
            }

            if (animate)
            {
                item.CloseOrReturn();
            }
            else
            {
                item.IsOpenOrMoved = false;
                item.FixOpenOrMoved();
            }
        }
    }

    /// <summary>
    /// Opens the linked items on the marked side in the carousel's current orientation, and does
    /// nothing until a direction is marked. The diamond offset minus the current index, mod 4,
    /// picks the direction. For example, offset 1 with index 2 gives -1, which is shifted to 3, so
    /// Vectors[3] (left) is used.
    /// </summary>
    private void OpenInEyesDirection(bool animate)
    {
        if (PersistentExtras.EyesVectorOffset < 0)
        {
            return;
        }
        int index = (PersistentExtras.EyesVectorOffset - PersistentExtras.CurrentAnimationIndex) % 4;
        if (index < 0)
        {
            index = 4 + index;
        }
        Vector3 vector = Vectors[index];
        for (int i = 0; i < LinkedItems.Count; i++)
        {
            EnvironmentItem item = LinkedItems[i];
            if (item == null)
            {
                continue;
            }
            if (LevelData.IsOnSideOfMe(transform, item.transform.position, vector))
            {
                if (animate)
                {
                    item.OpenOrMove();
                }
                else
                {
                    item.IsOpenOrMoved = true;
                    item.FixOpenOrMoved();
                }
            }
        }
    }

    /// <summary>
    /// PersistentExtras is stored as JSON in the level state.
    /// </summary>
    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    public override void ParseExtras(string extras)
    {
        // A null parse result keeps the current extras instead of clearing them.
        PersistentCarouselExtras persistentExtras =
            JsonConvert.DeserializeObject<PersistentCarouselExtras>(extras);
        if (persistentExtras == null)
        {
            return;
        }
        
        PersistentExtras = persistentExtras;
    }
}
