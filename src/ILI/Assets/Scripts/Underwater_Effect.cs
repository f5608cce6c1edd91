/*
 * Drives the underwater particle effects under this object. The particles play only while the
 * active environment damage is underwater, the group's target is near or the effect is in front of
 * it, and the spot is not dry. On enable the effect registers with LevelData for underwater
 * effects and manual updates, gathers particle systems from its children and sets the initial
 * state. IsActive caches its answer for the rest of the frame. ManualUpdate clears that cache, so
 * the next caller recomputes it. Particles are started or stopped only when the state flips.
 */
using UnityEngine;

using System.Collections.Generic;

using System;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Underwater Effect")]
public class UnderwaterEffect : EnvironmentItem
{
    bool _activityCheckedThisFrame;
    /// <summary>
    /// Starts true, so a first IsActive that returns false stops the particles, while a first true
    /// result leaves them untouched.
    /// </summary>
    bool _active = true;
    List<ParticleSystem> _particles = new List<ParticleSystem>();

    public override void OnEnable()
    {
        base.OnEnable();

        if (!LevelData.UnderwaterEffects.Contains(this))
            LevelData.UnderwaterEffects.Add(this);

        if (!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }

        _particles.Clear();
        // Only particle systems under the child transforms are collected, not any on this object
        // itself.
        for (int i = 0; i < transform.childCount; i++)
        {
            ParticleSystem[] particles = transform.GetChild(i).GetComponentsInChildren<ParticleSystem>();
            LevelData.OptimizeParticles(particles);

            for (int j = 0; j < particles.Length; j++)
            {
                ParticleSystem ps = particles[j];
                if (ps)
                    _particles.Add(ps);
            }
        }

        // Called for its side effect of starting or stopping the particles to match the current
        // conditions.
        IsActive();
    }

    public override void OnDestroy()
    {
        if (LevelData.UnderwaterEffects.Contains(this))
            LevelData.UnderwaterEffects.Remove(this);

        base.OnDestroy();
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();

        _activityCheckedThisFrame = false;
    }

    public bool IsActive()
    {
        // "!this" catches a destroyed component that is still referenced from LevelData's lists.
        if (!this || !LevelData || !gameObject.activeInHierarchy)
            return false;

        if (_activityCheckedThisFrame)
            return _active;

        _activityCheckedThisFrame = true;

        // Without GroupControls the distance stays at float.MaxValue, so the effect is inactive.
        float distanceFromTarget = float.MaxValue;
        Vector3 playerTransformPosition = transform.position;
        if (LevelData.GroupControls)
        {
            // Height is ignored: the effect's y is replaced by the target's. An effect at (0,10,0)
            // and a target at (3,0,4) are 5 apart.
            playerTransformPosition = new Vector3(playerTransformPosition.x, LevelData.GroupControls.TargetTransform.position.y, playerTransformPosition.z);
            distanceFromTarget = Vector3.Distance(playerTransformPosition, LevelData.GroupControls.TargetTransform.position);
        }

        bool newActive = LevelData.ActiveEnvironmentDamage && LevelData.ActiveEnvironmentDamage.IsUnderwater && 
                            distanceFromTarget <= LevelData.SquareSize * 5f;
        if (newActive)
            newActive = distanceFromTarget <= LevelData.SquareSize * 1.5f || LevelData.IsInFrontOfMe(LevelData.GroupControls.TargetTransform, 
                                                                                playerTransformPosition, true);
        if(newActive)
            newActive = !LevelData.IsInDrySpot(transform.position);

        if(_active != newActive)
        {
            for (int i = 0; i < _particles.Count; i++)
            {
                ParticleSystem particleSystem = _particles[i];
                if (newActive)
                    particleSystem.Play();
                else
                    particleSystem.Stop();
            }
        }

        _active = newActive;
        return newActive;
    }

    public void OnDrawGizmos()
    {
        Gizmos.color = new Color(Color.cyan.r, Color.cyan.g, Color.cyan.b, 0.5f);
        Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1f);
    }
}
