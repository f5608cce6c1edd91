/*
 * Base for environment objects the player clicks in the 3D view. On each manual update it watches
 * the left mouse button and drops clicks during overlays or automatic fights, or from further than
 * 3.375 units from the group's target. It also drops clicks made with an unsuitable held item. A
 * release close to the press point counts as a click. The collider stays off except around the
 * raycast, and a hit calls the virtual OnItemClicked. Held items are matched against RequiredItem
 * by prefab path.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Clickable Environment Item")]
public class ClickableEnvironmentItem : EnvironmentItem
{
    /// <summary>
    /// _mouseDownPosition is the screen point of the last press; _lastClick is the Time.time of the
    /// last accepted click.
    /// </summary>
    private Vector2 _mouseDownPosition = new Vector2(0, 0);
    private float _lastClick;

    public InventoryItem RequiredItem;
    [HideInInspector]
    public InventoryItem RequiredItemCandidate;
    /// <summary>
    /// When true, clicks are refused while holding an unneeded item, and while holding nothing when
    /// an item is required.
    /// </summary>
    [HideInInspector]
    public bool DisableInteractionsWithoutItem = true;

    public override void OnEnable()
    {
        base.OnEnable();
        // Colliders stay off so they don't block other raycasts; doors keep theirs unless
        // ThrowThrough is set.
        if (!(this is Door) || ThrowThrough)
        {
            SwitchCollider(false);
        }
        // Doors are not registered here; ManualUpdateReceiverAdded stops repeated enables from
        // adding the item twice.
        if (!(this is Door) && !ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }

        if (!LevelData.ClickableEnvironmentItems.Contains(this))
        {
            LevelData.ClickableEnvironmentItems.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
            LevelData.ClickableEnvironmentItems.Remove(this);

        base.OnDestroy();
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();

        if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonUp(0))
        {
            return;
        }
        // Bells, and dialogues with EnableInFight, stay clickable in automatic fight mode.
        if (Time.time - _lastClick < 0f || LevelData.OverlayShown
            || LevelData.FightMode && !LevelData.ManualFightMode
            && !(this is Bell)
            && (!(this is Dialogue) || !((Dialogue)this).EnableInFight))
        {
            return;
        }
        if (Vector3.Distance(LevelData.GroupControls.TargetTransform.position, transform.position) > 3.375f)
        {
            return;
        }

        // FishFountain keeps a candidate from earlier frames; every other type starts from the
        // held item on each update.
        if (!(this is FishFountain))
        {
            RequiredItemCandidate = null;
        }
        if (!RequiredItemCandidate)
        {
            RequiredItemCandidate = LevelData.HeldItem;
        }
        // FlagBase ignores item requirements entirely.
        if (this is FlagBase)
        {
            RequiredItem = null;
            RequiredItemCandidate = null;
        }
        // Three cases are rejected: holding an item when none is required or holding nothing when
        // one is (both only with DisableInteractionsWithoutItem), and holding a different item.
        // Only the wrong-item case shows an error.
        if (!RequiredItem && RequiredItemCandidate && DisableInteractionsWithoutItem || RequiredItem
            && (!RequiredItemCandidate && DisableInteractionsWithoutItem || RequiredItemCandidate
            && RequiredItem.PersistentData.PrefabPath != RequiredItemCandidate.PersistentData.PrefabPath))
        {
            if (RequiredItem && RequiredItemCandidate
                && RequiredItem.PersistentData.PrefabPath != RequiredItemCandidate.PersistentData.PrefabPath)
            {
                ShowErrorIfClicked();
                RequiredItemCandidate = null;
            }
            return;
        }
        if (RequiredItemCandidate && RequiredItem)
        {
            InventoryItem.LastActionTime = Time.realtimeSinceStartup;
        }

        if (Input.GetMouseButtonDown(0))
        {
            if (LevelData.GroupControls.IsMouseOverHUD())
            {
                // A press over the HUD is stored at float.MinValue, so the release distance is
                // enormous and never counts as a click.
                _mouseDownPosition.x = float.MinValue;
                _mouseDownPosition.y = float.MinValue;
            }
            else
            {
                _mouseDownPosition.x = Input.mousePosition.x;
                _mouseDownPosition.y = Input.mousePosition.y;
            }
        }

        // A release within GlobalDragThreshold of the press point is a click, while larger moves
        // are drags. The collider is on only for the raycast.
        if (Input.GetMouseButtonUp(0)
            && Vector2.Distance(_mouseDownPosition, Input.mousePosition) < LevelData.GlobalDragThreshold)
        {
            Camera activeCamera = LevelData.GroupControls.PerspectiveCamera;
            SwitchCollider(true);
            DetectClick(activeCamera);
            SwitchCollider(false);
        }
    }

    /// <summary>
    /// Shows the wrong-item toast for 2 seconds, but only on release and only if the ray really
    /// hits this object. Player colliders are off so they cannot catch the ray.
    /// </summary>
    private void ShowErrorIfClicked()
    {
        if (!Input.GetMouseButtonUp(0))
        {
            return;
        }

        SwitchCollider(true);
        LevelData.TogglePlayerColliders(false);
        Ray ray = LevelData.GroupControls.PerspectiveCamera.ScreenPointToRay(Input.mousePosition);
        RaycastHit resultHit;
        if (Physics.Raycast(ray, out resultHit) && gameObject == resultHit.transform.gameObject)
        {
            LevelData.ShowToast(LevelData.GetText("dialogue_wrong_item"), 2f);
        }

        LevelData.TogglePlayerColliders(true);
        SwitchCollider(false);
    }

    /// <summary>
    /// Player colliders are off during the ray, and only a hit on this exact GameObject counts.
    /// </summary>
    public void DetectClick(Camera activeCamera)
    {
        LevelData.TogglePlayerColliders(false);
        Ray ray = activeCamera.ScreenPointToRay(Input.mousePosition);
        RaycastHit resultHit;
        if (Physics.Raycast(ray, out resultHit) && gameObject == resultHit.transform.gameObject)
        {
            _lastClick = Time.time;
            OnItemClicked();
            // If the held item is still the candidate after OnItemClicked, levers and dialogues
            // hand it back to the player, and dialogues also skip it. After any hit the candidate
            // is cleared.
            if (RequiredItemCandidate && RequiredItemCandidate == LevelData.HeldItem)
            {
                if (this is Lever || this is Dialogue)
                {
                    LevelData.HeldItem.GiveItemToPlayerEventually(LevelData.ActivePlayer);
                }
                
                if (this is Dialogue)
                {
                    LevelData.HeldItem.Skip();
                }
            }
            RequiredItemCandidate = null;
        }
        LevelData.TogglePlayerColliders(true);
    }

    public virtual void OnItemClicked() { }
}
