/*
 * Click handling for objects that are not environment items. On each manual update a short
 * press-and-release over this object calls OnItemClicked. Clicks are ignored while an item is
 * held, an overlay shows or a fight runs, or when the camera's parent is further than 3.375 units
 * away. CheckDependencies caches any EnvironmentItem on the same GameObject once, for subclasses.
 */
using System;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Clickable Item")]
public class ClickableItem : LevelDataDependent
{
    private Vector2 _mouseDownPosition = new Vector2(0, 0);
    protected EnvironmentItem EnvironmentItem;
    [NonSerialized]
    private bool _dependenciesChecked;

    public override void OnEnable()
    {
        base.OnEnable();

        // The collider stays off except during the click raycast.
        SwitchCollider(false);

        if (!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();

        CheckDependencies();

        if (LevelData == null || LevelData.HeldItem || LevelData.OverlayShown || LevelData.FightMode)
        {
            return;
        }

        if (Input.GetMouseButtonDown(0))
        {
            if (LevelData.GroupControls.IsMouseOverHUD())
            {
                // A press over the HUD is stored far away so its release never counts as a click.
                _mouseDownPosition.x = float.MinValue;
                _mouseDownPosition.y = float.MinValue;
            }
            else
            {
                _mouseDownPosition.x = Input.mousePosition.x;
                _mouseDownPosition.y = Input.mousePosition.y;
            }
        }

        if (Input.GetMouseButtonUp(0)
            && Vector2.Distance(_mouseDownPosition, Input.mousePosition) < LevelData.GlobalDragThreshold)
        {
            Camera activeCamera = LevelData.GroupControls.PerspectiveCamera;
            if (Vector3.Distance(activeCamera.transform.parent.position, transform.position) > 3.375f)
            {
                return;
            }

            SwitchCollider(true);
            DetectClick(activeCamera);
            SwitchCollider(false);
        }
    }

    public void DetectClick(Camera activeCamera)
    {
        // Player colliders are off during the ray so they cannot catch it.
        LevelData.TogglePlayerColliders(false);
        Ray ray = activeCamera.ScreenPointToRay(Input.mousePosition);
        RaycastHit resultHit;
        if (Physics.Raycast(ray, out resultHit) && gameObject == resultHit.transform.gameObject)
        {
            OnItemClicked();
        }
        LevelData.TogglePlayerColliders(true);
    }

    public virtual void OnItemClicked() { }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }

        // Null if the GameObject has no EnvironmentItem.
        if (EnvironmentItem == null)
        {
            EnvironmentItem = GetComponent<EnvironmentItem>();
        }

        _dependenciesChecked = true;
    }
}
