/*
 * Drives the party's first-person view on a square grid. Each ManualUpdate it reads keyboard,
 * axis, mouse-drag and two-finger touch input and turns it into quarter turns and one-square
 * moves. It also runs menu, map, library, fight-button and message-box shortcuts. A move locks
 * input, sets a target pose that the base smoothing animates toward, and carries the group's
 * members along. ManualUpdate then detects arrival, plays any pull-back bounce, and releases the
 * lock after a speed-dependent delay. Camera head poses, underwater effects, fight-mode step
 * counting and group death are handled here too, all through the shared
 * LevelDataDependent.LevelData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Group Controls", 1)]
public class GroupControls : EnvironmentItem
{
	/// <summary>
	/// True while input is explicitly blocked or while the tutorial manual is showing. The setter
	/// stores only the explicit flag, so clearing it does not remove the tutorial condition.
	/// </summary>
	[HideInInspector]
	public bool DisableUserInput
	{
		get
		{
			return _disableUserInput || (LevelDataDependent.LevelData && LevelDataDependent.LevelData.Tutorial && LevelDataDependent.LevelData.Tutorial.ManualShown);
		}
		
		set
		{
			_disableUserInput = value;
		}
	}
	
	public int EnergyRegenAmount = 1;

	public int EnergyRegenFrequency = 4;

	public int StarvationAmount = 1;

	public int StarvationFrequency = 4;

	public int StarvationDamageAmount = 1;

	public int StarvationDamageFrequency = 4;

	public int SleepHealthIncrement = 2;

	public int SleepEnergyIncrement = 2;

	public int SleepSatiationIncrement = -1;
	
	/// <summary>
	/// Set by each move or turn and cleared by ManualUpdate once the group has arrived and the
	/// release delay has run out. GoForward, TurnLeft and their siblings refuse to act while it is
	/// set.
	/// </summary>
	public bool MovementLocked
	{
		get { return this._movementLocked; }
		set { _movementLocked = value; }
	}

	/// <summary>
	/// Set while a pushed tomb is animating. RotateBy, MoveBy and MoveTo all return early while it
	/// holds, and MoveLater clears it just before its deferred MoveTo.
	/// </summary>
	public bool WaitingForAnimation
	{
		get { return _waitingForAnimation; }
		set { _waitingForAnimation = value; }
	}
	
	/// <summary>
	/// Mirrors its value into PreventHudInteractions, so HUD clicks are blocked exactly while the
	/// party is taking fight-mode steps.
	/// </summary>
	[HideInInspector]
	public bool FightMovementEnabled
	{
		get { return _fightMovementEnabled; }
		set 
		{
			_fightMovementEnabled = value;
			if (LevelDataDependent.LevelData)
			{
				LevelDataDependent.LevelData.PreventHudInteractions = _fightMovementEnabled;
			}
		}
	}
	
	/// <summary>
	/// On mobile, vsync is turned off so Application.targetFrameRate takes effect, capping at 30
	/// frames; other platforms target 60. The screen is kept awake in both cases.
	/// </summary>
	private void Awake()
	{
		if (LevelDataDependent.LevelData.IsMobile())
		{
			QualitySettings.vSyncCount = 0;
		}
		Application.targetFrameRate = LevelDataDependent.LevelData.IsMobile() ? 30 : 60;
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
	}
	
	public override void OnEnable()
	{
		GlobalData.Instance.DisposeEverything();
		
		base.OnEnable ();
		
		SmoothingEnabled = true;
		AnimatePosition = true;
		AnimateRotation = true;
		InitTransforms();
		// Starts locked with _willReleaseMovement false, so ManualUpdate's arrival check unlocks
		// it once the item sits within 0.05 units and 2 degrees of its target pose.
		MovementLocked = true;
		_pullBackMode = false;
		_pullBackRotationMode = false;
		// Mouse drags only count inside this rectangle, which covers the whole screen in
		// top-left-origin coordinates.
		_movementRect = new Rect(0, 0, Screen.width, Screen.height);
		
		if (LevelDataDependent.LevelData)
		{
			LevelDataDependent.LevelData.HideInventory();
		}
		CheckCamera();
		LevelDataDependent.LevelData.UpdateButtons(false);
	}

	/// <summary>
	/// Maps the user's speed setting to MovementSpeed, which ToggleRenderersLater also waits on in
	/// seconds: Fast gives 0.075, Skip 0.05, anything else 0.15.
	/// </summary>
	public void UpdateUserMovementSpeed()
	{
		switch (LevelDataDependent.LevelData.UserSettings.Movement)
		{
			case SettingsCanvas.UserSettings.MovementSpeed.Fast:
				MovementSpeed = 0.075f;
				break;
			case SettingsCanvas.UserSettings.MovementSpeed.Skip:
				MovementSpeed = 0.05f;
				break;
			default:
				MovementSpeed = 0.15f;
				break;
		}
	}

	/// <summary>
	/// Converts an absolute yaw into a relative turn, with the sign flipped when upside down.
	/// Example: target 180 with current yaw 90 gives RotateBy(90), or RotateBy(-90) when
	/// IsUpsideDown.
	/// </summary>
	public void RotateTo(float angle)
	{
		RotateBy((angle - TargetTransform.rotation.eulerAngles.y) * (IsUpsideDown ? -1 : 1));
	}
	
	/// <summary>
	/// Turns the group in place and keeps every carried member aligned with the new target pose.
	/// </summary>
	public void RotateBy(float angle)
	{
		if (MovementLocked || WaitingForAnimation)
		{
			return;
		}

		// While a dragon transport is flying or landed, the members on the dragon's square turn;
		// otherwise the living members of the active group turn.
		List<PlayerCharacter> players = null;
		if (LevelDataDependent.LevelData.DragonTransport)
		{
			if (LevelDataDependent.LevelData.DragonTransport.DragonState == DragonTransport.State.Flying || LevelDataDependent.LevelData.DragonTransport.DragonState == DragonTransport.State.Landed)
			{
				players = LevelDataDependent.LevelData.GetBlockMembers(LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.DragonTransport.transform.position), this);
			}
			else
			{
				players = LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup());
			}
		}
		else
		{
			players = LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup());
		}
		if (players == null || players.Count <= 0)
		{
			return;
		}
		
		// A flying dragon turns itself first. If it refuses, movement stays locked with the target
		// pose unchanged, so ManualUpdate's arrival check releases it on a later frame.
		if (LevelDataDependent.LevelData.DragonTransport && LevelDataDependent.LevelData.DragonTransport.DragonState == DragonTransport.State.Flying)
		{
			bool right = angle > 0;
			if (!LevelDataDependent.LevelData.DragonTransport.Rotate(right))
			{
				MovementLocked = true;
				return;
			}
		}
		
		
		MovementLocked = true;
		TargetTransform.Rotate(new Vector3(0, 1, 0), angle);
		// Snaps yaw to the nearest multiple of 90 so repeated turns do not drift. Example: a yaw
		// of 268 gives RoundToInt(2.98) = 3, so 270.
		SetTargetRotation(Quaternion.Euler(TargetTransform.rotation.eulerAngles.x, Mathf.RoundToInt(TargetTransform.rotation.eulerAngles.y / 90) * 90, TargetTransform.rotation.eulerAngles.z));
		// In Skip mode the turn animation jumps to its end, unless a tomb push is animating.
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip && !WaitingForAnimation && CurrentHeadState != HeadState.Push)
		{
			Skip();
		}
		// Members jump straight to the new pose on every turn; only the group view itself
		// animates.
		for (int i = 0; i < players.Count; i++)
		{
			PlayerCharacter player = players[i];
			player.SetTargetPosition(TargetTransform.position);
			player.SetTargetRotation(TargetTransform.rotation);
			player.Skip();
		}
		// After the turn, the dolly zoom is cancelled and the head returns straight. The automap,
		// compass and limited visibility are then refreshed for the new facing.
		DollyZoom.CancelDollyZoom();
		ResetCameraPosition(true);
		LevelDataDependent.LevelData.AutoMap();
		LevelDataDependent.LevelData.Compass.UpdateCompass();
		LevelDataDependent.LevelData.UpdateLimitedVisibility();
	}
	
	/// <summary>
	/// Tries to move one square along movementVector in the group's local frame (forward, back,
	/// left or right) and resolves whatever stands in the way.
	/// </summary>
	public void MoveBy(Vector3 movementVector)
	{
		// Set before any early return, so the intent to move is recorded even when the step is
		// refused. ManualUpdate clears it when no key or drag is active.
		TryingToMove = true;
		// && binds tighter than ||. So fight mode blocks the step only when fight movement is off
		// or out of steps, and ClipMode lifts that fight-mode block.
		if (MovementLocked || WaitingForAnimation || LevelDataDependent.LevelData.InventoryShown || LevelDataDependent.LevelData.DialogueShown || LevelDataDependent.LevelData.FightMode && (!FightMovementEnabled || FightMovementStepsRemaining <= 0) && !ClipMode || GlobalData.Instance.IsLoading)
		{
			return;
		}
		
		List<PlayerCharacter> players = LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup());
		if (players == null || players.Count <= 0)
		{
			return;
		}
		
		// The target is one square ahead in the local frame: Vector3.forward becomes SquareSize
		// units along the current facing.
		Vector3 targetPosition = TargetTransform.TransformPoint(movementVector * LevelData.SquareSize);
		BuildingBlock currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
		BuildingBlock targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(targetPosition);
		
		// With no block under the group nothing moves, and movement stays unlocked.
		if (!currentBlock)
		{
			return;
		}
		
		// Locked from here on. Each path below moves, bounces or pushes, and the arrival check in
		// ManualUpdate unlocks afterwards.
		MovementLocked = true;
		
		// The first flowing stream on the current square decides. One with a target block replaces
		// the chosen target; one without makes the group bounce in place instead of moving.
		List<DirectionalStream> streams = currentBlock.GetChildrenOfType<DirectionalStream>();
		for (int i = 0; i < streams.Count; i++)
		{
			DirectionalStream stream = streams[i];
			if (stream.IsFlowing())
			{
				BuildingBlock streamBlock = stream.GetTargetBlock();
				if (streamBlock)
				{
					targetBlock = streamBlock;
					break;
				}
				else
				{
					_pullBackMode = true;
					// The bounce returns to the current square's center, raised by 4 units when
					// the active player is upside down and lowered by 1 more when the group is
					// half drowned.
					_pullBackPosition = currentBlock.GetCenterPosition(true, this) + Vector3.up * (LevelDataDependent.LevelData.ActivePlayer.IsUpsideDown ? 4f : 0);
					if (LevelDataDependent.LevelData.IsActiveGroupHalfDrowned())
					{
						_pullBackPosition = new Vector3(
							_pullBackPosition.x,
							_pullBackPosition.y - 1,
							_pullBackPosition.z
						);
					}
					SwitchHeadState(HeadState.Straight, true);
					// A short nudge of a tenth of a square along the attempted direction.
					// ManualUpdate sends the group back to _pullBackPosition on arrival.
					SetTargetPosition(transform.TransformPoint(movementVector * 0.1f * LevelData.SquareSize));
					return;
				}
			}
		}
		
		// Obstruction query covering walking obstructions, claimed squares and enemies, on behalf
		// of this item.
		BuildingBlock.ObstructionRequest request = new BuildingBlock.ObstructionRequest
		{
			Requester = this,
			WalkingObstructions = true,
			UseClaims = true,
			IncludeEnemies = true
		};
		
		// Without a block at the target, only wall items of the current square facing the move
		// direction can obstruct. ClipMode then discards any obstruction.
		EnvironmentItem obstructedBy = targetBlock ? targetBlock.GetObstructionFrom(currentBlock, request) : currentBlock.CheckWallItems(LevelDataDependent.LevelData.MovementToDirection(TargetTransform.position, targetPosition), request);
		if (ClipMode)
		{
			obstructedBy = null;
		}
		
		// A dragon transport counts as passable, so the group can walk onto its square.
		if (targetBlock && (obstructedBy == null || obstructedBy is DragonTransport))
		{
			_skipCameraReset = false;
			if (LevelDataDependent.LevelData.DragonTransport)
			{
				// The dragon learns which members share the current square before MoveTo runs; a
				// dragon moving its block members makes MoveTo use this list instead of players.
				LevelDataDependent.LevelData.DragonTransport.BlockMembers = LevelDataDependent.LevelData.GetBlockMembers(LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position), this);
			}
			MoveTo(targetBlock, players, true);
			// Stairs on the new square refresh future coordinates and the stair teleport, unless
			// their exit is active and the level's exit is blocked.
			Stairs stairs = targetBlock.GetChildOfType<Stairs>();
			if (stairs)
			{
				if (!stairs.ExitData.IsActive() || !LevelDataDependent.LevelData.IsExitBlocked())
				{
					UpdateFutureCoordinates();
					stairs.UpdateTeleport();
				}
			}
		}
		else
		{
			// Blocked or off the grid: a bounce back to the current square center is prepared. It
			// is shifted down 1 when half drowned, or up by the ceiling height when the group is
			// upside down.
			_pullBackMode = true;
			_pullBackPosition = currentBlock.GetCenterPosition(true, this);
			
			if (LevelDataDependent.LevelData.IsActiveGroupHalfDrowned())
			{
				_pullBackPosition = new Vector3(
					_pullBackPosition.x,
					_pullBackPosition.y - 1,
					_pullBackPosition.z
				);
			}
			else if (LevelDataDependent.LevelData.IsActiveGroupUpsideDown())
			{
				_pullBackPosition += Vector3.up * LevelDataDependent.LevelData.LevelCeilingHeight;
			}
			if (obstructedBy)
			{
				// A stable movable tomb is pushed. When the head is already in the push pose, as
				// on consecutive pushes, the push and the follow-up move start at once; otherwise
				// both wait 0.5 s.
				if (obstructedBy is MovableTomb && ((MovableTomb)obstructedBy).IsStable())
				{
					Vector3 pushDirection = targetPosition - transform.position;
					pushDirection.Normalize();
					bool shouldMoveToScarecrow = CurrentHeadState == HeadState.Push;
					if (((MovableTomb)obstructedBy).PushBy( shouldMoveToScarecrow ? 0 : 0.5f, pushDirection ))
					{
						// A successful push cancels the bounce. The group follows the tomb at a
						// slower, linear pace, and WaitingForAnimation holds off other moves until
						// MoveLater runs.
						_pullBackMode = false;
						MovementSpeed = 0.15F;
						obstructedBy.MovementSpeedCoefficient = 0.3f;
						CameraSmoothTools.RotationSpeedCoefficient = 0.75f;
						obstructedBy.LinearMode = true;
						CameraSmoothTools.LinearMode = true;
						SwitchHeadState(HeadState.Push, true);
						WaitingForAnimation = true;
						// Keeps MoveTo from resetting the camera head, so the push pose stays.
						_skipCameraReset = true;
						
						StartCoroutine(MoveLater(shouldMoveToScarecrow ? 0 : 0.5f, targetBlock, players, true));
					}
				}
				// A falling tree falls when walked into; the group still bounces.
				if (obstructedBy is FallingTree)
				{
					((FallingTree)obstructedBy).FallDown();
				}
				// Merchants and dialogues are queued as a click that fires when the bounce
				// returns. The held item is offered, and the click is kept only if no item is
				// required, interaction is allowed without it, or the held item matches.
				if (obstructedBy is Merchant || obstructedBy is Dialogue)
				{
					_scheduledClickableItem = (ClickableEnvironmentItem)obstructedBy;
					_scheduledClickableItem.RequiredItemCandidate = LevelDataDependent.LevelData.HeldItem;
					if (_scheduledClickableItem.RequiredItem == null || !(_scheduledClickableItem.DisableInteractionsWithoutItem) || _scheduledClickableItem.RequiredItem == _scheduledClickableItem.RequiredItemCandidate)
					{
						// The screen fades to black now, and ReleaseFade clears it after one
						// second.
						LevelDataDependent.LevelData.SetTargetFade(Color.black, 1);
						StartCoroutine(ReleaseFade());
					}
					else
					{
						_scheduledClickableItem = null;
					}
				}

				// Walking into a wall teleport moves everyone on the current square, unless its
				// exit is active and the level's exit is blocked.
				var wall = obstructedBy as Teleport;
				if (wall && wall.Type == EnvironmentItem.ItemType.Wall)
				{
					if (!wall.ExitData.IsActive() || !LevelDataDependent.LevelData.IsExitBlocked())
					{
						LevelDataDependent.LevelData.PurchaseBlocked = false;
						LevelDataDependent.LevelData.SetTargetFade(Color.black, 1);
						wall.TeleportPlayers(LevelDataDependent.LevelData.GetBlockMembers(currentBlock, LevelDataDependent.LevelData.ActivePlayer));
					}
				}
				// Impact damage is applied at once to each member being moved, for any obstruction
				// except a trap door.
				if (!(obstructedBy is TrapDoor) && obstructedBy.DamageOnImpact > 0)
				{
					for (int i = 0; i < players.Count; i++)
					{
						PlayerCharacter character = players[i];
						int damage = obstructedBy.DamageOnImpact;
						if (damage > 0)
						{
							character.SetScheduledDamage(null, damage);
							character.HandleScheduledDamage();
						}
					}
				}
				
			}
		
			// Still set only if no tomb push succeeded. The nudge is the same one used by the
			// stream bounce above.
			if (_pullBackMode)
			{
				SwitchHeadState(HeadState.Straight, true);
				SetTargetPosition(transform.TransformPoint(movementVector * 0.1f * LevelData.SquareSize));
			}
		}
		
		// Reports the move to the tutorial, as a divided move when the party is split into several
		// groups.
		if (LevelDataDependent.LevelData.HasMoreGroups())
		{
			LevelDataDependent.LevelData.Tutorial.FireEvent("divided_move");
		}
		else
		{
			LevelDataDependent.LevelData.Tutorial.FireEvent("move");
		}
	}

	/// <summary>
	/// Waits one movement duration, then redistributes players and lets every player and civillian
	/// update its renderers for the new positions.
	/// </summary>
	private IEnumerator ToggleRenderersLater()
	{
		yield return new WaitForSeconds(MovementSpeed);
		
		LevelDataDependent.LevelData.DistributePlayers();
		
		for (int i = 0; i < LevelDataDependent.LevelData.Players.Count; i++)
		{
			PlayerCharacter playerCharacter = LevelDataDependent.LevelData.Players[i];
			playerCharacter.ToggleRenderers();
		}
		
		for (int i = 0; i < LevelDataDependent.LevelData.Civillians.Count; i++)
		{
			Civillian civillian = LevelDataDependent.LevelData.Civillians[i];
			civillian.ToggleRenderers();
		}
	}

	/// <summary>
	/// Deferred half of a tomb push. After delay it sets the slow linear push speed and clears
	/// WaitingForAnimation so MoveTo no longer returns early. It also sets _skipCameraReset so the
	/// push pose survives the move.
	/// </summary>
	private IEnumerator MoveLater(float delay, BuildingBlock targetBlock, List<PlayerCharacter> players, bool animate)
	{
		yield return new WaitForSeconds(delay);
		
		MovementSpeed = 0.15f;
		MovementSpeedCoefficient = 0.3f;
		LinearMode = true;
		_skipCameraReset = true;
		WaitingForAnimation = false;
		MovementLocked = true;
		MoveTo(targetBlock, players, true);
	}
	
	/// <summary>
	/// Bounce without a move: a nudge of a tenth of a square along direction. The return trip is
	/// taken by ManualUpdate's arrival check, which only runs while movement is locked.
	/// </summary>
	public void DoBounceEffect(Vector3 direction)
	{
		_pullBackMode = true;
		_pullBackPosition = transform.position;
		SwitchHeadState(HeadState.Straight, true);
		SetTargetPosition(transform.position + direction * 0.1f * LevelData.SquareSize);
	}

	/// <summary>
	/// Rotation bounce. The target yaw is tilted 5 degrees toward the turn, and the yaw snapped to
	/// a multiple of 90 is stored as the pose ManualUpdate returns to on arrival.
	/// </summary>
	public void DoBounceRotationEffect(bool right)
	{
		Vector3 modifiedEuler = transform.rotation.eulerAngles;
		Vector3 tilted = transform.rotation.eulerAngles;
		modifiedEuler.y = Mathf.RoundToInt(modifiedEuler.y / 90) * 90;
		tilted.y += (right ? 1 : -1) * 5;
		_pullBackRotation = Quaternion.Euler(modifiedEuler);
		SetTargetRotation(Quaternion.Euler(tilted));
		_pullBackRotationMode = true;
		SwitchHeadState(HeadState.Straight, true);
	}
		
	/// <summary>
	/// Moves the group and its members to targetBlock and runs every per-step consequence: water,
	/// stairs, fight steps, round actions, enemy rerouting, camera and visibility. With animate
	/// false everything snaps and the movement lock is released at once.
	/// </summary>
	public void MoveTo(BuildingBlock targetBlock, List<PlayerCharacter> players, bool animate)
	{
		if (targetBlock == null)
		{
			return;
		}
		if (WaitingForAnimation)
		{
			return;
		}
		if (!animate)
		{
			_willReleaseMovement = false;
			MovementLocked = false;
			SuppressCameraFix = true;
		}
		// Flags a square change, so the arrival check in ManualUpdate looks for trap doors and
		// teleports on the new square.
		_changingBlock = true;

		if (LevelDataDependent.LevelData.DragonTransport)
		{
			// A dragon transport may refuse the move, in which case nothing happens. When it
			// carries its block members, those replace the given players.
			if (!LevelDataDependent.LevelData.DragonTransport.Move(targetBlock))
			{
				_changingBlock = false;
				return;
			}
			if (LevelDataDependent.LevelData.DragonTransport.IsMovingBlockMembers)
			{
				players = LevelDataDependent.LevelData.DragonTransport.BlockMembers;
			}
		}
		
		BuildingBlock sourceBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
		
		#region Traps and water
		TrapDoor fall = FindTrapDoor(targetBlock);
		Waterfall waterfall = targetBlock.GetChildOfType<Waterfall>();
		// Precedence reads as !fall || (waterfall && IsOpenOrMoved): the target is above water
		// unless an active trap door lies there with no open waterfall. Only a group that is
		// already half drowned stays half drowned below water.
		bool targetIsAboveWater = !fall || waterfall && waterfall.IsOpenOrMoved;
		bool halfDrown = !targetIsAboveWater && LevelDataDependent.LevelData.IsActiveGroupHalfDrowned();
		
		// Coming from the waterfall's own target block redirects the group to its safe block, with
		// elevation delayed.
		if (waterfall && waterfall.SafeBlock && sourceBlock == waterfall.TargetBlock)
		{
			targetBlock = waterfall.SafeBlock;
			DelayElevation = true;
		}
		// The base target is the block center, raised by the ceiling height when the active player
		// is upside down; half drowning then lowers it by 1.
		SetTargetPosition(targetBlock.GetCenterPosition(true, this) + Vector3.up * (LevelDataDependent.LevelData.ActivePlayer.IsUpsideDown ? LevelDataDependent.LevelData.LevelCeilingHeight : 0f));
		if (halfDrown)
		{
			SetTargetPosition(new Vector3(
				TargetTransform.position.x,
				TargetTransform.position.y - 1,
				TargetTransform.position.z
			));
		}
		else if (LevelDataDependent.LevelData.IsActiveGroupUpsideDown())
		{
			SetTargetPosition(targetBlock.GetCenterPosition(true, this) + Vector3.up * LevelDataDependent.LevelData.LevelCeilingHeight);
		}
		#endregion

		#region Stairs
		Stairs stairs = targetBlock.GetChildOfType<Stairs>();
		if (stairs)
		{
			// Stairs up raise the target by half a unit; stairs down lower it by one.
			if (stairs.Type == ItemType.StairsUp)
			{
				SetTargetPosition(TargetTransform.position + Vector3.up * 0.5f);
			}
			else if (stairs.Type == ItemType.StairsDown)
			{
				SetTargetPosition(TargetTransform.position - Vector3.up * 1f);
			}
		}
		#endregion
		
		// The group view is unparented before moving, as each member is below.
		LevelDataDependent.LevelData.GroupControls.transform.SetParent(null);
		LevelDataDependent.LevelData.GroupControls.SyncParents();
		
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			if (!WaitingForAnimation && CurrentHeadState != HeadState.Push)
			{
				Skip();
			}
		}
		
		// For each member: it leaves any elevator, is unparented, and dries off above water. It
		// copies this item's speed and linear mode so it moves in step with the view, takes the
		// new pose, and claims the target square. Enemies fighting that member look for a new
		// route.
		for (int i = 0; i < players.Count; i++)
		{
			PlayerCharacter player = players[i];
			player.InElevator = null;
			player.transform.SetParent(null);
			if (targetIsAboveWater)
			{
				player.PersistentData.HalfDrowned = false;
			}
			player.LinearMode = LinearMode;
			player.MovementSpeed = MovementSpeed;
			player.MovementSpeedCoefficient = MovementSpeedCoefficient;
			player.SetTargetPosition(TargetTransform.position);
			player.SetTargetRotation(TargetTransform.rotation);
			player.SmoothingEnabled = true;
			if (!animate)
			{
				player.Skip();
			}
			targetBlock.ClaimBy(player);
			
			for (int j = 0; j < LevelDataDependent.LevelData.Enemies.Count; j++)
			{
				Enemy enemy = LevelDataDependent.LevelData.Enemies[j];
				if (enemy && enemy.FightTarget == player)
				{
					enemy.FindNewRoute();
				}
			}
		}
		
		
		// Fight-mode steps. Example with 3 steps: steps one and two each remove a turn from the
		// stack, since remaining was above 1. Step three does not; remaining reaches 0, fight
		// movement ends, and the turn finishes after one second.
		if (LevelDataDependent.LevelData.FightMode)
		{
			if (!ClipMode && FightMovementEnabled)
			{
				LevelDataDependent.LevelData.KeepPlaying(false);
				FightMovementStepsDone++;
				if (FightMovementStepsRemaining > 1 && FightMovementStepsDone > 0)
				{
					LevelDataDependent.LevelData.RemoveTurnFromStack();
				}
				FightMovementStepsRemaining--;
				if (FightMovementStepsRemaining <= 0)
				{
					ResetArrows();
					FightButtonsEnabled = false;
					FightMovementEnabled = false;
					LevelDataDependent.LevelData.UpdateButtons();
					LevelDataDependent.LevelData.FinishTurn(1f);
				}
				LevelDataDependent.LevelData.CheckFightOrder();
			}
		}
		else if (animate)
		{
			// Outside fights only animated moves advance the music round and round actions;
			// snapped moves do not.
			LevelDataDependent.LevelData.HandleMusicRound();
			LevelDataDependent.LevelData.DoRoundActions();
		}
		CheckCameraEffect();
		if (!animate)
		{
			Skip();
		}

		// An enemy fighting a moved member reroutes when the source square still holds a character
		// whose friendliness toward this item differs from the enemy's. Every enemy counts the
		// move unless ClipMode is on, and rechecks its range.
		for (int i = 0; i < LevelDataDependent.LevelData.Enemies.Count; i++)
		{
			Enemy enemy = LevelDataDependent.LevelData.Enemies[i];
			if (enemy.FightTarget && players.Contains(enemy.FightTarget as PlayerCharacter) && sourceBlock)
			{
				List<Character> blockCharacters = LevelDataDependent.LevelData.GetBlockCharacters(sourceBlock, enemy.FightTarget);
				for (int j = 0; j < blockCharacters.Count; j++)
				{
					Character character = blockCharacters[j];
					if (enemy.IsFriendly(this) != character.IsFriendly(this))
					{
						enemy.FindNewRoute();
						break;
					}
				}
			}
			if (!ClipMode)
			{
				enemy.PersistentData.MoveCounter ++;
			}
			enemy.CheckGameRange();
		}
		DollyZoom.CancelDollyZoom();
		// A tomb push keeps its push head pose; other moves return the head straight.
		if (!ClipMode && !_skipCameraReset)
		{
			ResetCameraPosition(true);
		}
		LevelDataDependent.LevelData.AutoMap();
		StartCoroutine(ToggleRenderersLater());
		MovedInThisLevel = true;
		// Clears any purchase block and fade left from the previous square, then refreshes
		// skyboxes. Snapped moves force the visibility update.
		LevelDataDependent.LevelData.PurchaseBlocked = false;
		LevelDataDependent.LevelData.SetTargetFade(Color.black, 0);
		LevelDataDependent.LevelData.UpdateSkyboxes();
		if (animate)
		{
			LevelDataDependent.LevelData.UpdateLimitedVisibility();
		}
		else
		{
			LevelDataDependent.LevelData.ForcedUpdateLimitedVisibility();
		}
	}
	
	/// <summary>
	/// Returns the block's trap door only when it would drop the active player. It must be open or
	/// moved (a RocketJump counts regardless) and lie on the floor, or on the ceiling when the
	/// player is upside down. With a dragon transport present and an active player, it always
	/// returns null.
	/// </summary>
	private TrapDoor FindTrapDoor(BuildingBlock block)
	{
		if (LevelDataDependent.LevelData.ActivePlayer && LevelDataDependent.LevelData.DragonTransport)
		{
			return null;
		}
		
		TrapDoor trapdoor = block.GetChildOfType<TrapDoor>();
		if (!trapdoor)
		{
			return null;
		}
		if (!trapdoor.IsOpenOrMoved && !(trapdoor is RocketJump))
		{
			return null;
		}
		if (LevelDataDependent.LevelData.ActivePlayer.IsUpsideDown && trapdoor.Type != EnvironmentItem.ItemType.Ceiling)
		{
			return null;
		}
		if (!LevelDataDependent.LevelData.ActivePlayer.IsUpsideDown && trapdoor.Type != EnvironmentItem.ItemType.Floor)
		{
			return null;
		}
		return trapdoor;
	}
	
	/// <summary>
	/// Flips from straight to looking at the floor; any other head state goes back to straight.
	/// </summary>
	public void ToggleHeadDown()
	{
		SwitchHeadState(CurrentHeadState == HeadState.Straight ? HeadState.Floor : HeadState.Straight, true);
	}
	
	/// <summary>
	/// Opens the fight menu outside a fight by setting manual fight mode and enabling the fight
	/// buttons.
	/// </summary>
	public void EnterManualFightMode()
	{
		LevelDataDependent.LevelData.ManualFightMode = true;
		FightButtonsEnabled = true;
		LevelDataDependent.LevelData.UpdateButtons();
	}
	
	/// <summary>
	/// Moves the camera to a preset local pose for headState. Nothing happens, not even the state
	/// change, unless the camera exists and is a direct child of this transform. With animate false
	/// the camera snaps.
	/// </summary>
	public void SwitchHeadState(HeadState headState, bool animate)
	{
		CheckCamera();
		if (CameraSmoothTools)
		{
			if (CameraSmoothTools.transform.parent != transform)
			{
				return;
			}
			switch (headState)
			{
				case HeadState.Floor:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(50, 0, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0f, 1.55f, -1.2f));
					// Leaning fires the tutorial's lean event.
					if (LevelDataDependent.LevelData.Tutorial)
					{
						LevelDataDependent.LevelData.Tutorial.FireEvent("lean");
					}
				break;
				case HeadState.Straight:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(4, 0, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0f, 1.55f, -1.2f));
				break;
				case HeadState.Reach:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(-20, 10, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0f, 1.55f, -1.2f));
				break;
				case HeadState.Impact:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(35, -10, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0, 1.55f, -1.2f));
				break;
				case HeadState.Left:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(4, 5, -5));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(-0.1f, 1.5f, -1.2f));
				break;
				case HeadState.Right:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(4, -5, 5));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0.1f, 1.5f, -1.2f));
				break;
				case HeadState.Push:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(15, 0, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0f, 1.55f, -1.2f));
				break;
				case HeadState.HardHitLeft:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(20, -40, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(-0.5f, 1.3f, -1.2f));
				break;
				case HeadState.HardHitRight:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(20, 40, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0.5f, 1.3f, -1.2f));
				break;
				case HeadState.HardHitBack:
					CameraSmoothTools.SetTargetLocalRotation(Quaternion.Euler(20, 0, 0));
					CameraSmoothTools.SetTargetLocalPosition(new Vector3(0f, 1.55f, -1.4f));
				break;
			}
			// Recorded only after a pose was applied, so CurrentHeadState matches the camera.
			CurrentHeadState = headState;
			if (!animate)
			{
				CameraSmoothTools.Skip();
			}
		}
	}
	
	/// <summary>
	/// Restores the user movement speed and the normal camera speed coefficients, which pushes and
	/// StartEffect change, then returns the head straight.
	/// </summary>
	public void ResetCameraPosition(bool animate)
	{
		if (CameraSmoothTools == null)
		{
			return;
		}
		UpdateUserMovementSpeed();
		CameraSmoothTools.MovementSpeedCoefficient = 1;
		CameraSmoothTools.RotationSpeedCoefficient = 1;
		SwitchHeadState(HeadState.Straight, animate);
	}
	
	
	/// <summary>
	/// Per-frame input and movement driver. Modal UI takes input first and may end the frame early:
	/// video skip, message box, map text input, and later any overlay or configurator, which also
	/// clears held arrows. Movement input follows, then the arrival check, then mouse drags, and
	/// finally the base smoothing update.
	/// </summary>
	public override void ManualUpdate()
	{
		CheckDependencies();
		CheckCamera();
		
		if (LevelDataDependent.LevelData == null)
		{
			return;
		}
		
		// While a video plays, Cancel only hides it and ends the frame.
		if (LevelDataDependent.LevelData.VideoSkipButton.gameObject.activeInHierarchy)
		{
			if (CancelPressed())
			{
				LevelDataDependent.LevelData.HideVideo();
				return;
			}
		}
		
		// An open message box takes all input. Submit answers Yes or OK, Cancel answers No or OK,
		// and the frame ends either way.
		if (LevelDataDependent.LevelData.ActiveMessageBox)
		{
			if (SubmitPressed())
			{
				if (LevelDataDependent.LevelData.ActiveMessageBox.Buttons == MessageBoxButtons.YesNo)
				{
					LevelDataDependent.LevelData.ActiveMessageBox.Result = DialogResult.Yes;
					LevelDataDependent.LevelData.ActiveMessageBox.Close();
				}
				else if (LevelDataDependent.LevelData.ActiveMessageBox.Buttons == MessageBoxButtons.OK)
				{
					LevelDataDependent.LevelData.ActiveMessageBox.Result = DialogResult.OK;
					LevelDataDependent.LevelData.ActiveMessageBox.Close();
				}
			}
			else if (CancelPressed())
			{
				if (LevelDataDependent.LevelData.ActiveMessageBox.Buttons == MessageBoxButtons.YesNo)
				{
					LevelDataDependent.LevelData.ActiveMessageBox.Result = DialogResult.No;
					LevelDataDependent.LevelData.ActiveMessageBox.Close();
				}
				else if (LevelDataDependent.LevelData.ActiveMessageBox.Buttons == MessageBoxButtons.OK)
				{
					LevelDataDependent.LevelData.ActiveMessageBox.Result = DialogResult.OK;
					LevelDataDependent.LevelData.ActiveMessageBox.Close();
				}
			}
			return;
		}
		
		// Typing into the map input field must not trigger shortcuts.
		if (LevelDataDependent.LevelData.MapShown && LevelDataDependent.LevelData.Map.MapInput.gameObject.activeSelf)
		{
			return;
		}
		HandleDebugKeys();
		if (!LevelDataDependent.LevelData.OverlayShown)
		{
			// Regroup: everyone on the active player's square takes the active player's group
			// number, then ShakeGroupsDown is applied.
			if (RegroupSquareMembersPressed())
			{
				List<PlayerCharacter> splittedMembers = LevelDataDependent.LevelData.GetBlockMembers(LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.ActivePlayer.GetRealPosition()), LevelDataDependent.LevelData.ActivePlayer);
				for (int i = 0; i < splittedMembers.Count; i++)
				{
					PlayerCharacter member = splittedMembers[i];
					member.PersistentData.GroupNumber = LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber;
				}
				LevelDataDependent.LevelData.ShakeGroupsDown();
			}
			if (SplitGroupModifierPressed())
			{
				// One group change per press. After a change, the rest of ManualUpdate is skipped
				// while the modifier is held, until all four turn and strafe keys are released.
				if (_groupKeyPressed)
				{
					if (!RightStrafePressed() && !RightTurnPressed() && !LeftStrafePressed() && !LeftTurnPressed())
					{
						_groupKeyPressed = false;
					}
					return;
				}
				
				// Finds the active player's index among the available groups; the index stays 0 if
				// the group is absent.
				List<int> availableGroups = LevelDataDependent.LevelData.GetAvailableGroups(LevelDataDependent.LevelData.ActivePlayer, false);
				int activeGroupNumber = 0;
				for (int i = 0; i < availableGroups.Count; i++)
				{
					int group = availableGroups[i];
					if (group == LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber)
					{
						activeGroupNumber = i;
						break;
					}
				}
				
				// Moves the active player one group along the list, clamped at both ends. Example:
				// with groups [0, 2, 5] and the player in 2 (index 1), right picks 5 and left
				// picks 0; at 5, right stays at 5.
				if (RightStrafePressed() || RightTurnPressed())
				{
					_groupKeyPressed = true;
					LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber = availableGroups[Mathf.Min(availableGroups.Count - 1, activeGroupNumber + 1)];
					LevelDataDependent.LevelData.UpdateHUD(false);
				}
				else if (LeftStrafePressed() || LeftTurnPressed())
				{
					_groupKeyPressed = true;
					LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber = availableGroups[Mathf.Max(0, activeGroupNumber - 1)];
					LevelDataDependent.LevelData.UpdateHUD(false);
				}
			}
		}

		if (!LevelDataDependent.LevelData.ConfiguratorCanvas && !LevelDataDependent.LevelData.MainMenuCanvas)
		{
			//Inventory movements are available even when game menu is not shown.
			if (!LevelDataDependent.LevelData.OverlayShown || LevelDataDependent.LevelData.InventoryShown)
			{
				if (InventoryPressed())
				{
					// Inventory and characteristics open only outside fights or in manual fight
					// mode. If the inventory is closed, the HUD is clicked to open it and the view
					// is corrected at the end of the frame.
					if (!LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode)
					{
						if (!LevelDataDependent.LevelData.InventoryShown)
						{
							LevelDataDependent.LevelData.ActivePlayer.Hud.SingleClick();
							StartCoroutine(CleanupInventoryNextFrame(true));
						}
						LevelDataDependent.LevelData.Inventory.HideCharacteristics();
						LevelDataDependent.LevelData.Inventory.UpdateInventory();
					}
				}
				if (CharacteristicsPressed())
				{
					if (!LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode)
					{
						if (!LevelDataDependent.LevelData.InventoryShown)
						{
							LevelDataDependent.LevelData.ActivePlayer.Hud.SingleClick();
							StartCoroutine(CleanupInventoryNextFrame(false));
						}
						LevelDataDependent.LevelData.Inventory.ShowCharacteristics();
					}
				}
			}
			if (!LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode)
			{
				if (NextCharacterPressed())
				{
					LevelDataDependent.LevelData.NextCharacter();
				}
				if (PreviousCharacterPressed())
				{
					LevelDataDependent.LevelData.PreviousCharacter();
				}
			}
		}

		if (LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode)
		{
			
			// Fight buttons count down from the highest order among visible bottom-right buttons:
			// button N clicks order max - (N - 1). Example: with max order 5, button 3 selects
			// order 3.
			if (FightButton1Pressed() || FightButton2Pressed() || FightButton3Pressed() || FightButton4Pressed() || FightButton5Pressed() || FightButton6Pressed())
			{
				int maxFightButtonOrder = 0;
				for (int i = 0; i < LevelDataDependent.LevelData.Buttons.Count; i++)
				{
					ResizeAndAlignButton button = LevelDataDependent.LevelData.Buttons[i];
					if (!button || !button.Button)
					{
						continue;
					}
					if (button.Alignment != ResizeAndAlignButton.ButtonAlignment.BottomRight || !button.Visible)
					{
						continue;
					}
					if (button.Order > maxFightButtonOrder)
					{
						maxFightButtonOrder = button.Order;
					}
				}
				if (FightButton1Pressed())
				{
					ResizeAndAlignButton button = LevelDataDependent.LevelData.GetButtonByOrder(maxFightButtonOrder, ResizeAndAlignButton.ButtonAlignment.BottomRight, true);
					if (button)
					{
						LevelDataDependent.LevelData.ButtonHighlight.SelectButton(maxFightButtonOrder, ResizeAndAlignButton.ButtonAlignment.BottomRight);
						LevelDataDependent.LevelData.ButtonHighlight.ClickButton(button);
					}
				}
				else if (FightButton2Pressed())
				{
					ResizeAndAlignButton button = LevelDataDependent.LevelData.GetButtonByOrder(maxFightButtonOrder - 1, ResizeAndAlignButton.ButtonAlignment.BottomRight, true);
					if (button)
					{
						LevelDataDependent.LevelData.ButtonHighlight.SelectButton(maxFightButtonOrder - 1, ResizeAndAlignButton.ButtonAlignment.BottomRight);
						LevelDataDependent.LevelData.ButtonHighlight.ClickButton(button);
					}
				}
				else if (FightButton3Pressed())
				{
					ResizeAndAlignButton button = LevelDataDependent.LevelData.GetButtonByOrder(maxFightButtonOrder - 2, ResizeAndAlignButton.ButtonAlignment.BottomRight, true);
					if (button)
					{
						LevelDataDependent.LevelData.ButtonHighlight.SelectButton(maxFightButtonOrder - 2, ResizeAndAlignButton.ButtonAlignment.BottomRight);
						LevelDataDependent.LevelData.ButtonHighlight.ClickButton(button);
					}
				}
				else if (FightButton4Pressed())
				{
					ResizeAndAlignButton button = LevelDataDependent.LevelData.GetButtonByOrder(maxFightButtonOrder - 3, ResizeAndAlignButton.ButtonAlignment.BottomRight, true);
					if (button)
					{
						LevelDataDependent.LevelData.ButtonHighlight.SelectButton(maxFightButtonOrder - 3, ResizeAndAlignButton.ButtonAlignment.BottomRight);
						LevelDataDependent.LevelData.ButtonHighlight.ClickButton(button);
					}
				}
				else if (FightButton5Pressed())
				{
					ResizeAndAlignButton button = LevelDataDependent.LevelData.GetButtonByOrder(maxFightButtonOrder - 4, ResizeAndAlignButton.ButtonAlignment.BottomRight, true);
					if (button)
					{
						LevelDataDependent.LevelData.ButtonHighlight.SelectButton(maxFightButtonOrder - 4, ResizeAndAlignButton.ButtonAlignment.BottomRight);
						LevelDataDependent.LevelData.ButtonHighlight.ClickButton(button);
					}
				}
				else if (FightButton6Pressed())
				{
					ResizeAndAlignButton button = LevelDataDependent.LevelData.GetButtonByOrder(maxFightButtonOrder - 5, ResizeAndAlignButton.ButtonAlignment.BottomRight, true);
					if (button)
					{
						LevelDataDependent.LevelData.ButtonHighlight.SelectButton(maxFightButtonOrder - 5, ResizeAndAlignButton.ButtonAlignment.BottomRight);
						LevelDataDependent.LevelData.ButtonHighlight.ClickButton(button);
					}
				}
			}
		}
		if (PassEntireRoundPressed())
		{
			// Passing the round only works in an automatic fight, with no overlay, when a player
			// character is the current fighter.
			if (LevelDataDependent.LevelData.FightMode && !LevelDataDependent.LevelData.ManualFightMode && !LevelDataDependent.LevelData.OverlayShown && LevelDataDependent.LevelData.GetCurrentFighter() is PlayerCharacter)
			{
				LevelDataDependent.LevelData.PassAllPlayers();
			}
		}

		if (CancelPressed())
		{
			// Cancel is ignored while the configurator name field has focus.
			if (!LevelDataDependent.LevelData.ConfiguratorCanvas || !LevelDataDependent.LevelData.ConfiguratorCanvas.NameInput || !LevelDataDependent.LevelData.ConfiguratorCanvas.NameInput.isFocused)
			{
				// Hides the button highlight unless any choosing or confirming flag is set.
				if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf
					&& !LevelDataDependent.LevelData.ChoosingHand
					&& !LevelDataDependent.LevelData.ChoosingElement && !LevelDataDependent.LevelData.ChoosingAttack && !LevelDataDependent.LevelData.ChoosingAttackLevel
					&& !LevelDataDependent.LevelData.AllowOtherHand
					&& !LevelDataDependent.LevelData.ConfirmingKeepPlayingAll
					&& !LevelDataDependent.LevelData.ConfirmingPassAllTurns)
				{
					LevelDataDependent.LevelData.ButtonHighlight.gameObject.SetActive(false);
				}
				// Cancel closes overlays when the close button is usable, or the main menu after
				// refreshing dependencies. Otherwise it runs the background-entry path once, then
				// marks the pointer as over the HUD again.
				if ((LevelDataDependent.LevelData.OverlayShown || (LevelDataDependent.LevelData.ConfiguratorCanvas && LevelDataDependent.LevelData.ConfiguratorCanvas.gameObject.activeSelf)) && LevelDataDependent.LevelData.CloseButton.interactable)
				{
					LevelDataDependent.LevelData.CloseAll();
				}
				else if (LevelDataDependent.LevelData.MainMenuCanvas && LevelDataDependent.LevelData.MainMenuCanvas.gameObject.activeSelf)
				{
					CheckDependencies();
					LevelDataDependent.LevelData.CheckDependencies();
					LevelDataDependent.LevelData.CloseAll();
				}
				else
				{
					ChangeMouseInBackground(true);
					ChangeMouseInBackground(false);
				}
			}
		}
		// Submit goes to the configurator and to the dialogue independently.
		if (SubmitPressed())
		{
			if (LevelDataDependent.LevelData.ConfiguratorCanvas && LevelDataDependent.LevelData.ConfiguratorCanvas.gameObject.activeSelf)
			{
				LevelDataDependent.LevelData.ConfiguratorCanvas.Submit();
			}
			if (LevelDataDependent.LevelData.DialogueShown)
			{
				LevelDataDependent.LevelData.DialogueCanvas.SkipQuote();
			}
		}
		
		
		// Arrows scroll the map. Zoom scales with unscaled frame time, at 15 per second of real
		// time regardless of time scale.
		if (LevelDataDependent.LevelData.MapShown)
		{
			if (LeftTurnPressed() || LeftStrafePressed())
			{
				LevelDataDependent.LevelData.Map.ScrollLeft();
			}
			if (RightStrafePressed() || RightTurnPressed())
			{
				LevelDataDependent.LevelData.Map.ScrollRight();
			}
			if (ForwardPressed())
			{
				LevelDataDependent.LevelData.Map.ScrollUp();
			}
			if (BackwardPressed())
			{
				LevelDataDependent.LevelData.Map.ScrollDown();
			}
			if (ZoomInPressed())
			{
				LevelDataDependent.LevelData.Map.Zoom(Time.unscaledDeltaTime * 15);
			}
			if (ZoomOutPressed())
			{
				LevelDataDependent.LevelData.Map.Zoom(-Time.unscaledDeltaTime * 15);
			}
		}
		
		// Library keys act once per press: after any page or book action, all four keys must be
		// released before the next one counts.
		if (LevelDataDependent.LevelData.LibraryShown)
		{
			if (!_libraryKeyLocked)
			{
				if (PreviousPagePressed())
				{
					_libraryKeyLocked = true;
					LevelDataDependent.LevelData.Library.TurnPage(false);
				}
				if (NextPagePressed())
				{
					_libraryKeyLocked = true;
					LevelDataDependent.LevelData.Library.TurnPage(true);
				}
				if (PreviousBookPressed())
				{
					_libraryKeyLocked = true;
					LevelDataDependent.LevelData.Library.HighlightEnabled = true;
					LevelDataDependent.LevelData.Library.PreviousBook();
				}
				if (NextBookPressed())
				{
					_libraryKeyLocked = true;
					LevelDataDependent.LevelData.Library.HighlightEnabled = true;
					LevelDataDependent.LevelData.Library.NextBook();
				}
			}
			else
			{
				if (!PreviousPagePressed() && !NextPagePressed() && !PreviousBookPressed() && !NextBookPressed())
				{
					_libraryKeyLocked = false;
				}
			}
		}
		// Any overlay or the configurator blocks world movement and drops held arrow flags.
		if (LevelDataDependent.LevelData.OverlayShown || LevelDataDependent.LevelData.ConfiguratorCanvas)
		{
			ResetArrows();
			return;
		}
		// In Skip mode, releasing every direction and the mouse button clears the remaining lock,
		// so the next move can start immediately.
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			if (!BackwardPressed() && !ForwardPressed() && !LeftStrafePressed() && !RightStrafePressed() && !LeftTurnPressed() && !RightTurnPressed() && !Input.GetMouseButton(0))
			{
				_remainingMovementLock = 0;
			}
		}
		// Counts down, in seconds, the post-arrival delay set by the arrival check further down.
		if (MovementLocked && _willReleaseMovement)
		{
			_remainingMovementLock -= Time.deltaTime;
			if (_remainingMovementLock <= 0)
			{
				MovementLocked = false;
				_willReleaseMovement = false;
			}
		}
		// With no active player, the primary player is activated if any players exist, enemy
		// ranges and the automap refresh, and the game-over state is reverted.
		if (LevelDataDependent.LevelData.ActivePlayer == null)
		{
			if (LevelDataDependent.LevelData.Players.Count > 0)
			{
				LevelDataDependent.LevelData.ActivatePrimaryPlayer();
				
				for (int i = 0; i < LevelDataDependent.LevelData.Enemies.Count; i++)
				{
					Enemy enemy = LevelDataDependent.LevelData.Enemies[i];
					enemy.CheckGameRange();
				}
				LevelDataDependent.LevelData.AutoMap();
			}
			LevelDataDependent.LevelData.UpdateHUD(false);
			LevelDataDependent.LevelData.RevertGameOver();
			LevelDataDependent.LevelData.UpdateLimitedVisibility();
		}

		#region Discreet movements
		// Two-finger gesture whose origin is the midpoint at first contact. A vertical drag past
		// GlobalDragThreshold sets the head straight or to the floor, once per gesture. A
		// horizontal drag strafes and may repeat, paced by the movement lock. Lifting a finger
		// resets the gesture.
		if (Input.touchCount == 2)
		{
			if (!_doubleTouchFinished)
			{
				Vector2 twoFingers = (Input.GetTouch(0).position + Input.GetTouch(1).position) / 2;
				if (!_doubleTouchDragging)
				{
					_doubleTouchEnterPosition = twoFingers;
					_doubleTouchDragging = true;
				}
				else if (twoFingers.y - _doubleTouchEnterPosition.y >= global::LevelData.GlobalDragThreshold)
				{
					_doubleTouchEnterPosition = twoFingers;
					_doubleTouchFinished = true;
					if (LevelDataDependent.LevelData.UserSettings.InvertVertical)
					{
						SwitchHeadState(HeadState.Floor, true);
					}
					else
					{
						SwitchHeadState(HeadState.Straight, true);
					}
				}
				else if (_doubleTouchEnterPosition.y - twoFingers.y >= global::LevelData.GlobalDragThreshold)
				{
					_doubleTouchEnterPosition = twoFingers;
					_doubleTouchFinished = true;
					if (LevelDataDependent.LevelData.UserSettings.InvertVertical)
					{
						SwitchHeadState(HeadState.Straight, true);
					}
					else
					{
						SwitchHeadState(HeadState.Floor, true);
					}
				}
				else if (twoFingers.x - _doubleTouchEnterPosition.x >= global::LevelData.GlobalDragThreshold)
				{
					if (LevelDataDependent.LevelData.UserSettings.InvertHorizontal)
					{
						StrafeLeft(false);
					}
					else
					{
						StrafeRight(false);
					}
				}
				else if (_doubleTouchEnterPosition.x - twoFingers.x >= global::LevelData.GlobalDragThreshold)
				{
					if (LevelDataDependent.LevelData.UserSettings.InvertHorizontal)
					{
						StrafeRight(false);
					}
					else
					{
						StrafeLeft(false);
					}
				}
			}
		}
		else
		{
			_doubleTouchDragging = false;
			_doubleTouchFinished = false;
		}
		#endregion
		
		// Held keys and repeat flags call the moves every frame, and the movement lock inside each
		// action limits them to one per step. Turns and strafes by key are ignored while the
		// split-group modifier is held, but a repeat flag still fires them.
		if (LeftTurnPressed() && !SplitGroupModifierPressed() || _turningLeft)
		{
			TurnLeft(false);
		}
		
		if (RightTurnPressed() && !SplitGroupModifierPressed() || _turningRight)
		{
			TurnRight(false);
		}
		
		if (ForwardPressed() || _goingForward)
		{
			GoForward(false);
		}
		
		if (BackwardPressed() || _goingBack)
		{
			GoBack(false);
		}
		
		if (LeftStrafePressed() && !SplitGroupModifierPressed() || _strafingLeft)
		{
			StrafeLeft(false);
		}
		
		if (RightStrafePressed() && !SplitGroupModifierPressed() || _strafingRight)
		{
			StrafeRight(false);
		}
		
		if (ToggleHeadPressed())
		{
			ToggleHeadDown();
		}
		
		// Scrolling up leans toward the floor; scrolling down looks straight.
		if (LeanPressed() || (Mathf.RoundToInt(Input.mouseScrollDelta.y) > 0))
		{
			SwitchHeadState(HeadState.Floor, true);
		}

		if (StraightPressed() || (Mathf.RoundToInt(Input.mouseScrollDelta.y) < 0))
		{
			SwitchHeadState(HeadState.Straight, true);
		}

		if (!LevelDataDependent.LevelData.OverlayShown)
		{
			if (MapPressed())
			{
				LevelDataDependent.LevelData.ShowMap();
			}
			if (BookPressed())
			{
				LevelDataDependent.LevelData.Library.HighlightEnabled = true;
				LevelDataDependent.LevelData.ShowLibrary();
			}
			if (SleepPressed())
			{
				if (!LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode)
				{
					LevelDataDependent.LevelData.Sleep();
				}
			}
		}

		if (FightMenuPressed())
		{
			// Enters manual fight mode if not fighting and the active player is alive, then shows
			// the button highlight. Locking highlight actions stops the same press from also
			// confirming.
			if (!LevelDataDependent.LevelData.FightMode && !LevelDataDependent.LevelData.ManualFightMode && LevelDataDependent.LevelData.ActivePlayer.GetHealth() > 0)
			{
				LevelDataDependent.LevelData.GroupControls.EnterManualFightMode();
			}
			if (!LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
			{
				if (LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode)
				{
					LevelDataDependent.LevelData.ButtonHighlight.gameObject.SetActive(true);
					_highlightActionLocked = true;
				}
			}
		}
		// Highlight navigation and confirm act once per press; the lock clears when next, previous
		// and submit are all released.
		if (!_highlightActionLocked && NextHighlightPressed())
		{
			LevelDataDependent.LevelData.ButtonHighlight.Next();
			_highlightActionLocked = true;
		}
		if (!_highlightActionLocked && PreviousHighlightPressed())
		{
			LevelDataDependent.LevelData.ButtonHighlight.Previous();
			_highlightActionLocked = true;
		}
		if (!_highlightActionLocked && SubmitPressed() && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			LevelDataDependent.LevelData.ButtonHighlight.Confirm();
			_highlightActionLocked = true;
		}
		if (!_highlightActionLocked && FightButtonSubmenuPressed() && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			LevelDataDependent.LevelData.ButtonHighlight.LongPress();
			_highlightActionLocked = true;
		}
		if (_highlightActionLocked && !NextHighlightPressed() && !PreviousHighlightPressed() && !SubmitPressed())
		{
			_highlightActionLocked = false;
		}
		
		if (PauseOrResumePressed())
		{
			LevelDataDependent.LevelData.PauseOrResumeMusic();
		}
		if (RepeatPreviousTurnPressed() && LevelDataDependent.LevelData.ActivePlayer)
		{
			LevelDataDependent.LevelData.ActivePlayer.RepeatPreviousTurn();
		}

		if (QuickSavePressed())
		{
			GlobalData.Instance.QuickSave(false);
		}
		if (QuickLoadPressed())
		{
			GlobalData.Instance.QuickLoad();
		}

		// Arrival check: locked, not yet scheduled for release, and within 0.05 units and 2
		// degrees of the target. A pending bounce retargets and keeps the lock, so the check fires
		// again on the return; only then does the final branch schedule the release.
		if (MovementLocked && !_willReleaseMovement && Vector3.Distance(transform.position, TargetTransform.position) < 0.05f && Quaternion.Angle(transform.rotation, TargetTransform.rotation) < 2)
		{
			List<PlayerCharacter> players = LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup());
			BuildingBlock targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
			if (_pullBackMode)
			{
				_pullBackMode = false;
				SetTargetPosition(_pullBackPosition);
				// A queued merchant or dialogue opens as the group bounces back.
				if (_scheduledClickableItem)
				{
					_scheduledClickableItem.OnItemClicked();
					_scheduledClickableItem = null;
				}
			}
			else if (_pullBackRotationMode)
			{
				_pullBackRotationMode = false;
				SetTargetRotation(_pullBackRotation);
			}
			else if (!WaitingForAnimation)
			{
				UpdateUserMovementSpeed();
				MovementSpeedCoefficient = 1;
				LinearMode = false;
				// A trap door that would drop the group disables input until it stops falling and
				// this item is stable.
				if (_changingBlock && targetBlock)
				{
					TrapDoor trapdoor = FindTrapDoor(targetBlock);
					if (trapdoor)
					{
						DisableUserInput = true;
						StartCoroutine(ReleaseInputLater(trapdoor));
					}
				}
				if (!DisableUserInput)
				{
					if (_changingBlock && targetBlock)
					{
						// Stepping onto a teleport with a target or an active exit disables input
						// until the teleport finishes. Elevators and wall or wall-item teleports
						// are excluded, and the teleport must lie within 2 units vertically.
						Teleport targetTeleport = targetBlock.GetChildOfType<Teleport>();
						if (targetTeleport && !targetTeleport.TeleportInProgress)
						{
							if (targetTeleport.Target != null || targetTeleport.ExitData.IsActive())
							{
								if (!(targetTeleport is Elevator) && targetTeleport.Type != EnvironmentItem.ItemType.Wall && targetTeleport.Type != EnvironmentItem.ItemType.ItemOnWall)
								{
									if (Mathf.Abs(targetTeleport.transform.position.y - transform.position.y) < 2)
									{
										DisableUserInput = true;
										StartCoroutine(ReleaseInputLater(targetTeleport));
									}
								}
							}
						}
					}
				}
				// Release delay after arrival: Fast 0.1 s, Skip 0.3 s, otherwise the lock lifts on
				// the next frame.
				_willReleaseMovement = true;
				switch (LevelDataDependent.LevelData.UserSettings.Movement)
				{
					case SettingsCanvas.UserSettings.MovementSpeed.Fast:
						_remainingMovementLock = 0.1f;
						break;
					case SettingsCanvas.UserSettings.MovementSpeed.Skip:
						_remainingMovementLock = 0.3f;
						break;
					default:
						_remainingMovementLock = 0;
						break;
				}
				_changingBlock = false;
				LevelDataDependent.LevelData.UpdateHUD(false);
				LevelDataDependent.LevelData.UpdateStepSensitiveItems();
			}
			// All three branches snap members to their targets and move their square claims to the
			// square under the group.
			for (int i = 0; i < players.Count; i++)
			{
				PlayerCharacter player = players[i];
				if (player)
				{
					player.Skip();
					player.UnclaimAllBlocks();
					if (targetBlock)
					{
						targetBlock.ClaimBy(player);
					}
				}
			}
		}

		#region Dragger input
		// Mouse y is flipped to a top-left origin to match _movementRect.
		Vector2 screenPoint = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
		// Single-pointer drags only. A press starts a drag unless over the HUD. While held, moving
		// more than an eighth of the screen height turns (horizontal is checked first) or steps;
		// at 1080 px the threshold is 135 px. The drag keeps firing while held, paced by the
		// movement lock.
		if (_movementRect.Contains(screenPoint) && Input.touchCount <= 1)
		{
			if (Input.GetMouseButtonDown(0) && !IsMouseOverHUD())
			{
				_movementDragOrigin = screenPoint;
				_movementDragActive = true;
			}
			else if (Input.GetMouseButton(0) && _movementDragActive)
			{
				if (_movementDragOrigin.x - screenPoint.x > Screen.height / 8)
				{
					if (LevelDataDependent.LevelData.UserSettings.InvertHorizontal)
					{
						TurnRight(false);
					}
					else
					{
						TurnLeft(false);
					}
				}
				else if (_movementDragOrigin.x - screenPoint.x < -Screen.height / 8)
				{
					if (LevelDataDependent.LevelData.UserSettings.InvertHorizontal)
					{
						TurnLeft(false);
					}
					else
					{
						TurnRight(false);
					}
				}
				else if (_movementDragOrigin.y - screenPoint.y > Screen.height / 8)
				{
					if (LevelDataDependent.LevelData.UserSettings.InvertVertical)
					{
						GoBack(false);
					}
					else
					{
						GoForward(false);
					}
				}
				else if (_movementDragOrigin.y - screenPoint.y < -Screen.height / 8)
				{
					if (LevelDataDependent.LevelData.UserSettings.InvertVertical)
					{
						GoForward(false);
					}
					else
					{
						GoBack(false);
					}
				}
			}
			else if (Input.GetMouseButtonUp(0))
			{
				_movementDragActive = false;
			}
		}
		#endregion

		// TryingToMove stays set while any key is held or a drag is active.
		if (!Input.anyKey && !_movementDragActive)
		{
			TryingToMove = false;
		}
		
		if (transform == null)
		{
			return;
		}

		base.ManualUpdate();
	}
	
	/// <summary>
	/// Runs at the end of the frame after the HUD click that opened the inventory. Only the last
	/// call decides the final view: from the inventory key characteristics end hidden; from the
	/// characteristics key they end shown.
	/// </summary>
	private IEnumerator CleanupInventoryNextFrame(bool showCharacteristics)
	{
		yield return new WaitForEndOfFrame();
		if (showCharacteristics)
		{
			LevelDataDependent.LevelData.Inventory.ShowCharacteristics();
			LevelDataDependent.LevelData.Inventory.HideCharacteristics();
			LevelDataDependent.LevelData.Inventory.UpdateInventory();
		}
		else
		{
			LevelDataDependent.LevelData.Inventory.UpdateInventory();
			LevelDataDependent.LevelData.Inventory.HideCharacteristics();
			LevelDataDependent.LevelData.Inventory.ShowCharacteristics();
		}
	}
	
	/// <summary>
	/// Cheat keys, available only in development builds or the editor, and not in the configurator
	/// or main menu.
	/// </summary>
	private void HandleDebugKeys()
	{
		if (!Debug.isDebugBuild && !Application.isEditor)
		{
			return;
		}
		if (LevelDataDependent.LevelData.ConfiguratorCanvas || LevelDataDependent.LevelData.MainMenuCanvas)
		{
			return;
		}
		if (Input.GetKeyDown(KeyCode.G))
		{
			LevelDataDependent.LevelData.ToggleGui();
		}
		// K kills every enemy except villagers through their normal death check.
		if (Input.GetKeyDown(KeyCode.K))
		{
			for (int i = 0; i < LevelDataDependent.LevelData.Enemies.Count; i++)
			{
				Enemy enemy = LevelDataDependent.LevelData.Enemies[i];
				if (enemy is Villager)
					continue;
					
				enemy.PersistentData.Hurt = true;
				enemy.PersistentData.Health = 0;
				enemy.CheckDeath();
			}
		}
		if (Input.GetKeyDown(KeyCode.L))
		{
			LevelDataDependent.LevelData.LearnAllSpells();
		}
		if (Input.GetKeyDown(KeyCode.U))
		{
			for (int i = 0; i < LevelDataDependent.LevelData.Players.Count; i++)
			{
				PlayerCharacter player = LevelDataDependent.LevelData.Players[i];
				LevelDataDependent.LevelData.UpgradePlayer(player);
			}
		}
		if (Input.GetKeyDown(KeyCode.H))
		{
			for (int i = 0; i < LevelDataDependent.LevelData.Players.Count; i++)
			{
				PlayerCharacter player = LevelDataDependent.LevelData.Players[i];
				player.PersistentData.Health = player.GetMaxHealth();
				player.PersistentData.Energy = player.GetMaxEnergy();
				player.PersistentData.Satiation = player.GetMaxSatiation();
			}
		}
		// M unlocks the world map, replaces the available level list with a fixed list, and marks
		// every block mapped and visited.
		if (Input.GetKeyDown(KeyCode.M))
		{
			LevelDataDependent.LevelData.WorldMapUnlocked = true;
			GlobalData.Instance.AvailableLevels.Clear();
			GlobalData.Instance.AvailableLevels.Add("Crypt");
			GlobalData.Instance.AvailableLevels.Add("Town");
			GlobalData.Instance.AvailableLevels.Add("Swamp");
			GlobalData.Instance.AvailableLevels.Add("Sea");
			GlobalData.Instance.AvailableLevels.Add("Wood");
			GlobalData.Instance.AvailableLevels.Add("Ship1");
			GlobalData.Instance.AvailableLevels.Add("Temple");
			GlobalData.Instance.AvailableLevels.Add("Dragon");
			GlobalData.Instance.AvailableLevels.Add("Fish");
			GlobalData.Instance.AvailableLevels.Add("Bones");
			GlobalData.Instance.AvailableLevels.Add("DarkWood");
			GlobalData.Instance.AvailableLevels.Add("Village");
			GlobalData.Instance.AvailableLevels.Add("Mountains");
			GlobalData.Instance.AvailableLevels.Add("Skeldal");
			GlobalData.Instance.AvailableLevels.Add("Storm");
			GlobalData.Instance.AvailableLevels.Add("IceWalls");
			for (int i = 0; i < LevelDataDependent.LevelData.BuildingBlocks.Count; i++)
			{
				BuildingBlock BuildingBlock = LevelDataDependent.LevelData.BuildingBlocks[i];
				BuildingBlock.PersistentData.Mapped = true;
				BuildingBlock.PersistentData.Visited = true;
			}
		}
	}
	
	/// <summary>
	/// Waits frame by frame until the trap door has stopped falling, the teleport has finished, and
	/// this item is stable. It then re-enables input on the level's GroupControls.
	/// </summary>
	private IEnumerator ReleaseInputLater(EnvironmentItem environmentItem)
	{
		TrapDoor trapdoor = environmentItem as TrapDoor;
		Teleport teleport = environmentItem as Teleport;
		while ((trapdoor && trapdoor.Falling) || (teleport && teleport.TeleportInProgress) || !IsStable())
		{
			yield return new WaitForEndOfFrame();
		}
		LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;
	}

	/// <summary>
	/// With repeat true only the held flag is set and nothing moves now. ManualUpdate then calls
	/// with repeat false every frame until CancelForward clears the flag. The five siblings below
	/// follow the same pattern.
	/// </summary>
	public void GoForward(bool repeat)
	{
		if (repeat)
		{
			_goingForward = true;
		}
		if (DisableUserInput || MovementLocked || repeat)
		{
			return;
		}
		MoveBy(Vector3.forward);
	}
	
	public void GoBack(bool repeat)
	{
		if (repeat)
		{
			_goingBack = true;
		}
		if (DisableUserInput || MovementLocked || repeat)
		{
			return;
		}
		MoveBy(Vector3.back);
	}
	
	/// <summary>
	/// Strafing also needs the dragon transport's consent when there is one.
	/// </summary>
	public void StrafeLeft(bool repeat)
	{
		if (repeat)
		{
			_strafingLeft = true;
		}
		if (DisableUserInput || MovementLocked || repeat)
		{
			return;
		}
		if (LevelDataDependent.LevelData.DragonTransport && !LevelDataDependent.LevelData.DragonTransport.CanStrafe(false))
		{
			return;
		}
		MoveBy(Vector3.left);
	}
	
	public void StrafeRight(bool repeat)
	{
		if (repeat)
		{
			_strafingRight = true;
		}
		if (DisableUserInput || MovementLocked || repeat)
		{
			return;
		}
		if (LevelDataDependent.LevelData.DragonTransport && !LevelDataDependent.LevelData.DragonTransport.CanStrafe(true))
		{
			return;
		}
		MoveBy(Vector3.right);
	}
	
	public void TurnLeft(bool repeat)
	{
		if (repeat)
		{
			_turningLeft = true;
		}
		if (DisableUserInput || MovementLocked || repeat)
		{
			return;
		}
		RotateBy(-90);
	}
	
	public void TurnRight(bool repeat)
	{
		if (repeat)
		{
			_turningRight = true;
		}
		if (DisableUserInput || MovementLocked || repeat)
		{
			return;
		}
		RotateBy(90);
	}

	/// <summary>
	/// Clears the held flag. In Skip mode it also drops the remaining lock, so a new press moves at
	/// once. The five siblings below do the same for their directions.
	/// </summary>
	public void CancelForward()
	{
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			_remainingMovementLock = 0;
		}
		_goingForward = false;
	}

	public void CancelBack()
	{
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			_remainingMovementLock = 0;
		}
		_goingBack = false;
	}
	
	public void CancelLeftStrafe()
	{
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			_remainingMovementLock = 0;
		}
		_strafingLeft = false;
	}

	public void CancelRightStrafe()
	{
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			_remainingMovementLock = 0;
		}
		_strafingRight = false;
	}

	public void CancelLeftTurn()
	{
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			_remainingMovementLock = 0;
		}
		_turningLeft = false;
	}

	public void CancelRightTurn()
	{
		if (LevelDataDependent.LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip)
		{
			_remainingMovementLock = 0;
		}
		_turningRight = false;
	}
	
	/// <summary>
	/// Looks up and caches the camera components when any is missing. The post-process list is
	/// rebuilt only when the camera itself had to be found.
	/// </summary>
	public void CheckCamera()
	{
		if (CameraSmoothTools == null || FovAnimator == null || DollyZoom == null || PerspectiveCamera == null)
		{
			if (PerspectiveCamera == null)
			{
				PerspectiveCamera = GetComponentInChildren<Camera>();
				PostProcessScripts.Clear();
				AddToPostProcess<PostEffectsBase>();
				AddToPostProcess<SSAOEffect>();
			}
			CameraSmoothTools = PerspectiveCamera.GetComponent<SmoothTools>();
			CameraAudioSource = PerspectiveCamera.GetComponent<AudioSource>();
			FovAnimator = PerspectiveCamera.GetComponent<FovAnimator>();
			DollyZoom = PerspectiveCamera.GetComponent<DollyZoom>();
			// The child named Effect is looked up by name and stays null if absent.
			CameraEffectTransform = PerspectiveCamera.transform.FindChild("Effect");
			PerspectiveCamera.backgroundColor = RenderSettings.fogColor;
			if (CameraAudioSource)
			{
				CameraAudioSource.dopplerLevel = 0;
				CameraAudioSource.outputAudioMixerGroup = LevelDataDependent.LevelData.AudioFxGroup;
			}
			CameraSmoothTools.SmoothingEnabled = true;
			CameraSmoothTools.AnimatePosition = true;
			CameraSmoothTools.AnimateRotation = true;
			CameraSmoothTools.InitTransforms();
			LevelDataDependent.LevelData.AttachMusicPlayers();
		}
		CameraSmoothTools.SmoothingEnabled = true;
		CameraSmoothTools.AnimatePosition = true;
		CameraSmoothTools.AnimateRotation = true;
	}
	
	/// <summary>
	/// Enables or disables every cached post-process script, skipping destroyed ones.
	/// </summary>
	public void TogglePostProcess(bool enable)
	{
		for (int i = 0; i < PostProcessScripts.Count; i++)
		{
			if (PostProcessScripts[i])
			{
				PostProcessScripts[i].enabled = enable;
			}
		}
	}

	/// <summary>
	/// Caches enabled components of type T on the camera and its active children.
	/// </summary>
	private void AddToPostProcess<T>() where T : MonoBehaviour
	{
		foreach (var component in PerspectiveCamera.GetComponentsInChildren<T>( /* includeInactive */ false))
		{
			if (component.enabled)
			{
				PostProcessScripts.Add(component);
			}
		}
	}

	/// <summary>
	/// True marks the pointer as off the HUD, which IsMouseOverHUD reports. Only the move from HUD
	/// to background acts: it fires the manual tutorial event, and backs out of manual fight mode
	/// unless fight movement is on and not cancelable. It then steps one action back or refreshes
	/// the buttons. Entering the background always clears held arrows.
	/// </summary>
	public void ChangeMouseInBackground(bool isInBackground)
	{
		if (isInBackground && !_mouseInBackground)
		{
			if (LevelDataDependent.LevelData.Tutorial.ManualShown && !GlobalData.Instance.IsLoading)
			{
				LevelDataDependent.LevelData.Tutorial.FireEvent("manual");
			}
			if (FightMovementCancelable || !FightMovementEnabled)
			{
				if (LevelDataDependent.LevelData.ManualFightMode)
				{
					if (FightMovementEnabled || (!LevelDataDependent.LevelData.ChoosingHand && !LevelDataDependent.LevelData.ChoosingElement && !LevelDataDependent.LevelData.ChoosingAttack && !LevelDataDependent.LevelData.ChoosingAttackLevel))
					{
						LevelDataDependent.LevelData.ManualFightMode = false;
						LevelDataDependent.LevelData.FightMode = false;
					}
				}
				if (!FightMovementEnabled)
				{
					LevelDataDependent.LevelData.OneActionBack();
				}
				else
				{
					LevelDataDependent.LevelData.UpdateButtons();
				}
			}
		}
		_mouseInBackground = isInBackground;
		if (isInBackground)
		{
			ResetArrows();
		}
	}
	
	public void ResetArrows()
	{
		_goingForward = false;
		_goingBack = false;
		_strafingLeft = false;
		_strafingRight = false;
		_turningLeft = false;
		_turningRight = false;
	}

	/// <summary>
	/// Snaps to the target pose, then updates every player's coordinates and restores normal speed.
	/// It clears WaitingForAnimation and the camera-fix suppression, and refreshes the camera
	/// effect, HUD and step-sensitive items.
	/// </summary>
	public override void Skip()
	{
		base.Skip();
		for (int i = 0; i < LevelDataDependent.LevelData.Players.Count; i++)
		{
			PlayerCharacter player = LevelDataDependent.LevelData.Players[i];
			player.UpdateCoordinates();
		}

		UpdateUserMovementSpeed();
		MovementSpeedCoefficient = 1;
		LinearMode = false;
		WaitingForAnimation = false;
		SuppressCameraFix = false;
		CheckCameraEffect();
		LevelDataDependent.LevelData.UpdateHUD(false);
		LevelDataDependent.LevelData.UpdateStepSensitiveItems();
	}
	
	/// <summary>
	/// Acts only on underwater levels with a camera effect and a living active group; the toggle
	/// runs as a coroutine on LevelData.
	/// </summary>
	public void CheckCameraEffect()
	{
		if (LevelDataDependent.LevelData == null || TargetTransform == null)
		{
			return;
		}
		if (CameraEffectBase == null || LevelDataDependent.LevelData.ActiveEnvironmentDamage == null || !LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsUnderwater)
		{
			return;
		}
		List<PlayerCharacter> players = LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup());
		if (players == null || players.Count <= 0)
		{
			return;
		}
		LevelDataDependent.LevelData.StartCoroutine(ToggleCameraEffectLater(!IsInDrySpot()));
	}

	/// <summary>
	/// Dry when the level marks the target position dry, or when a Moses music attack at the source
	/// position is being played by a member of the active group.
	/// </summary>
	private bool IsInDrySpot()
	{
		bool shouldBeEffectless = LevelDataDependent.LevelData.IsInDrySpot(TargetTransform.position);
		if (!shouldBeEffectless)
		{
			Moses moses = LevelDataDependent.LevelData.GetLocalMusicAttack(SourceTransform.position) as Moses;
			if (moses)
			{
				List<MusicPlayer> musicPlayers = moses.GetActiveMusicPlayers();
				for (int i = 0; i < musicPlayers.Count; i++)
				{
					MusicPlayer musicPlayer = musicPlayers[i];
					if (musicPlayer.Player.PersistentData.GroupNumber == LevelDataDependent.LevelData.GetActiveGroup())
					{
						shouldBeEffectless = true;
						break;
					}
				}
			}
		}
		return shouldBeEffectless;
	}

	/// <summary>
	/// Shows the underwater effect when entering water and hides it when leaving. After a frame it
	/// rechecks and gives up if the state has already flipped back. A start or end transition
	/// object shows for 3.5 s. Half a second after the switch, ambient light drops to 0 underwater
	/// or returns to its original value.
	/// </summary>
	private IEnumerator ToggleCameraEffectLater(bool shouldBeShown)
	{
		bool wasShown = CameraEffectBase.gameObject.activeSelf;
		if (shouldBeShown == wasShown)
		{
			// Nothing changed anyway
			yield break;
		}
		yield return new WaitForEndOfFrame();
		if (shouldBeShown == IsInDrySpot())
		{
			// Toggled back so no event should fire
			yield break;
		}
		if (shouldBeShown && CameraEffectStart)
		{
			CameraEffectStart.gameObject.SetActive(true);
		}
		if (!shouldBeShown && CameraEffectEnd)
		{
			CameraEffectEnd.gameObject.SetActive(true);
		}
		
		CameraEffectBase.gameObject.SetActive(shouldBeShown);
		
		yield return new WaitForSeconds(0.5f);
		
		if (LevelDataDependent.LevelData.ActiveEnvironmentDamage && LevelDataDependent.LevelData.ActiveEnvironmentDamage.IsUnderwater)
		{
			if (CameraEffectBase.gameObject.activeSelf)
			{
				LevelDataDependent.LevelData.SetTargetAmbient(0);
			}
			else
			{
				LevelDataDependent.LevelData.SetTargetAmbient(LevelDataDependent.LevelData.OriginalAmbientIntensity);
			}
		}
		yield return new WaitForSeconds(3);
		
		if (CameraEffectStart && CameraEffectStart.gameObject.activeSelf)
		{
			CameraEffectStart.gameObject.SetActive(false);
		}
		if (CameraEffectEnd && CameraEffectEnd.gameObject.activeSelf)
		{
			CameraEffectEnd.gameObject.SetActive(false);
		}
	}

	public bool IsMouseOverHUD()
	{
		return !_mouseInBackground;
	}
	
	/// <summary>
	/// When the active group has no living members, control passes to the first living group
	/// numbered 0 to 6. With none left, the screen fades and the fight ends; ReleaseFade declares
	/// game over if nobody is alive after one second.
	/// </summary>
	public void CheckDeath()
	{
		if (LevelDataDependent.LevelData.Players.Count <= 0)
		{
			return;
		}
		
		if (!IsGroupDead(LevelDataDependent.LevelData.GetActiveGroup()))
		{
			return;
		}
		
		for (int i = 0; i < 7; i++)
		{
			if (!IsGroupDead(i))
			{
				LevelDataDependent.LevelData.ActivateGroup(i);
				LevelDataDependent.LevelData.SetTargetFade(Color.black, 0);
				DisableUserInput = false;
				return;
			}
		}

		LevelDataDependent.LevelData.SetTargetFade(Color.black, 1);

		LevelDataDependent.LevelData.FightMode = false;
		LevelDataDependent.LevelData.UpdateButtons();
		LevelDataDependent.LevelData.UpdateHUD(false);
		StartCoroutine(ReleaseFade());
	}
	
	/// <summary>
	/// Clears a fade after one second. MoveBy also uses it after a merchant or dialogue fade, where
	/// game over follows only if no player lives.
	/// </summary>
	private IEnumerator ReleaseFade()
	{
		yield return new WaitForSeconds(1);
		
		LevelDataDependent.LevelData.SetTargetFade(Color.black, 0);
		
		if (LevelDataDependent.LevelData.GetLivingPlayersCount() <= 0)
		{
			LevelDataDependent.LevelData.GameOver();
		}
	}
	
	/// <summary>
	/// A null or empty member list both count as dead.
	/// </summary>
	public bool IsGroupDead(int groupNumber)
	{
		List<PlayerCharacter> players = LevelDataDependent.LevelData.GetLivingGroupMembers(groupNumber);
		return (players == null || !(players.Count > 0));
	}
	
	/// <summary>
	/// Attack chosen from the fight buttons. If the active player cannot use it, the buttons stay
	/// enabled and action selection reopens. Otherwise pending choices are cleared, and in an
	/// automatic fight the turn ends at once when UseBy returns false or the attack mode is music.
	/// </summary>
	public void UseAttack(Attack attack)
	{
		if (!FightButtonsEnabled)
		{
			return;
		}
		if (!attack.CanUse(LevelDataDependent.LevelData.ActivePlayer))
		{
			FightButtonsEnabled = true;
			LevelDataDependent.LevelData.ActionSelection();
			return;
		}
		FightButtonsEnabled = false;
		LevelDataDependent.LevelData.ChoosingHand = false;
		LevelDataDependent.LevelData.ChoosingElement = false;
		LevelDataDependent.LevelData.ChoosingAttack = false;
		LevelDataDependent.LevelData.ChoosingAttackLevel = false;
		LevelDataDependent.LevelData.UpdateButtons();

		if (attack.UseBy(LevelDataDependent.LevelData.ActivePlayer) == false || LevelDataDependent.LevelData.ActiveAttackMode == global::LevelData.AttackMode.Music)
		{
			if (LevelDataDependent.LevelData.FightMode && !LevelDataDependent.LevelData.ManualFightMode)
			{
				LevelDataDependent.LevelData.FinishTurn(0f);
			}
		}
	}
	
	/// <summary>
	/// Movement chosen from the fight buttons: grants the current fighter's step count. With more
	/// than one living member, the active player moves alone into the last available group, so the
	/// rest stay put; HUD interactions are blocked during the steps.
	/// </summary>
	public void Move()
	{
		if (LevelDataDependent.LevelData.Tutorial.ManualShown)
		{
			LevelDataDependent.LevelData.Tutorial.FireEvent("manual");
			return;
		}

		if (!FightButtonsEnabled)
		{
			return;
		}
		
		if (LevelDataDependent.LevelData.ButtonHighlight)
		{
			LevelDataDependent.LevelData.ButtonHighlight.gameObject.SetActive(false);
		}
		FightMovementEnabled = true;
		FightMovementCancelable = true;
		FightMovementStepsRemaining = LevelDataDependent.LevelData.GetCurrentFighterSteps();
		FightMovementStepsDone = 0;
		FightButtonsEnabled = false;
		
		int groupMembers = LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup()).Count;
		
		if (groupMembers > 1)
		{
			LevelDataDependent.LevelData.PreventHudInteractions = true;
			List<int> availableGroups = LevelDataDependent.LevelData.GetAvailableGroups(LevelDataDependent.LevelData.ActivePlayer, true);
			LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber = availableGroups[availableGroups.Count - 1];
			LevelDataDependent.LevelData.ShakeGroupsDown();
			LevelDataDependent.LevelData.ActivatePlayer(LevelDataDependent.LevelData.ActivePlayer);
		}
		LevelDataDependent.LevelData.UpdateHUD(false);
		LevelDataDependent.LevelData.UpdateButtons();
		LevelDataDependent.LevelData.ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.Move;
	}
	
	/// <summary>
	/// Opens the inventory for the active player; when the tutorial manual is showing, it takes the
	/// press instead.
	/// </summary>
	public void OpenInventory()
	{
		if (LevelDataDependent.LevelData.Tutorial.ManualShown)
		{
			LevelDataDependent.LevelData.Tutorial.FireEvent("manual");
			return;
		}

		LevelDataDependent.LevelData.ShowInventory(Inventory.InventoryMode.Inventory, true);
		LevelDataDependent.LevelData.ActivatePlayer(LevelDataDependent.LevelData.ActivePlayer);
		LevelDataDependent.LevelData.Inventory.UpdateInventory();
		if (LevelDataDependent.LevelData.Inventory.Mode == Inventory.InventoryMode.Inventory)
		{
			LevelDataDependent.LevelData.Inventory.PutPlayerToInventory(LevelDataDependent.LevelData.ActivePlayer);
		}
		LevelDataDependent.LevelData.ActivePlayer.ToggleRenderers();
		LevelDataDependent.LevelData.ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.Inventory;
	}
	
	/// <summary>
	/// During fight movement with steps left, this ends the movement and returns to the fight
	/// buttons instead of ending the turn. Otherwise the turn ends at once, and a player with no
	/// active music attack gets boosted defense.
	/// </summary>
	public void EndTurn()
	{
		if (LevelDataDependent.LevelData.Tutorial.ManualShown)
		{
			LevelDataDependent.LevelData.Tutorial.FireEvent("manual");
			return;
		}

		if (FightMovementEnabled && FightMovementStepsRemaining > 0)
		{
			ResetArrows();
			LevelDataDependent.LevelData.PreventHudInteractions = false;
			FightMovementEnabled = false;
			FightButtonsEnabled = true;
			LevelDataDependent.LevelData.UpdateButtons();
			LevelDataDependent.LevelData.CheckCrawlInEnemies();
			LevelDataDependent.LevelData.CheckFightMode();
			if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
			{
				LevelDataDependent.LevelData.ButtonHighlight.Default();
			}
			return;
		}

		FightButtonsEnabled = false;
		LevelDataDependent.LevelData.UpdateButtons();
		MusicPlayer musicPlayer = LevelDataDependent.LevelData.GetMusicPlayerOfCharacter(LevelDataDependent.LevelData.ActivePlayer);
		if (musicPlayer == null || musicPlayer.Attack == null)
		{
			LevelDataDependent.LevelData.ActivePlayer.BoostDefense = true;
		}
		LevelDataDependent.LevelData.ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.EndTurn;
		LevelDataDependent.LevelData.FinishTurn(0f);
	}
	
	public void SwitchScene()
	{
	    Application.LoadLevel (0);
	}

	/// <summary>
	/// Camera kick: jumps to state with faster rotation. SwitchHeadStateLater then returns the head
	/// straight after 0.4 s and restores InverseLerp and the rotation speed.
	/// </summary>
	public void StartEffect(HeadState state)
	{
		LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.InverseLerp = false;
		LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.RotationSpeedCoefficient = 1.5f;
		SwitchHeadState(state, true);
		StartCoroutine(SwitchHeadStateLater(0.4f, HeadState.Straight, true));
	}
	
	private IEnumerator SwitchHeadStateLater(float delay, HeadState headState, bool animate)
	{
		yield return new WaitForSeconds(delay);
		LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.InverseLerp = true;
		LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.RotationSpeedCoefficient = 1;
		SwitchHeadState(headState, animate);
	}

	/// <summary>
	/// Every new target rotation passes through TiltIfNeeded and is marked as not yet reached.
	/// </summary>
	public override void SetTargetRotation(Quaternion targetRotation)
	{
		base.SetTargetRotation(targetRotation);
		TiltIfNeeded();
		_rotationOk = false;
	}

	public override void SetTargetLocalRotation(Quaternion targetRotation)
	{
		base.SetTargetLocalRotation(targetRotation);
		TiltIfNeeded();
		_rotationOk = false;
	}

	/// <summary>
	/// With a Keel present, pitch and roll are cleared from the target, keeping yaw. When TiltedBy
	/// exists, the target is then tilted 5 degrees by the compass direction of the yaw relative to
	/// TiltedBy: north and south roll about z, west and east pitch about x.
	/// </summary>
	public void TiltIfNeeded()
	{
		if (!LevelDataDependent.LevelData.Keel)
		{
			return;
		}
		InitTransforms();
		TargetTransform.rotation = Quaternion.Euler(0f, TargetTransform.eulerAngles.y, 0f);
		if (LevelDataDependent.LevelData.TiltedBy)
		{
			AnchoredItem.CompassDirection direction = LevelDataDependent.LevelData.AngleToDirection(TargetTransform.rotation.eulerAngles.y - LevelDataDependent.LevelData.TiltedBy.transform.rotation.eulerAngles.y);
			switch (direction)
			{
				case AnchoredItem.CompassDirection.North:
					TargetTransform.Rotate(new Vector3(0f, 0f, 1f), -5f);
				break;
				case AnchoredItem.CompassDirection.South:
					TargetTransform.Rotate(new Vector3(0f, 0f, 1f), 5f);
				break;
				case AnchoredItem.CompassDirection.West:
					TargetTransform.Rotate(new Vector3(1f, 0f, 0f), 5f);
				break;
				case AnchoredItem.CompassDirection.East:
					TargetTransform.Rotate(new Vector3(1f, 0f, 0f), -5f);
				break;
			}
		}
		_rotationOk = false;
	}

	/// <summary>
	/// The axis and turn helpers report nothing while the button highlight is visible, so the same
	/// keys drive PreviousHighlightPressed and NextHighlightPressed instead.
	/// </summary>
	public bool LeftStrafePressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetAxis("Horizontal") < 0;
	}
	
	public bool RightStrafePressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetAxis("Horizontal") > 0;
	}
	
	public bool LeftTurnPressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetButton("Turn Left");
	}
	
	public bool RightTurnPressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetButton("Turn Right");
	}
	
	public bool ForwardPressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetAxis("Vertical") > 0;
	}
	
	public bool BackwardPressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight && LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetAxis("Vertical") < 0;
	}
	
	public bool ToggleHeadPressed()
	{
		return Input.GetButtonDown("Lean");
	}
	
	public bool LeanPressed()
	{
		return false;
	}
	
	public bool StraightPressed()
	{
		return false;
	}
	
	public bool MapPressed()
	{
		return Input.GetButtonDown("Map");
	}
	
	public bool BookPressed()
	{
		return Input.GetButtonDown("Book");
	}
	
	public bool SleepPressed()
	{
		return Input.GetButtonDown("Sleep");
	}
	
	public bool FightMenuPressed()
	{
		return Input.GetButtonDown("Fight Menu");
	}
	
	public bool InventoryPressed()
	{
		return Input.GetButtonDown("Inventory");
	}
	
	public bool CharacteristicsPressed()
	{
		return Input.GetButtonDown("Characteristics");
	}
	
	public bool QuickSavePressed()
	{
		return Input.GetButtonDown("Quick Save");
	}
	
	public bool QuickLoadPressed()
	{
		return Input.GetButtonDown("Quick Load");
	}
	
	public bool CancelPressed()
	{
		return Input.GetButtonDown("Cancel");
	}
	
	public bool SubmitPressed()
	{
		return Input.GetButtonDown("Submit");
	}
	
	public bool NextCharacterPressed()
	{
		return Input.GetButtonDown("Next Character");
	}
	
	public bool PreviousCharacterPressed()
	{
		return Input.GetButtonDown("Previous Character");
	}
	
	/// <summary>
	/// Active only while the highlight is visible; the counterpart of the strafe and turn helpers.
	/// </summary>
	public bool PreviousHighlightPressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight == null || !LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetAxis("Horizontal") < 0 || Input.GetButton("Turn Left");
	}
	
	public bool NextHighlightPressed()
	{
		if (LevelDataDependent.LevelData.ButtonHighlight == null || !LevelDataDependent.LevelData.ButtonHighlight.gameObject.activeSelf)
		{
			return false;
		}
		return Input.GetAxis("Horizontal") > 0 || Input.GetButton("Turn Right");
	}
	
	public bool ZoomInPressed()
	{
		return Input.GetButton("Zoom In");
	}
	
	public bool ZoomOutPressed()
	{
		return Input.GetButton("Zoom Out");
	}
	
	/// <summary>
	/// Library navigation reuses the movement keys: left and right turn pages, forward and back
	/// change books.
	/// </summary>
	public bool PreviousPagePressed()
	{
		return LeftStrafePressed() || LeftTurnPressed();
	}
	
	public bool NextPagePressed()
	{
		return RightStrafePressed() || RightTurnPressed();
	}
	
	public bool PreviousBookPressed()
	{
		return ForwardPressed();
	}
	
	public bool NextBookPressed()
	{
		return BackwardPressed();
	}
	
	public bool PauseOrResumePressed()
	{
		return Input.GetButtonDown("Pause or Resume Music");
	}

	public bool RepeatPreviousTurnPressed()
	{
		return Input.GetButtonDown("Repeat Previous Turn");
	}

	public bool PassEntireRoundPressed()
	{
		return Input.GetButtonDown("Pass Entire Round");
	}
	
	public bool FightButtonSubmenuPressed()
	{
		return Input.GetButtonDown("Fight Button Submenu");
	}
	
	public bool FightButton1Pressed()
	{
		return Input.GetButtonDown("Click 1st Fight Button");
	}

	public bool FightButton2Pressed()
	{
		return Input.GetButtonDown("Click 2nd Fight Button");
	}

	public bool FightButton3Pressed()
	{
		return Input.GetButtonDown("Click 3rd Fight Button");
	}

	public bool FightButton4Pressed()
	{
		return Input.GetButtonDown("Click 4th Fight Button");
	}

	public bool FightButton5Pressed()
	{
		return Input.GetButtonDown("Click 5th Fight Button");
	}

	public bool FightButton6Pressed()
	{
		return Input.GetButtonDown("Click 6th Fight Button");
	}
	
	public bool RegroupSquareMembersPressed()
	{
		return Input.GetButtonDown("Regroup Square Members");
	}
	
	public bool SplitGroupModifierPressed()
	{
		return Input.GetButton("Split Group Modifier");
	}
	
	/// <summary>
	/// Backing field for MovementLocked.
	/// </summary>
	[HideInInspector]
	public bool _movementLocked;

	/// <summary>
	/// Set when a move bounced; the arrival check then retargets to _pullBackPosition.
	/// </summary>
	private bool _pullBackMode;
	
	private Vector3 _pullBackPosition;
	
	/// <summary>
	/// Rotation counterpart, returning to _pullBackRotation on arrival.
	/// </summary>
	private bool _pullBackRotationMode;
	
	private Quaternion _pullBackRotation;
	
	/// <summary>
	/// Set during a tomb push so MoveTo keeps the camera head pose.
	/// </summary>
	private bool _skipCameraReset;

	[HideInInspector] private bool _waitingForAnimation;

	/// <summary>
	/// Set by non-animated MoveTo and cleared by Skip.
	/// </summary>
	[HideInInspector] public bool SuppressCameraFix;

	[HideInInspector] public bool TryingToMove;
	
	/// <summary>
	/// Merchant or dialogue to click when the bounce returns.
	/// </summary>
	private ClickableEnvironmentItem _scheduledClickableItem;
	
	#region Drag
	Rect _movementRect;
	
	Vector2 _movementDragOrigin;

	bool _movementDragActive;
	#endregion
	
	[HideInInspector]
	private bool _fightMovementEnabled;
	
	[HideInInspector]
	public bool FightMovementCancelable;
	
	/// <summary>
	/// Steps taken and steps left in the current fight movement; MoveTo updates both on each step.
	/// </summary>
	[HideInInspector]
	public int FightMovementStepsDone;
	
	[HideInInspector]
	public int FightMovementStepsRemaining;
	
	[HideInInspector]
	public bool FightButtonsEnabled;
	
	[HideInInspector]
	public Camera PerspectiveCamera;
	
	[HideInInspector]
	public SmoothTools CameraSmoothTools;
	
	[HideInInspector]
	public AudioSource CameraAudioSource;

	[HideInInspector]
	public FovAnimator FovAnimator;

	[HideInInspector]
	public DollyZoom DollyZoom; 
	
	[HideInInspector]
	public Transform CameraEffectTransform;
	
	[HideInInspector]
	public GameObject CameraEffectBase;

	[HideInInspector]
	public GameObject CameraEffectStart;

	[HideInInspector]
	public GameObject CameraEffectEnd;
	
	/// <summary>
	/// Last head state applied by SwitchHeadState.
	/// </summary>
	[HideInInspector]
	public HeadState CurrentHeadState;

	private enum Way
	{
		Forward,
		Backward,
		Left,
		Right
	}
	
	
	/// <summary>
	/// Camera head poses; SwitchHeadState maps each one to a local rotation and offset.
	/// </summary>
	public enum HeadState : int
	{
		Reach,
		Straight,
		Impact,
		Floor,
		Left,
		Right,
		Push,
		HardHitLeft,
		HardHitRight,
		HardHitBack
	}

	private bool _mouseInBackground;
	
	private bool _doubleTouchDragging;
	
	private bool _doubleTouchFinished;
	
	/// <summary>
	/// Midpoint of the two touches, used as the origin of the current two-finger gesture.
	/// </summary>
	private Vector3 _doubleTouchEnterPosition;

	[HideInInspector]
	public bool ClipMode;
	
	/// <summary>
	/// Held-direction flags set by repeat calls and cleared by the Cancel methods or ResetArrows.
	/// </summary>
	private bool _goingForward;
	
	private bool _goingBack;
	
	private bool _strafingLeft;
	
	private bool _strafingRight;
	
	private bool _turningLeft;
	
	private bool _turningRight;

	/// <summary>
	/// Set by MoveTo and cleared on arrival after the trap door and teleport checks.
	/// </summary>
	private bool _changingBlock;

	/// <summary>
	/// Explicit input block; DisableUserInput adds the tutorial condition on top.
	/// </summary>
	private bool _disableUserInput;
	
	[HideInInspector]
	public bool MovedInThisLevel;

	/// <summary>
	/// Set on arrival; while set, _remainingMovementLock counts down in seconds until movement
	/// unlocks.
	/// </summary>
	private bool _willReleaseMovement;

	private float _remainingMovementLock;
	
	/// <summary>
	/// Latch so a held key acts only once.
	/// </summary>
	private bool _highlightActionLocked;
	
	private bool _libraryKeyLocked;
	
	private bool _groupKeyPressed;

	/// <summary>
	/// Post-processing scripts found on the camera by CheckCamera.
	/// </summary>
	private List<MonoBehaviour> PostProcessScripts = new List<MonoBehaviour>();
}
