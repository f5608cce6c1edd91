/*
 * Lets a required item be thrown into the fountain to switch a watercourse group, and can switch
 * it back after a set number of rounds. A click detaches the item and flies it ballistically into
 * the basin. It then fires the inserted events and passes a state flag for the group to
 * LevelData.SwitchWatercourse. When SwitchBackInRounds is positive, the countdown is kept in
 * PersistentExtras and ticked by DoRoundAction; at zero it sends the opposite flag and fires the
 * switch-back events. The group comes from a child WatercourseSwitcher cached by
 * CheckDependencies, or is 0 when none is found, and the countdown is saved and restored as JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Fish Fountain")]
public class FishFountain : ClickableEnvironmentItem
{
    [System.Serializable]
    public class PersistentFishFountainExtras
    {
        [HideInInspector]
        public int RemainingRounds;
    }

    /// <summary>
    /// Chooses the flag sent on insertion and on switch-back: OriginalSource sends false then true,
    /// ReversingFirth sends true then false, and Toggle sends the inverse of the group's current
    /// presence in ReversedWatercourses each time.
    /// </summary>
    public enum FountainMode
    {
        OriginalSource,
        ReversingFirth,
        Toggle
    }

    [HideInInspector]
    public PersistentFishFountainExtras PersistentExtras;

    public FountainMode Mode;
    public List<InteractionEvent> FishInsertedEvents = new List<InteractionEvent>();
    public List<InteractionEvent> SwitchBackEvents = new List<InteractionEvent>();
    public AudioClip FishInsertedSound;
    public AudioClip SwitchBackSound;

    [System.NonSerialized]
    private bool _dependenciesChecked;

    private WatercourseSwitcher _watercourseSwitcher;
    /// <summary>
    /// Number of DoRoundAction calls after an insertion before the switch back; zero or less
    /// disables both the countdown and round registration.
    /// </summary>
    public int SwitchBackInRounds;

    public override void OnEnable()
    {
        base.OnEnable();
        // Registers only when a countdown is configured, and the Contains check stops repeated
        // enables from adding duplicates.
        if (SwitchBackInRounds > 0 && !LevelData.RoundActionReceivers.Contains(this))
        {
            LevelData.RoundActionReceivers.Add(this);
        }
    }

    public override void DoRoundAction()
    {
        // Runs only while a countdown is both configured and running; with SwitchBackInRounds 3
        // the count goes 3, 2, 1, 0 and the switch back happens on the third call.
        if (SwitchBackInRounds <= 0 || PersistentExtras.RemainingRounds <= 0)
        {
            return;
        }

        if (PersistentExtras.RemainingRounds > 0)
        {
            PersistentExtras.RemainingRounds--;
        }

        if (PersistentExtras.RemainingRounds <= 0)
        {
            // False is the ReversingFirth result; Toggle without a switcher also stays false and
            // targets group 0.
            bool newEmptyState = false;
            if (Mode == FountainMode.OriginalSource)
            {
                newEmptyState = true;
            }
            else if (Mode == FountainMode.Toggle && _watercourseSwitcher)
            {
                newEmptyState = !LevelData.ReversedWatercourses.Contains(_watercourseSwitcher.Group);
            }

            LevelData.SwitchWatercourse(_watercourseSwitcher != null ? _watercourseSwitcher.Group : 0, newEmptyState);
            HandleEvents(SwitchBackEvents);

            if (AudioSource && AudioSource.isActiveAndEnabled && SwitchBackSound)
            {
                AudioSource.clip = SwitchBackSound;
                AudioSource.time = 0;
                AudioSource.loop = false;
                AudioSource.Play();
            }
        }
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        // Placed before the early return so that a missing switcher is looked up again on every
        // call.
        if (!_watercourseSwitcher)
        {
            _watercourseSwitcher = GetComponentInChildren<WatercourseSwitcher>();
        }

        // The pass over event targets runs once per instance, and the flag is non-serialized so it
        // is not stored with the component.
        if (_dependenciesChecked)
        {
            return;
        }

        for (int i = 0; i < FishInsertedEvents.Count; i++)
        {
            InteractionEvent interactionEvent = FishInsertedEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }

        for (int i = 0; i < SwitchBackEvents.Count; i++)
        {
            InteractionEvent interactionEvent = SwitchBackEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }

        _dependenciesChecked = true;
    }

    public override void OnItemClicked()
    {
        // Caches the switcher before its group is read below; RequiredItemCandidate is
        // dereferenced without a check, so it must be set before a click.
        CheckDependencies();

        if (RequiredItemCandidate == LevelData.HeldItem)
        {
            LevelData.HeldItem = null;
        }
        RequiredItemCandidate.PersistentData.OwnerId = null;
        RequiredItemCandidate.transform.SetParent(null);
        RequiredItemCandidate.SyncParents();
        // Aims the item at the bottom centre of the fountain collider, keeping its rotation and
        // resetting its scale before the ballistic flight is computed.
        RequiredItemCandidate.SetTargetPosition(new Vector3(Collider.bounds.center.x, Collider.bounds.min.y, Collider.bounds.center.z));
        RequiredItemCandidate.SetTargetRotation(RequiredItemCandidate.transform.rotation);
        RequiredItemCandidate.SetTargetScale(Vector3.one);
        RequiredItemCandidate.BallisticMode = true;
        RequiredItemCandidate.CalculateBallisticVelocity(0.5f);
        RequiredItemCandidate.DestroyOnSkip = true;

        HandleEvents(FishInsertedEvents);

        bool newEmptyState = false;
        if (Mode == FountainMode.ReversingFirth)
        {
            newEmptyState = true;
        }
        else if (Mode == FountainMode.Toggle && _watercourseSwitcher)
        {
            newEmptyState = !LevelData.ReversedWatercourses.Contains(_watercourseSwitcher.Group);
        }

        // Each insertion restarts the countdown from the full count, replacing any countdown still
        // running.
        if (SwitchBackInRounds > 0)
        {
            PersistentExtras.RemainingRounds = SwitchBackInRounds;
        }

        //Play the insert sound only when water changes direction
        if (LevelData.ReversedWatercourses.Contains(_watercourseSwitcher != null ? _watercourseSwitcher.Group : 0) != newEmptyState && AudioSource && AudioSource.isActiveAndEnabled && FishInsertedSound)
        {
            AudioSource.clip = FishInsertedSound;
            AudioSource.time = 0;
            AudioSource.loop = false;
            AudioSource.Play();
        }

        // This switch comes after the sound check so that the check compares the flag with the
        // group's state before this call changes it.
        LevelData.SwitchWatercourse(_watercourseSwitcher != null ? _watercourseSwitcher.Group : 0, newEmptyState);
    }

    public override string CreateExtras()
    {
        // Only the remaining round count is saved, since Mode and SwitchBackInRounds come from the
        // component setup.
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    public override void ParseExtras(string extras)
    {
        PersistentFishFountainExtras fountainExtras = JsonConvert.DeserializeObject<PersistentFishFountainExtras>(extras);
        // A JSON null deserializes to null, and in that case the current extras are kept.
        if (fountainExtras == null)
        {
            return;
        }
        PersistentExtras = fountainExtras;
    }
}
