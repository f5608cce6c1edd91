/*
 * Pushes an attached EnvironmentItem a fixed distance in one step and keeps its block membership
 * and save data matched to where it ends up. CheckDependencies finds the item on the same
 * GameObject, and the first time it does, FixEnvironmentItem records the item's starting anchors.
 * Push starts a linear, animated move, takes the item out of its old block's children, puts it
 * under the block at the destination (or detaches it when there is none) and updates
 * CurrentAnchor. CreateExtras and ParseExtras carry the anchors and the item's target pose through
 * JSON, and ParseExtras rebuilds the block links from the loaded anchors. Each enabled structure
 * registers itself once in LevelData.MovableStructures.
 */
using System.Collections;
using static GameSave;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

[AddComponentMenu ("Seven Mages/Game/Movable Structure")]
public class MovableStructure : LevelDataDependent
{
    /// <summary>
    /// Saved state: the anchors record the block the item started in and the block it is in now,
    /// and RawPosition and RawRotation hold the pose written by CreateExtras and applied by
    /// ParseExtras.
    /// </summary>
    [System.Serializable]
    public class PersistenMovableStructureExtras
    {
        /// <summary>
        /// Set from the item's UniqueObjectId in CreateExtras; ParseExtras does not read it.
        /// </summary>
        [HideInInspector]
        public string EnvironmentItemId;
        [HideInInspector]
        public AnchoredItem.Anchor OriginalAnchor;
        /// <summary>
        /// Becomes an empty Anchor when a push lands where no block is found.
        /// </summary>
        [HideInInspector]
        public AnchoredItem.Anchor CurrentAnchor;
        [HideInInspector]
        public SimpleVector RawPosition;
        [HideInInspector]
        public SimpleVector RawRotation;
    }

    //Storage:
    [HideInInspector]
    public MovableStructure.PersistenMovableStructureExtras PersistentExtras;

    //Inspector:
    [HideInInspector]
    public EnvironmentItem EnvironmentItem;
    /// <summary>
    /// Optional particle effect spawned at the structure on each Push and stopped 6.5 seconds
    /// later.
    /// </summary>
    public ParticleSystemStopAndDestroy FxPrefab;

    /// <summary>
    /// Looks up the EnvironmentItem only while none is assigned. On the first successful lookup
    /// FixEnvironmentItem runs, and its own call back into this method returns at once because the
    /// field is now set.
    /// </summary>
    public override void CheckDependencies ()
    {
        base.CheckDependencies ();
        if (EnvironmentItem)
            return;

        EnvironmentItem = GetComponent<EnvironmentItem> ();
        if (EnvironmentItem)
            FixEnvironmentItem ();
    }

    //Events:
    public override void OnEnable ()
    {
        base.OnEnable ();

        // The Contains check keeps repeated enables from adding the structure twice.
        if (!LevelData.MovableStructures.Contains (this))
            LevelData.MovableStructures.Add (this);
    }

    /// <summary>
    /// Prepares the item for smoothed movement. Only when OriginalAnchor is null or empty does it
    /// derive both anchors, from the parent block's position or, with no parent block, from the
    /// item's own position, so an anchor that already exists is kept.
    /// </summary>
    private void FixEnvironmentItem ()
    {
        CheckDependencies ();

        if (!EnvironmentItem)
            return;

        // Runs the item's enable logic directly so the item is initialised before its ParentBlock
        // and transforms are read.
        EnvironmentItem.OnEnable ();
        if (PersistentExtras.OriginalAnchor == null || PersistentExtras.OriginalAnchor.IsEmpty ()) {
            if (EnvironmentItem.ParentBlock) {
                PersistentExtras.OriginalAnchor = AnchoredItem.Anchor.PositionToAnchor (EnvironmentItem.ParentBlock.transform.position);
                PersistentExtras.CurrentAnchor = AnchoredItem.Anchor.PositionToAnchor (EnvironmentItem.ParentBlock.transform.position);
            } else {
                PersistentExtras.OriginalAnchor = AnchoredItem.Anchor.PositionToAnchor (EnvironmentItem.transform.position);
                PersistentExtras.CurrentAnchor = AnchoredItem.Anchor.PositionToAnchor (EnvironmentItem.transform.position);
            }
        }

        EnvironmentItem.SmoothingEnabled = true;
        EnvironmentItem.InitTransforms ();
    }

    /// <summary>
    /// Moves the item one push along this structure's facing: it sets up linear animated movement
    /// at 0.75 speed, plays the effect, sets the target point and reparents the item under the
    /// block found at the destination.
    /// </summary>
    public void Push ()
    {
        CheckDependencies ();

        if (!EnvironmentItem)
            return;

        EnvironmentItem.InitTransforms ();
        EnvironmentItem.SmoothingEnabled = true;
        EnvironmentItem.AnimatePosition = true;
        EnvironmentItem.LinearMode = true;
        EnvironmentItem.MovementSpeedCoefficient = 0.75f;

        if (FxPrefab) {
            var fxInstance = (ParticleSystemStopAndDestroy)Instantiate (FxPrefab, transform.position, transform.rotation);
            if (fxInstance) {
                fxInstance.transform.SetParent (transform);
                fxInstance.StartEmissions ();
                StartCoroutine (StopEffectLater (6.5f, fxInstance));
            }
        }

        // The offset of 13 along X is scaled by 12.5/5, that is by 2.5, into 32.5 units wherever
        // it is used, both for the target point and for the block lookup.
        var dragDestination = Vector3.right * 13f;
        // Rotating about Y by minus the current Y angle removes the target transform's heading
        // before the offset is applied; the line after the offset restores this structure's
        // rotation.
        EnvironmentItem.TargetTransform.Rotate (new Vector3 (0f, -EnvironmentItem.TargetTransform.rotation.eulerAngles.y, 0f));
        var dragDestinationTransformed = EnvironmentItem.TargetTransform.TransformPoint (dragDestination / 5f * 12.5f);
        EnvironmentItem.TargetTransform.rotation = transform.rotation;
        EnvironmentItem.SetTargetPosition (dragDestinationTransformed);
        // The item leaves its old block's child list before the destination block is looked up,
        // but ParentBlock is still set, so the lookup below can measure from it.
        if (EnvironmentItem.ParentBlock) {
            EnvironmentItem.ParentBlock.AllChildren.Remove (EnvironmentItem);
            EnvironmentItem.ParentBlock.ClearCache ();
        }

        // With a parent block, the destination is measured from the block's own transform;
        // otherwise the item's transformed target point is used.
        var targetBlock = LevelData.GetBlockByCoordinates (EnvironmentItem.ParentBlock ? EnvironmentItem.ParentBlock.transform.TransformPoint (dragDestination / 5f * 12.5f) : dragDestinationTransformed);
        if (targetBlock) {
            EnvironmentItem.transform.SetParent (targetBlock.transform);
            EnvironmentItem.SyncParents ();

            if (!targetBlock.AllChildren.Contains (EnvironmentItem))
                targetBlock.AllChildren.Add (EnvironmentItem);

            EnvironmentItem.ParentBlock = targetBlock;
            // CurrentAnchor follows the new block, so a save made after the push reloads the item
            // there.
            PersistentExtras.CurrentAnchor = AnchoredItem.Anchor.PositionToAnchor (EnvironmentItem.ParentBlock.transform.position);
            targetBlock.ClearCache ();

        } else {
            // No block at the destination: the item keeps its world position with no parent, and
            // its anchor is cleared.
            EnvironmentItem.transform.SetParent (null, true);
            EnvironmentItem.SyncParents ();
            EnvironmentItem.ParentBlock = null;
            PersistentExtras.CurrentAnchor = new AnchoredItem.Anchor ();
        }
    }

    /// <summary>
    /// Waits the given number of seconds, then stops and destroys the effect instance; Push passes
    /// 6.5 seconds.
    /// </summary>
    private IEnumerator StopEffectLater (float delay, ParticleSystemStopAndDestroy fxInstance)
    {
        yield return new WaitForSeconds (delay);
        fxInstance.StopAndDestroy ();
    }

    //Extra-data events:
    public string CreateExtras ()
    {
        // These values stay as the structure's own pose when no item is attached.
        PersistentExtras.RawPosition = new SimpleVector (transform.position);
        PersistentExtras.RawRotation = new SimpleVector (transform.rotation);

        // With an item, its anchors are ensured and the pose is taken from TargetTransform, the
        // point it is moving toward, so a save taken mid-slide stores the destination.
        if (EnvironmentItem) {
            FixEnvironmentItem ();
            EnvironmentItem.InitTransforms ();
            PersistentExtras.EnvironmentItemId = EnvironmentItem.UniqueObjectId;
            PersistentExtras.RawPosition = new SimpleVector (EnvironmentItem.TargetTransform.position);
            PersistentExtras.RawRotation = new SimpleVector (EnvironmentItem.TargetTransform.rotation);
        }

        return JsonConvert.SerializeObject (PersistentExtras);
    }

    /// <summary>
    /// Replaces the saved state from JSON and rebuilds block membership; when the JSON deserializes
    /// to null, nothing is changed.
    /// </summary>
    public void ParseExtras (string extras)
    {
        var extrasObject = JsonConvert.DeserializeObject<MovableStructure.PersistenMovableStructureExtras> (extras);
        if (extrasObject == null)
            return;

        // The block of the old CurrentAnchor is looked up before PersistentExtras is replaced,
        // because afterwards only the loaded anchors are known.
        var currentBlock = LevelData.GetBlockByAnchor (PersistentExtras.CurrentAnchor);
        if (currentBlock) {
            currentBlock.AllChildren.Remove (EnvironmentItem);
            currentBlock.ClearCache ();
        }

        PersistentExtras = extrasObject;
        // The loaded pose is applied to the item's transform before InitTransforms and Reset, so
        // both work from the restored position.
        EnvironmentItem.transform.position = PersistentExtras.RawPosition.ToVector ();
        EnvironmentItem.transform.rotation = PersistentExtras.RawRotation.ToQuaternion ();
        EnvironmentItem.InitTransforms ();
        EnvironmentItem.Reset ();
        if (EnvironmentItem.ParentBlock) {
            EnvironmentItem.ParentBlock.AllChildren.Remove (EnvironmentItem);
            EnvironmentItem.ParentBlock.ClearCache ();
        }

        // Without a loaded OriginalAnchor, FixEnvironmentItem derives both anchors from the
        // current parent block or position, and no block is assigned here.
        if (PersistentExtras.OriginalAnchor == null || PersistentExtras.OriginalAnchor.IsEmpty ()) {
            FixEnvironmentItem ();
            return;
        }
            
        // The item is also removed from its original block's children, so it ends up listed only
        // under the block of the loaded CurrentAnchor.
        var originalBlock = LevelData.GetBlockByAnchor (PersistentExtras.OriginalAnchor);
        if (originalBlock) {
            originalBlock.AllChildren.Remove (EnvironmentItem);
            originalBlock.ClearCache ();
        }

        // When no block matches CurrentAnchor, the item is detached and has no ParentBlock.
        var asignedBlock = LevelData.GetBlockByAnchor (PersistentExtras.CurrentAnchor);
        if (asignedBlock) {
            if (!asignedBlock.AllChildren.Contains (EnvironmentItem))
                asignedBlock.AllChildren.Add (EnvironmentItem);
            asignedBlock.ClearCache ();
            EnvironmentItem.transform.SetParent (asignedBlock.transform);
            EnvironmentItem.ParentBlock = asignedBlock;
        } else {
            EnvironmentItem.transform.SetParent (null);
            EnvironmentItem.ParentBlock = null;
        }

        EnvironmentItem.SyncParents ();
    }
}
