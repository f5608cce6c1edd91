/*
 * Marks a flow direction one square long for an environment item. On enable it gathers the
 * particle systems under its child transforms and registers itself with the level's stream list
 * and, only once, with the manual-update receivers. Each manual update clears a per-frame flag so
 * a flow check can run again. IsFlowing here always returns true.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("AlvaNex/Internal/Directional Stream", 1)]

public class DirectionalStream : EnvironmentItem
{
    protected bool _flowingCheckedThisFrame = false;

    protected bool _flowing = true;

    protected List<ParticleSystem> _particles = new List<ParticleSystem>();

    public override void OnEnable()
    {
        base.OnEnable();

        // Cleared first so that enabling the component again does not add the same particle
        // systems twice.
        _particles.Clear();
        // Only the child subtrees are scanned, so a particle system on this object itself is not
        // collected.
        for(int i = 0; i < transform.childCount; i ++)
        {
            Transform tr = transform.GetChild(i);
            if(!tr)
            {
                continue;
            }
            ParticleSystem[] particles = tr.GetComponentsInChildren<ParticleSystem>();
            LevelData.OptimizeParticles(particles);
            for(int n = 0; n < particles.Length; n ++)
            {
                ParticleSystem particle = particles[n];
                if(!particle)
                {
                    continue;
                }
                _particles.Add(particle);
            }
        }

        // Add this directional stream to the list of directional streams if not already present.
        if(!LevelData.DirectionalStreams.Contains(this))
        {
            LevelData.DirectionalStreams.Add(this);
        }

        // Add this directional stream to be manually updated by the level data.
        if(!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if(LevelData)
        {
            // Remove this directional stream from the list of directional streams.
            LevelData.DirectionalStreams.Remove(this);
        }

        base.OnDestroy();
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();

        // Allow for the next check-call to the IsFlowing-method that determines whether the stream is actually flowing.
        _flowingCheckedThisFrame = false;
    }

    public virtual bool IsFlowing()
    {
        return true;
    }

    public virtual BuildingBlock GetTargetBlock()
    {
        // The point is one square along the local forward axis, which is the adjacent block the
        // stream faces. For example, with SquareSize 2 it lies two units ahead, and TransformPoint
        // also applies the object's scale.
        return LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
    }

    public virtual void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        // Draws a yellow arrow one unit up. The shaft runs from a third of a square behind to a
        // third ahead, and two head lines go back to points a sixth ahead and a sixth to each
        // side.
        Vector3 pointA = transform.TransformPoint(Vector3.back * LevelData.SquareSize / 3 + Vector3.up);
        Vector3 pointB = transform.TransformPoint(Vector3.forward * LevelData.SquareSize / 3 + Vector3.up);
        Vector3 pointC = transform.TransformPoint(Vector3.forward * LevelData.SquareSize / 6 + Vector3.left * LevelData.SquareSize / 6 + Vector3.up);
        Vector3 pointD = transform.TransformPoint(Vector3.forward * LevelData.SquareSize / 6 + Vector3.right * LevelData.SquareSize / 6 + Vector3.up);
        Gizmos.DrawLine(pointA, pointB);
        Gizmos.DrawLine(pointB, pointC);
        Gizmos.DrawLine(pointB, pointD);
    }
}
