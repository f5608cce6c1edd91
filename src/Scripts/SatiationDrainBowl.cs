using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Satiation Drain Bowl
/// </summary>
[AddComponentMenu("Seven Mages/Game/Satiation Drain Bowl")]
public class SatiationDrainBowl : ClickableEnvironmentItem
{
    /// <summary>
    /// Item to be dropped after rinsed
    /// </summary>
    public InventoryItem HiddenItem;

    /// <summary>
    /// Y Position of the water when the bowl is full.
    /// </summary>
    public float FullYPosition;

    /// <summary>
    /// Y Position of the water when the bowl is empty.
    /// </summary>
    public float EmptyYPosition;

    /// <summary>
    /// Don't double initialize dependecies.
    /// </summary>
    [System.NonSerialized]
    private bool _dependenciesChecked;

    /// <summary>
    /// List of water smooth tools.
    /// </summary>
    private List<SmoothTools> _waterSmoothTools = new List<SmoothTools>();

    /// <summary>
    /// X/Y/Z Scale of non empty bowl.
    /// </summary>
    public float FullScale = 0.5f;

    /// <summary>
    /// X/Y/Z Scale of empty bowl.
    /// </summary>
    public float EmptyScale = 0.25f;

    /// <summary>
    /// Switch bowl
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        // Snaps the water to the current state without animating.
        Switch(false);
    }

    /// <summary>
    /// Update for resyncs.
    /// </summary>
    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();
        Switch(false);
    }

    /// <summary>
	/// Update for resyncs.
	/// </summary>
	public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();
        Switch(false);
    }

    /// <summary>
    ///  Mannual update.Used to prevent refreshig when collection from inv.
    /// </summary>
    public override void ManualUpdate()
    {
        // Once the bowl has been emptied, the base update is skipped so it no longer refreshes.
        if (IsOpenOrMoved)
        {
            return;
        }

        base.ManualUpdate();
    }

    /// <summary>
    /// Instead of hiding, appear an item ontop of this bowl.
    /// </summary>
    ///	<seealso cref="ClickableEnvironmentItem"/>
    public override void OnItemClicked()
    {
        // This must be set before Switch so the water targets the empty position and scale.
        IsOpenOrMoved = true;

        Switch(true);
        // Clicking the bowl resets the active player's satiation to 0.
        LevelData.ActivePlayer.PersistentData.Satiation = 0;

        if (HiddenItem)
        {
            var block = LevelData.GetBlockByCoordinates(transform.position);

            var blocks = block.GetWalkableNeighbours(null, new BuildingBlock.ObstructionRequest { ThrowingObstructions = true, WalkingObstructions = true });
            // The hidden item is thrown onto walkable neighbours after 0.25 s, starting 0.5 above
            // the bowl.
            StartCoroutine(LevelData.WaitAndThrowItems(0.25f, block, blocks, new List<EnvironmentItem> { HiddenItem }, 1f, new Vector3(transform.position.x, transform.position.y + 0.5f, transform.position.z)));
        }

        LevelData.UpdateHUD(false);
    }

    /// <summary>
    /// Drop item.
    /// </summary>
    private IEnumerator DropItemLater()
    {
        yield return new WaitForSeconds(0.5f);

        InventoryItem drop = Instantiate(HiddenItem);
        drop.transform.position = new Vector3(transform.position.x, transform.position.y + 0.5f, transform.position.z);
        drop.transform.rotation = Quaternion.identity;
        drop.SmoothingEnabled = true;
        drop.InitTransforms();
        drop.Reset();
        drop.GiveItemToPlayerEventually(LevelData.ActivePlayer);
    }

    /// <summary>
    /// Initialize and validate dependencies
    /// </summary>
    ///	<seealso cref="ClickableEnvironmentItem"/>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }

        // The list is rebuilt from scratch, because Switch forces a new scan each time.
        _waterSmoothTools.Clear();

        for (var i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i).gameObject;
            var tool = child.GetComponent<SmoothTools>();

            if (tool)
            {
                tool.SmoothingEnabled = true;
                tool.AnimatePosition = true;
                tool.AnimateScale = true;
                // InitTransforms is called after the smoothing flags are set.
                tool.InitTransforms();
                tool.MovementSpeedCoefficient = 0.5f;
                tool.ScaleSpeedCoefficient = 0.05f;

                _waterSmoothTools.Add(tool);
            }
        }

        _dependenciesChecked = true;
    }

    /// <summary>
    /// Switches the bowl state visuals.
    /// </summary>
    private void Switch(bool animate)
    {
        // Clearing the flag makes every switch rescan the children, so water objects added later
        // are picked up.
        _dependenciesChecked = false;
        CheckDependencies();

        for (var i = 0; i < _waterSmoothTools.Count; i++)
        {
            var tool = _waterSmoothTools[i];
            // Only the local height changes between states, and x and z are forced to 0.
            tool.SetTargetLocalPosition(new Vector3(0, IsOpenOrMoved ? EmptyYPosition : FullYPosition, 0));
            var scale = IsOpenOrMoved ? EmptyScale : FullScale;
            tool.SetTargetScale(new Vector3(scale, scale, scale));

            if (!animate)
            {
                // Jumps straight to the target height and scale without animating.
                tool.Skip();
            }
        }
    }
}
