/*
 * Start plays the child systems when Unity starts the component, and Stop can be called from
 * elsewhere. Both look the systems up on each call, so children added in between are included.
 */
using UnityEngine;

// Starts and stops all particle systems under this object together.
[AddComponentMenu("Seven Mages/Game/Particle System Start Stop")]
public class ParticleSystemStartStop : MonoBehaviour
{
    public void Start()
    {
        ParticleSystem[] particleSystems = GetComponentsInChildren<ParticleSystem>();
        for (int i = 0; i < particleSystems.Length; i++)
        {
            particleSystems[i].Play();
        }
    }

    public void Stop()
    {
        ParticleSystem[] particleSystems = GetComponentsInChildren<ParticleSystem>();
        for (int i = 0; i < particleSystems.Length; i++)
        {
            particleSystems[i].Stop();
        }
    }
}
