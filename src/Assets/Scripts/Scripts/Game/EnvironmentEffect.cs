using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 0219
// Disable warning about variables that are assigned but never used
/// <summary>
/// Environment effects and elements.
/// </summary>

[AddComponentMenu("AlvaNex/Game/Environment Effect")]
public class EnvironmentEffect : LevelDataDependent
{
    //----------------------------------------------------------
    // Variables


    private bool _active = true;

    public int MaxSquareDistance = 5;
    public bool UseCameraAsMax;
    public bool HighQualityOnly;
    public bool DisableEntireGameObject;

    [HideInInspector]
    public bool ForcedUpdate;

    private ParticleSystem[] _particles;
    private bool _activityCheckedThisFrame;

    //water infeed
    private WaterStream _waterStream;

    //post ground magic
    private BlockEffectWall _blockEffectWall;    
    

    //----------------------------------------------------------
    // Functions

    /// <summary>
    /// Called when component is enabled
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // Add to LevelData if necessary
        if (!LevelData.EnvironmentEffects.Contains(this))
        {
            LevelData.EnvironmentEffects.Add(this);
        }

        // The flag keeps repeated enables from registering this receiver more than once.
        if(!ManualUpdateReceiverAdded) {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }

        // Optimize particle system
        _particles = GetComponentsInChildren<ParticleSystem>();
        LevelData.OptimizeParticles(_particles);

        // Check water stream            
        _waterStream = GetComponent<WaterStream>();

        // Check still active block magic which should run even when completed
        _blockEffectWall = GetComponent<BlockEffectWall>();

        // Init effectiveness
        IsActive();
    }


    /// <summary>
    /// Remove from leveldata when destroyed
    /// </summary>
    public override void OnDestroy() {
        base.OnDestroy();

        // Remove from LevelData if necessary
        if (LevelData.EnvironmentEffects.Contains(this))
        {
            LevelData.EnvironmentEffects.Remove(this);
        }        
    }


    /// <summary>
    /// Update called by LevelData manually
    /// </summary>
    public override void ManualUpdate()
    {
        base.ManualUpdate();

        // Reset caches
        _activityCheckedThisFrame = false;
    }


    /// <summary>
    /// Invoked when graphics settings changed - forces IsActive to recompute the state from scratch
    /// </summary>
    public void ClearCache()
    {
        // Reset caches
        _activityCheckedThisFrame = false;
        // The next IsActive call then recomputes and reapplies the particle state.
        ForcedUpdate = true;
    }



    /// <summary>
    /// Check whether effect is active or not
    /// </summary>
    /// <returns>True if active, false if inactive</returns>
    public bool IsActive()
    {
        // The !this test catches a destroyed Unity object. With DisableEntireGameObject an
        // inactive hierarchy is still evaluated, because this method is what reactivates it.
        if (!this || !LevelData || (!DisableEntireGameObject && !gameObject.activeInHierarchy))
        {
            return false;
        }

        // Per-frame cache, reset by ManualUpdate and ClearCache. With DisableEntireGameObject the
        // cache is ignored and the state is recomputed on every call.
        if(!DisableEntireGameObject && _activityCheckedThisFrame)
        {
            return _active;
        }

        // Flag
        _activityCheckedThisFrame = true;

        
        // Without GroupControls the distance stays float.MaxValue, so the range test below
        // normally turns the effect off.
        float distance = float.MaxValue;

        // Max distance
        float maxDistance = LevelData.SquareSize * MaxSquareDistance;

        // Example: SquareSize 2 and MaxSquareDistance 5 give 10, or 20 when IsComputer is true.
        if (LevelData.IsComputer())
        {
            maxDistance *= 2.0f;
        }
        
        Vector3 myPosition = transform.position;

        // Distance
        if (LevelData.GroupControls)
        {
            // Calculate real distance
            myPosition = new Vector3(myPosition.x, LevelData.GroupControls.TargetTransform.position.y, myPosition.z);
            // The height is copied from the target, so this is a horizontal distance only.
            distance = Vector3.Distance(myPosition, LevelData.GroupControls.TargetTransform.position);

            if (UseCameraAsMax)
            {
                maxDistance = LevelData.GroupControls.PerspectiveCamera.farClipPlane + 2.5f;
            }
        }

        // Set is active
        bool isActive = true;

        if (HighQualityOnly)
        {
            // Quality level 0 is the lowest entry in the project's quality list.
            isActive = QualitySettings.GetQualityLevel() > 0;
        }
        
        if(isActive)
        {
            isActive = (distance <= maxDistance);
        }            
        
        if(isActive)
        {
            // Within 1.5 squares the effect stays on whatever the facing. Beyond that it must be
            // in front of the group target.
            isActive = (distance <= (LevelData.SquareSize * 1.5f) || LevelData.IsInFrontOfMe(LevelData.GroupControls.TargetTransform, myPosition, true));
        }

        //check whether water infeed is active
        if(isActive && _waterStream)
        {
            isActive = _waterStream.IsFlowing();
        }
        


        //check whether potential wall blocking magic and bridges
        //are still active
        if(isActive && _blockEffectWall)
        {
            isActive = _blockEffectWall.IsActive();
        }

        // Change state
        if (ForcedUpdate || _active != isActive)
        {
            // ForcedUpdate reapplies the state even when it did not change.
            if(DisableEntireGameObject)
            {
                gameObject.SetActive(isActive);
            }
            else if(_particles != null)
            {
                // Loop all particles
                for (int i = 0; i < _particles.Length; i++)
                {
                    ParticleSystem particleSystem = _particles[i];

                    // Update particles
                    if (isActive)
                    {
                        particleSystem.Play();
                    }
                    else
                    {
                        particleSystem.Stop();

                        if (ForcedUpdate)
                        {
                            // Only a forced stop wipes live particles. A normal stop lets them
                            // fade out.
                            particleSystem.Clear();
                        }
                    }
                }
            }

            // Remove flags
            ForcedUpdate = false;
        }

        // Save state and return
        _active = isActive;
        return isActive;
    }
}
