/*
 * Keeps the camera out of walls. After each delayed update it casts a level ray from the group's
 * position toward the camera, and if a wall or an item on a wall blocks it, the camera moves to
 * the hit point.
 */
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Smooths character camera transitions and stops camera from going outside of geometry.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Camera Collision", 1)]
public class CameraCollision : SmoothTools
{
    public CameraCollision()
    {
    }

    public override void OnEnable()
    {
        base.OnEnable();

        InitTransforms();

        // The flag stops repeated enables from adding this to the delayed update receivers more
        // than once.
        if (!DelayedUpdateReceiverAdded)
        {
            DelayedUpdateReceiverAdded = true;
            LevelData.DelayedUpdateReceivers.Add(this);
        }
    }

    public override void DelayedUpdate()
    {
        base.DelayedUpdate();

        // update camera, in case it has got inside something
        FixCameraCollision();
    }

    public void FixCameraCollision()
    {
        if (GlobalData.Instance.IsLoading)
            return;

        // No correction is made while the group is animating, teleporting or has camera fixes
        // suppressed, so the camera is not pulled mid-move.
        if (LevelData.GroupControls.WaitingForAnimation || LevelData.GroupControls.SuppressCameraFix || LevelData.GroupControls.Teleporting)
            return;

        // The origin uses the camera's own height so the ray stays horizontal. Its length is
        // exactly the distance to the camera, so only obstacles in between count.
        Vector3 origin = new Vector3(LevelData.GroupControls.transform.position.x, transform.position.y, LevelData.GroupControls.transform.position.z);
        Vector3 direction = transform.position - origin;

        // Player colliders are switched off for the cast so the group's own bodies don't block the
        // ray, then switched back on.
        LevelData.TogglePlayerColliders(false);
        RaycastHit hit;
        if (Physics.Raycast(origin, direction, out hit, Vector3.Distance(origin, transform.position)))
        {
            EnvironmentItem environmentItem = hit.transform.GetComponent<EnvironmentItem>();
            if (environmentItem)
            {
                if (environmentItem.Type == EnvironmentItem.ItemType.Wall || environmentItem.Type == EnvironmentItem.ItemType.ItemOnWall)
                {
                    SaveUnchangedTransform();
                    transform.position = hit.point;
                }
            }
        }
        LevelData.TogglePlayerColliders(true);
    }
}
