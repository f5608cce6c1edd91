/*
 * Moves a boardable dragon across a grid of building blocks, carrying the player group when it
 * flies over abyss blocks and setting it down beside solid ground. Move and Rotate take each step
 * through a four-value State held in PersistentDragonExtras, which CreateExtras and ParseExtras
 * save and reload as JSON. BindToDragon and UnbindFromDragon parent the dragon to the group's
 * transform or detach it. The ClaimHeadAndTail helpers mark the blocks under the dragon's front
 * and back so that other claimers are bounced. When a flight leaves the map, MapBoundaryTeleport
 * carries the group away, and OnEnable or FixOpenOrMoved later places the dragon at
 * ReturnPlayerPoint.
 */
using UnityEngine;
using System.Collections;
using Newtonsoft.Json;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Game/Dragon Transport")]
public class DragonTransport : EnvironmentItem {
	[System.Serializable]
	public class PersistentDragonTransportExtras {
		public bool IsTravelling = false;
		public State DragonState = State.Unboarded;
		/// <summary>
		/// Snapshot taken by SaveDragonState and restored by RestoreDragonState, so a step refused
		/// in fight mode can be rolled back.
		/// </summary>
		public bool SavedIsTravelling = false;
		public State SavedState = State.Unboarded;
		/// <summary>
		/// Set for the duration of a Move that carries the group; ParseExtras treats a saved true
		/// as "still flying".
		/// </summary>
		public bool IsMovingBlockMembers = false;
		/// <summary>
		/// Set when the group leaves the map on the dragon, so the next OnEnable or FixOpenOrMoved
		/// snaps the dragon to ReturnPlayerPoint.
		/// </summary>
		public bool MoveDragonNextTime = false;
		/// <summary>
		/// Stays true until the first Move or non-fight Rotate finishes, letting
		/// BindDragonOnFirstMove board a group that starts on the dragon.
		/// </summary>
		public bool FirstMove = true;
	}

	[HideInInspector]
	public List<PlayerCharacter> BlockMembers;
	public PersistentDragonTransportExtras PersistentDragonExtras;
	public string TargetLevelName = "mountains";
	public string TargetPointName = "player_point_from_storm";
	public RemoteTeleport MapBoundaryTeleport;
	public PlayerPoint ReturnPlayerPoint;

	public bool IsTravelling { get { return PersistentDragonExtras.IsTravelling; } }
	public bool IsMovingBlockMembers { get { return PersistentDragonExtras.IsMovingBlockMembers; } }
	public State DragonState { get { return PersistentDragonExtras.DragonState; } }

	public enum State { Unboarded, Boarded, Flying, Landed };

	private Animator _animator;
	/// <summary>
	/// Animator parameter and state hashes, computed once so triggers and state checks avoid string
	/// lookups.
	/// </summary>
	private int _animMove = Animator.StringToHash("Move");
	private int _animLeft = Animator.StringToHash("Turn Left");
	private int _animRight = Animator.StringToHash("Turn Right");
	private int _animMoveBack = Animator.StringToHash("Move Back");
	private int _animIdle = Animator.StringToHash("Idle");

	public override void OnEnable() {
		base.OnEnable();
		_animator = GetComponentInChildren<Animator>();
		LevelData.DragonTransport = this;
		AnimateRotation = true;
		AnimatePosition = true;
		AnimateScale = false;
		SmoothingEnabled = true;
		// Rotation runs at half the inherited coefficient, so the dragon turns more slowly than
		// the default.
		RotationSpeedCoefficient = RotationSpeedCoefficient / 2;
		RotationThreshold = 0.01F;
		// Returning after a map-boundary teleport: both the current and the target transform are
		// set, so the dragon appears at the return point instead of animating there.
		if (PersistentDragonExtras.MoveDragonNextTime && ReturnPlayerPoint != null) {
			gameObject.transform.position = ReturnPlayerPoint.gameObject.transform.position;
			gameObject.transform.rotation = ReturnPlayerPoint.gameObject.transform.rotation;
			SetTargetPosition(ReturnPlayerPoint.gameObject.transform.position);
			SetTargetRotation(ReturnPlayerPoint.gameObject.transform.rotation);
			PersistentDragonExtras.MoveDragonNextTime = false;
		}
		InitTransforms();
		// The dragon starts detached from any block or parent, so it moves only through
		// BindToDragon and SetTarget calls.
		ParentBlock = null;
		gameObject.transform.parent = null;
		ClaimHeadAndTail();
	}

	public override void OnDestroy () {
		base.OnDestroy ();
		LevelData.DragonTransport = null;
	}

	/// <summary>
	/// Reapplies the saved travel state after a load, re-parenting the dragon to the group only
	/// when it was travelling.
	/// </summary>
	public override void FixOpenOrMoved() {
		base.FixOpenOrMoved();
		if (PersistentDragonExtras.IsTravelling) {
			BindToDragon();
		}
		else {
			UnbindFromDragon();
		}
		if (PersistentDragonExtras.MoveDragonNextTime && ReturnPlayerPoint != null) {
			gameObject.transform.position = ReturnPlayerPoint.gameObject.transform.position;
			gameObject.transform.rotation = ReturnPlayerPoint.gameObject.transform.rotation;
			SetTargetPosition(ReturnPlayerPoint.gameObject.transform.position);
			SetTargetRotation(ReturnPlayerPoint.gameObject.transform.rotation);
			PersistentDragonExtras.MoveDragonNextTime = false;
		}
		// The head and tail blocks are claimed only after the next fixed update, not at once.
		StartCoroutine(ClaimHeadAndTailLater());
	}

	/// <summary>
	/// True when the player's pivot lies within 1.5625 units (1.25 × 1.25) of the dragon's pivot;
	/// false if either side has no TargetTransform.
	/// </summary>
	public bool IsOnDragon(AnchoredItem player) {
		if (player == null || player.TargetTransform == null || TargetTransform == null) {
			return false;
		}
		var dist = (player.transform.position - transform.position).magnitude;
		return dist <= 1.25F * 1.25F;
	}

	/// <summary>
	/// Decides whether the group may sidestep: always when unboarded, never in flight, and when
	/// boarded or landed only if solid, non-abyss ground lies half a square to that side of the
	/// group's target transform.
	/// </summary>
	public bool CanStrafe(bool right)
	{
		switch (PersistentDragonExtras.DragonState)
		{
			case State.Unboarded:
				return true;
			case State.Flying:
				return false;
			case State.Boarded:
			case State.Landed:
				var blockOnTheLeft = LevelData.GetBlockByCoordinates(LevelData.GroupControls.TargetTransform.TransformPoint((right ? Vector3.right : Vector3.left) * (LevelData.SquareSize / 2)));
				if (blockOnTheLeft != null && !blockOnTheLeft.IsAbbys) {
					return true;
				}
				return false;
			default:
				return true;
		}
	}

	/// <summary>
	/// A group already standing on the dragon at the first move counts as boarded, so that move is
	/// handled as a boarded step.
	/// </summary>
	private void BindDragonOnFirstMove() {
		if (PersistentDragonExtras.FirstMove && LevelData.GroupControls != null && IsOnDragon(LevelData.GroupControls) && PersistentDragonExtras.DragonState == State.Unboarded) {
			PersistentDragonExtras.DragonState = State.Boarded;
		}
	}

	/// <summary>
	/// Turns the dragon with the group and returns false when the turn is refused. In fight mode
	/// the state is saved, then reset to Boarded. Otherwise solid ground beside the dragon lands
	/// it, and a clear turn moves its claims to the side blocks.
	/// </summary>
	public bool Rotate(bool toright) {
		if (LevelData != null && LevelData.FightMode) {
			SaveDragonState();
			ResetDragonState();
			PersistentDragonExtras.DragonState = State.Boarded;
			return true;
		}
		else {
			// The two probes are half a square to each side, mirrored by toright; after a quarter
			// turn these squares become the dragon's new front and back.
			var blockOnTheLeft = LevelData.GetBlockByCoordinates(transform.TransformPoint((toright ? Vector3.right : Vector3.left) * (LevelData.SquareSize / 2)));
			var blockOnTheRight = LevelData.GetBlockByCoordinates(transform.TransformPoint((toright ? Vector3.left : Vector3.right) * (LevelData.SquareSize / 2)));
			BindDragonOnFirstMove();
			// Any solid block beside the dragon means it is at a landing edge, so the turn lands
			// it in place instead of swinging it.
			if ((blockOnTheLeft != null && !blockOnTheLeft.IsAbbys) || (blockOnTheRight != null && !blockOnTheRight.IsAbbys)) {
				UnbindFromDragon();
				SetTargetPosition(TargetTransform.position);
				PersistentDragonExtras.DragonState = State.Landed;
				SaveDragonState();
			} else {
				var headBlock = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.right * (LevelData.SquareSize / 2)));
				var tailBlock = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.left * (LevelData.SquareSize / 2)));
				// The diagonal probes cover the corner squares the body sweeps through while
				// turning; these and the current right and left squares must all be abyss or empty
				// for a mid-air turn.
				var dragonRight = LevelData.GetBlockByCoordinates(transform.TransformPoint(((toright ? Vector3.right : Vector3.left) + Vector3.forward) * 1 * (LevelData.SquareSize / 2)));
				var dragonLeft = LevelData.GetBlockByCoordinates(transform.TransformPoint(((toright ? Vector3.left : Vector3.right) + Vector3.back) * 1 * (LevelData.SquareSize / 2)));
				if ((dragonRight != null && !dragonRight.IsAbbys) 
					|| (dragonLeft != null && !dragonLeft.IsAbbys) 
					|| (headBlock != null && !headBlock.IsAbbys) 
					|| (tailBlock != null && !tailBlock.IsAbbys)) {
						LevelData.GroupControls.DoBounceRotationEffect(toright);
						return false;
				}
					
				// A side square claimed by anything other than this dragon blocks the turn, as
				// ClaimedBySomebodyElse counts only foreign claims.
				if ((blockOnTheLeft != null && ClaimedBySomebodyElse(blockOnTheLeft)) ||
					(blockOnTheRight != null && ClaimedBySomebodyElse(blockOnTheRight))) {
					LevelData.GroupControls.DoBounceRotationEffect(toright);
					return false;
				}
				// Animation triggers fire only at the Slow movement setting and only from Idle, so
				// a trigger is never stacked onto a running clip.
				if (_animator != null && LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Slow) {
					if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == _animIdle) {
						_animator.SetTrigger(toright ? _animRight : _animLeft);
					}
				}
				// Unclaiming uses the current front and back squares, so it must run before the
				// turn changes the transform.
				UnclaimHeadAndTail();
				ClaimHeadAndTail(blockOnTheLeft, blockOnTheRight);
			}
			PersistentDragonExtras.FirstMove = false;
			return true;
		}
	}

	/// <summary>
	/// Moves the group one square toward targetBlock and returns false after a bounce. Probes are
	/// taken half a square beyond the target and to its sides relative to the group's facing, then
	/// the current State decides whether the group boards, steps off, takes off, keeps flying,
	/// lands, or leaves the map.
	/// </summary>
	public bool Move(BuildingBlock targetBlock) {
		var dir = (targetBlock.transform.position - LevelData.GroupControls.transform.position).normalized;
		UpdateFutureCoordinates();
		LevelData.GroupControls.UpdateFutureCoordinates();

		BindDragonOnFirstMove();

		BuildingBlock targetForward = targetBlock;
		// The square one step beyond the target along the movement direction is where the dragon's
		// body goes in flight.
		var targetTargetForward = LevelData.GetBlockByCoordinates(targetBlock.transform.TransformPoint(dir * (LevelData.SquareSize / 2)));
		var targetUnder = LevelData.GetBlockByCoordinates(transform.position);
		var targetForwardSide = LevelData.GetBlockByCoordinates(targetForward.transform.TransformPoint((-LevelData.GroupControls.transform.right + dir) * (LevelData.SquareSize / 2)));
		var targetForwardSide2 = LevelData.GetBlockByCoordinates(targetForward.transform.TransformPoint((LevelData.GroupControls.transform.right + dir) * (LevelData.SquareSize / 2)));
		var targetForwardLeft = LevelData.GetBlockByCoordinates(targetForward.transform.TransformPoint(-LevelData.GroupControls.transform.right * (LevelData.SquareSize / 2)));
		var targetForwardRight = LevelData.GetBlockByCoordinates(targetForward.transform.TransformPoint(LevelData.GroupControls.transform.right * (LevelData.SquareSize / 2)));

		var targetHead = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * (LevelData.SquareSize / 2)));
		var targetTail = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.back * (LevelData.SquareSize / 2)));

		// This probe is half a square ahead of the group, not of the dragon.
		var dragonTail = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * (LevelData.SquareSize / 2)));

		var dragonLeft = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.left * (LevelData.SquareSize / 2)));

		// Cleared on every call and set again only on the branches that carry the group.
		PersistentDragonExtras.IsMovingBlockMembers = false;
		switch (PersistentDragonExtras.DragonState) {
		case State.Unboarded:
			// Stepping onto a block the dragon shares boards it; walking into the front or back
			// square is still bounced.
			if (targetForward != null && targetForward.SharesBlockWith(this)) {
				PersistentDragonExtras.DragonState = State.Boarded;
			}
			if (targetForward == targetHead || targetForward == targetTail) {
				LevelData.GroupControls.DoBounceEffect(dir);
				return false;
			}
			break;
		case State.Boarded:
		case State.Landed:
			// A group facing into the dragon's back square cannot continue forward.
			if (dragonTail == targetTail) {
				LevelData.GroupControls.DoBounceEffect(dir);
				return false;
			}
			// Take-off needs both the target and the square beyond it to be abyss, with the far
			// one free of foreign claims; a solid target instead steps the group off the dragon.
			if (targetForward != null && targetForward.IsAbbys) {
				if (targetTargetForward != null 
					&& targetTargetForward.IsAbbys 
					&& !ClaimedBySomebodyElse(targetTargetForward)) {
					// Quaternion.Angle is non-negative; above 20 degrees the dragon and group face
					// different ways, and a boarded dragon then also needs both forward-diagonal
					// squares clear.
					var dot = Quaternion.Angle(transform.rotation, LevelData.GroupControls.transform.rotation);
					if (Mathf.Abs(dot) > 20F) {
						if (PersistentDragonExtras.DragonState == State.Boarded && (targetForwardSide != null && !targetForwardSide.IsAbbys)) {
							LevelData.GroupControls.DoBounceEffect(dir);
							return false;
						}
						if (PersistentDragonExtras.DragonState == State.Boarded && (targetForwardSide2 != null && !targetForwardSide2.IsAbbys)) {
							LevelData.GroupControls.DoBounceEffect(dir);
							return false;
						}
					}
					if (_animator != null && LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Slow) {
						if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == _animIdle) {
							// A target equal to the square ahead of the group plays Move; any
							// other direction plays Move Back.
							if (dragonTail == targetForward) {
								_animator.SetTrigger(_animMove);
							}
							else {
								_animator.SetTrigger(_animMoveBack);
							}
						}
					}
					UnclaimHeadAndTail();
					// The claims move to the far square and the one currently under the dragon.
					ClaimHeadAndTail(targetTargetForward, targetUnder);
					PersistentDragonExtras.IsMovingBlockMembers = true;
					BindToDragon();
					// Once parented, a zero local rotation lines the dragon up with the group's
					// facing.
					SetTargetLocalRotation(Quaternion.identity);
					if (LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip) {
						Skip();
					}
					PersistentDragonExtras.DragonState = State.Flying;
				} else {
					LevelData.GroupControls.DoBounceEffect(dir);
					return false;
				}
			} else {
				// Solid ground ahead means the group walks off; the dragon detaches and waits
				// unboarded.
				UnbindFromDragon();
				PersistentDragonExtras.DragonState = State.Unboarded;
			}
			break;
		case State.Flying:
			// In fight mode the state is saved before the reset, so every refused branch below can
			// restore it with RestoreDragonState.
			if (LevelData != null && LevelData.FightMode) {
				SaveDragonState();
				ResetDragonState();
				PersistentDragonExtras.DragonState = State.Flying;
			}
			PersistentDragonExtras.IsMovingBlockMembers = true;
			if (_animator != null && LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Slow) {
				if (_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == _animIdle) {
					if (dragonTail == targetForward) {
						_animator.SetTrigger(_animMove);
					}
					else {
						_animator.SetTrigger(_animMoveBack);
					}
				}
			}
			// A null far square means the flight runs past the map, which is handled by the
			// teleport branch.
			if (targetTargetForward != null) {
				if (ClaimedBySomebodyElse(targetTargetForward)) {
					var otherClaimers = false;
					// Only claimers that are not PlayerCharacter block the flight; a far square
					// held just by players lets it pass.
					foreach (var claimer in targetTargetForward.ClaimedBy) {
						if (claimer is PlayerCharacter) {
							continue;
						}
						otherClaimers = true;
						break;
					}
					if (otherClaimers) {
						if (LevelData != null && LevelData.FightMode) {
							RestoreDragonState();
						}
						LevelData.GroupControls.DoBounceEffect(dir);
						return false;
					}
				}
				// Solid ground ahead lands the dragon only if the squares left and right of the
				// target and the square left of the dragon are abyss and unclaimed.
				if (!targetTargetForward.IsAbbys) {
					if (targetForwardLeft != null 
						&& targetForwardLeft.IsAbbys 
						&& targetForwardRight != null 
						&& targetForwardRight.IsAbbys 
						&& dragonLeft != null 
						&& dragonLeft.IsAbbys 
						&& !ClaimedBySomebodyElse(targetForwardLeft) 
						&& !ClaimedBySomebodyElse(targetForwardRight) 
						&& !ClaimedBySomebodyElse(dragonLeft)) {
						// Rounds the yaw plus a quarter turn to a multiple of 90: yaw 0 gives
						// round(1) × 90 = 90, and yaw 85 gives round(1.94) × 90 = 180.
						var currentRot = Mathf.RoundToInt((transform.rotation.eulerAngles.y + 90F) / 90F) * 90F;
						UnbindFromDragon();
						SetTargetRotation(Quaternion.Euler(transform.rotation.eulerAngles.x, currentRot, transform.rotation.eulerAngles.z));
						SetTargetPosition(targetBlock.transform.position);
						if (LevelData.UserSettings.Movement == SettingsCanvas.UserSettings.MovementSpeed.Skip) {
							Skip();
						}
						PersistentDragonExtras.DragonState = State.Landed;
						// The saved state becomes Landed and not travelling, so a later
						// RestoreDragonState keeps the landing.
						PersistentDragonExtras.SavedState = PersistentDragonExtras.DragonState;
						PersistentDragonExtras.SavedIsTravelling = false;
						UnclaimHeadAndTail();
						ClaimHeadAndTail(targetForwardLeft, targetForwardRight);
					} else {
						if (LevelData != null && LevelData.FightMode) {
							RestoreDragonState();
						}
						LevelData.GroupControls.DoBounceEffect(dir);
						return false;
					}
				}
				else {
					// Over abyss the dragon stays parented and shifts its claims forward with the
					// group.
					if (!PersistentDragonExtras.IsTravelling) {
						BindToDragon();
					}
					UnclaimHeadAndTail();
					ClaimHeadAndTail(targetTargetForward, targetUnder);
					SetTargetLocalRotation(Quaternion.identity);
				}
			}
			else if (MapBoundaryTeleport != null) {
				// Marks the return placement, then aims the teleport at the configured level and
				// point before sending the players.
				PersistentDragonExtras.MoveDragonNextTime = true;
				MapBoundaryTeleport.ExitData.TargetLevelName = TargetLevelName;
				MapBoundaryTeleport.ExitData.TargetPointName = TargetPointName;
				MapBoundaryTeleport.TeleportPlayers(BlockMembers);
			}
			break;
		}
		PersistentDragonExtras.FirstMove = false;
		return true;
	}

	/// <summary>
	/// Null blocks are skipped, so a probe that falls off the grid claims nothing.
	/// </summary>
	void ClaimHeadAndTail(BuildingBlock head, BuildingBlock tail) {
		if (head != null) {
			head.ClaimBy(this);
		}
		if (tail != null) {
			tail.ClaimBy(this);
		}
	}

	IEnumerator ClaimHeadAndTailLater() {
		yield return new WaitForFixedUpdate();
		ClaimHeadAndTail();
	}

	/// <summary>
	/// Claims the squares half a square ahead of and behind the dragon in its current pose.
	/// </summary>
	void ClaimHeadAndTail() {
		var head = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * (LevelData.SquareSize / 2)));
		var tail = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.back * (LevelData.SquareSize / 2)));
		if (head != null) {
			head.ClaimBy(this);
		}
		if (tail != null) {
			tail.ClaimBy(this);
		}
	}

	/// <summary>
	/// Releases the same squares ClaimHeadAndTail would pick now, so it must run before the pose
	/// changes.
	/// </summary>
	void UnclaimHeadAndTail() {
		var head = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * (LevelData.SquareSize / 2)));
		var tail = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.back * (LevelData.SquareSize / 2)));
		if (head != null) {
			head.Unclaim(this);
		}
		if (tail != null) {
			tail.Unclaim(this);
		}
	}

	/// <summary>
	/// Parents the dragon to the group so it moves with it; SyncParents brings the inherited
	/// bookkeeping up to date.
	/// </summary>
	public void BindToDragon() {
		PersistentDragonExtras.IsTravelling = true;
		transform.SetParent(LevelData.GroupControls.transform);
		SyncParents();	
	}
	/// <summary>
	/// Detaches the dragon first while DragonState is unchanged, so UnbindFromDragon still sees a
	/// Flying state.
	/// </summary>
	public void ResetDragonState() {
		UnbindFromDragon();
		PersistentDragonExtras.DragonState = State.Unboarded;
	}
	/// <summary>
	/// Only a flying dragon is given new targets: the group's target transform applied to the
	/// dragon's local offset and the group's target rotation, which is where it will rest once the
	/// group arrives. It is then unparented with its world pose kept.
	/// </summary>
	public void UnbindFromDragon() {
		if (PersistentDragonExtras.DragonState == State.Flying) {
			PersistentDragonExtras.IsTravelling = false;
			var savedTransformPosition = LevelData.GroupControls.TargetTransform.TransformPoint(transform.localPosition);
			var savedTransformRotation = LevelData.GroupControls.TargetTransform.rotation;
			SetTargetPosition(savedTransformPosition);
			SetTargetRotation(savedTransformRotation);
		}
		transform.SetParent(null, true);
		SyncParents();
	}

	/// <summary>
	/// Captures the two fields RestoreDragonState reapplies.
	/// </summary>
	public void SaveDragonState() {
		PersistentDragonExtras.SavedIsTravelling = PersistentDragonExtras.IsTravelling;
		PersistentDragonExtras.SavedState = PersistentDragonExtras.DragonState;
	}
	/// <summary>
	/// Rebinds or unbinds to match the restored travel flag.
	/// </summary>
	public void RestoreDragonState() {
		PersistentDragonExtras.IsTravelling = PersistentDragonExtras.SavedIsTravelling;
		PersistentDragonExtras.DragonState = PersistentDragonExtras.SavedState;
		if (PersistentDragonExtras.IsTravelling) {
			BindToDragon();
		} else {
			UnbindFromDragon();
		}
	}

	public override string CreateExtras() {
		return JsonConvert.SerializeObject(PersistentDragonExtras);
	}

	/// <summary>
	/// Null or empty JSON leaves the current extras unchanged.
	/// </summary>
	public override void ParseExtras(string extras) {
		var persistentExtras = JsonConvert.DeserializeObject<PersistentDragonTransportExtras>(extras);
		if (persistentExtras == null) return;
		// Data saved in the middle of a carrying move is loaded as flying and travelling, so
		// FixOpenOrMoved binds the dragon to the group again.
		if (persistentExtras.IsMovingBlockMembers) {
			persistentExtras.IsTravelling = true;
			persistentExtras.DragonState = State.Flying;
		}
		PersistentDragonExtras = persistentExtras;
	}

	/// <summary>
	/// True when any claimer besides this dragon is present: {this} gives false, {this, player} or
	/// {player} gives true.
	/// </summary>
	private bool ClaimedBySomebodyElse(BuildingBlock targetForward) {
		return targetForward.ClaimedBy.Count > 1 
			|| (targetForward.ClaimedBy.Count == 1 && !targetForward.ClaimedBy.Contains(this));
	}
}
