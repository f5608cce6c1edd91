/*
 * Finds grid routes for a PathMap in two stages. A recursive depth-first scoring pass writes a
 * DistanceScore into each reachable PathBlock, and a backtrack from the target then follows the
 * lowest scores to mark the shortest path. The remaining methods serve play on the grid: facing
 * and angle tests, floor visibility switched in frame-sliced batches, auto-mapping by raycast, and
 * party inventory queries. They also cover pending target selection, renderer material edits, GUI
 * toggling, experience sharing and localized names. The PathMap carries all search state (Blocks,
 * ExcludedBlocks, flags and scores) between the scoring and evaluation methods.
 * WaitForCharacterSelection or WaitForBlockSelection must run before the matching Select method,
 * because those methods share AttackWaiting.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

public partial class LevelData : MonoBehaviour
{
    /// <summary>
    /// Runs one full search. It builds the set of items the request should ignore, scores the map
    /// once or twice, and can backtrack the result and dump it as CSV. On return WorkInProgress is
    /// false and EndTime is set, so EndTime minus StartTime gives the search time in milliseconds
    /// from Environment.TickCount.
    /// </summary>
    private void FindPathSync(PathMap pathMap, PathFindingMode mode, bool evaluate)
    {
        pathMap.StartTime = Environment.TickCount;
        pathMap.LastYieldTime = Environment.TickCount;
        HashSet<EnvironmentItem> myExcludeList = new HashSet<EnvironmentItem>();
        myExcludeList.Add(pathMap.Owner);
        // The as cast yields null when LookingFor is not an EnvironmentItem, so the set may hold a
        // single null entry.
        myExcludeList.Add(pathMap.LookingFor as EnvironmentItem);

        // Enemies ignore the characters that GetBlockCharacters reports for the target block and
        // requester. Any other owner ignores every player character instead.
        if (pathMap.Owner is Enemy)
        {
            List<Character> alliedMembers = GetBlockCharacters(pathMap.TargetBlock, pathMap.Request.Requester);
            for (int i = 0; i < alliedMembers.Count; i++)
            {
                Character character = alliedMembers[i];
                myExcludeList.Add(character);
            }
        }
        else
        {
            for (int i = 0; i < Players.Count; i++)
            {
                PlayerCharacter character = Players[i];
                myExcludeList.Add(character);
            }
        }

        // The set is stored on the request, and the same request object is passed to
        // GetWalkableNeighbours during scoring.
        pathMap.Request.ItemsToExclude = myExcludeList;

        // BalancedRoute first runs a heuristic pass that fills DistanceScores. It then clears
        // BlockCounter and ExcludedBlocks so the second pass can revisit every block while keeping
        // the scores already written. The other modes skip straight to the single pass.
        if (mode == PathFindingMode.BalancedRoute)
        {
            pathMap.HeuristicsFinished = false;
            ScoreNeighboursSync(pathMap.StartingBlock, null, pathMap, PathFindingMode.BalancedRoute, true);
            pathMap.BlockCounter = 0;
            pathMap.ExcludedBlocks.Clear();
        }
        else
        {
            pathMap.HeuristicsFinished = true;
        }

        ScoreNeighboursSync(pathMap.StartingBlock, null, pathMap, mode, false);

        // Backtracking needs a scored target, so it starts from the target's PathBlock only when a
        // path was found and evaluation was asked for.
        if (pathMap.PathFound && evaluate)
        {
            PathMap.PathBlock endInfo = pathMap.Blocks[pathMap.TargetBlock.GridX, pathMap.TargetBlock.GridZ];
            EvaluateNeighbours(endInfo, pathMap);
        }

        pathMap.WorkInProgress = false;
        pathMap.EndTime = Environment.TickCount;

        // Writes one CSV line per X index, with one cell per Z index separated by semicolons. Each
        // cell holds the DistanceScore, and blocks on the shortest path also get a space and the
        // DesiredDirection name, so a row may read "3;4 North;5".
        if (evaluate && pathMap.LogCsv)
        {
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < pathMap.Blocks.GetLength(0); i++)
            {
                StringBuilder rowBuilder = new StringBuilder();
                for (int j = 0; j < pathMap.Blocks.GetLength(1); j++)
                {
                    PathMap.PathBlock pb = pathMap.Blocks[i, j];
                    rowBuilder.Append(pb.DistanceScore);

                    if (pb.InShortestPath)
                    {
                        rowBuilder.Append(" ");
                        rowBuilder.Append(pb.DesiredDirection);
                    }

                    if (j < (pathMap.Blocks.GetLength(1)) - 1)
                    {
                        rowBuilder.Append(";");
                    }
                }

                builder.AppendLine(rowBuilder.ToString());
            }

            // Overwrites MyMap.csv under persistentDataPath on every logged search. The path is
            // joined with a backslash separator.
            using (StreamWriter outfile = new StreamWriter(Application.persistentDataPath + "\\" + "MyMap.csv"))
            {
                outfile.Write(builder.ToString());
            }
        }
    }

    /// <summary>
    /// Recursive depth-first relaxation. A block is expanded only if it exists, is not in
    /// ExcludedBlocks and, when IncludeOpenTrapdoors is set, is not an open abyss. Each eligible
    /// walkable neighbour gets its score lowered to the parent's score plus a step cost and is then
    /// expanded in turn. A block can therefore be rescored many times as shorter routes reach it,
    /// and the recursion depth grows with route length.
    /// </summary>
    private void ScoreNeighboursSync(BuildingBlock parentBlock, BuildingBlock cameFromBlock, PathMap pathMap, PathFindingMode mode, bool heuristics)
    {
        // Counts every call, including calls that are rejected straight away.
        pathMap.BlockCounter++;

        if (parentBlock &&
            !pathMap.ExcludedBlocks.Contains(parentBlock) &&
            (!pathMap.Request.IncludeOpenTrapdoors || !parentBlock.IsOpenAbbys()))
        {
            // The block is marked excluded before its neighbours are fetched, so the recursion
            // below cannot loop back into it while it is being expanded.
            pathMap.ExcludedBlocks.Add(parentBlock);
            PathMap.PathBlock parentInfo = pathMap.Blocks[parentBlock.GridX, parentBlock.GridZ];
            List<BuildingBlock> myNeighbours = parentBlock.GetWalkableNeighbours(pathMap.ExcludedBlocks, pathMap.Request);
            myNeighbours.Sort(pathMap.Comparer);

            bool sameScoreFound = false;
            for (int i = 0; i < myNeighbours.Count; i++)
            {
                BuildingBlock myNeighbour = myNeighbours[i];
                PathMap.PathBlock myNeighbourInfo = pathMap.Blocks[myNeighbour.GridX, myNeighbour.GridZ];
                // Skips the block it came from and open abysses when trapdoors are included. It
                // also skips blocks already excluded, and prunes any branch whose parent already
                // matches or exceeds the best target distance found so far. A neighbour that
                // already scores no more than the parent is skipped too: parent 3 with neighbour 3
                // is skipped, while parent 3 with neighbour 7 goes on. In AnyRoute any neighbour
                // already scored (below int.MaxValue) is skipped, so each block is written only
                // once.
                if (myNeighbour == cameFromBlock ||
                    (pathMap.Request.IncludeOpenTrapdoors && myNeighbour.IsOpenAbbys()) ||
                    pathMap.ExcludedBlocks.Contains(myNeighbour) ||
                    parentInfo.DistanceScore >= pathMap.TargetDistance ||
                    parentInfo.DistanceScore >= myNeighbourInfo.DistanceScore ||
                    (mode == PathFindingMode.AnyRoute && myNeighbourInfo.DistanceScore < int.MaxValue))
                {
                    continue;
                }

                // Clears IsReset on every block whose score is written here.
                myNeighbourInfo.IsReset = false;

                // The step costs 2 when wall penalties are on and the block has any wall, or when
                // dry-spot penalties are on and the block's center lies in a dry spot. Otherwise
                // it costs 1, so parent 3 gives 4 or 5.
                int addedScore = ((pathMap.PenalizeWalls && myNeighbour.HasAnyWall()) || (pathMap.PenalizeDrySpots && IsInDrySpot(myNeighbour.GetCenterPosition(false, pathMap.Request.Requester)))) ? 2 : 1;

                myNeighbourInfo.DistanceScore = (parentInfo.DistanceScore + addedScore);

                // Outside AnyRoute, the first improved neighbour takes the parent out of
                // ExcludedBlocks so later routes can pass through it again. In BalancedRoute every
                // improved neighbour does this. CheckAndReturnNeighbour then reopens adjacent
                // blocks whose scores can still drop: around the neighbour in BalancedRoute,
                // around the parent otherwise.
                if (mode != PathFindingMode.AnyRoute)
                {
                    if (!sameScoreFound || mode == PathFindingMode.BalancedRoute)
                    {
                        if (!sameScoreFound)
                        {
                            pathMap.ExcludedBlocks.Remove(parentBlock);
                        }

                        if (mode == PathFindingMode.BalancedRoute)
                        {
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetNorthNeighbour(myNeighbour.FloorNumber, myNeighbour.GridX, myNeighbour.GridZ), pathMap);
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetSouthNeighbour(myNeighbour.FloorNumber, myNeighbour.GridX, myNeighbour.GridZ), pathMap);
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetWestNeighbour(myNeighbour.FloorNumber, myNeighbour.GridX, myNeighbour.GridZ), pathMap);
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetEastNeighbour(myNeighbour.FloorNumber, myNeighbour.GridX, myNeighbour.GridZ), pathMap);
                        }
                        else
                        {
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetSouthNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetNorthNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetEastNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
                            CheckAndReturnNeighbour(parentInfo.DistanceScore, cameFromBlock, GetWestNeighbour(parentBlock.FloorNumber, parentBlock.GridX, parentBlock.GridZ), pathMap);
                        }
                        sameScoreFound = true;
                    }
                }

                // Reaching the target records its score as TargetDistance, which tightens the
                // prune at the skip test. A later, shorter arrival lowers it again.
                if (myNeighbour == pathMap.TargetBlock)
                {
                    myNeighbourInfo.IsTarget = true;
                    pathMap.PathFound = true;
                    pathMap.TargetDistance = myNeighbourInfo.DistanceScore;
                }

                // The current block is passed as cameFromBlock so the child does not step straight
                // back into it.
                ScoreNeighboursSync(myNeighbour, parentBlock, pathMap, mode, heuristics);
            }
        }

        // Sets the finished flag for the pass this call belongs to. This happens on every return,
        // nested calls included.
        if (heuristics)
        {
            pathMap.HeuristicsFinished = true;
        }
        else
        {
            pathMap.ScoringFinished = true;
        }
    }

    /// <summary>
    /// Reopens one adjacent block for rescoring. Grid edges, where the neighbour lookup returns
    /// null, and the block just left are ignored. The block is removed from ExcludedBlocks when its
    /// score exceeds the parent score plus the largest possible step: 1 with no penalties, 2
    /// otherwise. With parent 4 and no penalties, a block scored 6 is reopened and one scored 5 is
    /// not.
    /// </summary>
    private void CheckAndReturnNeighbour(int parentScore, BuildingBlock cameFromBlock, BuildingBlock neighbourBlock, PathMap pathMap)
    {
        if (neighbourBlock == null || neighbourBlock == cameFromBlock)
        {
            return;
        }

        PathMap.PathBlock neighbourInfo = pathMap.Blocks[neighbourBlock.GridX, neighbourBlock.GridZ];

        // With either penalty enabled the largest step is used, so only blocks that surely improve
        // are reopened.
        int addedScore = (!pathMap.PenalizeWalls && !pathMap.PenalizeDrySpots) ? 1 : 2;

        if (neighbourInfo.DistanceScore > (parentScore + addedScore))
        {
            pathMap.ExcludedBlocks.Remove(neighbourBlock);
        }
    }

    /// <summary>
    /// Walks back from the target towards the start. Each adjacent block that is not yet on the
    /// path, not the target and not the last block becomes a candidate, and is told to face back
    /// towards the current block. The lowest-scored reachable candidate joins the path and links to
    /// the current block, and the recursion continues from it until a start block is reached.
    /// </summary>
    private void EvaluateNeighbours(PathMap.PathBlock parentInfo, PathMap pathMap)
    {
        if (parentInfo.IsStart)
        {
            return;
        }

        List<PathMap.PathBlock> openNeighbours = new List<PathMap.PathBlock>();

        PathMap.PathBlock bestPathMatchingDesiredDirection = null;

        // East is tried only while GridX is below 199 and west only while it is above 0. The Z
        // checks below use 99 and 0 the same way.
        if (parentInfo.GridX < 199)
        {
            PathMap.PathBlock eastNeighbourInfo = pathMap.Blocks[parentInfo.GridX + 1, parentInfo.GridZ];
            if (!eastNeighbourInfo.InShortestPath && !eastNeighbourInfo.IsTarget && !eastNeighbourInfo.IsLastBlock)
            {
                openNeighbours.Add(eastNeighbourInfo);
                eastNeighbourInfo.IsReset = false;
                // DesiredDirection is written on every open candidate, not only on the one chosen.
                // An east neighbour points West, back at the current block.
                eastNeighbourInfo.DesiredDirection = AnchoredItem.CompassDirection.West;
                if (parentInfo.DesiredDirection == eastNeighbourInfo.DesiredDirection)
                {
                    bestPathMatchingDesiredDirection = eastNeighbourInfo;
                }
            }
        }
        if (parentInfo.GridX > 0)
        {
            PathMap.PathBlock westNeighbourInfo = pathMap.Blocks[parentInfo.GridX - 1, parentInfo.GridZ];
            if (!westNeighbourInfo.InShortestPath && !westNeighbourInfo.IsTarget && !westNeighbourInfo.IsLastBlock)
            {
                openNeighbours.Add(westNeighbourInfo);
                westNeighbourInfo.IsReset = false;
                westNeighbourInfo.DesiredDirection = AnchoredItem.CompassDirection.East;
                if (parentInfo.DesiredDirection == westNeighbourInfo.DesiredDirection)
                {
                    bestPathMatchingDesiredDirection = westNeighbourInfo;
                }
            }
        }
        if (parentInfo.GridZ < 99)
        {
            PathMap.PathBlock northNeighbourInfo = pathMap.Blocks[parentInfo.GridX, parentInfo.GridZ + 1];
            if (!northNeighbourInfo.InShortestPath && !northNeighbourInfo.IsTarget && !northNeighbourInfo.IsLastBlock)
            {
                openNeighbours.Add(northNeighbourInfo);
                northNeighbourInfo.IsReset = false;
                northNeighbourInfo.DesiredDirection = AnchoredItem.CompassDirection.South;
                if (parentInfo.DesiredDirection == northNeighbourInfo.DesiredDirection)
                {
                    bestPathMatchingDesiredDirection = northNeighbourInfo;
                }
            }
        }
        if (parentInfo.GridZ > 0)
        {
            PathMap.PathBlock southNeighbourInfo = pathMap.Blocks[parentInfo.GridX, parentInfo.GridZ - 1];
            if (!southNeighbourInfo.InShortestPath && !southNeighbourInfo.IsTarget && !southNeighbourInfo.IsLastBlock)
            {
                openNeighbours.Add(southNeighbourInfo);
                southNeighbourInfo.IsReset = false;
                southNeighbourInfo.DesiredDirection = AnchoredItem.CompassDirection.North;
                if (parentInfo.DesiredDirection == southNeighbourInfo.DesiredDirection)
                {
                    bestPathMatchingDesiredDirection = southNeighbourInfo;
                }
            }
        }

        // The candidate whose direction matches the parent's is seeded first, and the loop
        // replaces it only on a strictly lower score, so straight runs win ties. With a south and
        // an east candidate both scored 5 and parent direction North, the south one is kept; with
        // east at 4, east wins.
        if (openNeighbours.Count > 0)
        {
            PathMap.PathBlock nextBlockOnPath = bestPathMatchingDesiredDirection;
            for (int i = 0; i < openNeighbours.Count; i++)
            {
                PathMap.PathBlock neighbourInfo = openNeighbours[i];
                if (neighbourInfo.InShortestPath || neighbourInfo.DistanceScore >= int.MaxValue)
                {
                    continue;
                }

                if (nextBlockOnPath == null || neighbourInfo.DistanceScore < nextBlockOnPath.DistanceScore)
                {
                    nextBlockOnPath = neighbourInfo;
                }
            }

            // An unscored seed (int.MaxValue) is never accepted, so the walk stops when no scored
            // candidate remains.
            if (nextBlockOnPath != null && nextBlockOnPath.DistanceScore < int.MaxValue)
            {
                // The block chosen right after the target is flagged IsLastBlock, which also keeps
                // it out of later candidate lists.
                if (parentInfo.IsTarget)
                {
                    nextBlockOnPath.IsLastBlock = true;
                }

                nextBlockOnPath.IsReset = false;
                nextBlockOnPath.InShortestPath = true;
                // NextBlockOnPath points towards the target, so the links lead from the start side
                // to the goal.
                nextBlockOnPath.NextBlockOnPath = parentInfo;

                if (pathMap.VisualizeRoute)
                {
                    // Each path step spawns an arrow prefab loaded from Resources. It is rotated
                    // about Y by the block's desired rotation, placed at the block center on the
                    // target's floor, and kept in Markers.
                    GameObject arrow = (GameObject)Instantiate(Resources.Load("temp_way_arrow"));
                    arrow.transform.rotation = Quaternion.Euler(new Vector3(0, nextBlockOnPath.GetDesiredRotation(), 0));
                    arrow.transform.position = GetBlockByAnchor(pathMap.TargetBlock.FloorNumber, nextBlockOnPath.GridX, nextBlockOnPath.GridZ).GetCenterPosition(true, null);
                    pathMap.Markers.Add(arrow);
                }

                EvaluateNeighbours(nextBlockOnPath, pathMap);
            }
        }
    }

    /** Returns true if the target position is in front of the transform. */
    public bool IsInFrontOfMe(Transform myTransform, Vector3 targetPosition)
    {
        // With inCameraFov false this reduces to the half-space test against forward.
        return IsInFrontOfMe(myTransform, targetPosition, false);
    }

    /// <summary>
    /// Without the field-of-view option, or when GroupControls is missing, only the half-space test
    /// decides. Otherwise that result is set aside, and the method returns whether the angle
    /// between forward and the direction to the target is below the camera's fieldOfView in
    /// degrees. For example, forward (0,0,1) and offset (1,0,1) give 45, which passes a fieldOfView
    /// of 60.
    /// </summary>
    public bool IsInFrontOfMe(Transform myTransform, Vector3 targetPosition, bool inCameraFov)
    {
        bool isInFrontOfMe = IsOnSideOfMe(myTransform, targetPosition, myTransform.forward);

        if (!inCameraFov || !GroupControls)
        {
            return isInFrontOfMe;
        }

        float angleInFront = AlternativeAngle(myTransform.forward, targetPosition - myTransform.position);

        return angleInFront < GroupControls.PerspectiveCamera.fieldOfView;
    }

    /// <summary>
    /// Returns the unsigned angle in degrees, from 0 to 180, via the arccosine of the normalized
    /// dot product. For (1,0,0) and (0,0,1) the dot is 0, the arccosine is π/2, and the result is
    /// 90. A zero-length vector divides 0 by 0 and gives NaN, which fails any less-than comparison.
    /// </summary>
    public float AlternativeAngle(Vector3 vec1, Vector3 vec2)
    {
        float dot = Vector3.Dot(vec1, vec2);
        dot /= (vec1.magnitude * vec2.magnitude);
        float angle = Mathf.Acos(dot);
        float degree = (angle * 180 / Mathf.PI);

        return degree;
    }

    public bool IsOnSideOfMe(Transform myTransform, Vector3 targetPosition, Vector3 way)
    {
        // True only when the target lies strictly in the half-space that way points into. A
        // perpendicular target, or one at the same position (normalized zero vector), yields a dot
        // of 0 and returns false.
        return Vector3.Dot((targetPosition - myTransform.position).normalized, way) > 0;
    }

    /// <summary>
    /// Refreshes both grid coordinates and starts from me's current yaw. When the target shares a
    /// row or column it points along the axis: +X is 90, -X is 270, +Z is 0 and -Z is 180. A
    /// diagonal target or the same cell keeps the yaw, and a missing target returns the snapped
    /// yaw.
    /// </summary>
    public int TargetAngleOf(AnchoredItem me, AnchoredItem target)
    {
        me.UpdateCoordinates();
        float angle = me.transform.rotation.eulerAngles.y;

        if (!target)
        {
            return (Mathf.RoundToInt(angle) / 90) * 90;
        }

        target.UpdateCoordinates();

        if (me.GridX == target.GridX || me.GridZ == target.GridZ)
        {
            if (target.GridX > me.GridX)
            {
                angle = 90;
            }
            else if (target.GridX < me.GridX)
            {
                angle = 270;
            }
            else if (target.GridZ > me.GridZ)
            {
                angle = 0;
            }
            else if (target.GridZ < me.GridZ)
            {
                angle = 180;
            }
        }
        // Rounds, then snaps down to a multiple of 90 by integer division. Yaw 134.6 rounds to 135
        // and gives 90, while yaw 359.7 rounds to 360 and returns 360.
        return (Mathf.RoundToInt(angle) / 90) * 90;
    }

    /// <summary>
    /// Same axis rule as TargetAngleOf, but it reads the cached GridX/GridZ without refreshing them
    /// and starts from 0 instead of the yaw. A missing item, a diagonal target or the same cell all
    /// return 0.
    /// </summary>
    public int UnsafeTargetAngleOf(AnchoredItem me, AnchoredItem target)
    {
        if (!me || !target)
        {
            return 0;
        }

        float angle = 0;

        if (me.GridX == target.GridX || me.GridZ == target.GridZ)
        {
            if (target.GridX > me.GridX)
            {
                angle = 90;
            }
            else if (target.GridX < me.GridX)
            {
                angle = 270;
            }
            else if (target.GridZ > me.GridZ)
            {
                angle = 0;
            }
            else if (target.GridZ < me.GridZ)
            {
                angle = 180;
            }
        }
        return (Mathf.RoundToInt(angle) / 90) * 90;
    }

    public List<BuildingBlock> FilterBlocks(List<BuildingBlock> candidates, BuildingBlock.ObstructionRequest request)
    {
        // Works on a copy, so the caller's list is left unchanged; an empty input returns an empty
        // list.
        List<BuildingBlock> results = candidates.GetRange(0, candidates.Count);
        // Iterates backwards so RemoveAt does not shift unvisited entries. Destroyed or null
        // blocks are dropped, as are blocks whose GetObstruction result for the request is a live
        // object.
        for (int i = results.Count - 1; i >= 0; i--)
        {
            BuildingBlock candidate = results[i];
            if (!candidate || candidate.GetObstruction(request))
            {
                results.RemoveAt(i);
            }
        }
        return results;
    }

    // Toggles visibility for all building blocks, only the target floor is visible.
    public void ToggleFloorVisibility(bool forceUpdate, int targetFloorNumber)
    {
        // Does nothing while loading, or when the floor is already shown and no forced update is
        // asked for. _lastVisibleFloor changes only when the coroutine finishes.
        if (GlobalData.Instance.IsLoading)
        {
            return;
        }

        if (_lastVisibleFloor == targetFloorNumber && !forceUpdate)
        {
            return;
        }

        _switchingFloor = true;
        _targetVisibleFloor = targetFloorNumber;
        StartCoroutine(SlicedVisibilityToggle());
    }

    /// <summary>
    /// Runs as a coroutine so a full floor switch is spread over several frames. HUD interaction is
    /// blocked until every block is updated, after which enemies recheck their range and memory is
    /// released.
    /// </summary>
    private IEnumerator SlicedVisibilityToggle()
    {
        PreventHudInteractions = true;

        List<BuildingBlock> myBlocks = new List<BuildingBlock>();
        myBlocks.AddRange(BuildingBlocks);
        // Sorts a copy by distance to the active player so nearby blocks change first. Null blocks
        // compare as equal.
        myBlocks.Sort(delegate (BuildingBlock c1, BuildingBlock c2)
        {
            if (c1 == null || c2 == null)
            {
                return 0;
            }
            float distance1 = Vector3.Distance(c1.GetRealPosition(), ActivePlayer.GetRealPosition());
            float distance2 = Vector3.Distance(c2.GetRealPosition(), ActivePlayer.GetRealPosition());
            return distance1.CompareTo(distance2);
        });

        SwitchLights(true, _targetVisibleFloor);

        int counter = 0;
        for (int i = 0; i < myBlocks.Count; i++)
        {
            BuildingBlock buildingBlock = myBlocks[i];
            // teleports on lower floors must remain visible
            bool forcedVisibility = false;
            // A child that is a Teleport, Bell, SuperBell or Keel keeps its block active whatever
            // the floor, and FixOpenOrMoved is called on each such child.
            for (int j = 0; j < buildingBlock.AllChildren.Count; j++)
            {
                EnvironmentItem environmentItem = buildingBlock.AllChildren[j];
                if (environmentItem is Teleport || environmentItem is Bell || environmentItem is SuperBell || environmentItem is Keel)
                {
                    forcedVisibility = true;
                    environmentItem.FixOpenOrMoved();
                }
            }

            bool visible = forcedVisibility || buildingBlock.FloorNumber == _targetVisibleFloor;
            buildingBlock.gameObject.SetActive(visible);

            counter++;
            // Yields after every 50 blocks. For example, 230 blocks yield after 50, 100, 150 and
            // 200 and so span five frames.
            if (counter % 50 == 0)
            {
                yield return  new WaitForEndOfFrame();
            }
        }
        _lastVisibleFloor = _targetVisibleFloor;

        PreventHudInteractions = false;
        _switchingFloor = false;

        for (int i = 0; i < Enemies.Count; i++)
        {
            Enemy enemy = Enemies[i];
            enemy.CheckGameRange(false);
        }

        ReleaseMemory(false);
    }

    /// <summary>
    /// Counts only the party members that GetBlockMembers returns for the active player's current
    /// block. It sums each member's items that match prefabPath.
    /// </summary>
    public int CountPartyItems(string prefabPath)
    {
        BuildingBlock block = GetBlockByCoordinates(ActivePlayer.GetRealPosition());
        List<PlayerCharacter> targets = GetBlockMembers(block, ActivePlayer);
        int count = 0;
        for (int i = 0; i < targets.Count; i++)
        {
            PlayerCharacter target = targets[i];
            List<InventoryItem> items = Inventory.GetPlayerItemsIfAvailable(target, prefabPath);
            count += items.Count;
        }
        return count;
    }

    /// <summary>
    /// Gathers items in member order and stops once count is reached, so with count 3, two items
    /// from the first member and one from the second are returned. Fewer may come back when fewer
    /// exist. Because the check follows the add, a count of zero or less still yields one item when
    /// any exists.
    /// </summary>
    public List<InventoryItem> GetItemsFromPartyIfAvailable(string prefabPath, int count)
    {
        BuildingBlock block = GetBlockByCoordinates(ActivePlayer.GetRealPosition());
        List<PlayerCharacter> targets = GetBlockMembers(block, ActivePlayer);
        List<InventoryItem> list = new List<InventoryItem>();
        for (int i = 0; i < targets.Count; i++)
        {
            PlayerCharacter target = targets[i];
            List<InventoryItem> items = Inventory.GetPlayerItemsIfAvailable(target, prefabPath);
            for (int j = 0; j < items.Count; j++)
            {
                InventoryItem item = items[j];
                list.Add(item);
                if (list.Count >= count)
                {
                    break;
                }
            }
            if (list.Count >= count)
            {
                break;
            }
        }
        return list;
    }

    /// <summary>
    /// Records a pending attack and an optional dialogue row, raises the waiting flag and shows a
    /// two-second prompt. SelectCharacter consumes and clears all three.
    /// </summary>
    public void WaitForCharacterSelection(Attack attack, DialogueRow dialogueRow = null)
    {
        WaitingForCharacterSelection = true;
        AttackWaiting = attack;
        DialogueRowWaiting = dialogueRow;
        ShowToast(GetText("choose_target_player"), 2f);
    }

    /// <summary>
    /// A pending attack is run at once against only this player. A pending dialogue row activates
    /// the player and is handed on. Both can happen in one call, and all waiting state is cleared
    /// either way.
    /// </summary>
    public void SelectCharacter(PlayerCharacter player)
    {
        if (AttackWaiting)
        {
            List<Attackable> targets = new List<Attackable>() { player };
            StartCoroutine(AttackWaiting.DoVisibleActionLater(0, targets));
        }
        if (DialogueRowWaiting != null)
        {
            ActivatePlayer(player);
            DialogueCanvas.ProcessWaitingRow(DialogueRowWaiting, player);
        }
        WaitingForCharacterSelection = false;
        AttackWaiting = null;
        DialogueRowWaiting = null;
    }

    /// <summary>
    /// Enlarges the minimap fourfold for picking and, on computer, shifts it by ButtonSize towards
    /// negative X and Y. It then updates the minimap's interactivity.
    /// </summary>
    public void WaitForBlockSelection(Attack attack)
    {
        WaitingForBlockSelection = true;
        AttackWaiting = attack;
        ShowToast(GetText("choose_target_block"), 2f);

        Minimap.SmoothTools.SetTargetScale(new Vector3(4f, 4f, 4f));
        if (IsComputer())
        {
            Minimap.SmoothTools.SetTargetPosition(new Vector3(-ButtonSize, -ButtonSize, 0));
        }
        Minimap.UpdateInteractibility();
    }

    /// <summary>
    /// Reads AttackWaiting before clearing it, so a WaitForBlockSelection call must come first. The
    /// attack runs with no target list and the block stored on it. The minimap returns to scale 1
    /// and, on computer, to an offset of 5% of its own size.
    /// </summary>
    public void SelectBlock(BuildingBlock block)
    {
        AttackWaiting.TargetBlock = block;
        StartCoroutine(AttackWaiting.DoVisibleActionLater(0, null));
        WaitingForBlockSelection = false;
        AttackWaiting = null;
        Minimap.SmoothTools.SetTargetScale(new Vector3(1f, 1f, 1f));
        if (IsComputer())
        {
            Minimap.SmoothTools.SetTargetPosition(new Vector3(-Minimap.SmoothTools.RectTransform.sizeDelta.x * 0.05f, -Minimap.SmoothTools.RectTransform.sizeDelta.y * 0.05f));
        }
        Minimap.UpdateInteractibility();
    }

    public void TintMaterials(Renderer targetRenderer, Color tint)
    {
        if (!targetRenderer)
        {
            return;
        }
        // Renderer.materials returns this renderer's own material instances, so the tint does not
        // reach other renderers that share the asset.
        foreach (Material targetMaterial in targetRenderer.materials)
        {
            targetMaterial.color = tint;
        }
    }

    /// <summary>
    /// Rebuilds the material array without any entry whose name contains the target's name, then
    /// appends the target, so repeated calls do not stack duplicates. Unity appends " (Instance)"
    /// to instanced material names, and the substring test still matches those.
    /// </summary>
    public void AddMaterial(Renderer targetRenderer, Material targetMaterial)
    {
        if (!targetRenderer || !targetMaterial)
        {
            return;
        }

        List<Material> materials = new List<Material>();
        for (int i = 0; i < targetRenderer.materials.Length; i++)
        {
            Material material = targetRenderer.materials[i];
            if (!material.name.Contains(targetMaterial.name))
            {
                materials.Add(material);
            }
        }
        materials.Add(targetMaterial);

        Material[] newMaterials = new Material[materials.Count];
        for (int i = 0; i < materials.Count; i++)
        {
            newMaterials[i] = materials[i];
        }
        // The array must be assigned back; changing the returned copy alone would leave the
        // renderer unchanged.
        targetRenderer.materials = newMaterials;
    }

    /// <summary>
    /// Same filter as AddMaterial without the append. Any material whose name merely contains the
    /// target name goes too, so a target named Glow also removes GlowRed.
    /// </summary>
    public void RemoveMaterial(Renderer targetRenderer, Material targetMaterial)
    {
        if (!targetRenderer || !targetMaterial)
        {
            return;
        }

        List<Material> materials = new List<Material>();
        for (int i = 0; i < targetRenderer.materials.Length; i++)
        {
            Material material = targetRenderer.materials[i];
            if (!material.name.Contains(targetMaterial.name))
            {
                materials.Add(material);
            }
        }

        Material[] newMaterials = new Material[materials.Count];
        for (int i = 0; i < materials.Count; i++)
        {
            newMaterials[i] = materials[i];
        }
        targetRenderer.materials = newMaterials;
    }

    public AnchoredItem.CompassDirection AngleToDirection(float angle)
    {
        // C# % keeps the sign, so -90 stays -90 and is then shifted to 270.
        angle %= 360;
        if (angle < 0)
        {
            angle = 360 + angle;
        }

        // The four sectors are 90 degrees wide and centered on the axes. Exactly 45 maps to East,
        // 135 to South, 225 to West and 315 to West.
        if ((angle < 45) || (angle > 315))
        {
            return AnchoredItem.CompassDirection.North;
        }

        if (angle < 135)
        {
            return AnchoredItem.CompassDirection.East;
        }

        if (angle < 225)
        {
            return AnchoredItem.CompassDirection.South;
        }

        return AnchoredItem.CompassDirection.West;
    }

    public float DirectionToAngle(AnchoredItem.CompassDirection direction)
    {
        // Inverse of AngleToDirection for the four directions; any other value maps to 0.
        switch (direction)
        {
            case AnchoredItem.CompassDirection.North:
                return 0;
            case AnchoredItem.CompassDirection.East:
                return 90;
            case AnchoredItem.CompassDirection.South:
                return 180;
            case AnchoredItem.CompassDirection.West:
                return 270;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Scans a square of side 2*range+1 around the origin's block on the same floor, clipped to the
    /// grid, so range 4 checks up to 81 cells. Mapped blocks are left out unless includeMapped is
    /// set, and inFrontOnly applies the half-space test. An origin off the grid returns an empty
    /// list.
    /// </summary>
    public List<BuildingBlock> GetPotentionallyVisibleBlocks(Transform originTransform, bool includeMapped, int range, bool inFrontOnly)
    {
        BuildingBlock myBlock = GetBlockByCoordinates(originTransform.position);
        if (myBlock == null)
        {
            return new List<BuildingBlock>();
        }
        int currentFloor = myBlock.FloorNumber;
        int playerX = myBlock.GridX;
        int playerZ = myBlock.GridZ;

        List<BuildingBlock> myPotentionallyVisibleBlocks = new List<BuildingBlock>();
        for (int x = playerX - range; x <= playerX + range; x++)
        {
            for (int z = playerZ - range; z <= playerZ + range; z++)
            {
                if (x >= GridSizeX || x < 0 || z >= GridSizeZ || z < 0)
                {
                    continue;
                }

                BuildingBlock nextBlock = GetBlockByAnchor(currentFloor, x, z);
                if (nextBlock && (includeMapped || !nextBlock.PersistentData.Mapped) && nextBlock.FloorNumber >= 0 && nextBlock.GridX >= 0 && nextBlock.GridZ >= 0 && (!inFrontOnly || IsInFrontOfMe(originTransform, nextBlock.transform.position)))
                {
                    myPotentionallyVisibleBlocks.Add(nextBlock);
                }
            }
        }
        return myPotentionallyVisibleBlocks;
    }

    public void AutoMap()
    {
        // Maps unmapped blocks within four cells that the player can see.
        MapArea(4, true);
    }

    /// <summary>
    /// Needs GroupControls with a perspective camera, and marks the player's own block first. With
    /// visibleOnly, a candidate is mapped only when it lies within 50 degrees of forward and the
    /// ray from eye height is not stopped by a wall, or by a door or wall item that cannot be
    /// thrown through. Without visibleOnly every candidate is mapped.
    /// </summary>
    public void MapArea(int range, bool visibleOnly)
    {
        Transform playerTransform = GroupControls == null || GroupControls.PerspectiveCamera == null ? null : GroupControls.TargetTransform;
        if (playerTransform == null)
        {
            return;
        }
        BuildingBlock myBlock = GetBlockByCoordinates(playerTransform.position);
        if (myBlock == null)
        {
            return;
        }
        myBlock.PersistentData.Mapped = true;

        // The ray starts at the camera's height above the player's X and Z.
        Vector3 eyePosition = new Vector3(playerTransform.position.x, GroupControls.PerspectiveCamera.transform.position.y, playerTransform.position.z);

        List<BuildingBlock> blockCandidates = GetPotentionallyVisibleBlocks(playerTransform, false, range, visibleOnly);
        for (int i = 0; i < blockCandidates.Count; i++)
        {
            BuildingBlock blockCandidate = blockCandidates[i];
            if (blockCandidate == null)
            {
                continue;
            }
            Vector3 blockEyePosition = blockCandidate.GetCenterPosition(true, null);
            Vector3 directionRay = (blockEyePosition - eyePosition);
            // Flattening the block center to eye height makes the 50-degree test purely
            // horizontal.
            Vector3 checkAngleVector = new Vector3(blockEyePosition.x, eyePosition.y, blockEyePosition.z) - eyePosition;
            float angle = Vector3.Angle(checkAngleVector, playerTransform.forward);
            if (visibleOnly)
            {
                if (angle < 50)
                {
                    RaycastHit rayInfo;
                    // The extra 0.1 lets the ray reach slightly past the block center.
                    float distance = Vector3.Distance(eyePosition, blockEyePosition) + 0.1f;
                    if (Physics.Raycast(eyePosition, directionRay, out rayInfo, distance))
                    {
                        // A hit with no EnvironmentItem on the struck transform itself does not
                        // block mapping.
                        EnvironmentItem item = rayInfo.transform.GetComponent<EnvironmentItem>();
                        if (item)
                        {
                            if ((item.Type == EnvironmentItem.ItemType.Door && !item.ThrowThrough) || (item.Type == EnvironmentItem.ItemType.Wall || (item.Type == EnvironmentItem.ItemType.ItemOnWall && !item.ThrowThrough)))
                            {
                                continue;
                            }
                            blockCandidate.PersistentData.Mapped = true;
                        }
                        else
                        {
                            blockCandidate.PersistentData.Mapped = true;
                        }
                    }
                    else
                    {
                        blockCandidate.PersistentData.Mapped = true;
                    }
                }
            }
            else
            {
                blockCandidate.PersistentData.Mapped = true;
            }
        }
    }

    public void ShowGui()
    {
        // ToggleGui applies _guiHidden as the active state and then inverts it. The field
        // therefore holds the state the next toggle will apply, and after ShowGui it is false.
        _guiHidden = true;
        ToggleGui();
    }

    public void HideGui()
    {
        _guiHidden = false;
        ToggleGui();
    }

    /// <summary>
    /// Shows or hides the minimap, compass, the top canvas if present and every button together.
    /// </summary>
    public void ToggleGui()
    {
        Minimap.gameObject.SetActive(_guiHidden);
        Compass.gameObject.SetActive(_guiHidden);
        if (TopCanvas)
        {
            TopCanvas.gameObject.SetActive(_guiHidden);
        }

        for (int i = 0; i < Buttons.Count; i++)
        {
            ResizeAndAlignButton button = Buttons[i];
            button.gameObject.SetActive(_guiHidden);
        }

        _guiHidden = !_guiHidden;
    }

    /// <summary>
    /// Splits the drop equally among living players and applies each player's local music
    /// multiplier before rounding. For example, 100 among three players gives 33 each, or 50 for
    /// one with a 1.5 multiplier. With no living players the loop never runs.
    /// </summary>
    public void DistributeExperience(int experienceDrop)
    {
        List<PlayerCharacter> alivePlayers = GetLivingPlayers();

        float allocationFactor = 1f / alivePlayers.Count;

        for (int i = 0; i < alivePlayers.Count; i++)
        {
            PlayerCharacter player = alivePlayers[i];
            float allocatedPoints = experienceDrop * allocationFactor;

            MusicAttack localMusicAttack = GetLocalMusicAttack(player.GetRealPosition());
            if (localMusicAttack)
            {
                allocatedPoints *= localMusicAttack.GetExperienceMultiplier(player);
            }

            player.AddExperience(Mathf.RoundToInt(allocatedPoints));
        }
    }

    public int GetRemainingRoundsOf(Character character)
    {
        int count = 0;
        // Counts entries from the current FightOrderIndex inclusive. Entries A, B, A, C at index 1
        // give A one remaining round.
        for (int i = FightOrderIndex; i < FightOrderEntries.Count; i++)
        {
            FightOrderEntry entry = FightOrderEntries[i];
            if (entry.Fighter == character)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// With blocksOnly, it returns whatever the anchor's block reports for walking obstructions,
    /// counting claims, enemies and players, or null when there is no block. Otherwise it returns
    /// the first item in EnvironmentItems that is not walk-through, is a floor item, ceiling item
    /// or character, and shares a block with the anchor.
    /// </summary>
    public EnvironmentItem FindObstructionOnAnchor(AnchoredItem.Anchor anchor, bool blocksOnly)
    {
        if (blocksOnly)
        {
            BuildingBlock obstructionCandidate = GetBlockByAnchor(anchor);
            if (!obstructionCandidate)
            {
                return null;
            }
            BuildingBlock.ObstructionRequest request = new BuildingBlock.ObstructionRequest() { WalkingObstructions = true, UseClaims = true, IncludeEnemies = true, IncludePlayers = true };
            return obstructionCandidate.GetObstruction(request);
        }

        for (int i = 0; i < EnvironmentItems.Count; i++)
        {
            EnvironmentItem environmentItem = EnvironmentItems[i];
            if (environmentItem == null || environmentItem.WalkThrough)
            {
                continue;
            }
            if (environmentItem.Type != EnvironmentItem.ItemType.ItemOnFloor && environmentItem.Type != EnvironmentItem.ItemType.ItemOnCeiling && environmentItem.Type != EnvironmentItem.ItemType.Character)
            {
                continue;
            }
            if (environmentItem.SharesBlockWith(anchor))
            {
                return environmentItem;
            }
        }
        return null;
    }

    public string GetElementName(Attack.ElementType element)
    {
        // Unlisted element values fall through default to the same "none" text as None.
        switch (element)
        {
            case Attack.ElementType.Fire:
                return GetText("element_fire");
            case Attack.ElementType.Water:
                return GetText("element_water");
            case Attack.ElementType.Earth:
                return GetText("element_earth");
            case Attack.ElementType.Air:
                return GetText("element_air");
            case Attack.ElementType.Mind:
                return GetText("element_mind");
            default:
            case Attack.ElementType.None:
                return GetText("none");
        }
    }

    public string GetWeaponTypeName(Attack.WeaponType weapon)
    {
        // Unlisted weapon values fall through default to the same "none" text as None.
        switch (weapon)
        {
            case Attack.WeaponType.Blades:
                return GetText("weapon_blades");
            case Attack.WeaponType.Blunt:
                return GetText("weapon_blunt");
            case Attack.WeaponType.Bows:
                return GetText("weapon_bows");
            case Attack.WeaponType.Pikes:
                return GetText("weapon_pikes");
            case Attack.WeaponType.Shields:
                return GetText("weapon_shields");
            default:
            case Attack.WeaponType.None:
                return GetText("none");
        }
    }

    public string GetInstrumentTypeName(Attack.InstrumentType instrument)
    {
        // Unlisted instrument values fall through default to the same "none" text as None.
        switch (instrument)
        {
            case Attack.InstrumentType.Percussion:
                return GetText("instrument_percussion");
            case Attack.InstrumentType.String:
                return GetText("instrument_string");
            case Attack.InstrumentType.Brass:
                return GetText("instrument_brass");
            case Attack.InstrumentType.Bowed:
                return GetText("instrument_bowed");
            case Attack.InstrumentType.Woodwind:
                return GetText("instrument_woodwind");
            default:
            case Attack.InstrumentType.None:
                return GetText("none");
        }
    }
}
