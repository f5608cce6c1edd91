using UnityEngine;
using System.Collections;
using Newtonsoft.Json;

/// <summary>
/// A block that melts if it has been in the level long enough.
/// Using an item on it will start breaking it earlier.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Glacier")]
public class Glacier : BreakableEnvironmentItem
{
    /// <summary>
    /// Per-instance settings of a glacier block.
    /// </summary>
    [System.Serializable]
    public class PersistentGlacierExtras
    {
        /// <summary>
        /// The amount of rounds until the glacier is melted entirely.
        /// </summary>
        [HideInInspector]
        public int RemainingRounds;
    }

    /// <summary>
    /// Per-instance settings of the glacier block.
    /// </summary>
    [HideInInspector]
    public PersistentGlacierExtras PersistentExtras;

    /// <summary>
    /// The item that has to be clicked on the block in order to reduce the remaining rounds to 1.
    /// </summary>
    public InventoryItem RequiredItem;

    /// <summary>
    /// The item that is spawned on the player if the required item has been clicked on the block.
    /// </summary>
    public InventoryItem CooledItem;

    /// <summary>
    /// The round count the glacier is melted by default if nothing changes the remaining
    /// amount of rounds.
    /// </summary>
    public int MeltedRounds = 10;

    /// <summary>
    /// A sound if the block gets melted.
    /// </summary>
    public AudioClip MeltSound;

    /// <summary>
    /// A sound if the block gets frozen again.
    /// </summary>
    public AudioClip FreezeSound;

    /// <summary>
    /// Mouse down position.
    /// </summary>
    private Vector2 _mouseDownPosition = new Vector2(0.0f, 0.0f);

    /// <summary>
    /// Last time this object has been clickable before.
    /// </summary>
    private float _lastClick = 0.0f;
    
    /// <summary>
    /// Not serialized, so the Dissolver lookup runs once per loaded instance.
    /// </summary>
    [System.NonSerialized]
    private bool _dependenciesChecked = false;
    
    private Dissolver _dissolver;

    /// <summary>
    /// Sets all required values.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // implement RoundActionReceiver
        if (!LevelData.RoundActionReceivers.Contains(this))
        {
            LevelData.RoundActionReceivers.Add(this);
        }
        
        // disable the collider on start
        SwitchCollider(false);
        PersistentData.DoNotDestroy = true;

        // get updates
        if (!ManualUpdateReceiverAdded)
        {
            // The flag keeps repeated enables from registering this glacier for updates more than
            // once.
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    // the status depends on the remaining health
    public override void FixOpenOrMoved()
    {
        // The glacier counts as open exactly when its health has reached zero. The base call then
        // applies that status.
        IsOpenOrMoved = GetHealth() <= 0;
        base.FixOpenOrMoved();
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();
        
        // if everything was checked before, skip
        if (_dependenciesChecked)
        {
            return;
        }

        // The Dissolver is optional; every use of it below checks for null.
        if (!_dissolver)
        {
            _dissolver = GetComponent<Dissolver>();
        }

        _dependenciesChecked = true;
    }
    
    /// <summary>
    /// Catches mouse clicks in order to detect clicking the block by yourself.
    /// </summary>
    public override void ManualUpdate()
    {
        base.ManualUpdate();

        // check if the glacier is already melted
        if (PersistentData.Health <= 0)
        {
            return;
        }

        // Clicks are accepted at most once every 3 s, counted from the last hit. The held item
        // must share RequiredItem's prefab path.
        if (Time.time - _lastClick < 3.0f || // prevent clicking so many times
            LevelData.OverlayShown || LevelData.FightMode || // disable clicking when overlay is open
            !RequiredItem || !LevelData.HeldItem || // can't update without an item
            RequiredItem.PersistentData.PrefabPath != LevelData.HeldItem.PersistentData.PrefabPath) // clicks without required item
        {
            return;
        }
        
        // check if the player is close enough to the block
        Camera perspectiveCamera = LevelData.GroupControls.PerspectiveCamera;
        // A first range check of 3.375 units from the group controls. It is repeated against the
        // camera's parent before the raycast.
        if (Vector3.Distance(LevelData.GroupControls.transform.position, transform.position) > 3.375f)
        {
            return;
        }
        
        // remember the time of the last action
        InventoryItem.LastActionTime = Time.realtimeSinceStartup;

        // mouse got down
        if (Input.GetMouseButtonDown(0))
        {
            // touches over the hud does not change the perspective when deflected
            if (LevelData.GroupControls.IsMouseOverHUD())
            {
                // From this down position, the release distance overflows to infinity. That never
                // passes the drag threshold, so presses that start over the HUD are ignored.
                _mouseDownPosition.x = float.MinValue;
                _mouseDownPosition.y = float.MinValue;
            }
            else
            {
                _mouseDownPosition.x = Input.mousePosition.x;
                _mouseDownPosition.y = Input.mousePosition.y;
            }
        }
        
        // if the mouse/touch button is released...
        if (Input.GetMouseButtonUp(0) &&
            // only if the mouse didn't move ...
            Vector2.Distance(_mouseDownPosition, (Vector2)Input.mousePosition) < LevelData.GlobalDragThreshold)
        {
            // check if the player is close enough to the block
            if (Vector3.Distance(perspectiveCamera.transform.parent.position, transform.position) <= 3.375f)
            {
                // The collider is normally off (see OnEnable), and a raycast only hits enabled
                // colliders. So it is switched on just for this test.
                SwitchCollider(true);
                DetectClick(perspectiveCamera);
                SwitchCollider(false);
            }
        }
    }

    /// <summary>
    /// Does a ray cast from the passed camera instead of relying on the global level data.
    /// </summary>
    /// <param name="activeCamera">The currently active camera.</param>
    public void DetectClick(Camera activeCamera)
    {
        // The player colliders are disabled so they cannot catch the ray first; they are
        // re-enabled after the test.
        LevelData.TogglePlayerColliders(false);

        // onclick event
        Ray ray = activeCamera.ScreenPointToRay(Input.mousePosition);
        RaycastHit clickedItem;
        if (Physics.Raycast(ray, out clickedItem))
        {
            // make sure the player taps on this item
            if (gameObject == clickedItem.transform.gameObject)
            {
                // The 3 s cooldown starts only on a real hit on this object.
                _lastClick = Time.time;
                OnItemClicked();
            }
        }

        LevelData.TogglePlayerColliders(true);
    }

    /// <summary>
    /// Moves the required item onto the block to make it heat up.
    /// </summary>
    public virtual void OnItemClicked()
    {
        // disable item order and start animation
        LevelData.HeldItem.transform.SetParent(null);
        // The held item is detached to the scene root and loses its owner before the coroutine
        // moves it.
        LevelData.HeldItem.SyncParents();
        LevelData.HeldItem.PersistentData.OwnerId = null;

        StartCoroutine(HeatLater(LevelData.HeldItem));
    }

    public override Vector3 GetHitPosition(bool elevate)
    {
        Vector3 position = base.GetHitPosition(elevate);
        // Example: a base hit point at y = 2.0 becomes y = 1.25, then it is moved 0.8 units toward
        // the camera.
        position = new Vector3(position.x, position.y - 0.75f, position.z);
        
        position += (LevelData.GroupControls.PerspectiveCamera.transform.position - position).normalized * 0.8f;
        
        return position;
    }

    /// <summary>
    /// Instantiates the cooled item, destroys the original item and does it at the same time.
    /// </summary>
    /// <returns>The time to wait in seconds.</returns>
    private IEnumerator HeatLater(InventoryItem originalItem)
    {
        // move to glacier and move to other item to make it look like the original item has been heated directly
        originalItem.SetTargetPosition(GetHitPosition());
        originalItem.SetTargetRotation(LevelData.GroupControls.TargetTransform.rotation);
        originalItem.SetTargetScale(Vector3.one);
        // A -90° turn around world up, about the item's target position.
        originalItem.TargetTransform.RotateAround(originalItem.TargetTransform.position, new Vector3(0.0f, 1.0f, 0.0f), -90.0f);
        
        Vector3 savedPosition = originalItem.TargetTransform.position;
        Quaternion savedRotation = originalItem.TargetTransform.rotation;

        yield return new WaitForEndOfFrame();

        originalItem.SetTargetPosition(savedPosition);
        originalItem.SetTargetRotation(savedRotation);

        yield return new WaitForSeconds(1.0f);

        // instantiate and move to player; remove the original item
        InventoryItem cooledItem = Instantiate(CooledItem, originalItem.transform.position, originalItem.transform.rotation) as InventoryItem;
        cooledItem.transform.localScale = Vector3.one;
        // The cooled item takes over the original's current pose 1 s after the end of that frame;
        // the original is destroyed right after.
        Destroy(originalItem.gameObject);
        
        // make it possible to melt the ice again
        SetScheduledDamage(LevelData.ActivePlayer, GetMaxHealth());
        HandleScheduledDamage();
        
        yield return new WaitForSeconds(0.5f);

        // fly into the player's direction
        cooledItem.GiveItemToPlayerEventually(LevelData.ActivePlayer);
    }
    
	/// <summary>
	/// Set status to open or moved.
	/// </summary>
	public override void InvokeOpenOrMovedFrame()
	{
		base.InvokeOpenOrMovedFrame();
	    
        // The frame variant uses Skip to jump straight to the dissolved end state, with no sound
        // and no change to RemainingRounds.
        ThrowThrough = true;
        WalkThrough = true;

        SwitchCollider(false);

	    if (_dissolver)
	    {
	        _dissolver.Hide();
	        _dissolver.Skip();
	    }
	}

    /// <summary>
    /// Reset status to closed or returned.
    /// </summary>
    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();

        // make sure all dependencies are fine
        CheckDependencies();

        // Mirrors InvokeOpenOrMovedFrame: the block is solid and fully shown at once.
        ThrowThrough = false;
        WalkThrough = false;

        SwitchCollider(true);

        if (_dissolver)
        {
            _dissolver.Appear();
            _dissolver.Skip();
        }
    }
    
	/// <summary>
	/// Dissolves the glacier, completely, according to visual contents.
	/// </summary>
	public override void OpenOrMove()
    {
		// if the level is loading, only show static frames
        if (IsOpenOrMoved)
        {
            // If already open, only the static frame is applied. The round countdown is not
            // restarted.
            InvokeOpenOrMovedFrame();
            return;
        }
        
        // make sure all dependencies are fine
        CheckDependencies();

        IsOpenOrMoved = true;

        // make it transparent to allow passage now
        WalkThrough = true;
        ThrowThrough = true;

		// completely disable collider
		SwitchCollider(false);
        
        if (_dissolver)
        {
            _dissolver.Hide();
        }
        
        // give some rounds to melt down
		PersistentExtras.RemainingRounds = MeltedRounds;
        
        // play melt sound
        if (AudioSource && AudioSource.isActiveAndEnabled && MeltSound)
        {
            AudioSource.clip = MeltSound;
            AudioSource.time = 0f;
            AudioSource.loop = false;
            AudioSource.Play();
        }
    }

	/// <summary>
	/// Enables the collider and lets appear the glacier.
	/// </summary>
	public override void CloseOrReturn()
    {
		// if the level is loading, only show static frames
        if (!IsOpenOrMoved)
        {
            InvokeClosedOrReturnedFrame();
            return;
        }
        
        // make sure all dependencies are fine
        CheckDependencies();
        
		IsOpenOrMoved = false;
        
        // be visible again
		WalkThrough = false;
        ThrowThrough = false;

		SwitchCollider(true);

        if (_dissolver)
        {
            _dissolver.Appear();
        }
        
        // play freeze sound
        if (AudioSource && AudioSource.isActiveAndEnabled && FreezeSound)
        {
            AudioSource.clip = FreezeSound;
            AudioSource.time = 0.0f;
            AudioSource.loop = false;
            AudioSource.Play();
        }
    }
    
    // makes it passable after melted now
    protected virtual IEnumerator WaitForOpen(float waitingTime)
    {
        yield return new WaitForSeconds(waitingTime);

        // The collider stays on exactly when the glacier is not passable.
        WalkThrough = IsOpenOrMoved;
        ThrowThrough = WalkThrough;
        SwitchCollider(!WalkThrough);
    }

    /// <summary>
    /// Determines whether this instance is affected by the specified spell.
    /// </summary>
    /// <returns><c>true</c> if this instance is affected by the specified spell; otherwise, <c>false</c>.</returns>
    /// <param name="spell">Spell.</param>
    public override bool IsAffectedBySpell(Attack spell)
    {
        // Only fire spells affect the glacier; a null spell does not.
        return spell && spell.Element == Attack.ElementType.Fire;
    }
    
    /// <summary>
	/// Opens the ice instead of playing a breaking animation.
	/// </summary>
    protected override void Break()
    {
        base.Break();

        OpenOrMove();
    }
    
    /// <summary>
    /// Decrements the remaining rounds.
    /// </summary>
    public override void DoRoundAction()
    {
        // The count is only decremented while positive, so it never drops below zero from here.
        if (PersistentExtras.RemainingRounds > 0)
        {
            PersistentExtras.RemainingRounds--;
        }

        // With MeltedRounds = 10, the glacier closes on the 10th round action after opening. A
        // value of 0 or less closes it on the next one.
        if (PersistentExtras.RemainingRounds <= 0 && IsOpenOrMoved)
        {
            // Health is restored before closing, because FixOpenOrMoved treats health at or below
            // zero as open.
            PersistentData.Health = GetMaxHealth();
            CloseOrReturn();
        }
    }
    
    // extras management
    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    public override void ParseExtras(string extras)
    {
        PersistentGlacierExtras data = JsonConvert.DeserializeObject<PersistentGlacierExtras>(extras);
        // A null result leaves the current extras untouched.
        if (data == null)
        {
            return;
        }

        PersistentExtras = data;
    }
}
