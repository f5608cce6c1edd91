/*
 * Runs a base that accepts one of three coloured flags. Clicking while holding a flag whose
 * PrefabPath matches the blue, green or red inventory prefab records it in PersistentFlagExtras,
 * shows that colour's environment prefab as the only child, destroys the held item and runs that
 * colour's inserted events. Clicking again while open hands each recorded flag back to the active
 * player, runs its removed events and clears the children. The recorded flags are written and read
 * as JSON, and InvokeOpenOrMovedFrame rebuilds the visible flag from them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Flag Base")]
public class FlagBase : ClickableEnvironmentItem
{
    [System.Serializable]
    public class PersistenFlagBaseExtras
    {
        [HideInInspector]
        public bool BlueInserted;
        [HideInInspector]
        public bool GreenInserted;
        [HideInInspector]
        public bool RedInserted;
    }

    [HideInInspector]
    public PersistenFlagBaseExtras PersistentFlagExtras;

    public InventoryItem BlueInventoryPrefab;
    public InventoryItem GreenInventoryPrefab;
    public InventoryItem RedInventoryPrefab;
    public GameObject BlueEnvironmentPrefab;
    public GameObject GreenEnvironmentPrefab;
    public GameObject RedEnvironmentPrefab;
    public List<InteractionEvent> BlueInsertedEvents = new List<InteractionEvent>();
    public List<InteractionEvent> BlueRemovedEvents = new List<InteractionEvent>();
    public List<InteractionEvent> GreenInsertedEvents = new List<InteractionEvent>();
    public List<InteractionEvent> GreenRemovedEvents = new List<InteractionEvent>();
    public List<InteractionEvent> RedInsertedEvents = new List<InteractionEvent>();
    public List<InteractionEvent> RedRemovedEvents = new List<InteractionEvent>();

    [System.NonSerialized]
    private bool _dependenciesChecked;

    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();
        CheckDependencies();

        // Blue wins over green and green over red when several flags are recorded, and the
        // matching inserted events run again.
        if (PersistentFlagExtras.BlueInserted)
        {
            CheckEvents(BlueInsertedEvents);
            ReplaceFlag(BlueEnvironmentPrefab);
            IsOpenOrMoved = true;
        }
        else if (PersistentFlagExtras.GreenInserted)
        {
            CheckEvents(GreenInsertedEvents);
            ReplaceFlag(GreenEnvironmentPrefab);
            IsOpenOrMoved = true;
        }
        else if (PersistentFlagExtras.RedInserted)
        {
            CheckEvents(RedInsertedEvents);
            ReplaceFlag(RedEnvironmentPrefab);
            IsOpenOrMoved = true;
        }

        //Switch collider
        SwitchCollider(false);
    }

    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();
        CheckDependencies();
        // Only the visible children are removed; PersistentFlagExtras keeps its values.
        DestroyAllChildren();

        //Switch collider
        SwitchCollider(false);
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }

        // Each of the six event lists passes CheckDependencies on to its non-null targets.
        for (int i = 0; i < BlueInsertedEvents.Count; i++)
        {
            InteractionEvent interactionEvent = BlueInsertedEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }
        for (int i = 0; i < BlueRemovedEvents.Count; i++)
        {
            InteractionEvent interactionEvent = BlueRemovedEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }
        for (int i = 0; i < GreenInsertedEvents.Count; i++)
        {
            InteractionEvent interactionEvent = GreenInsertedEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }
        for (int i = 0; i < GreenRemovedEvents.Count; i++)
        {
            InteractionEvent interactionEvent = GreenRemovedEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }
        for (int i = 0; i < RedInsertedEvents.Count; i++)
        {
            InteractionEvent interactionEvent = RedInsertedEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }
        for (int i = 0; i < RedRemovedEvents.Count; i++)
        {
            InteractionEvent interactionEvent = RedRemovedEvents[i];
            if (interactionEvent.Target)
            {
                interactionEvent.Target.CheckDependencies();
            }
        }

        _dependenciesChecked = true;
    }

    public override void OnItemClicked()
    {
        CheckDependencies();
        // While open, each recorded flag is returned in turn, not only the first one found.
        if (IsOpenOrMoved)
        {
            if (PersistentFlagExtras.BlueInserted)
            {
                CheckEvents(BlueRemovedEvents);
                GiveFlagBack(BlueInventoryPrefab);
                PersistentFlagExtras.BlueInserted = false;
            }

            if (PersistentFlagExtras.GreenInserted)
            {
                CheckEvents(GreenRemovedEvents);
                GiveFlagBack(GreenInventoryPrefab);
                PersistentFlagExtras.GreenInserted = false;
            }

            if (PersistentFlagExtras.RedInserted)
            {
                CheckEvents(RedRemovedEvents);
                GiveFlagBack(RedInventoryPrefab);
                PersistentFlagExtras.RedInserted = false;
            }

            // Runs after all flags are returned, so no flag model stays attached.
            DestroyAllChildren();
            IsOpenOrMoved = false;
        }
        else if (LevelData.HeldItem)
        {
            // Matching is by prefab path, tested blue, then green, then red; a held item that
            // matches none leaves the base unchanged and the item in place.
            if (LevelData.HeldItem.PersistentData.PrefabPath == BlueInventoryPrefab.PersistentData.PrefabPath)
            {
                PersistentFlagExtras.BlueInserted = true;
                CheckEvents(BlueInsertedEvents);
                ReplaceFlag(BlueEnvironmentPrefab);
                // The held item is destroyed because the base now shows its own environment copy.
                Destroy(LevelData.HeldItem.gameObject);
                IsOpenOrMoved = true;
            }
            else if (LevelData.HeldItem.PersistentData.PrefabPath == GreenInventoryPrefab.PersistentData.PrefabPath)
            {
                PersistentFlagExtras.GreenInserted = true;
                CheckEvents(GreenInsertedEvents);
                ReplaceFlag(GreenEnvironmentPrefab);
                Destroy(LevelData.HeldItem.gameObject);
                IsOpenOrMoved = true;
            }
            else if (LevelData.HeldItem.PersistentData.PrefabPath == RedInventoryPrefab.PersistentData.PrefabPath)
            {
                PersistentFlagExtras.RedInserted = true;
                CheckEvents(RedInsertedEvents);
                ReplaceFlag(RedEnvironmentPrefab);
                Destroy(LevelData.HeldItem.gameObject);
                IsOpenOrMoved = true;
            }
        }
    }

    private void GiveFlagBack(InventoryItem flagPrefab)
    {
        // The returned flag appears two units above the base, rolled 90 degrees about z relative
        // to the base, at unit scale.
        InventoryItem clone = (InventoryItem)Instantiate(flagPrefab, new Vector3(transform.position.x, transform.position.y + 2, transform.position.z), Quaternion.Euler(transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z + 90));
        clone.transform.localScale = Vector3.one;
        clone.GiveItemToPlayerEventually(LevelData.ActivePlayer);
    }

    private void ReplaceFlag(GameObject flagPrefab)
    {
        // Clearing first keeps a single flag model under the base.
        DestroyAllChildren();
        GameObject clone = Instantiate(flagPrefab);
        clone.transform.SetParent(transform);
        // The identity local pose puts the flag exactly on the base's pivot.
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one;
    }

    private void DestroyAllChildren()
    {
        //Remove old flags
        for (int i = transform.childCount-1; i >= 0 ; i--)
        {
            // Iterates from the last index down, since DestroyImmediate removes a child at once
            // and would shift the indices of a forward loop; every child is removed, not just
            // flags.
            DestroyImmediate(transform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Applies each event's action to its target; events without a target are skipped, and an
    /// action outside the listed cases does nothing.
    /// </summary>
    private void CheckEvents(List<InteractionEvent> eventsToCheck)
    {
        for (int i = 0; i < eventsToCheck.Count; i++)
        {
            InteractionEvent interactionEvent = eventsToCheck[i];
            if (interactionEvent.Target)
            {
                switch (interactionEvent.Action)
                {
                    case InteractionEvent.EventAction.OpenOrMove:
                        interactionEvent.Target.OpenOrMove();
                        break;

                    case InteractionEvent.EventAction.CloseOrReturn:
                        interactionEvent.Target.CloseOrReturn();
                        break;

                    case InteractionEvent.EventAction.Toggle:
                        interactionEvent.Target.Toggle();
                        break;

                    case InteractionEvent.EventAction.SetFlag:
                        interactionEvent.Target.SetFlag(interactionEvent.Flag);
                        break;

                    case InteractionEvent.EventAction.RemoveFlag:
                        interactionEvent.Target.RemoveFlag(interactionEvent.Flag);
                        break;

                    case InteractionEvent.EventAction.ToggleFlag:
                        interactionEvent.Target.ToggleFlag(interactionEvent.Flag);
                        break;

                    case InteractionEvent.EventAction.ClearFlags:
                        interactionEvent.Target.ClearFlags();
                        break;
                }
            }
        }
    }

    public override string CreateExtras()
    {
        // Saves only the three inserted flags.
        return JsonConvert.SerializeObject(PersistentFlagExtras);
    }

    public override void ParseExtras(string extras)
    {
        // A null result keeps the current flags.
        PersistenFlagBaseExtras flagExtras = JsonConvert.DeserializeObject<PersistenFlagBaseExtras>(extras);
        if (flagExtras == null)
        {
            return;
        }
        PersistentFlagExtras = flagExtras;
    }
}
