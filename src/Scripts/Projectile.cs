using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
///	Projectile game object
/// </summary>
[AddComponentMenu("Seven Mages/Game/Projectile")]
public class Projectile : AnchoredItem
{

    /// <summary>
	/// Listener interface.
	/// </summary>
	public interface IImpactListener
    {
        #region Public Methods

        /// <summary>
        /// Implementors respond to projectile impacts.
        /// </summary>
        void OnImpact();

        #endregion Public Methods
    }

    /// <summary>
    /// Audio source reference
    /// </summary>
    [HideInInspector]
    public AudioSource AudioSource;

    /// <summary>
    /// Sound to play when the projectile is on its way.
    /// </summary>
    public AudioClip Sound;

    /// <summary>
    /// Particle effect to be played on impact.
    /// </summary>
    public ParticleSystemAutoDestroy ImpactFxPrefab;

    /// <summary>
    /// Clone of the effect to be played on hit.
    /// </summary>
    private ParticleSystemAutoDestroy _impactFx;

    /// <summary>
    /// The _hit fx playing.
    /// </summary>
    private bool _hitTriggered;

    /// <summary>
    /// Sound to play when the player hits something.
    /// </summary>
    public AudioClip ImpactSound;

    /// <summary>
    /// Should this item be destroyed on impact.
    /// </summary>
    public bool DestroyOnImpact = true;

    /// <summary>
	/// Impact listeners
	/// </summary>
	[HideInInspector]
    public List<IImpactListener> ImpactListeners = new List<IImpactListener>();

    /// <summary>
    /// A list of perpendicular path tiles from the origin to the target.
    /// </summary>
    public PathMap PathMap = new PathMap();

    /// <summary>
    /// Speed of the projectile relative to path progress.
    /// </summary>
    public float ProjectileSpeed = 1f;

    /// <summary>
    /// Don't double initialize dependencies.
    /// </summary>
    [NonSerialized]
    private bool _dependenciesChecked;

    /// <summary>
    /// Init stuff
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // These settings overwrite inspector values on every enable. ProjectileSpeed must be set
        // before enabling to take effect.
        SmoothingEnabled = true;
        AnimatePosition = true;
        AnimateRotation = true;
        LinearMode = true;
        RotationSpeedCoefficient = 3f;
        RotationThreshold = 1f;
        PositionThreshold = 0.1f;
        MovementSpeed = 0.1f;
        MovementSpeedCoefficient = ProjectileSpeed;

        if (Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.clip = Sound;
            AudioSource.time = 0;
            AudioSource.Play();
        }
    }

    /// <summary>
    /// Advances along the path and handles the impact.
    /// </summary>
    public override void Skip()
    {
        base.Skip();
        // If no path was found, the projectile impacts at once.
        var hit = !PathMap.PathFound;

        // Move towards the next block on the path.
        if (PathMap.PathFound)
        {
            // Blocks is indexed by the projectile's current grid cell. A missing cell, no next
            // block, or reaching the target all count as a hit.
            var currentBlock = PathMap.Blocks[GridX, GridZ];
            var nextBlock = currentBlock == null ? null : currentBlock.NextBlockOnPath;

            if (nextBlock != null && !currentBlock.IsTarget)
            {
                var targetPosition = LevelData.GetBlockByAnchor(FloorNumber, nextBlock.GridX, nextBlock.GridZ).GetCenterPosition(true, this);

                // Keeps its own height so the projectile travels level.
                SetTargetPosition(new Vector3(targetPosition.x, transform.position.y, targetPosition.z));
                var targetRotation = Quaternion.LookRotation(transform.position - TargetTransform.position);
                SetTargetRotation(targetRotation);
            }
            else
            {
                hit = true;
            }
        }

        // Impact.
        if (hit && !_hitTriggered)
        {
            // The flag makes each impact fire only once. It is cleared again only on the
            // non-destroying path, at the end of the frame.
            _hitTriggered = true;
            // Read before the listeners run, so a listener that changes DestroyOnImpact does not
            // affect this impact.
            var destroy = DestroyOnImpact;

            // Count is re-read on every pass, so a listener added during OnImpact is also called
            // for this impact.
            for (var i = 0; i < ImpactListeners.Count; i++)
            {
                var impactListener = ImpactListeners[i];
                impactListener.OnImpact();
            }

            if (destroy)
            {
                // _impactFx is a separate unparented instance, so it can still play after this
                // object is gone.
                if (_impactFx)
                {
                    _impactFx.transform.position = transform.position;
                    _impactFx.transform.rotation = transform.rotation;
                    _impactFx.Trigger();
                }

                if (GetComponent<Renderer>())
                {
                    GetComponent<Renderer>().enabled = false;
                }

                ParticleSystemStopAndDestroy ft = GetComponent<ParticleSystemStopAndDestroy>();

                // Without a ParticleSystemStopAndDestroy the object is destroyed immediately, so
                // the impact sound has to come from a detached object.
                if (ft == null)
                {
                    if (ImpactSound && AudioSource && AudioSource.isActiveAndEnabled)
                    {
                        PlayDetachedImpactSound();
                    }

                    DestroyImmediate(gameObject);
                }
                else
                {
                    ft.StopAndDestroy();
                }
            }
            else
            {
                StartCoroutine(UnlockTriggerLater());
            }

            // After DestroyImmediate the destroyed AudioSource tests false, so this plays only
            // while the projectile still exists.
            if (ImpactSound && AudioSource && AudioSource.isActiveAndEnabled)
            {
                AudioSource.clip = ImpactSound;
                AudioSource.time = 0;
                AudioSource.Play();
            }
        }
    }

    /// <summary>
    /// Unlocks the trigger.
    /// </summary>
    private IEnumerator UnlockTriggerLater()
    {
        // Waiting to the end of the frame stops further Skip calls in the same frame from
        // triggering another impact.
        yield return new WaitForEndOfFrame();
        _hitTriggered = false;
    }

    /// <summary>
    /// Plays the impact sound from a temporary object that outlives this one.
    /// </summary>
    private void PlayDetachedImpactSound()
    {
        var go = new GameObject("ImpactSound");
        go.transform.position = transform.position;
        var source = go.AddComponent<AudioSource>();
        source.clip = ImpactSound;
        source.outputAudioMixerGroup = AudioSource.outputAudioMixerGroup;
        source.volume = AudioSource.volume;
        source.pitch = AudioSource.pitch;
        source.spatialBlend = AudioSource.spatialBlend;
        source.dopplerLevel = 0f;
        source.Play();
        // The temporary object lives exactly as long as the clip.
        Destroy(go, ImpactSound.length);
    }

    /// <summary>
	///  Validate dependencies
    /// </summary>
    ///	<seealso cref="AnchoredItem"/>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        // The base check runs on every call, but the setup below runs only once.
        if (_dependenciesChecked)
        {
            return;
        }

        if (AudioSource == null)
        {
            AudioSource = GetComponent<AudioSource>();

            if (AudioSource)
            {
                AudioSource.dopplerLevel = 0f;
                AudioSource.outputAudioMixerGroup = LevelData.AudioFxGroup;
            }
        }

        if (_impactFx == null && ImpactFxPrefab)
        {
            _impactFx = Instantiate(ImpactFxPrefab);
            // Keeps the effect outside this hierarchy so destroying the projectile does not take
            // the effect with it.
            _impactFx.transform.SetParent(null);
        }

        // Removes every collider on the projectile and its children, because it moves along
        // PathMap and not through physics.
        var cs = GetComponentsInChildren<Collider>();

        for (var i = cs.Length - 1; i >= 0; i--)
        {
            Destroy(cs[i]);
        }

        _dependenciesChecked = true;
    }

    /// <summary>
    /// Adds the impact listener.
    /// </summary>
    /// <param name="impactListener">Impact listener.</param>
    public void AddImpactListener(IImpactListener impactListener)
    {
        // Duplicates are ignored, so each listener receives one OnImpact per hit.
        if (!ImpactListeners.Contains(impactListener))
        {
            ImpactListeners.Add(impactListener);
        }
    }

    /// <summary>
    /// Removes the impact listener.
    /// </summary>
    /// <param name="impactListener">Impact listener.</param>
    public void RemoveImpactListener(IImpactListener impactListener)
    {
        if (ImpactListeners.Contains(impactListener))
        {
            ImpactListeners.Remove(impactListener);
        }
    }
}
