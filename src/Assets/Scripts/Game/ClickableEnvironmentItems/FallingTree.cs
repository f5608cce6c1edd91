/*
 * Makes a tree fall over when clicked or triggered, turning the two squares in front of it into a
 * crossing restricted to one axis. FallDown refuses to fall unless the group controls stand on the
 * square directly behind the tree and every player is in the active group; otherwise it at most
 * plays a shake. A successful fall plays the fall clip and sound, marks the item open or moved,
 * and waits for the animation to stop before ToggleTrapdoors(false) changes the blocks ahead. The
 * two Invoke…Frame overrides jump straight to the fallen or upright pose and apply the matching
 * block state at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Falling Tree")]
public class FallingTree : ClickableEnvironmentItem
{
    public AudioClip ShakeSound;
    public AudioClip FallSound;

    [HideInInspector]
    public bool BypassPartyCheck;

    public override void OnItemClicked()
    {
        base.OnItemClicked();
        FallDown();
    }

    public void FallDown()
    {
        // A tree that has already fallen ignores further calls, so a second click never replays
        // the fall.
        if (IsOpenOrMoved)
        {
            return;
        }

        //See if a player is on the other side of the tree
        if (!BypassPartyCheck)
        {
            // Compares the block under the group controls with the block one square behind the
            // tree in its local space; the fall goes on only when both are the same block.
            if (LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position) != LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.back * LevelData.SquareSize)))
            {
                return;
            }

            int activeGroup = LevelData.GetActiveGroup();
            // One player outside the active group is enough to stop the fall: the tree shakes
            // instead and the method returns before IsOpenOrMoved is set, so the fall can be tried
            // again.
            for (int i=0; i<LevelData.Players.Count; i++)
            {
                PlayerCharacter player = LevelData.Players[i];
                if (player.PersistentData.GroupNumber != activeGroup)
                {
                    AnimationState shakeAnimation = Animation == null ? null : Animation["Shake"];
                    if (shakeAnimation)
                    {
                        // Rewinding to time 0 at speed 1 restarts the shake from its first frame
                        // even if it is still playing.
                        shakeAnimation.time = 0f;
                        shakeAnimation.speed = 1f;
                        Animation.Play("Shake");
                        if (ShakeSound != null && AudioSource != null && AudioSource.isActiveAndEnabled)
                        {
                            AudioSource.clip = ShakeSound;
                            AudioSource.time = 0;
                            AudioSource.Play();
                        }
                    }
                    return;
                }
            }
        }

        AnimationState fallAnimation = Animation == null ? null : Animation["Fall"];
        if (fallAnimation)
        {
            fallAnimation.time = 0f;
            fallAnimation.speed = 1f;
            Animation.Play("Fall");
            if (FallSound != null && AudioSource != null && AudioSource.isActiveAndEnabled)
            {
                AudioSource.clip = FallSound;
                AudioSource.time = 0;
                AudioSource.Play();
            }
        }
        // Set even when no Fall clip exists, so the fallen state is recorded without an animation.
        IsOpenOrMoved = true;
        StartCoroutine(MakeWalkableLater());
    }

    IEnumerator MakeWalkableLater()
    {
        // Polls once per frame until the clip stops; with no Animation component the loop is
        // skipped and the blocks change at once.
        while (Animation != null && Animation.isPlaying)
        {
            yield return new WaitForEndOfFrame();
        }
        ToggleTrapdoors(false);
    }

    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();
        AnimationState fallAnimation = Animation == null ? null : Animation["Fall"];
        if (fallAnimation)
        {
            // Jumping to the clip's end shows the fallen pose immediately instead of playing the
            // fall out.
            fallAnimation.time = fallAnimation.length;
            fallAnimation.speed = 1f;
            Animation.Play("Fall");
            LevelData.StartCoroutine(base.StopAnimationLater());
        }
        // Unlike FallDown, the blocks change immediately rather than after the animation.
        ToggleTrapdoors(false);
    }

    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();
        AnimationState fallAnimation = Animation == null ? null : Animation["Fall"];
        if (fallAnimation)
        {
            // Time ends up 0 with speed -1, so the clip runs backward from its first frame.
            fallAnimation.time = 0f * fallAnimation.length;
            fallAnimation.speed = -1f;
            Animation.Play("Fall");
            LevelData.StartCoroutine(base.StopAnimationLater());
        }
        ToggleTrapdoors(true);
    }

    void ToggleTrapdoors(bool open)
    {
        // Stays None if the direction matches none of the four cases below.
        BuildingBlock.AxisRestriction restriction = BuildingBlock.AxisRestriction.None;
        AnchoredItem.CompassDirection direction = LevelData.AngleToDirection(transform.rotation.eulerAngles.y);
        // East and West give OnlyX, North and South give OnlyZ. For example, a tree facing North
        // that falls (open false) gives both blocks ahead OnlyZ as lower and upper restriction and
        // closes their trapdoors; restoring it (open true) sets both to 0 and opens them.
        switch (direction)
        {
            case CompassDirection.East:
                restriction = BuildingBlock.AxisRestriction.OnlyX;
                break;
            case CompassDirection.South:
                restriction = BuildingBlock.AxisRestriction.OnlyZ;
                break;
            case CompassDirection.North:
                restriction = BuildingBlock.AxisRestriction.OnlyZ;
                break;
            case CompassDirection.West:
                restriction = BuildingBlock.AxisRestriction.OnlyX;
                break;
        }

        // First block, one square in front of the tree in its local space; a missing block is
        // skipped.
        BuildingBlock block = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
        if (block)
        {
            block.LowerAxisRestriction = open ? 0 : restriction;
            block.UpperAxisRestriction = block.LowerAxisRestriction;
            if (block.GetChildOfType<TrapDoor>())
            {
                block.GetChildOfType<TrapDoor>().IsOpenOrMoved = open;
            }
        }

        // Second block, two squares in front, gets the same treatment.
        block = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * LevelData.SquareSize * 2f));
        if (block)
        {
            block.LowerAxisRestriction = open ? 0 : restriction;
            block.UpperAxisRestriction = block.LowerAxisRestriction;
            if (block.GetChildOfType<TrapDoor>())
            {
                block.GetChildOfType<TrapDoor>().IsOpenOrMoved = open;
            }
        }

        // The tree itself blocks walking and throwing only while upright, that is when open is
        // true.
        WalkThrough = !open;
        ThrowThrough = !open;

        if (ParentBlock)
        {
            // Clears the parent block's cache after the flags above change.
            ParentBlock.ClearCache();
        }
    }
}
