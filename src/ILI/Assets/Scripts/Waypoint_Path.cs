/*
 * Draws a waypoint path in the editor as a closed loop, and only outside play mode. Each waypoint
 * is placed at its block's position when LevelData resolves the anchor, or at the anchor's own
 * position otherwise. It is shifted half a square in x and z to the square's centre and marked
 * with a green sphere. Lines join consecutive waypoints at a small height. The first segment,
 * drawn in blue, runs from the last waypoint so the loop is closed.
 */
using UnityEngine;

using System.Collections.Generic;
using Newtonsoft.Json;



[System.Serializable]
[AddComponentMenu("AlvaNex/Game/Waypoint Path")]
public class WaypointPath : LevelDataDependent
{
    public List<AnchoredItem.Anchor> Waypoints;

    void OnDrawGizmos()
    {
        if (Waypoints.Count == 0 || Application.isPlaying)
            return;

        Vector3 previousWaypoint = Vector3.zero;
        for (int i = 0; i < Waypoints.Count; i++)
        {
            AnchoredItem.Anchor waypoint = Waypoints[i];
            Vector3 newPosition;
            BuildingBlock block = LevelData ? LevelData.GetBlockByAnchor(waypoint) : null;
            if (block)
                newPosition = block.transform.position;
            else
                newPosition = AnchoredItem.Anchor.AnchorToPosition(waypoint);

            // With SquareSize 4 the offset is (2,0,2), the spheres have radius 0.5 and the lines
            // are lifted 0.5.
            newPosition += new Vector3(LevelData.SquareSize / 2f, 0f, LevelData.SquareSize / 2f);

            Color c = Color.green;
            c.a = 0.8f;
            Gizmos.color = c;
            Gizmos.DrawSphere(newPosition, LevelData.SquareSize / 8f);

            // Vector3.zero means there is no previous point. For the first waypoint, the start is
            // the last waypoint's anchor position, even when a block was found for it.
            if (previousWaypoint == Vector3.zero)
            {
                previousWaypoint = AnchoredItem.Anchor.AnchorToPosition(Waypoints[Waypoints.Count - 1]) +
                                new Vector3(LevelData.SquareSize / 2f, 0f, LevelData.SquareSize / 2f);
                c = Color.blue;
            }

            c.a = 1f;
            Gizmos.color = c;
            Gizmos.DrawLine(previousWaypoint + Vector3.up * LevelData.SquareSize / 8f, newPosition + Vector3.up * LevelData.SquareSize / 8f);
            previousWaypoint = newPosition;
        }
    }
}
