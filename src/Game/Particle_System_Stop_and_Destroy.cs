/*
 * On enable, collects the child particle systems, custom mesh emitters, lights and renderers, and
 * starts, stops or clears emission together with an optional sound. StopAndDestroy hides lights
 * and renderers, destroys the custom emitters, stops the particle systems and sets _triggered.
 * From then on, Update fades the audio and removes the object once no particle system is alive.
 * When there are no particle systems, or every entry is missing, the object is destroyed at once.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Game/Particle System Stop and Destroy")]
public class ParticleSystemStopAndDestroy : MonoBehaviour
{
    /// <summary>
    /// Set by StopAndDestroy; Update checks liveness and fades audio only after this is true.
    /// </summary>
    bool _triggered = false;

    [HideInInspector]
    public AudioSource AudioSource;
    public AudioClip Sound;

    [HideInInspector]
    public List<CustomMeshEmitter> CustomParticleSystems = new List<CustomMeshEmitter>();
    [HideInInspector]
    public List<ParticleSystem> ParticleSystems = new List<ParticleSystem>();
    [HideInInspector]
    public List<Light> Lights = new List<Light>();
    [HideInInspector]
    public List<Renderer> Renderers = new List<Renderer>();

    /// <summary>
    /// Not serialized, so each loaded instance starts with false and runs CheckDependencies once.
    /// </summary>
    [System.NonSerialized]
    bool _dependenciesChecked = false;

    public void OnEnable()
    {
        CheckDependencies();

        // Each list is filled only while it is empty, so entries assigned in the inspector are
        // kept, and repeated OnEnable calls (StopAndDestroy makes one) add no duplicates.
        if (CustomParticleSystems.Count <= 0 && this != null)
            CustomParticleSystems.AddRange(GetComponentsInChildren<CustomMeshEmitter>());

        if (ParticleSystems.Count <= 0 && this != null)
        {
            ParticleSystem[] emitters = GetComponentsInChildren<ParticleSystem>();
            ParticleSystems.AddRange(emitters);
        }

        if (Lights.Count <= 0 && this != null)
            Lights.AddRange(GetComponentsInChildren<Light>());

        if (Renderers.Count <= 0 && this != null)
        {
            Renderers.AddRange(GetComponentsInChildren<MeshRenderer>());
            // Both mesh and skinned mesh renderers are gathered into the one list.
            Renderers.AddRange(GetComponentsInChildren<SkinnedMeshRenderer>());
        }
    }

    public void StartEmissions()
    {
        if (ParticleSystems.Count > 0)
        {
            for (int i = 0; i < ParticleSystems.Count; i++)
            {
                ParticleSystem emitter = ParticleSystems[i];

                emitter.enableEmission = true;
                emitter.Play();
            }
        }

        // The sound plays only with a clip and an enabled source; resetting time to 0 restarts the
        // clip from its beginning.
        if (Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.clip = Sound;
            AudioSource.time = 0;
            AudioSource.Play();
        }
    }

    public void StopEmissions()
    {
        if (ParticleSystems.Count > 0)
        {
            for (int i = 0; i < ParticleSystems.Count; i++)
            {
                ParticleSystem emitter = ParticleSystems[i];
                emitter.enableEmission = false;
                emitter.Stop();
            }
        }

        if (Sound && AudioSource && AudioSource.isActiveAndEnabled)
            AudioSource.Stop();
    }

    public void StopEmissionsImmediately()
    {
        if (ParticleSystems.Count > 0)
        {
            for (int i = 0; i < ParticleSystems.Count; i++)
            {
                ParticleSystem emitter = ParticleSystems[i];
                emitter.enableEmission = false;
                emitter.Stop();
                // Clear also removes particles already emitted, whereas StopEmissions lets them
                // fade out.
                emitter.Clear();
            }
        }

        if (Sound && AudioSource && AudioSource.isActiveAndEnabled)
            AudioSource.Stop();
    }

	public void StopAndDestroy ()
    {
        // Rerunning OnEnable fills the lists even when this is called on an object that was never
        // enabled.
        OnEnable();
        _triggered = true;

        if (Lights.Count > 0)
        {
            for (int i = 0; i < Lights.Count; i++)
            {
                Light light = Lights[i];
                light.enabled = false;
            }
        }

        if (Renderers.Count > 0)
        {
            for (int i = 0; i < Renderers.Count; i++)
            {
                Renderer r = Renderers[i];

                if (r == null)
                    continue;

                r.enabled = false;
            }
        }

        if (CustomParticleSystems.Count > 0)
        {
            for (int i = 0; i < CustomParticleSystems.Count; i++)
            {
                CustomMeshEmitter emitter = CustomParticleSystems[i];
                Destroy(emitter.gameObject);
            }
        }

        if (ParticleSystems.Count > 0)
        {
            bool hasUnmanagedEmissions = false;

            for (int i = 0; i < ParticleSystems.Count; i++)
            {
                ParticleSystem emitter = ParticleSystems[i];

                if (!emitter)
                    continue;

                emitter.Stop();

                // Children whose names contain "Glow" are hidden at once instead of fading; the
                // check skips this object so it doesn't deactivate itself.
                if (emitter.name.Contains("Glow") && emitter.gameObject != gameObject)
                {
                    emitter.gameObject.SetActive(false);
                }

                // Set for every existing emitter, so destruction waits for Update whenever at
                // least one exists.
                hasUnmanagedEmissions = true;
            }

            if (!hasUnmanagedEmissions)
                Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void Update()
    {
        if (ParticleSystems.Count > 0 && _triggered)
        {
            bool destroy = false;

            for (int i = 0; i < ParticleSystems.Count; i++)
            {
                ParticleSystem emitter = ParticleSystems[i];

                // "destroy" turns true when any system is still alive, which keeps the object; it
                // is removed only when none are alive.
                if(emitter.IsAlive())
                {
                    destroy = true;
                    break;
                }
            }

            if (!destroy)
                DestroyImmediate(gameObject);

            // The volume drops by one unit per second, so a volume of 1.0 reaches 0 after one
            // second.
            if (AudioSource && AudioSource.isActiveAndEnabled)
                AudioSource.volume -= Time.deltaTime;
        }
    }

    public void CheckDependencies()
    {
        if (_dependenciesChecked)
            return;

        if (AudioSource == null)
        {
            AudioSource = GetComponent<AudioSource>();

            if (AudioSource)
            {
                // A Doppler level of 0 stops pitch shifting from motion. When LevelData exists,
                // the source is routed to its effects mixer group.
                AudioSource.dopplerLevel = 0;

                if (LevelDataDependent.LevelData)
                    AudioSource.outputAudioMixerGroup = LevelDataDependent.LevelData.AudioFxGroup;
            }
        }

        _dependenciesChecked = true;
    }
}
