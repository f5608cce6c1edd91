/*
 * Models a tree with holes that take poles. Each click inserts one more pole, up to the number of
 * pole objects, and destroys the RequiredItemCandidate object. InvokePoles shows exactly the first
 * PolesInserted poles. It also keeps a trap door on the block one square to the tree's local right
 * open until every pole is in. The pole count is saved and restored as JSON extras, and both open
 * and closed frame restores re-apply it.
 */
using UnityEngine;

using System.Collections.Generic;

using System;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Tree with Holes")]
public class TreeWithHoles : ClickableEnvironmentItem
{
    [HideInInspector]
    public PersistentTreeExtras PersistentExtras;
    
    public List<GameObject> InsertedPoles = new List<GameObject>();

    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();

        InvokePoles();
    }

    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();

        InvokePoles();
    }

    void InvokePoles()
    {
        for (int i = 0; i < InsertedPoles.Count; i++)
        {
            GameObject instance = InsertedPoles[i];
            // With 3 pole objects and PolesInserted = 2, indices 0 and 1 are shown and index 2 is
            // hidden.
            instance.SetActive(i < PersistentExtras.PolesInserted);
        }

        BuildingBlock block = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.right * LevelData.SquareSize));
        // The trap door stays open while fewer poles than slots are inserted; it closes once all
        // are in.
        if (block && block.GetChildOfType<TrapDoor>())
            block.GetChildOfType<TrapDoor>().IsOpenOrMoved = PersistentExtras.PolesInserted < InsertedPoles.Count;
    }

    public override void OnItemClicked()
    {
        // A full tree ignores the click and leaves the candidate item alone.
        if (PersistentExtras.PolesInserted >= InsertedPoles.Count)
            return;

        ++PersistentExtras.PolesInserted;
        InvokePoles();

        Destroy(RequiredItemCandidate.gameObject);
    }

    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    public override void ParseExtras(string extras)
    {
        PersistentTreeExtras parsedExtras = JsonConvert.DeserializeObject<PersistentTreeExtras>(extras);

        // A null result, for example from the JSON text "null", keeps the current extras.
        if (parsedExtras == null)
            return;

        PersistentExtras = parsedExtras;
    }

    [Serializable]
    public class PersistentTreeExtras
    {
        [HideInInspector]
        public int PolesInserted;
    }
}
