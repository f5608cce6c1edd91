/*
 * Trap door that also drives an optional inner particle effect. Opening runs the base trap door
 * opening first, then starts the effect or stops it depending on distance; closing always stops
 * it. Falling subjects drop only after a timed wait.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Rocket Jump.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Rocket Jump")]
public class RocketJump : TrapDoor
{
    public ParticleSystemStartStop InnerParticleEffect;


    /// <summary>
    /// Opens the door
    /// </summary>
    public override void OpenOrMove()
    {

        base.OpenOrMove();
        if (InnerParticleEffect)
        {
            // The effect starts only if group controls exist and their target lies within the
            // perspective camera's far clip distance. With farClipPlane 50, a door 60 units away
            // gets Stop.
            if (LevelData.GroupControls 
                && Vector3.Distance(LevelData.GroupControls.TargetTransform.position, GetRealPosition()) <= LevelData.GroupControls.PerspectiveCamera.farClipPlane)
            {
                InnerParticleEffect.Start();
            }
            else
            {
                InnerParticleEffect.Stop();
            }
        }
    }

    /// <summary>
    /// Closes the door
    /// </summary>
    public override void CloseOrReturn()
    {

        base.CloseOrReturn();
        if (InnerParticleEffect)
        {
            InnerParticleEffect.Stop();
        }
    }

    // Waits, then drops the subject
    public override IEnumerator WaitAndFallDown(SmoothTools subject, float waitTime)
    {
        yield return new WaitForSeconds(waitTime);
        // This runs after the wait, so the subject stays in place for waitTime seconds first.
        ActualFallDown(subject, -3f, true);
    }
}
