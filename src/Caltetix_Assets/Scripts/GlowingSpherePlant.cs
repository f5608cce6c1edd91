using UnityEngine;
using System.Collections;
using Newtonsoft.Json;

/// <summary>
/// Environment item that hands out a glowing sphere and regrows it after some rounds.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Glowing Sphere Plant")]
public class GlowingSpherePlant : ClickableEnvironmentItem
{
    /// <summary>
    /// Per-instance settings of a plant.
    /// </summary>
    [System.Serializable]
    public class PersistenGlowingSpherePlantExtras
    {
        /// <summary>
        /// The remaining amount of rounds that have to be awaited until there is no inner sphere any longer.
        /// </summary>
        [HideInInspector]
        public int RemainingRounds;
    }

    /// <summary>
    /// Per-instance settings of the plant.
    /// </summary>
    [HideInInspector]
    public PersistenGlowingSpherePlantExtras PersistentExtras;

    /// <summary>
    /// Replacement for an existing glowing sphere.
    /// </summary>
    public InventoryItem SpherePrefab;

    /// <summary>
    /// The interior sphere that is smoothly enabled once you can pick a new glowing sphere.
    /// </summary>
    public SmoothTools InnerSphere;

    /// <summary>
    /// The picking cycle duration of a plant.
    /// </summary>
    public int RegrowTime = 10;

    /// <summary>
    /// Starts empty and is filled in OnEnable, inactive child lights included.
    /// </summary>
    private Light[] _innerLights = new Light[0];

    /// <summary>
    /// Determines the initial status.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        if (InnerSphere)
        {
            _innerLights = InnerSphere.GetComponentsInChildren<Light>(true);
            InnerSphere.SmoothingEnabled = true;
            InnerSphere.AnimateScale = true;
        }

        // implement RoundActionReceiver
        if (!LevelData.RoundActionReceivers.Contains(this))
        {
            LevelData.RoundActionReceivers.Add(this);
        }
    }

    // remove inner sphere
    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();

        if (!InnerSphere)
        {
            return;
        }

        // The sphere is shown whenever no regrow rounds remain. Passing skip = true sets the state
        // without animating.
        if (PersistentExtras.RemainingRounds <= 0)
        {
            ToggleSphere(true, true);
        }
        else
        {
            ToggleSphere(false, true);
        }
    }

    /// <summary>
    /// Drops a sphere for the player and spits out a new inner sphere after some time.
    /// </summary>
    public override void OnItemClicked()
    {
        base.OnItemClicked();
        
        // Clicks during regrowth do nothing beyond the base handling.
        if (PersistentExtras.RemainingRounds > 0)
        {
            return;
        }
        
        // With RegrowTime = 10, the sphere reappears on the 10th round action.
        PersistentExtras.RemainingRounds = RegrowTime;

        if (InnerSphere)
        {
            ToggleSphere(false, true);
        }

        // create the sphere
        InventoryItem clonedItem = Instantiate(SpherePrefab);
        clonedItem.SetTargetPosition(new Vector3(transform.position.x - 1.0f, transform.position.y + 2.0f, transform.position.z));
        clonedItem.SetTargetRotation(transform.rotation);
        clonedItem.transform.localScale = Vector3.one;
        // Skip puts the clone at its target pose immediately.
        clonedItem.Skip();

        // The sphere is handed over one frame after it is created.
        StartCoroutine(GiveItemLater(clonedItem));
    }
    
    /// <summary>
    /// Decrements the remaining rounds and adds a new sphere if <c>RegrowTime</c> has been reached.
    /// </summary>
    public override void DoRoundAction()
    {
        base.DoRoundAction();
        
        if (PersistentExtras.RemainingRounds > 0)
        {
            PersistentExtras.RemainingRounds--;
            
            if (PersistentExtras.RemainingRounds <= 0 && InnerSphere)
            {
                // Regrowing during play animates the scale instead of skipping.
                ToggleSphere(true, false);
            }
        }

        // Clamps negative values, for example from parsed extras, back to zero.
        if (PersistentExtras.RemainingRounds < 0)
        {
            PersistentExtras.RemainingRounds = 0;
        }
    }

    /// <summary>
    /// Scales the inner sphere and toggles the visibility of all child <c>Light</c> instances.
    /// </summary>
    private void ToggleSphere(bool visible, bool skip)
    {
        InnerSphere.SetTargetScale(visible ? Vector3.one : Vector3.zero);
        
        for (int i = 0; i < _innerLights.Length; i++)
        {
            Light innerLight = _innerLights[i];
            innerLight.enabled = visible;

            // A SceneLight on the same object is toggled together with its light.
            SceneLight sceneLight = innerLight.GetComponent<SceneLight>();
            if (sceneLight)
            {
                sceneLight.enabled = visible;
            }
        }

        if (skip)
        {
            InnerSphere.Skip();
        }
    }
    
    /// <summary>
    /// Gives the passed item to the player once in the next frame.
    /// </summary>
    private IEnumerator GiveItemLater(InventoryItem sphere)
    {
        yield return new WaitForEndOfFrame();
        sphere.GiveItemToPlayerEventually(LevelData.ActivePlayer);
    }

    // extras management
    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    public override void ParseExtras(string extras)
    {
        PersistenGlowingSpherePlantExtras data = JsonConvert.DeserializeObject<PersistenGlowingSpherePlantExtras>(extras);
        if (data == null)
        {
            return;
        }

        PersistentExtras = data;
    }
}
