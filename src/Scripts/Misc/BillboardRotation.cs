/*
 * Adds itself to LevelData's manual update receivers. ManualUpdateReceiverAdded keeps a re-enable
 * from adding it twice. On each ManualUpdate it copies the perspective camera's rotation, or
 * returns while disabled or when any link is missing.
 */
using UnityEngine;

// Keeps the object facing the camera, like a billboard.
[AddComponentMenu("Seven Mages/Internal/Billboard Rotation", 1)]
public class BillboardRotation : LevelDataDependent
{
    public override void OnEnable()
    {
        base.OnEnable();
        if (!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();
        if (!enabled || !LevelData || !LevelData.GroupControls || !LevelData.GroupControls.PerspectiveCamera)
        {
            return;
        }
        transform.rotation = LevelData.GroupControls.PerspectiveCamera.transform.rotation;
    }
}
