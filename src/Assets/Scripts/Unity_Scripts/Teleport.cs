/*
 * Moves whatever stands on this item's block, either to the block of a Target item in the same
 * level or, when ExitData names both a level and a point, to another level through
 * GlobalData.TransferBy. UpdateTeleport is the entry point. It checks its gates, locks input,
 * fades to black and plays a sound, then after 0.25 s calls TeleportPlayersNow. That method moves
 * the whole group or places each player individually. Enemies on the same cell are sent to
 * TargetBlock. For in-level jumps, TeleportInProgress and the input lock are held until 0.5 s
 * after the jump. The enabled flag persists as JSON.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Teleport")]
public class Teleport : EnvironmentItem
{
	[System.Serializable]
	public class LevelExitData
	{
		public string TargetLevelName;
		public string TargetPointName;
		
		[HideInInspector]
		public bool RetainScene;
		
		[HideInInspector]
		public bool NotTransfer;
		
		/// <summary>
		/// An exit counts only when both the level name and the point name are non-empty.
		/// </summary>
		public bool IsActive()
		{
			return !string.IsNullOrEmpty(TargetLevelName) && !string.IsNullOrEmpty(TargetPointName);
		}
	}
	
	public EnvironmentItem Target;
	public LevelExitData ExitData;
	
	[System.Serializable]
	public class PersistentTeleportExtras
	{
		public bool IsEnabled = true;
	}
	
	public PersistentTeleportExtras PersistentTeleportExtrasData;
	
	[HideInInspector]
	public BuildingBlock TargetBlock;
	
	[HideInInspector]
	public bool TeleportInProgress = false;
	
	public int TargetAngle = -1;
	
	public AudioClip TeleportSound;
	
	public List<InventoryItem> ForbiddenItems = new List<InventoryItem>();
	
	public override void OnEnable()
	{
		base.OnEnable();
		
		Renderers = null;
		
		// Registers once in LevelData.Teleports; Elevator subclasses are left out.
		if (LevelData && !LevelData.Teleports.Contains(this) && !(this is Elevator))
		{
			LevelData.Teleports.Add(this);
		}
	}
	
	public virtual void UpdateTeleport()
	{	
		// A destroyed Unity object compares false, so a stale reference returns here.
		if (!this) {
			return;
		}

		if (TeleportInProgress) {
			return;
		}
		
		if (GlobalData.Instance.IsLoading) {
			return;
		}
		
		// A teleport needs either an in-level target or an active exit.
		if (!Target && !ExitData.IsActive()) {
			return;
		}
		
		if (!PersistentTeleportExtrasData.IsEnabled) {
			return;
		}
		
		// Refreshes TargetBlock from Target before it is used below.
		CheckDependencies();
		
		if (
			!LevelData ||
			Type == ItemType.Wall ||
			Type == ItemType.ItemOnWall
		) {
			return;
		}
		
		// Level exits are blocked while PurchaseBlocked is set; in-level teleports still work.
		if (LevelData.PurchaseBlocked && ExitData.IsActive()) {
			return;
		}
		
		BuildingBlock block = ParentBlock;
		if (!block) {
			// Falls back to the block found at this item's world position.
			block = LevelData.GetBlockByCoordinates(transform.position);
		}
		
		if (!block) {
			return;
		}
		
		List<PlayerCharacter> members = LevelData.GetBlockMembers(block, this);
		if (members != null && members.Count > 0) {
			LevelData.GroupControls.DisableUserInput = true;
			
			TeleportPlayers(members);
		}
		
		List<Enemy> enemies = LevelData.Enemies;
		if (enemies != null && enemies.Count > 0) {
			for (int i = 0; i < enemies.Count; i++) {
				Enemy enemy = enemies[i];
				// Enemies are matched by floor and grid cell, and ones that are already
				// teleporting are skipped.
				if (enemy.FloorNumber != FloorNumber || enemy.GridX != GridX || enemy.GridZ != GridZ || enemy.Teleporting) {
					continue;
				}
				
				enemy.Teleporting = true;
				enemy.TeleportTo(TargetBlock);
			}
		}
	}
	
	public virtual void TeleportPlayers(List<PlayerCharacter> players)
	{
		if (LevelData) {
			LevelData.SetTargetFade(Color.black, 1f);
		}
		
		// Prefers the camera's audio source over this item's own, and never interrupts a clip that
		// is already playing.
		AudioSource audioSource = LevelData.GroupControls.CameraAudioSource;
		if (!audioSource) {
			audioSource = AudioSource;
		}
		
		if (audioSource && TeleportSound && audioSource.isActiveAndEnabled && !audioSource.isPlaying) {
			audioSource.clip = TeleportSound;
			audioSource.time = 0f;
			audioSource.loop = false;
			audioSource.Play();
		}
		
		StartCoroutine(WaitAndTeleportPlayers(players, 0.25f));
	}
	
	protected virtual IEnumerator WaitAndTeleportPlayers(List<PlayerCharacter> players, float waitTime)
	{
		yield return new WaitForSeconds(waitTime);
		TeleportPlayersNow(players, true);
	}
	
	protected virtual void TeleportPlayersNow(List<PlayerCharacter> players, bool moveGroupControls)
	{
		// Level exits hand off to GlobalData and skip the lock release below; only CheckFightMode
		// still runs afterwards.
		if (ExitData.IsActive()) {
			GlobalData.Instance.TransferBy(ExitData, transform.position);
		} else {
			TeleportInProgress = true;
			
			// The target block is activated before anything is moved onto it.
			TargetBlock.gameObject.SetActive(true);
			
			// The group moves as a unit only when moveGroupControls is true and no group teleport
			// is running; otherwise each player is placed individually.
			if (moveGroupControls && !LevelData.GroupControls.Teleporting) {
				LevelData.GroupControls.Teleporting = true;
				
				// A negative TargetAngle keeps the current facing; any other value is a yaw in
				// degrees.
				if (TargetAngle >= 0) {
					LevelData.GroupControls.SetTargetRotation(Quaternion.Euler(0f, TargetAngle, 0f));
				}
				
				LevelData.GroupControls.MoveTo(TargetBlock, players, false);
				LevelData.GroupControls.UpdateCoordinates();
				LevelData.ToggleFloorVisibility(true, LevelData.GroupControls.FloorNumber);
				// Clears the black fade once the group has been moved.
				LevelData.SetTargetFade(Color.black, 0f);
				LevelData.UpdateStepSensitiveItems();
				
				LevelData.GroupControls.ResetCameraPosition(false);
				
				GroupControlsPostEffect();
			} else {
				for (int i = 0; i < players.Count; i++) {
					PlayerCharacter member = players[i];
					if (member.Teleporting) {
						continue;
					}
					
					member.Teleporting = true;
					// Turning smoothing off and calling Skip snaps each player to the target
					// centre instead of animating the move.
					member.SmoothingEnabled = false;
					if (TargetAngle >= 0) {
						member.SetTargetRotation(Quaternion.Euler(0f, TargetAngle, 0f));
					}
					member.SetTargetPosition(TargetBlock.GetCenterPosition(true, Target));
					member.Skip();
				}
				
				LevelData.DistributePlayers();
			}
			
			CancelAttachments();
			
			LevelData.StartCoroutine(ReleaseLocksLater());
		}
		
		LevelData.CheckFightMode();
	}
	
	/// <summary>
	/// Hook for subclasses, called only after a whole-group move; it is empty here.
	/// </summary>
	protected virtual void GroupControlsPostEffect()
	{
		
	}
	
	private IEnumerator ReleaseLocksLater()
	{
		yield return new WaitForSeconds(0.5f);
		
		TeleportInProgress = false;
		LevelData.GroupControls.DisableUserInput = false;
	}
	
	public virtual void CancelAttachments()
	{
		// Detaches the group controls, and any player whose InElevator is this item, from their
		// parents so they stop following it.
		LevelData.GroupControls.transform.SetParent(null);
		LevelData.GroupControls.SyncParents();
		
		for (int i = 0; i < LevelData.Players.Count; i++)
		{
			PlayerCharacter member = LevelData.Players[i];
			
			if (member.InElevator == this)
			{
				member.InElevator = null;
				member.transform.SetParent(null);
			}
		}
	}
	
	public override void CheckDependencies() {
		base.CheckDependencies();
		
		if (Target) {
			// TargetBlock is the BuildingBlock on Target's direct parent transform.
			TargetBlock = Target.transform.parent.GetComponent<BuildingBlock>();
		}
	}
	
	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentTeleportExtrasData);
	}
	
	public override void ParseExtras(string extras)
	{
		PersistentTeleportExtras parsed = JsonConvert.DeserializeObject<PersistentTeleportExtras>(extras);
		if (parsed == null) {
			return;
		}
		
		PersistentTeleportExtrasData = parsed;
	}
	
	public InventoryItem FindForbiddenItem()
	{
		// A null or empty list means nothing is forbidden.
		if (ForbiddenItems == null || ForbiddenItems.Count <= 0) {
			return null;
		}
		
		// Checks the held item first, then each living player's equipped slots and owned
		// inventory, and returns the first match.
		if (LevelData.HeldItem && IsForbidden(LevelData.HeldItem)) {
			return LevelData.HeldItem;
		}
		
		for (int i = 0; i < LevelData.Players.Count; i++) {
			PlayerCharacter member = LevelData.Players[i];
			if (!member || member.GetHealth() <= 0) {
				continue;
			}
			
			for (int j = 0; j < member.EquippedItems.Length; j++) {
				InventoryItem item = member.EquippedItems[j];
				if (!item) {
					continue;
				}
				
				if (IsForbidden(item)) {
					return item;
				}
			}
		
			List<InventoryItem> ownedItems = LevelData.Inventory.GetItemsForOwner(member.UniqueObjectId);
			for (int j = 0; j < ownedItems.Count; j++) {
				InventoryItem item = ownedItems[j];
				if (!item) {
					continue;
				}
				
				if (IsForbidden(item)) {
					return item;
				}
			}
		}
		
		return null;
	}
	
	private bool IsForbidden(InventoryItem item)
	{
		for (int i = 0; i < ForbiddenItems.Count; i++) {
			InventoryItem forbidden = ForbiddenItems[i];
			// Items match by prefab path, so any copy of a forbidden prefab counts.
			if (forbidden.PersistentData.PrefabPath == item.PersistentData.PrefabPath) {
				return true;
			}
		}
		
		return false;
	}
}
