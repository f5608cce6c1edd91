/*
 * Holds the per-cell state of a grid path search and checks whether a found route is still usable.
 * Blocks is a fixed 200 by 100 array of PathBlock cells indexed by grid X and Z, each storing a
 * distance score, role flags, the compass direction to move in and a link to the next cell on the
 * route. Reset prepares the grid and search flags for a new run. IsStillValid follows the
 * NextBlockOnPath chain from a world position and asks LevelData's building blocks whether
 * anything now obstructs it. NeighboursComparer orders building blocks by grid distance to a
 * target.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Path Map")]
public class PathMap
{
    public class PathBlock
    {
        public int GridX;
        public int GridZ;
        public int DistanceScore = int.MaxValue;
        public bool IsReset;
        public bool IsStart;
        public bool IsTarget;
        public bool IsLastBlock;
        public bool InShortestPath;
        public AnchoredItem.CompassDirection DesiredDirection;
        public PathBlock NextBlockOnPath;

        /// <summary>
        /// Maps North, East, South and West to 0, 90, 180 and 270 degrees; any other value, such as
        /// Middle, returns -1.
        /// </summary>
        public float GetDesiredRotation()
        {
            switch (DesiredDirection)
            {
                case AnchoredItem.CompassDirection.North:
                    return 0f;
                case AnchoredItem.CompassDirection.East:
                    return 90f;
                case AnchoredItem.CompassDirection.South:
                    return 180f;
                case AnchoredItem.CompassDirection.West:
                    return 270f;
            }

            return -1.0f;
        }

        /// <summary>
        /// Buckets an angle into ranges around those values: 100 becomes East, but 350 becomes West
        /// rather than North, and negative angles become North. Clears IsReset so the next Reset
        /// reinitializes this cell.
        /// </summary>
        public void SetDesiredRotation(float angle)
        {
            if (angle < 45f)
            {
                DesiredDirection = AnchoredItem.CompassDirection.North;
            }
            else if (angle < 135f)
            {
                DesiredDirection = AnchoredItem.CompassDirection.East;
            }
            else if (angle < 225f)
            {
                DesiredDirection = AnchoredItem.CompassDirection.South;
            }
            else
            {
                DesiredDirection = AnchoredItem.CompassDirection.West;
            }

            IsReset = false;
        }
    }

    /// <summary>
    /// Fixed size: valid GridX values are 0 to 199 and GridZ 0 to 99, and every loop in this class
    /// uses these bounds.
    /// </summary>
    public PathBlock[,] Blocks = new PathBlock[200, 100];
    public bool WorkInProgress;
    public bool HeuristicsFinished;
    public bool ScoringFinished;
    public bool PathFound;
    public bool TargetReached;
    public BuildingBlock StartingBlock;
    public BuildingBlock TargetBlock;
    public int TargetDistance = int.MaxValue;
    public IComparer<BuildingBlock> Comparer;
    public int BlockCounter;
    public long StartTime;
    public long LastYieldTime;
    public long EndTime;
    public AnchoredItem LookingFor;
    public EnvironmentItem Owner;
    public HashSet<BuildingBlock> ExcludedBlocks = new HashSet<BuildingBlock>();
    public List<GameObject> Markers = new List<GameObject>();
    public bool VisualizeRoute;
    public bool LogCsv;
    public BuildingBlock.ObstructionRequest Request;
    public bool PenalizeWalls;
    public bool PenalizeDrySpots;

    public PathMap()
    {
    }

    /// <summary>
    /// Copies flags and references. The Blocks array is new, but its cells are the same PathBlock
    /// objects as the original's, so changing a cell in either map shows in both. The two
    /// collections are new, holding the same entries.
    /// </summary>
    public PathMap(PathMap original)
    {
        WorkInProgress = original.WorkInProgress;
        HeuristicsFinished = original.HeuristicsFinished;
        ScoringFinished = original.ScoringFinished;
        PathFound = original.PathFound;
        TargetReached = original.TargetReached;
        StartingBlock = original.StartingBlock;
        TargetBlock = original.TargetBlock;
        TargetDistance = original.TargetDistance;
        Comparer = original.Comparer;
        BlockCounter = original.BlockCounter;
        StartTime = original.StartTime;
        LastYieldTime = original.LastYieldTime;
        EndTime = original.EndTime;
        LookingFor = original.LookingFor;
        Owner = original.Owner;
        VisualizeRoute = original.VisualizeRoute;
        LogCsv = original.LogCsv;
        Request = original.Request;
        PenalizeWalls = original.PenalizeWalls;
        PenalizeDrySpots = original.PenalizeDrySpots;

        for (var index0 = 0; index0 < 200; index0++)
        {
            for (var index1 = 0; index1 < 100; index1++)
            {
                Blocks[index0, index1] = original.Blocks[index0, index1];
            }
        }

        foreach (var excludedBlock in original.ExcludedBlocks)
        {
            ExcludedBlocks.Add(excludedBlock);
        }
        foreach (var marker in original.Markers)
        {
            Markers.Add(marker);
        }
    }

    public void Reset()
    {
        for (var index0 = 0; index0 < 200; index0++)
        {
            for (var index1 = 0; index1 < 100; index1++)
            {
                // Null cells are created here, so after the first Reset every cell exists. Cells
                // still flagged IsReset are skipped, so code that changes a cell must clear that
                // flag for Reset to restore it.
                var block = Blocks[index0, index1] ?? new PathBlock();
                if (block.IsReset)
                {
                    continue;
                }
                block.GridX = index0;
                block.GridZ = index1;
                block.DistanceScore = int.MaxValue;
                block.IsReset = true;
                block.IsStart = false;
                block.IsTarget = false;
                block.IsLastBlock = false;
                block.InShortestPath = false;
                block.DesiredDirection = AnchoredItem.CompassDirection.Middle;
                Blocks[index0, index1] = block;
            }
        }

        // LookingFor, Owner, Comparer, the timings and Markers are left untouched.
        Request = null;
        WorkInProgress = false;
        ScoringFinished = false;
        HeuristicsFinished = false;
        PathFound = false;
        TargetReached = false;
        StartingBlock = null;
        TargetBlock = null;
        TargetDistance = int.MaxValue;
        BlockCounter = 0;
        ExcludedBlocks.Clear();
    }

    public bool IsStillValid(LevelData levelData, Vector3 position)
    {
        if (!PathFound)
        {
            return false;
        }

        if (LookingFor == null)
        {
            return false;
        }

        // Refreshes the sought item's coordinates, so if the item has moved and no longer shares
        // the target block the path is reported invalid.
        LookingFor.UpdateCoordinates();

        if (!LookingFor.SharesBlockWith(TargetBlock))
        {
            return false;
        }

        var anchor = AnchoredItem.Anchor.PositionToAnchor(position);
        var block = Blocks[anchor.GridX, anchor.GridZ];
        // Standing on the route's last cell counts as valid without further checks.
        if (block != null && block.IsLastBlock)
        {
            return true;
        }

        // The walk only starts from a cell on the shortest path; any other cell yields false. Each
        // step checks the obstruction between consecutive building blocks on the floor of the
        // given position.
        var nextBlock = block != null && block.InShortestPath ? block.NextBlockOnPath : null;
        while (block != null && nextBlock != null)
        {
            var previousBuildingBlock = levelData.GetBlockByAnchor(anchor.FloorNumber, block.GridX, block.GridZ);
            var nextBuildingBlock = levelData.GetBlockByAnchor(anchor.FloorNumber, nextBlock.GridX, nextBlock.GridZ);
            if (!previousBuildingBlock || !nextBuildingBlock)
            {
                return false;
            }

            var obstacle = nextBuildingBlock.GetObstructionFrom(previousBuildingBlock, Request);
            if (nextBlock.IsLastBlock)
            {
                // last block is OK if it doesn't have a blocker
                return !obstacle;
            }

            if (obstacle)
            {
                return false;
            }

            block = nextBlock;
            nextBlock = block.NextBlockOnPath;
        }

        // Reached when the chain ends without reaching the last cell.
        return false;
    }

    public class NeighboursComparer : IComparer<BuildingBlock>
    {
        private readonly BuildingBlock _targetBlock;

        public NeighboursComparer(BuildingBlock targetBlock)
        {
            _targetBlock = targetBlock;
        }

        /// <summary>
        /// Compares Manhattan distances to the target: with the target at (5,5), a block at (6,5)
        /// scores 1 and one at (5,8) scores 3, so the result is -2 and the first sorts ahead.
        /// </summary>
        public int Compare(BuildingBlock left, BuildingBlock right)
        {
            var distanceLeft = Mathf.Abs(left.GridX - _targetBlock.GridX) +
                               Mathf.Abs(left.GridZ - _targetBlock.GridZ);
            var distanceRight = Mathf.Abs(right.GridX - _targetBlock.GridX) +
                                Mathf.Abs(right.GridZ - _targetBlock.GridZ);
            return distanceLeft - distanceRight;
        }
    }
}
