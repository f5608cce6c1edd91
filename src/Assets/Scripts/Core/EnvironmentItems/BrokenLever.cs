/*
 * Runs a lever that works only after a required item has been used on it. The fixed flag is saved
 * as JSON extras and decides whether InnerLever is shown.
 */
using Newtonsoft.Json;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Broken Lever")]
public class BrokenLever : Lever
{
    [HideInInspector] // this is used at serialization time
    public BrokenLever.PersistentBrokenLeverExtras PersistentExtras;

    // must be set in case of fixable lever handle
    public GameObject InnerLever; // shown once fixed

    public override void OnEnable()
    {
        base.OnEnable();
        DisableInteractionsWithoutItem = false;
    }

    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();
        SwitchLever();
    }

    public override void OnItemClicked()
    {
        // Compares the fixed flag with whether a candidate item is present. A fixed lever with a
        // candidate, or an unfixed one without, does nothing. An unfixed lever consumes the
        // candidate and becomes fixed. A fixed one acts as a normal lever.
        if (PersistentExtras.Fixed == RequiredItemCandidate)
        {
            return;
        }
        if (RequiredItemCandidate)
        {
            Destroy(RequiredItemCandidate.gameObject);
            PersistentExtras.Fixed = true;
            FixOpenOrMoved();
        }
        else
        {
            base.OnItemClicked();
        }
    }

    public void SwitchLever()
    {
        if (InnerLever)
        {
            InnerLever.SetActive(PersistentExtras.Fixed);
        }
    }

    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    public override void ParseExtras(string extras)
    {
        var persistentData = JsonConvert.DeserializeObject<PersistentBrokenLeverExtras>(extras);
        if (persistentData == null)
        {
            return;
        }
        this.PersistentExtras = persistentData;
    }

    [System.Serializable]
    public class PersistentBrokenLeverExtras
    {
        [HideInInspector] // this is used at serialization time
        public bool Fixed;
    }
}
