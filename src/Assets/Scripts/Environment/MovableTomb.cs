/*
 * A tomb that moves between grid blocks when pushed, provided the target block is free. PushBy
 * checks for obstructions and, on success, starts PushLaterTo, which moves the block claims at
 * once and moves the object after the delay, snapping its target position to the block's grid
 * coordinates. ManualUpdate claims the block under the tomb whenever it holds no claims, and Skip
 * settles the tomb on the block under its final position. The tomb registers as a weighted item,
 * so Platform.CheckItemsForWeight can count it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[AddComponentMenu ("Seven Mages/Game/Movable Tomb")]
public class MovableTomb : EnvironmentItem
{
    //Inspector:
    public AudioClip PushSound;

    //Events:
    public override void OnEnable ()
    {
        base.OnEnable ();

        // Tombs animate both position and rotation and block walking.
        InitTransforms ();
        AnimatePosition = true;
        AnimateRotation = true;
        WalkThrough = false;

        if (!LevelData.WeightedItems.Contains (this))
            LevelData.WeightedItems.Add (this);
    }

    /// <summary>
    /// Returns true and schedules the move only when a block exists at the target and
    /// GetObstructionFrom reports nothing. The vector is in local space and scaled by 12.5/5, so
    /// (1,0,0) asks for the block 2.5 units along the tomb's local X.
    /// </summary>
    public bool PushBy (float delay, Vector3 movementVector)
    {
        var targetCoords = transform.TransformPoint (movementVector / 5f * 12.5f);
        var targetBlock = LevelData.GetBlockByCoordinates (targetCoords);
        var currentBlock = LevelData.GetBlockByCoordinates (transform.position);

        // The tomb itself is excluded so it does not obstruct its own move.
        var obstructor = (targetBlock == null) ? null : targetBlock.GetObstructionFrom (
                             currentBlock,
                             new BuildingBlock.ObstructionRequest {
                                 Requester = this,
                                 WalkingObstructions = true,
                                 UseClaims = true,
                                 IncludeEnemies = true,
                                 IncludePlayers = true,
                                 IncludePushObstructions = true,
                                 IncludeOpenTrapdoors = true,
                                 ItemsToExclude = new HashSet <EnvironmentItem>(new[]{ this })
                             });

        if (targetBlock && obstructor == null) {
            StartCoroutine (PushLaterTo (delay, currentBlock, targetBlock));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Claims are swapped before the delay, so other movers already see the target block as taken
    /// while the tomb waits.
    /// </summary>
    public IEnumerator PushLaterTo (float delay, BuildingBlock currentBlock, BuildingBlock targetBlock)
    {
        if (targetBlock) {
            ParentBlock = null;
            currentBlock.Unclaim (this);
            targetBlock.ClaimBy (this);

            if (delay > 0f)
                yield return new WaitForSeconds (delay);

            // TargetTransform gets the same parent as the tomb, so the smoothed target and the
            // object share the block's space.
            transform.SetParent (targetBlock.transform);
            TargetTransform.SetParent (transform.parent);
            currentBlock.AllChildren.Remove (this);
            // The target is rebuilt from the block's grid indices, with 1.25 added on X and Z,
            // rather than from the pushed vector, so the tomb ends on the block's grid position.
            SetTargetPosition (new Vector3 (targetBlock.GridX * LevelData.SquareSize + 1.25f, targetBlock.FloorNumber * LevelData.FloorDistance, targetBlock.GridZ * LevelData.SquareSize + 1.25f));

            if (AudioSource && AudioSource.isActiveAndEnabled && PushSound) {
                AudioSource.clip = PushSound;
                AudioSource.time = 0f;
                AudioSource.loop = false;
                AudioSource.Play ();
            }
        }
    }

    /// <summary>
    /// On each update, a tomb with no claimed blocks claims the block under its position and joins
    /// that block's children.
    /// </summary>
    public override void ManualUpdate ()
    {
        base.ManualUpdate ();
        CheckDependencies ();

        if (LevelData && ClaimedBlocks.Count <= 0) {
            var currentBlock = LevelData.GetBlockByCoordinates (transform.position);
            if (currentBlock) {
                currentBlock.ClaimBy (this);
                if (!currentBlock.AllChildren.Contains (this))
                    currentBlock.AllChildren.Add (this);
            }
        }
    }


    /// <summary>
    /// Ends the motion at once: switches off linear mode, drops every claim and registers again
    /// with the block under the tomb's final position.
    /// </summary>
    public override void Skip ()
    {
        base.Skip ();
        LinearMode = false;
        UnclaimAllBlocks ();

        var targetLocation = LevelData.GetBlockByCoordinates (transform.position);
        // ParentBlock is set, the block is claimed and the camera may be reset only when the tomb
        // is not yet listed in that block's children.
        if (targetLocation && !targetLocation.AllChildren.Contains (this)) {
            targetLocation.AllChildren.Add (this);
            ParentBlock = targetLocation;
            targetLocation.ClaimBy (this);

            // The camera is left alone while the group is trying to move.
            if (!LevelData.GroupControls.TryingToMove)
                LevelData.GroupControls.ResetCameraPosition (true);
        }

        LevelData.UpdateStepSensitiveItems ();
    }
}
