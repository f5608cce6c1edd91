/*
 * Keeps a scene object's position on a three-axis level grid of floor, X column and Z row, and
 * answers neighbour and direction questions from it. Position converts to grid cells by dividing
 * by LevelData.SquareSize and LevelData.FloorDistance. The component's grid fields are recomputed
 * from its transform on OnEnable and Skip, or from TargetTransform when present. Block
 * comparisons, radius checks and neighbour lookups then read those fields. The nested Anchor
 * carries the same three numbers as a standalone value with value equality, so a cell can be
 * compared or hashed without an object in the scene.
 */
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

[System.Serializable]
public class AnimationEntry
{
	public AnimationClip Clip;
	public bool ReverseAnimation;
	public AudioClip Sound;

	[HideInInspector]
	public string ClipName;
}

/// <summary>
/// Pairs a Character with an integer score.
/// </summary>
public class FightOrderEntry
{
	public Character Fighter;
	public int Score;
}


[AddComponentMenu("Seven Mages/Internal/Anchored Item", 1)]
[System.Serializable]
public class AnchoredItem : SmoothTools
{
	/// <summary>
	/// A grid cell as a plain value; -1 in every field marks a cell that has not been set.
	/// </summary>
	[System.Serializable]
	public class Anchor
	{
		public int FloorNumber = -1;
		public int GridX = -1;
		public int GridZ = -1;

		public override string ToString()
		{
			return "[" + FloorNumber + "][" + GridX + "; " + GridZ + "]";
		}

		protected bool Equals(Anchor other)
		{
			return FloorNumber == other.FloorNumber && GridX == other.GridX && GridZ == other.GridZ;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// The exact-type check means an instance of a subclass never equals a base Anchor even
			// when all three fields match.
			if (obj.GetType() != GetType()) return false;
			return Equals((Anchor) obj);
		}

		public override int GetHashCode()
		{
			// Combines the three fields in the same ones that Equals compares, so equal anchors
			// hash alike; unchecked lets the multiplication by 397 wrap on overflow instead of
			// throwing.
			unchecked
			{
				var hashCode = FloorNumber;
				hashCode = (hashCode*397) ^ GridX;
				hashCode = (hashCode*397) ^ GridZ;
				return hashCode;
			}
		}

		/// <summary>
		/// Floor is rounded to the nearest whole but X and Z are truncated toward zero; with a
		/// SquareSize of 10, x = 25 gives GridX 2 and x = -5 gives 0, not -1.
		/// </summary>
		public static Anchor PositionToAnchor(Vector3 position)
		{
			return new Anchor
			{
				FloorNumber = Mathf.RoundToInt(position.y/LevelData.FloorDistance),
				GridX = (int) (position.x/LevelData.SquareSize),
				GridZ = (int) (position.z/LevelData.SquareSize)
			};
		}

		/// <summary>
		/// Returns the cell's corner, not its centre; if LevelData evaluates false, floors are
		/// spaced 100 units apart.
		/// </summary>
		public static Vector3 AnchorToPosition(Anchor anchor)
		{
			return new Vector3(anchor.GridX*LevelData.SquareSize, anchor.FloorNumber*(LevelData ? LevelData.FloorDistance : 100f),
				anchor.GridZ*LevelData.SquareSize);
		}

		/// <summary>
		/// True for the unset -1 anchor and also for the real cell [0][0; 0], since every field
		/// only has to be zero or below.
		/// </summary>
		public bool IsEmpty()
		{
			return (FloorNumber <= 0 && GridX <= 0 && GridZ <= 0);
		}
	}

	/// <summary>
	/// Middle is 0 and so is the default value; the enum is stored as a number, so reordering the
	/// members changes what saved values mean.
	/// </summary>
	public enum CompassDirection
	{
		Middle = 0, East, South, North, West, SouthEast, NorthEast, SouthWest, NorthWest
	}

	/// <summary>
	/// Returns a fresh copy, so changing it does not move this item.
	/// </summary>
	public Anchor GetAnchor()
	{
		return new Anchor {FloorNumber = FloorNumber, GridX = GridX, GridZ = GridZ};
	}

	/// <summary>
	/// Refreshes the grid fields after the base enable logic runs, so lookups made right after
	/// enabling see the current transform.
	/// </summary>
	public override void OnEnable() {
		base.OnEnable();
		UpdateCoordinates();
	}

	/// <summary>
	/// Recomputes the cell after the base call, so any position change the skip makes is reflected
	/// in the grid fields.
	/// </summary>
	public override void Skip() {
		base.Skip();
		UpdateCoordinates();
	}

	[HideInInspector] public CompassDirection Direction = CompassDirection.Middle;
	[HideInInspector] public int FloorNumber;
	[HideInInspector] public int GridX;
	[HideInInspector] public int GridZ;

	/// <summary>
	/// Besides the same cell, requires the two transforms to be less than 2 + LevelCeilingHeight
	/// apart vertically; a null or destroyed item gives false through Unity's object bool check.
	/// </summary>
	public bool SharesBlockWith(AnchoredItem anchoredItem) {
		if (!anchoredItem) return false;
		return (anchoredItem.FloorNumber == FloorNumber
				&& anchoredItem.GridX == GridX
				&& anchoredItem.GridZ == GridZ
				&& Mathf.Abs(anchoredItem.transform.position.y - transform.position.y) < 2f + LevelData.LevelCeilingHeight);
	}
	
	public bool SharesBlockWith(Anchor anchor)
	{
		if (anchor == null) return false;
		return ( anchor.FloorNumber == FloorNumber && anchor.GridX == GridX && anchor.GridZ == GridZ );
	}
	
	/// <summary>
	/// Same test without the null check, so the caller must pass a live item or a
	/// NullReferenceException follows.
	/// </summary>
	public bool UnsafeSharesBlockWith(AnchoredItem anchoredItem) {
		return (anchoredItem.GridX == GridX 
			&& anchoredItem.GridZ == GridZ
			&& anchoredItem.FloorNumber == FloorNumber
			&& Mathf.Abs(anchoredItem.transform.position.y - transform.position.y) < 2f + LevelData.LevelCeilingHeight);
	}

	public bool UnsafeSharesBlockWith(Anchor anchor ) {
		return (anchor.FloorNumber == FloorNumber 
			&& anchor.GridX == GridX 
			&& anchor.GridZ == GridZ);
	}
	// Square radius around center item
	public bool IsWithinSquareRadius(AnchoredItem center, int radius)
	{
		// Bounds are inclusive, so radius 1 around (5, 5) accepts X and Z from 4 to 6, a 3×3
		// block; a negative radius makes min exceed max and always returns false.
		var gridXMin = center.GridX - radius;
		var gridZMin = center.GridZ - radius;
		var gridXMax = center.GridX + radius;
		var gridZMax = center.GridZ + radius;

		return GridX <= gridXMax && GridX >= gridXMin  && GridZ <= gridZMax && GridZ >= gridZMin && FloorNumber == center.FloorNumber;
	}

	/// <summary>
	/// East is +X, West -X, North +Z and South -Z; diagonals combine both steps, and Middle or any
	/// unlisted value returns a copy of this item's own cell.
	/// </summary>
	public Anchor GetNeighbourAnchorByDirection(CompassDirection direction)
	{
		switch (direction) {
			case CompassDirection.East:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX + 1, GridZ = GridZ};
			case CompassDirection.South:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX, GridZ = GridZ - 1};
			case CompassDirection.North:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX, GridZ = GridZ + 1};
			case CompassDirection.West:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX - 1, GridZ = GridZ};
			case CompassDirection.SouthEast:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX + 1, GridZ = GridZ - 1};
			case CompassDirection.NorthEast:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX + 1, GridZ = GridZ + 1};
			case CompassDirection.SouthWest:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX - 1, GridZ = GridZ - 1};
			case CompassDirection.NorthWest:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX - 1, GridZ = GridZ + 1};
			default:
				return new Anchor {FloorNumber = FloorNumber, GridX = GridX, GridZ = GridZ};
		}
	}

	/// <summary>
	/// Only the four cardinal directions move; any diagonal or Middle falls back to this item's own
	/// cell.
	/// </summary>
	public Anchor GetNeighbourAnchorByDirectionSubset(CompassDirection direction)
	{
		if (direction == CompassDirection.East) return new Anchor {FloorNumber = FloorNumber, GridX = GridX + 1, GridZ = GridZ};
		if (direction == CompassDirection.South) return new Anchor {FloorNumber = FloorNumber, GridX = GridX, GridZ = GridZ - 1};
		if (direction == CompassDirection.North) return new Anchor {FloorNumber = FloorNumber, GridX = GridX, GridZ = GridZ + 1};
		if (direction == CompassDirection.West) return new Anchor {FloorNumber = FloorNumber, GridX = GridX - 1, GridZ = GridZ};

		return new Anchor {FloorNumber = FloorNumber, GridX = GridX, GridZ = GridZ};
	}

	public virtual void UpdateCoordinates() {
		// Returns early once the component has been destroyed, so a late call leaves the last
		// coordinates in place.
		if (!this) return;

		FloorNumber = Mathf.RoundToInt(transform.position.y/LevelData.FloorDistance);
		GridX = (int) (transform.position.x/LevelData.SquareSize);
		GridZ = (int) (transform.position.z/LevelData.SquareSize);
	}

	public virtual void UpdateFutureCoordinates() {
		// With no TargetTransform, falls back to the current transform; otherwise it uses the
		// target transform's position, with the same rounding as UpdateCoordinates.
		if (!TargetTransform) {
			UpdateCoordinates();
			return;
		}

		FloorNumber = Mathf.RoundToInt(TargetTransform.position.y/LevelData.FloorDistance);
		GridX = (int)(TargetTransform.position.x / LevelData.SquareSize);
		GridZ = (int)(TargetTransform.position.z / LevelData.SquareSize);
	}


	public static CompassDirection InvertDirection(CompassDirection direction)
	{
		switch (direction)
		{
			case CompassDirection.East : return CompassDirection.West;
			case CompassDirection.South : return CompassDirection.North;
			case CompassDirection.North : return CompassDirection.South;
			case CompassDirection.West : return CompassDirection.East;
			case CompassDirection.SouthEast : return CompassDirection.NorthWest;
			case CompassDirection.NorthEast : return CompassDirection.SouthWest;
			case CompassDirection.SouthWest : return CompassDirection.NorthEast;
			case CompassDirection.NorthWest : return CompassDirection.SouthEast;
			default : return CompassDirection.Middle;
		}
	}

	/// <summary>
	/// For a diagonal, mirroring across one of its own components flips only that component:
	/// SouthEast mirrored by South becomes NorthEast, and by East becomes SouthWest. Every other
	/// pairing, including any cardinal direction, falls back to a full inversion.
	/// </summary>
	public static CompassDirection MirrorDirection(CompassDirection direction, CompassDirection mirroringDirection)
	{
		switch (direction) {
			case CompassDirection.SouthEast:

				if (mirroringDirection == CompassDirection.South) return CompassDirection.NorthEast;
				if (mirroringDirection == CompassDirection.East) return CompassDirection.SouthWest;
				return InvertDirection(direction);
			case CompassDirection.NorthEast:
				if (mirroringDirection == CompassDirection.North) return CompassDirection.SouthEast;
				if (mirroringDirection == CompassDirection.East) return CompassDirection.NorthWest;
				return InvertDirection(direction);
			case CompassDirection.SouthWest:
				if (mirroringDirection == CompassDirection.South) return CompassDirection.NorthWest;
				if (mirroringDirection == CompassDirection.West) return CompassDirection.SouthEast;
				return InvertDirection(direction);
			case CompassDirection.NorthWest:
				if (mirroringDirection == CompassDirection.North) return CompassDirection.SouthWest;
				if (mirroringDirection == CompassDirection.West) return CompassDirection.NorthEast;
				return InvertDirection(direction);
			default:
				return InvertDirection(direction);
		}
	}

	/// <summary>
	/// A cardinal target matches both diagonals that contain it, so Direction NorthEast counts as
	/// East and as North. A diagonal or Middle target matches only on an exact match.
	/// </summary>
	public bool IsInDirection(CompassDirection targetDirection)
	{
		if (Direction == targetDirection) 
			return true;
		switch (targetDirection)
		{
			case CompassDirection.East :
				return Direction == CompassDirection.NorthEast || Direction == CompassDirection.SouthEast;
			case CompassDirection.South :
				return Direction == CompassDirection.SouthWest || Direction == CompassDirection.SouthEast;
			case CompassDirection.North :
				return Direction == CompassDirection.NorthWest || Direction == CompassDirection.NorthEast;
			case CompassDirection.West :
				return Direction == CompassDirection.NorthWest || Direction == CompassDirection.SouthWest;
			default :
				return false;
		}
	}
}
