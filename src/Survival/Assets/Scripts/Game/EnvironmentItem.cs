using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// EnvironmentItem Script: anchored items in a level and also parent object for characters.
/// </summary>
[AddComponentMenu("AlvaNex/Game/Environment Item")]
[Serializable]
public class EnvironmentItem : AnchoredItem
{
	/// <summary>
	/// Item Types:
	/// </summary>
	public enum ItemType
	{
		Unknown,
		Floor,
		Ceiling,
		Wall,
		Pillar,
		ItemOnFloor,
		ItemOnWall,
		Character,
		Door,
		InventoryItem,
		Water,
		StairsUp,
		StairsDown,
		ItemOnCeiling
	}

	/// <summary>
	/// ThrowThrough: Item can be shoot through.
	/// </summary>
	public bool ThrowThrough = true;

	/// <summary>
	/// WalkThrough: Item can be passed by walking against it.
	/// </summary>
	public bool WalkThrough = true;

	/// <summary>
	/// Rotated: whether training room item has been rotated by player or by upside down.
	/// </summary>
	[HideInInspector]
	public bool Rotated;

	/// <summary>
	/// Type: item type.
	/// </summary>
	public ItemType Type;

	/// <summary>
	/// FloorSegment: mostly a floor can be divided into sub-segments: top/bottom/left/right/center.
	/// </summary>
	public CompassDirection FloorSegment;

	/// <summary>
	/// DamageOnImpact: whether this is a collapsing floor etc. WARNING: if the floor segment property will be changed in the middle of the game,
	/// DamageOnImpact should also be checked to adjust direction of damage.
	/// </summary>
	public int DamageOnImpact;

	/// <summary>
	/// Fixed: whether the item is fixed or not such as a training room item that's changeable.
	/// </summary>
	public bool Fixed;

	/// <summary>
	/// IsOpenOrMoved: whether a door is open / item is moved.
	/// </summary>
	public bool IsOpenOrMoved;

	/// <summary>
	/// Animation component.
	/// </summary>
	[HideInInspector]
	public Animation Animation;

	/// <summary>
	/// AudioSource component.
	/// </summary>
	[HideInInspector]
	public AudioSource AudioSource;

	/// <summary>
	/// Projector component.
	/// </summary>
	[HideInInspector]
	public Projector Projector;

	/// <summary>
	/// ParentBlock component.
	/// </summary>
	[HideInInspector]
	public BuildingBlock ParentBlock;

	/// <summary>
	/// _dependenciesChecked: we might have to check dependencies again
	/// when environment data is reinstantiated, such as after a deserialization.
	/// We should not treat it as a Boolean Flag.
	/// </summary>
	[NonSerialized]
	private bool _dependenciesChecked;

	/// <summary>
	/// UniqueObjectId: unique Id of item/monster.
	/// </summary>
	[SerializeField]
	public string UniqueObjectId = Guid.NewGuid().ToString();

	/// <summary>
	/// Teleporting: teleporting character will not be repositioned, hence should not trigger floor events.
	/// </summary>
	[HideInInspector]
	public bool Teleporting;
	
	/// <summary>
	/// ClaimedBlocks: envitem may claim another blocks than it's parent block, such as wide beds.
	/// </summary>
	[HideInInspector]
	public List<BuildingBlock> ClaimedBlocks = new List<BuildingBlock>();

	/// <summary>
	/// PersistentEnvironmentData: save game data.
	/// </summary>
	[HideInInspector]
	public PersistentEnvironmentItemData PersistentEnvironmentData;

	/// <summary>
	/// EnvironmentItemsAdded: a member variable version than a FindObjectsOfType, which could be faster.
	/// </summary>
	protected bool EnvironmentItemsAdded;

	/// <summary>
	/// Releases every block this item has claimed; blocks already destroyed are skipped.
	/// </summary>
	public virtual void UnclaimAllBlocks()
	{
		if (ClaimedBlocks.Count <= 0)
		{
			return;
		}
		// Walking from the end keeps the loop valid if Unclaim removes this item from
		// ClaimedBlocks while it runs.
		for (var i = ClaimedBlocks.Count - 1; i >= 0; i--)
		{
			var claimedBlock = ClaimedBlocks[i];
			if (claimedBlock)
			{
				claimedBlock.Unclaim(this);
			}
		}
	}

	public virtual void ClaimCurrentBlock()
	{
		// Unity's bool check is false for a destroyed component even while the C# reference still
		// exists.
		if (!this)
		{
			return;
		}
		// Finds the block from GetRealPosition; when no block lies there, nothing is claimed.
		var blockAtCurrentTransform = LevelData.GetBlockByCoordinates(GetRealPosition());
		if (blockAtCurrentTransform)
		{
			blockAtCurrentTransform.ClaimBy(this);
		}
	}

	public virtual void UnclaimCurrentBlock()
	{
		var blockAtCurrentTransform = LevelData.GetBlockByCoordinates(transform.position);
		if (blockAtCurrentTransform)
		{
			blockAtCurrentTransform.Unclaim(this);
		}
	}

	public virtual bool CanOpen()
	{
		return true;
	}

	/// <summary>
	/// OnEnable: generate a new object id if we don't have one, also register the item at its parent block and level.
	/// </summary>
	public override void OnEnable()
	{
		base.OnEnable();
		// A blank id, for example one left empty by deserialization, is replaced so every item
		// keeps a distinct id.
		if (string.IsNullOrEmpty(UniqueObjectId))
		{
			// Each object gets their own Id.
			UniqueObjectId = Guid.NewGuid().ToString();
		}
		// Dependencies must be resolved before the open or closed frame is applied, because that
		// frame needs the Animation component.
		CheckDependencies();
		FixOpenOrMoved();
		// A negative value is mapped to 32767.
		if (DamageOnImpact < 0)
		{
			DamageOnImpact = Int16.MaxValue;
		}
		if (transform.parent)
		{
			ParentBlock = transform.parent.GetComponent<BuildingBlock>();
			// The Contains guard keeps repeated OnEnable calls from registering the same child,
			// wall or floor twice.
			if (ParentBlock
				&& !ParentBlock.AllChildren.Contains(this))
			{
				ParentBlock.AllChildren.Add(this);
				if (Type == ItemType.Wall)
				{
					ParentBlock.AddWallWithDirection(gameObject, Direction);
				}
				// On a two-level block, a second floor item first becomes UpperFloor. If the
				// current Floor's collider top turns out higher, the two are swapped so Floor is
				// always the lower one. Example: a current floor top at 3 and this one at 0 makes
				// this one Floor.
				if (ParentBlock.HasTwoLevels
					&& Type == ItemType.Floor
					&& ParentBlock.Floor
					&& ParentBlock.Floor != gameObject)
				{
					ParentBlock.UpperFloor = gameObject;
					// Cleared before CheckFloorColliders so the colliders are looked up again for
					// the new floor assignment.
					ParentBlock.CollidersChecked = false;
					ParentBlock.CheckFloorColliders();
					if (ParentBlock.LowerFloorCollider
						&& ParentBlock.UpperFloorCollider)
					{
						if (ParentBlock.LowerFloorCollider.bounds.max.y
							> ParentBlock.UpperFloorCollider.bounds.max.y)
						{
							ParentBlock.UpperFloor = ParentBlock.Floor;
							ParentBlock.Floor = gameObject;

							// Clear colliders!
							ParentBlock.LowerFloorCollider = null;
							ParentBlock.UpperFloorCollider = null;
							ParentBlock.CollidersChecked = false;
							ParentBlock.CheckFloorColliders();
						}
					}
				}
				else if (Type == ItemType.Floor)
				{
					ParentBlock.Floor = gameObject;

					// Clear colliders!
					ParentBlock.CollidersChecked = false;
					ParentBlock.CheckFloorColliders();
				}
			}
		}
		if (Type == ItemType.Wall
			|| Type == ItemType.ItemOnWall
			|| Type == ItemType.Door)
		{
			// Facing is taken from yaw less 90 degrees. Example: yaw 90 is converted as angle 0.
			Direction = LevelData.AngleToDirection(transform.rotation.eulerAngles.y - 90);
		}
		// The flag stops a second add when the item is enabled again or was already registered by
		// LevelData.
		if (!EnvironmentItemsAdded)
		{
			// it might have been added in Awake method of LevelData.
			EnvironmentItemsAdded = true;
			LevelData.EnvironmentItems.Add(this);
		}
		// The projector follows the level setting each time the item is enabled.
		if (Projector)
		{
			Projector.enabled = LevelData.ShouldEnableProjectors();
		}
	}

	public override void OnDestroy()
	{
		// Claims and registrations are dropped before base teardown. LevelData is tested because
		// it may already be gone.
		UnclaimAllBlocks();
		if (ParentBlock)
		{
			ParentBlock.AllChildren.Remove(this);
		}
		if (LevelData)
		{
			LevelData.EnvironmentItems.Remove(this);
			LevelData.RoundActionReceivers.Remove(this);
		}
		base.OnDestroy();
	}

	/// <summary>
	/// Puts the item into the still frame that matches its stored open state. Upside-down items are
	/// also registered for round actions so their countdown keeps running.
	/// </summary>
	public virtual void FixOpenOrMoved()
	{
		CheckDependencies();
		if (IsOpenOrMoved)
		{
			InvokeOpenOrMovedFrame();
		}
		else
		{
			InvokeClosedOrReturnedFrame();
		}
		if (PersistentEnvironmentData.IsUpsideDown)
		{
			if (!LevelData.RoundActionReceivers.Contains(this))
			{
				LevelData.RoundActionReceivers.Add(this);
			}
			InitTransforms();
		}
	}

	/// <summary>
	/// Waits until the Animation is active before applying the frame; with no Animation it applies
	/// at once.
	/// </summary>
	protected IEnumerator FixOpenOrMovedLater()
	{
		while (Animation && !Animation.isActiveAndEnabled)
		{
			yield return new WaitForEndOfFrame();
		}
		if (IsOpenOrMoved)
		{
			InvokeOpenOrMovedFrame();
		}
		else
		{
			InvokeClosedOrReturnedFrame();
		}
	}

	protected bool Equals(EnvironmentItem other)
	{
		// Two items are equal only when the base comparison holds and their UniqueObjectId values
		// match.
		return base.Equals(other) && string.Equals(UniqueObjectId, other.UniqueObjectId);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		if (ReferenceEquals(this, obj)) return true;
		// The exact runtime type must match, so a subclass instance never equals a base-class
		// instance.
		if (obj.GetType() != GetType()) return false;
		return Equals((EnvironmentItem)obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// Multiplying by the prime 397 mixes the base hash with the id hash; unchecked lets
			// the product wrap instead of throwing.
			return (base.GetHashCode() * 397) ^ (UniqueObjectId != null ? UniqueObjectId.GetHashCode() : 0);
		}
	}

	public override void CheckDependencies()
	{
		// The base check always runs; the part below runs once per instance. The flag is
		// NonSerialized, so it is false again after deserialization.
		base.CheckDependencies();
		if (_dependenciesChecked)
		{
			return;
		}
		if (Animation == null)
		{
			Animation = GetComponentInChildren<Animation>();
			if (Animation)
			{
				// AlwaysAnimate keeps clips advancing when the renderer is off screen.
				Animation.cullingType = AnimationCullingType.AlwaysAnimate;
			}
		}
		if (AudioSource == null)
		{
			AudioSource = GetComponentInChildren<AudioSource>();
			if (AudioSource)
			{
				AudioSource.dopplerLevel = 0;
				// Characters route to the character mixer group, everything else to the effects
				// group.
				AudioSource.outputAudioMixerGroup = this is Character ? LevelData.AudioCharacterGroup : LevelData.AudioFxGroup;
			}
		}
		if (Projector == null)
		{
			Projector = GetComponentInChildren<Projector>();
		}
		if (PersistentEnvironmentData.IsUpsideDown)
		{
			if (!LevelData.RoundActionReceivers.Contains(this))
			{
				LevelData.RoundActionReceivers.Add(this);
			}
			InitTransforms();
		}
		var animator = GetComponentInChildren<Animator>();
		// An Animator without a controller is removed; Destroy takes effect at the end of the
		// frame.
		if (animator && !animator.runtimeAnimatorController)
		{
			Destroy(animator);
		}
		_dependenciesChecked = true;
	}

	public string GetCurrentPlayingAnimationClipName(Animation targetAnimation)
	{
		return LevelData.GetCurrentPlayingAnimationClipName(targetAnimation);
	}

	public virtual void CloseOrReturn()
	{
	}

	public virtual void OpenOrMove()
	{
	}

	public virtual void InvokeOpenOrMovedFrame()
	{
		if (GetComponent<TreasureChest>())
		{
			GetComponent<TreasureChest>().InvokeOpenOrMovedFrame();
		}
	}

	public virtual void InvokeClosedOrReturnedFrame()
	{
		if (GetComponent<TreasureChest>())
		{
			GetComponent<TreasureChest>().InvokeClosedOrReturnedFrame();
		}
	}

	public virtual void Toggle()
	{
		if (IsOpenOrMoved)
		{
			CloseOrReturn();
		}
		else
		{
			OpenOrMove();
		}
	}

	/// <summary>
	/// Only a living Attackable can be hit. Friendly targets are skipped unless the spell allows
	/// friendly fire, and enemies immune to the spell's element or to the spell itself are
	/// excluded.
	/// </summary>
	public virtual bool IsAffectedBySpell(Attack spell)
	{
		if (this is Attackable)
		{
			if ((this as Attackable).GetHealth() > 0)
			{
				if (spell.FriendlyFire || !(this as Attackable).IsFriendly(this))
				{
					if (this is Enemy
						&& ((this as Enemy).ElementImmunity.Contains(spell.Element)
							|| (this as Enemy).IsImmuneToSpell(spell)))
					{
						return false;
					}
					return true;
				}
			}
		}
		return false;
	}

	public virtual IEnumerator StopAnimationLater()
	{
		// Waits until the end of the frame so animations started this frame are stopped too.
		yield return new WaitForEndOfFrame();
		if (Animation)
		{
			Animation.Stop();
		}
	}

	/// <summary>
	/// Subclasses return their extra state as a string for the save; null means there is none.
	/// </summary>
	public virtual string CreateExtras()
	{
		return null;
	}

	public virtual void ParseExtras(string extras)
	{
	}

	public virtual void DoRoundAction()
	{
		if (!IsUpsideDown)
		{
			return;
		}
		// The counter is decremented and never goes below zero. Example: 2 rounds resets on the
		// second round action; an upside-down item already at 0 resets on its next round.
		if (PersistentEnvironmentData.UpsideDownRoundsRemaining > 0)
		{
			PersistentEnvironmentData.UpsideDownRoundsRemaining--;
		}
		if (PersistentEnvironmentData.UpsideDownRoundsRemaining == 0)
		{
			// Let the round actions to be done and jobs to be finished.
			// Effects will be gone after a wait, input will be enabled
			StartCoroutine(ResetUpsideDownLater());
		}
	}

	private IEnumerator ResetUpsideDownLater()
	{
		// The reset waits one frame, then input is given back 0.5 seconds later so the flip
		// animation can play first.
		yield return new WaitForEndOfFrame();
		ResetUpsideDown();
		yield return new WaitForSeconds(0.5f);
		LevelData.GroupControls.DisableUserInput = false;
		LevelData.GroupControls.MovementLocked = false;
		LevelData.GroupControls.WaitingForAnimation = false;
	}

	// called when an accumulated frame advance is forced by player.
	public override void Skip()
	{
		base.Skip();
		if (Teleporting)
		{
			var character = this as PlayerCharacter;
			if (character)
			{
				character.UpdateCoordinates();
				character.CheckEnemiesOnMyBlock();
			}

			var group = this as GroupControls;
			if (group && LevelData.ActivePlayer)
			{
				LevelData.ActivePlayer.UpdateFutureCoordinates();
				LevelData.ActivePlayer.CheckEnemiesOnMyBlock();
			}
		}
		// Always cleared, whether or not a teleport was in progress.
		Teleporting = false;
	}

	public virtual void SetFlag(InteractionEvent.NamedFlag namedFlag)
	{
		var flag = (int) namedFlag;
		// Adding only when the bits are absent makes += act as OR here. Example: flags 0b0101 with
		// flag 0b0010 gives 0b0111.
		if ((PersistentEnvironmentData.CurrentFlags & flag) != flag)
		{
			PersistentEnvironmentData.CurrentFlags += flag;
		}
	}

	public virtual void RemoveFlag(InteractionEvent.NamedFlag namedFlag)
	{
		var flag = (int) namedFlag;
		if ((PersistentEnvironmentData.CurrentFlags & flag) == flag)
		{
			PersistentEnvironmentData.CurrentFlags -= flag;
		}
	}

	public virtual void ToggleFlag(InteractionEvent.NamedFlag namedFlag)
	{
		var flag = (int) namedFlag;
		if ((PersistentEnvironmentData.CurrentFlags & flag) == flag)
		{
			PersistentEnvironmentData.CurrentFlags -= flag;
		}
		else
		{
			PersistentEnvironmentData.CurrentFlags += flag;
		}
	}

	public virtual void ClearFlags()
	{
		PersistentEnvironmentData.CurrentFlags = 0;
	}

	public void HandleEvents(List<InteractionEvent> eventList)
	{
		// do nothing after the group has died
		if (LevelData.GetLivingPlayersCount() <= 0)
		{
			return;
		}
		for (var i = 0; i < eventList.Count; i++)
		{
			var interactionEvent = eventList[i];
			if (interactionEvent.Target)
			{
				switch (interactionEvent.Action)
				{
					case InteractionEvent.EventAction.OpenOrMove:
						interactionEvent.Target.OpenOrMove();
						break;
					case InteractionEvent.EventAction.CloseOrReturn:
						interactionEvent.Target.CloseOrReturn();
						break;
					case InteractionEvent.EventAction.Toggle:
						interactionEvent.Target.Toggle();
						break;
					case InteractionEvent.EventAction.SetFlag:
						interactionEvent.Target.SetFlag(interactionEvent.Flag);
						break;
					case InteractionEvent.EventAction.RemoveFlag:
						interactionEvent.Target.RemoveFlag(interactionEvent.Flag);
						break;
					case InteractionEvent.EventAction.ToggleFlag:
						interactionEvent.Target.ToggleFlag(interactionEvent.Flag);
						break;
					case InteractionEvent.EventAction.ClearFlags:
						interactionEvent.Target.ClearFlags();
						break;
				}
			}
		}
	}

	public override void UpdateCoordinates()
	{
		// An item with a parent block takes the block's grid coordinates instead of reading its
		// own transform.
		if (ParentBlock)
		{
			FloorNumber = ParentBlock.FloorNumber;
			GridX = ParentBlock.GridX;
			GridZ = ParentBlock.GridZ;
		}
		else
		{
			base.UpdateCoordinates();
		}
	}

	public override void UpdateFutureCoordinates()
	{
		if (ParentBlock)
		{
			FloorNumber = ParentBlock.FloorNumber;
			GridX = ParentBlock.GridX;
			GridZ = ParentBlock.GridZ;
		}
		else
		{
			base.UpdateFutureCoordinates();
		}
	}

	public bool IsUpsideDown
	{
		get { return PersistentEnvironmentData.IsUpsideDown; }
	}

	public int UpsideDownRoundsRemaining
	{
		get { return PersistentEnvironmentData.UpsideDownRoundsRemaining; }
	}

	public void MoveUpsideDown(int rounds)
	{
		MoveUpsideDown(rounds, true);
	}

	public void ResetUpsideDown()
	{
		MoveUpsideDown(0, false);
	}

	private void MoveUpsideDown(int rounds, bool up)
	{
		// Registered for round actions first, so the countdown runs even for items not yet in the
		// list.
		if (!LevelData.RoundActionReceivers.Contains(this))
		{
			LevelData.RoundActionReceivers.Add(this);
		}
		PersistentEnvironmentData.UpsideDownRoundsRemaining = rounds;
		PersistentEnvironmentData.IsUpsideDown = up;
		AnimateRotation = true;
		AnimatePosition = true;
		SmoothingEnabled = true;
		OnUpsideDownChanged(up);
		// Flips by 180 degrees around local Z. The height is then snapped to the block centre,
		// raised by the ceiling height when going upside down and left at block height when
		// resetting.
		SetTargetRotation(TargetTransform.rotation * Quaternion.Euler(0, 0, 180));
		var newPosition = this is Enemy ? transform.position : TargetTransform.position;
		var block = LevelData.GetBlockByCoordinates(newPosition);
		if (block)
		{
			newPosition = new Vector3(newPosition.x, block.GetCenterPosition(true, this).y, newPosition.z);
		}
		if (this is Enemy)
		{
			SetTargetPosition(newPosition + (up ? Vector3.up : Vector3.zero) * LevelData.LevelCeilingHeight);
		}
		else
		{
			SetTargetPosition(newPosition + (up ? Vector3.up : Vector3.zero) * LevelData.LevelCeilingHeight);
		}
		// The active player also flips the group controls, which wait for the animation until the
		// delayed reset clears the flag.
		if (LevelData.ActivePlayer == this)
		{
			// otherwise player goes on going.
			LevelData.GroupControls.WaitingForAnimation = true;
			LevelData.GroupControls.PersistentEnvironmentData.IsUpsideDown = up;
			LevelData.GroupControls.SetTargetRotation(LevelData.GroupControls.TargetTransform.rotation * Quaternion.Euler(0, 0, 180));
			LevelData.GroupControls.SetTargetPosition(LevelData.GroupControls.TargetTransform.position + (up ? Vector3.up : -Vector3.up) * LevelData.LevelCeilingHeight);
		}
		// go another level Up, Down, Left or Right if enemy is standing on anchored block
		CheckForNpcOnFlip(up);
		CheckForSpikeDamageOnFlip();
		CheckForTrapdoorsOnFlip();
	}

	protected virtual void OnUpsideDownChanged(bool upsidedown)
	{
	}

	public void CheckUpsideDown()
	{
		if (Type == ItemType.Character)
		{
			// Upside-down characters expect z near 180 (within 0.2 degrees) and x at 0; any drift
			// is animated back.
			if (IsUpsideDown && (Mathf.Abs(transform.rotation.eulerAngles.z - 180) > 0.2f || Mathf.Abs(transform.rotation.eulerAngles.x) > 0))
			{
				SmoothingEnabled = true;
				AnimateRotation = true;
				SetTargetRotation(Quaternion.Euler(transform.rotation.eulerAngles + Vector3.forward * (180 - transform.rotation.eulerAngles.z) - Vector3.right * transform.rotation.eulerAngles.x));
			}

			if (!IsUpsideDown && (transform.rotation.eulerAngles.z > 0.2f && Mathf.Abs(transform.rotation.eulerAngles.x) > 0))
			{
				SmoothingEnabled = true;
				AnimateRotation = true;
				SetTargetRotation(Quaternion.Euler(transform.rotation.eulerAngles - Vector3.forward * transform.rotation.eulerAngles.z - Vector3.right * transform.rotation.eulerAngles.x));
			}
		}
	}

	private void CheckForNpcOnFlip(bool upsidedown)
	{
		// fix the position after upsidedown, because transform.position changes for some reason.. 
		UpdateFutureCoordinates();

		var block = LevelData.GetBlockByAnchor(FloorNumber, GridX, GridZ);
		if (!block)
		{
			return;
		}

		if (block.ClaimedBy.Count <= 0)
		{
			return;
		}

		// Enemies, or players sharing the block with a non-player, move to the first usable
		// walkable neighbour only.
		if (this is Enemy || (this is PlayerCharacter && block.ClaimedBy.Find(e => !(e is PlayerCharacter))))
		{
			var neighboursList = block.GetWalkableNeighbours(null, new BuildingBlock.ObstructionRequest
			{
				IncludeEnemies = true,
				IncludeHiddenEnemies = true,
				UseClaims = true,
				WalkingObstructions = true
			});
			for (var i = 0; i < neighboursList.Count; i++)
			{
				var buildingBlock = neighboursList[i];
				if (!buildingBlock)
				{
					continue;
				}
				if (this is Enemy)
				{
					SetTargetPosition(buildingBlock.transform.position + (upsidedown ? Vector3.up : -Vector3.up) * LevelData.LevelCeilingHeight);
				}
				else if (this is PlayerCharacter)
				{
					SetTargetPosition(buildingBlock.transform.position + (upsidedown ? Vector3.up : -Vector3.up) * LevelData.LevelCeilingHeight);
					if (LevelData && LevelData.ActivePlayer == this)
					{
						LevelData.GroupControls.WaitingForAnimation = false;
						LevelData.GroupControls.MoveTo(buildingBlock, LevelData.GetAllGroupMembers(LevelData.GetActiveGroup()), true);
					}
				}
				break;
			}
		}
	}

	private void CheckForSpikeDamageOnFlip()
	{
		// fix the position after upsidedown, because transform.position changes, maybe.. 
		UpdateFutureCoordinates();

		var block = LevelData.GetBlockByAnchor(FloorNumber, GridX, GridZ);
		if (block && this is Attackable)
		{
			var sharpSticks = block.GetChildOfType<SharpSticks>();
			if (sharpSticks)
			{
				// Spikes hurt only on the surface the item now stands on: ceiling spikes when
				// upside down, floor spikes otherwise.
				if ((IsUpsideDown && sharpSticks.Type == ItemType.ItemOnCeiling) ||
				    (!IsUpsideDown && sharpSticks.Type == ItemType.ItemOnFloor))
				{
					var attackable = this as Attackable;
					// Damage is stick damage minus physical defense. Example: 10 against 4 gives
					// 6.
					var damageOnImpact = sharpSticks.StickDamage - attackable.GetPhysicalDefense();
					attackable.SetScheduledDamage(null, damageOnImpact);
					attackable.HandleScheduledDamage();
				}
			}
		}
	}

	private void CheckForTrapdoorsOnFlip()
	{
		UpdateFutureCoordinates();

		var block = LevelData.GetBlockByAnchor(FloorNumber, GridX, GridZ);
		if (block)
		{
			var trapdoor = block.GetChildOfType<TrapDoor>();
			if (trapdoor)
			{
				// Only a trapdoor on the surface now underfoot is updated.
				if ((IsUpsideDown && trapdoor.Type == ItemType.Ceiling) ||
				    (!IsUpsideDown && trapdoor.Type == ItemType.Floor))
				{
					trapdoor.UpdateTrapdoor(false);
				}
			}
		}
	}

	/// <summary>
	/// Called from animation events; the clip comes from the event's object parameter and replaces
	/// whatever was playing, from the start and without looping.
	/// </summary>
	public virtual void PlaySound(AnimationEvent animationEvent)
	{
		if (animationEvent == null
		    || animationEvent.objectReferenceParameter == null)
		{
			return;
		}
		var audioClip = animationEvent.objectReferenceParameter as AudioClip;
		if (AudioSource && AudioSource.isActiveAndEnabled
			&& audioClip)
		{
			AudioSource.clip = audioClip;
			AudioSource.time = 0;
			AudioSource.loop = false;
			AudioSource.Play();
		}
	}

	/// <summary>
	/// PersistentEnvironmentItemData: save game struct.
	/// </summary>
	[Serializable]
	public class PersistentEnvironmentItemData
	{
		/// <summary>
		/// ItemId: unique object Id of item.
		/// </summary>
		[HideInInspector]
		public string ItemId;
		/// <summary>
		/// IsOpenOrMoved: whether a door is open / item is moved.
		/// </summary>
		[HideInInspector]
		public bool IsOpenOrMoved;
		/// <summary>
		/// RawPosition: position of the object at the moment it's saved.
		/// </summary>
		[HideInInspector]
		public GameSave.SimpleVector RawPosition;
		/// <summary>
		/// RawRotation: rotation of the object at the moment it's saved.
		/// </summary>
		[HideInInspector]
		public GameSave.SimpleVector RawRotation;
		/// <summary>
		/// Extras: extra properties of an item.
		/// </summary>
		[HideInInspector]
		public string Extras;
		/// <summary>
		/// CurrentFlags: for state machines.
		/// </summary>
		[HideInInspector]
		public int CurrentFlags;
		/// <summary>
		/// UpsideDownRoundsRemaining: original upside down round count. Will be decremented each round.
		/// </summary>
		[HideInInspector]
		public int UpsideDownRoundsRemaining;
		/// <summary>
		/// IsUpsideDown: keeps upside down information
		/// </summary>
		[HideInInspector]
		public bool IsUpsideDown;
	}
}
