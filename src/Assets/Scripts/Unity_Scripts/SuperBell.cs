/*
 * A one-shot bell. The first click destroys the linked mechanism's case, shakes the camera for
 * ShakeLength with strength 0.1 × ShakeStrength, and plays the bell animation and sound. The
 * activated flag is saved as JSON through CreateExtras and ParseExtras. On enable, a bell that has
 * already been rung is posed from its "Bell" clip.
 */
using UnityEngine;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Super Bell")]
public class SuperBell : ClickableEnvironmentItem
{
    public Mechanism Mechanism;
    public AudioClip BellSound;
    
    public float ShakeStrength = 1f;
    public float ShakeLength = 3f;
    
    [System.Serializable]
    public class PersistentSuperBellExtras
    {
        [HideInInspector]
        public bool HasBeenActivated;
    }
    
    [HideInInspector]
    public PersistentSuperBellExtras PersistentSuperBellData;
    
    public override void OnEnable()
    {
        base.OnEnable();
    
        if (PersistentSuperBellData.HasBeenActivated)
        {
            // Play, then Sample, then Stop applies the frame at normalized time 0 without leaving
            // the clip running.
            Animation["Bell"].normalizedTime = 0f;
            Animation.Play();
            Animation.Sample();
            Animation.Stop();
        }
    }
    
    public override void OnItemClicked()
    {
        base.OnItemClicked();
    
        // Once the flag is set, later clicks do nothing.
        if (!PersistentSuperBellData.HasBeenActivated)
        {
            if (this.Mechanism)
            {
                this.Mechanism.DestroyMechanismCase();
            }
        
            PersistentSuperBellData.HasBeenActivated = true;
            
            LevelData.GroupControls.CameraSmoothTools.Shake(ShakeLength, 0.1f * ShakeStrength);
            
            if (Animation)
            {
                Animation.Play();
            }
            
            if (AudioSource && BellSound)
            {
                AudioSource.clip = BellSound;
                AudioSource.Play();
            }
        }
    }
    
    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentSuperBellData);
    }
    
    public override void ParseExtras(string extras)
    {
        PersistentSuperBellExtras parsed = JsonConvert.DeserializeObject<PersistentSuperBellExtras>(extras);
        // A null result, such as from the JSON text "null", keeps the current data.
        if (parsed == null) {
            return;
        }
        
        PersistentSuperBellData = parsed;
    }
}
