/*
 * An invisible area that hides or reveals a list of tutorial events depending on whether the
 * group's target transform is within Radius of it. On enable it hides its renderers and registers
 * once with LevelData's round action receivers. On each round action it measures the distance and
 * edits LevelData.HiddenTutorialEvents only when occupancy changes: entering removes the listed
 * events and leaving adds them.
 */
using UnityEngine;

using System.Collections.Generic;

using System;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Tutorial Area")]
public class TutorialArea : EnvironmentItem
{
    public float Radius = 5f;
    public List<string> FencedTutorialEvents = new List<string>();

    /// <summary>
    /// Starts false, so the listed events are not hidden by this area until the target has been
    /// inside once and then left.
    /// </summary>
    bool _occupiedLastTime;

    public override void OnEnable()
    {
        base.OnEnable();
        // The area is a marker only: its renderers are switched off, the list is dropped and it is
        // never animated.
        ToggleRenderers(false);
        AnimatePosition = false;
        AnimateRotation = false;
        Renderers = null;

        if (LevelData)
        {
            LevelData.CheckDependencies();
            // The Contains check keeps re-enabling from registering the same area twice.
            if (!LevelData.RoundActionReceivers.Contains(this))
                LevelData.RoundActionReceivers.Add(this);
        }
    }

    public void OnDrawGizmos()
    {
        // Half-transparent sphere one unit above the origin, so the area can be found in the
        // editor.
        Gizmos.color = new Color(Color.white.r, Color.white.g, Color.white.b, 0.5f);
        Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1f);
    }

    protected void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        // The wire sphere shows the actual Radius used for occupancy while the area is selected.
        Gizmos.DrawWireSphere(transform.position, Radius);
    }

    public override void DoRoundAction()
    {
        CheckDependencies();

        if (!LevelData || !LevelData.GroupControls || !LevelData.GroupControls.TargetTransform)
            return;

        bool occupied = Vector3.Distance(transform.position, LevelData.GroupControls.TargetTransform.position) <= Radius;

        // Acts only on a change, so a target standing inside does not remove the events again
        // every round.
        if (occupied == _occupiedLastTime)
            return;

        _occupiedLastTime = occupied;

        if (occupied)
        {
            for (int i = 0; i < FencedTutorialEvents.Count; i++)
            {
                string evt = FencedTutorialEvents[i];
                LevelData.HiddenTutorialEvents.Remove(evt);
            }
        }
        else
        {
            for (int i = 0; i < FencedTutorialEvents.Count; i++)
            {
                string evt = FencedTutorialEvents[i];
                // The Contains check keeps duplicates out of the hidden list; Remove above takes
                // out one occurrence.
                if (!LevelData.HiddenTutorialEvents.Contains(evt))
                    LevelData.HiddenTutorialEvents.Add(evt);
            }
        }
    }
}
