/*
 * Keeps LevelData.CallPoints in step with live call points: each adds itself once when enabled and
 * removes itself when destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Call Point")]
public class CallPoint : EnvironmentItem
{
    public List<SpawnPoint> AssignedSpawnPoints = new List<SpawnPoint>();

    public override void OnEnable()
    {
        base.OnEnable();

        if (!LevelData.CallPoints.Contains(this))
        {
            LevelData.CallPoints.Add(this);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        // LevelData may already be gone during teardown, so removal is skipped then.
        if (LevelData != null)
        {
            LevelData.CallPoints.Remove(this);
        }
    }
}
