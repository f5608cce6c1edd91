/*
 * Trigger plays every child particle system and the object's AudioSource, if there is one. The
 * sound is routed to the level's FX mixer group when LevelData exists. Update then polls the clock
 * until the delay has passed.
 */
using UnityEngine;

// An effect instance: Trigger plays its particles and sound, then destroys it after AutoDestroyDelay seconds.
[AddComponentMenu("Seven Mages/Game/Particle System Auto Destroy")]
public class ParticleSystemAutoDestroy : MonoBehaviour
{
    public float AutoDestroyDelay = 3f;
    public AudioClip Sound;

    private bool _triggered;
    private float _destroyTime;

    public void Trigger()
    {
        ParticleSystem[] particleSystems = GetComponentsInChildren<ParticleSystem>();
        for (int i = 0; i < particleSystems.Length; i++)
        {
            particleSystems[i].Play();
        }

        AudioSource audioSource = GetComponent<AudioSource>();
        if (audioSource)
        {
            // Without a Sound the AudioSource keeps its own clip.
            if (Sound)
            {
                audioSource.clip = Sound;
            }
            if (LevelDataDependent.LevelData)
            {
                audioSource.outputAudioMixerGroup = LevelDataDependent.LevelData.AudioFxGroup;
            }
            audioSource.Play();
        }

        _triggered = true;
        // Example: triggered at Time.time 10 with a delay of 3, the object is destroyed in the
        // first Update at 13 or later.
        _destroyTime = Time.time + AutoDestroyDelay;
    }

    public void Update()
    {
        if (_triggered && Time.time >= _destroyTime)
        {
            _triggered = false;
            Destroy(gameObject);
        }
    }
}
