using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft;
using Newtonsoft.Json;

/// <summary>
/// The interactive keel from level 3 that can be broken and repaired.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Keel")]
public class Keel : BreakableEnvironmentItem
{
	#region Private variables

	private float _lastClick;

	/// <summary>
	/// Press position of the current click; it is compared with the release position to tell a
	/// click from a drag.
	/// </summary>
	private Vector2 _mouseDownPosition = new Vector2(0.0f, 0.0f);

	#endregion

	/// <summary>
	/// The original mesh of the keel.
	/// </summary>
	public GameObject OriginalMesh;

	/// <summary>
	/// The mesh of the keel after repair.
	/// </summary>
	public GameObject RepairedMesh;

	/// <summary>
	/// The list of meshes for the current keel state.
	/// Ascending health, last is equal to RepairedMesh.
	/// </summary>
	public List<GameObject> BrokenMeshes = new List<GameObject>();

	/// <summary>
	/// The sound played if the keel breaks.
	/// </summary>
	public AudioClip SoundEffect;

	/// <summary>
	/// The tool item that is needed to repair the sign.
	/// </summary>
	public InventoryItem RepairToolItem;

	/// <summary>
	/// If true, hammer tool is not destroied after repairing the sign.
	/// </summary>
	public bool RetainTool;

	/// <summary>
	/// The inner water flow, shown while the keel is damaged.
	/// </summary>
	public GameObject InnerFlow;

	[HideInInspector]
	public PersistentSignExtras PersistentExtras;

	/// <summary>
	/// The list of level items to make colliders visible if the keel is broken.
	/// </summary>
	public List<BreakableEnvironmentItem> ItemsToBreak = new List<BreakableEnvironmentItem>();

	/// <summary>
	/// The list of events to be triggered when the sign is repaired.
	/// </summary>
	public List<InteractionEvent> RepairedEvents = new List<InteractionEvent>();

	/// <summary>
	/// The local water height while the keel is intact.
	/// </summary>
	public float HiddenWaterLevel = -0.5f;

	/// <summary>
	/// The local water height while the keel is broken.
	/// </summary>
	public float ShownWaterLevel = 0.5f;

	/// <summary>
	/// Set once the child water SmoothTools are collected, so later CheckDependencies calls keep
	/// the list as it is.
	/// </summary>
	private bool _dependenciesChecked;
	private List<SmoothTools> _waterSmoothTools = new List<SmoothTools>();

	#region Unity methods

	/// <summary>
	/// Called when the item is being initialized.
	/// </summary>
	public override void OnEnable()
	{
		base.OnEnable();

		PersistentData.DoNotDestroy = true;

		// Registers this object as the level's keel. The last keel to be enabled replaces any
		// earlier one.
		LevelData.Keel = this;

		// The flag keeps the keel from being added to the update receivers twice when it is
		// enabled again.
		if (!ManualUpdateReceiverAdded)
		{
			ManualUpdateReceiverAdded = true;
			LevelData.ManualUpdateReceivers.Add(this);
		}
	}

	/// <summary>
	/// Called from LevelData.HandleUpdate().
	/// </summary>
	public override void ManualUpdate()
	{
		base.ManualUpdate();

		// Don't react on clicks when the sign is repaired.
		if (PersistentData.Health > 0)
			return;

		// Limit the rate at which this method can be called, and check whether there is a GUI window that is covering the world.
		if (Time.time - _lastClick < 0.0f || LevelData.OverlayShown || LevelData.FightMode)
			return;

		// Don't listen to interactions if the player is not carrying or he carries the wrong item.
		if ((RepairToolItem == null && LevelData.HeldItem) || (RepairToolItem && (LevelData.HeldItem == null || RepairToolItem.PersistentData.PrefabPath != LevelData.HeldItem.PersistentData.PrefabPath)))
			return;

		// Don't listen for interactions at distances more than 1.35 blocks away.
		if (Vector3.Distance(LevelData.GroupControls.transform.position, transform.position) > LevelData.SquareSize * 1.35f)
			return;

		// This is refreshed on every frame that passes the checks above, whether or not the mouse
		// is clicked.
		InventoryItem.LastActionTime = Time.realtimeSinceStartup;

		if (Input.GetMouseButtonDown(0))
		{
			if (LevelData.GroupControls.IsMouseOverHUD())
			{
				// A press over the HUD moves the start point to float.MinValue. The distance at
				// release is then infinite, so the release never counts as a click on the keel.
				_mouseDownPosition.x = float.MinValue;
				_mouseDownPosition.y = float.MinValue;
			}
			else
			{
				_mouseDownPosition.x = Input.mousePosition.x;
				_mouseDownPosition.y = Input.mousePosition.y;
			}
		}

		// The release counts only if the pointer moved less than GlobalDragThreshold since the
		// press.
		if (Input.GetMouseButtonUp(0) && Vector2.Distance(_mouseDownPosition, Input.mousePosition) < LevelData.GlobalDragThreshold)
		{
			Camera activeCamera = LevelData.GroupControls.PerspectiveCamera;

			// The collider is enabled only for this raycast and is disabled right after.
			SwitchCollider(true);
			DetectClick(activeCamera);
			SwitchCollider(false);
		}
	}

	/// <summary>
	/// Detects whether the item is clicked and triggers OnItemClicked() if so.
	/// </summary>
	public void DetectClick(Camera activeCamera)
	{
		// Player colliders are off during the raycast so they cannot block the ray. They are
		// always switched back on afterwards.
		LevelData.TogglePlayerColliders(false);
		Ray ray = activeCamera.ScreenPointToRay(Input.mousePosition);

		RaycastHit hitInfo;

		// Only the nearest hit counts, so anything in front of the keel swallows the click.
		if (Physics.Raycast(ray, out hitInfo) && gameObject == hitInfo.transform.gameObject)
		{
			_lastClick = Time.time;
			OnItemClicked();
		}

		LevelData.TogglePlayerColliders(true);
	}

	/// <summary>
	/// Called when the item is clicked.
	/// </summary>
	public virtual void OnItemClicked()
	{
		// Setting Fixed makes HandleScheduledDamage discard all later damage, so a repaired keel
		// cannot break again. It also lets SwitchMesh fall back to RepairedMesh.
		PersistentData.Health = PersistentData.MaxHealth;
		PersistentData.Fixed = true;

		SwitchMesh(true);

		if (RetainTool)
			LevelData.Inventory.GiveItemToPlayer(LevelData.HeldItem, LevelData.ActivePlayer);
		else if (LevelData.HeldItem)
			Destroy(LevelData.HeldItem.gameObject);

		HandleEvents(RepairedEvents);
	}

	#endregion

	/// <summary>
	/// Places the level item (the keel) in either the opened or the closed state.
	/// </summary>
	public override void InvokeOpenOrMovedFrame()
	{
		base.InvokeOpenOrMovedFrame();

		SwitchMesh(false);
	}

	/// <summary>
	/// Closes or returns the item based on its behaviour type.
	/// </summary>
	public override void InvokeClosedOrReturnedFrame()
	{
		base.InvokeClosedOrReturnedFrame();

		SwitchMesh(false);
	}

	#region Pick and throw aside

	/// <summary>
	/// Destroys the item and updates the level data.
	/// </summary>
	protected override void Break()
	{
		CheckDependencies();

		if (ParticleFxPrefab)
		{
			ParticleSystemAutoDestroy particleFxObject = Instantiate(ParticleFxPrefab, GetHitPosition(), GetRealRotation()) as ParticleSystemAutoDestroy;
			particleFxObject.Trigger();
		}

		SwitchMesh(true);
	}

	/// <summary>
	/// Checks whether all required references are assigned and logs warning messages if not.
	/// Should be called on Start because some items may not be created at the time OnEnable is called.
	/// </summary>
	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (_dependenciesChecked)
		{
			return;
		}

		_waterSmoothTools.Clear();
		// Only direct children are collected. ReplaceMeshWith destroys children whose name
		// contains "keel", so such children must not carry SmoothTools, or the list keeps
		// destroyed entries.
		for (int i = transform.childCount - 1; i >= 0; i--)
		{
			SmoothTools childSmoothTools = transform.GetChild(i).gameObject.GetComponent<SmoothTools>();
			
			if (childSmoothTools)
			{
				childSmoothTools.SmoothingEnabled = true;
				childSmoothTools.AnimatePosition = true;
				childSmoothTools.InitTransforms();
				childSmoothTools.MovementSpeedCoefficient = 0.5f;
				_waterSmoothTools.Add(childSmoothTools);
			}
		}
		
		_dependenciesChecked = true;
	}

	/// <summary>
	/// Switches the meshes of the keel based on its current health.
	/// <param name="animate">Should the tip slowly tilt.</param>
	/// </summary>
	public void SwitchMesh(bool animate)
	{
		CheckDependencies();

		// Health is clamped at 0 before it is used for the mesh index and the broken-state checks.
		if (PersistentData.Health < 0)
		{
			PersistentData.Health = 0;
		}

		// Example: with max health 3, health 2 gives index 0 and health 0 gives index 2. Full
		// health gives -1. Any index outside BrokenMeshes falls back to RepairedMesh or
		// OriginalMesh.
		int meshIndex = GetMaxHealth() - GetHealth() - 1;
		if (meshIndex >= 0 && meshIndex < BrokenMeshes.Count) {
			ReplaceMeshWith(BrokenMeshes[meshIndex]);
		} else {
			ReplaceMeshWith(PersistentData.Fixed ? RepairedMesh : OriginalMesh);
		}

		// At zero health every linked item is broken through the largest possible scheduled
		// damage. Null entries are skipped.
		if (PersistentData.Health <= 0) {
			LevelData.TiltedBy = this;
			for (int i = 0; i < ItemsToBreak.Count; i++) {
				BreakableEnvironmentItem itemToBreak = ItemsToBreak[i];

				if (itemToBreak == null) {
					continue;
				}

				itemToBreak.RequiresScript = false;
				itemToBreak.SetScheduledDamage(null, int.MaxValue);
				itemToBreak.HandleScheduledDamage();
			}

			// The sound plays only when animate is true, so restoring a saved state stays silent.
			if (animate && SoundEffect && AudioSource && AudioSource.isActiveAndEnabled) {
				AudioSource.clip = SoundEffect;
				AudioSource.time = 0;
				AudioSource.Play();
			}
		} else {
			LevelData.TiltedBy = null;
		}

		for (int i = 0; i < _waterSmoothTools.Count; ++i)
		{
			SmoothTools childSmoothTools = _waterSmoothTools[i];
			// Only the local y of each water child changes: it is ShownWaterLevel at zero health
			// and HiddenWaterLevel otherwise.
			childSmoothTools.SetTargetLocalPosition(new Vector3(childSmoothTools.transform.localPosition.x, PersistentData.Health <= 0 ? ShownWaterLevel : HiddenWaterLevel, childSmoothTools.transform.localPosition.z));
			
			// Without animation the water jumps straight to its target.
			if (!animate)
			{
				childSmoothTools.Skip();
			}
		}

		if (InnerFlow)
		{
			// The inner flow shows for any damage, not only at zero health.
			InnerFlow.gameObject.SetActive(GetHealth() < GetMaxHealth());
		}
	}

	/// <summary>
	/// Destroys all children of a sign and instantiates a new mesh as a child of the sign.
	/// </summary>
	private void ReplaceMeshWith(GameObject prefab)
	{
		CheckDependencies();
		
		// The loop runs backwards because DestroyImmediate removes the child at once and shifts
		// the later indices. InnerFlow is kept even if its name contains "keel".
		for (int i = transform.childCount - 1; i >= 0; i--)
		{
			GameObject child = transform.GetChild(i).gameObject;
			if (child == InnerFlow)
			{
				continue;
			}
			
			if (child.name.Contains("keel"))
			{
				DestroyImmediate(child);
			}
		}

		// The clone is named after its prefab, so every mesh prefab needs "keel" in its name or it
		// survives the next replacement. Every mesh prefab must be assigned.
		GameObject newMesh = (GameObject)Instantiate(prefab);
		newMesh.transform.SetParent(transform);
		newMesh.transform.localPosition = new Vector3(-1.25f, 0, 0);
		newMesh.transform.localRotation = Quaternion.identity;
		newMesh.transform.localScale = Vector3.one;
	}

	/// <summary>
	/// Destroys the environment item if it is scheduled for destruction.
	/// </summary>
	public override bool HandleScheduledDamage()
	{
		// A fixed keel discards all scheduled damage.
		if (PersistentData.Fixed)
		{
			ScheduledDamage = 0;
		}
		
		if (ScheduledDamage > 0)
		{
			// Any positive scheduled damage removes exactly one health point.
			PersistentData.Health--;
			ScheduledDamage = 0;
            PersistentData.Fixed = false;
			Break();
			
			return true;
		}
		
		return false;
	}

	/// <summary>
	/// If the item has any additional information to be saved, it should be added as a JSON string
	/// and returned by this method. Otherwise an empty string should be returned.
	/// </summary>
	public override string CreateExtras()
	{
		// Only the ids of non-null linked items are saved.
		PersistentExtras.IdsToBreak.Clear();

		for (int i = 0; i < ItemsToBreak.Count; i++) {
			BreakableEnvironmentItem itemToBreak = ItemsToBreak[i];
			if (itemToBreak == null) {
				continue;
			}
			PersistentExtras.IdsToBreak.Add(itemToBreak.UniqueObjectId);
		}

		return JsonConvert.SerializeObject(PersistentExtras);
	}

	public override void ParseExtras(string extras) {
		// A null result leaves the current extras in place.
		PersistentSignExtras parsedExtras = JsonConvert.DeserializeObject<PersistentSignExtras>(extras);

		if (parsedExtras == null) {
			return;
		}

		PersistentExtras = parsedExtras;

		LevelData.StartCoroutine(RestoreDataLater());
	}

	private IEnumerator RestoreDataLater() {
		// Waiting for the end of the frame lets items restored in the same frame be found by id.
		yield return new WaitForEndOfFrame();

		// An empty saved list leaves the ItemsToBreak set in the inspector unchanged. Ids that no
		// longer resolve are dropped.
		if (PersistentExtras.IdsToBreak.Count > 0) {
			ItemsToBreak.Clear();
			for (int i = 0; i < PersistentExtras.IdsToBreak.Count; i++) {
				BreakableEnvironmentItem item = LevelData.GetItemById<BreakableEnvironmentItem>(PersistentExtras.IdsToBreak[i]);
				if (item) {
					ItemsToBreak.Add(item);
				}
			}
		}

		// This is needed to keep the items within the keel originally open after being repaired and
		// triggered (dissolved right away).
		base.FixOpenOrMoved();
	}

	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();

		// Wait a frame because the keel needs to be fixed once the level is restored.
		LevelData.StartCoroutine(RestoreDataLater());
	}

	[Serializable]
	public class PersistentSignExtras {
		public List<string> IdsToBreak = new List<string>();
	}

	#endregion
}
