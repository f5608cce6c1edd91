/*
 * Keeps itself in LevelData's list of watercourse switchers while enabled. Switch walks
 * LevelData.DirectionalStreams and sets Reversed on each water stream whose StreamGroup equals
 * Group.
 */
using UnityEngine;

// Turns the water streams of its Group (WaterStream.StreamGroup) one way or the other.
[AddComponentMenu("Seven Mages/Game/Watercourse Switcher")]
public class WatercourseSwitcher : LevelDataDependent
{
    public int Group;

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelData.WatercourseSwitchers.Contains(this))
        {
            LevelData.WatercourseSwitchers.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.WatercourseSwitchers.Remove(this);
        }
        base.OnDestroy();
    }

    public void Switch(bool reversed)
    {
        for (int i = 0; i < LevelData.DirectionalStreams.Count; i++)
        {
            // Entries that are not WaterStreams become null through as, and the check below skips
            // them.
            WaterStream stream = LevelData.DirectionalStreams[i] as WaterStream;
            if (stream && stream.StreamGroup == Group)
            {
                stream.Reversed = reversed;
            }
        }
    }
}
