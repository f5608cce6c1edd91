using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Projected Door
/// </summary>
[AddComponentMenu("Seven Mages/Game/Projected Door")]
public class ProjectedDoor : Door
{
    /// <summary>
	///  Class holding on to extra persistent data
	/// </summary>
	[HideInInspector]
    public PersistentProjectedDoorExtras PersistentExtras;

    /// <summary>
    /// Mimimum members to materialize
    /// </summary>
    public int MinSacrifice = 1;

    /// <summary>
    /// Group number.
    /// </summary>
    public int Group;

    /// <summary>
    /// Permanent wall to be removed after materialization.
    /// </summary>
    public Dissolver InnerWall;

    /// <summary>
    /// Permanent door to be appear after materialization.
    /// </summary>
    public Dissolver InnerDoor;

    /// <summary>
    /// Material to be applied for the unprojected Wall.
    /// </summary>
    public Material EmptyWallMaterial;

    /// <summary>
    /// Material to be applied for the projected Wall.
    /// </summary>
    public Material ProjectedWallMaterial;

    /// <summary>
    /// Dissolver track reference.
    /// </summary>
    private Dissolver _dissolver;

    /// <summary>
    /// Materials before projection
    /// </summary>
    private Material[] _emptyMaterials;

    /// <summary>
    /// Materials after projection
    /// </summary>
    private Material[] _projectedMaterials;

    /// <summary>
    /// Add to list on instantiation
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // Guards against registering twice when the component is disabled and enabled again, which
        // would leave a duplicate entry in the level list.
        if (!LevelData.ProjectedDoors.Contains(this))
        {
            LevelData.ProjectedDoors.Add(this);
        }
    }

    /// <summary>
    /// Remove on destroy
    /// </summary>
    public override void OnDestroy()
    {
        if (LevelData.ProjectedDoors.Contains(this))
        {
            LevelData.ProjectedDoors.Remove(this);
        }

        base.OnDestroy();
    }

    /// <summary>
    /// Fix children.
    /// </summary>
    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();
        FixChildren();
    }


    /// <summary>
    /// Fixs the appearance and activity status of children.
    /// </summary>
    private void FixChildren()
    {

        if (InnerDoor)
        {
            // The inner door and inner wall always end in opposite states: materialized shows the
            // door and hides the wall, and unmaterialized does the reverse.
            if (PersistentExtras.Materialized)
            {
                // The object is activated before Appear so the dissolver can run, and Skip then
                // jumps straight to the end state.
                InnerDoor.gameObject.SetActive(true);
                InnerDoor.Appear();
                InnerDoor.Skip();
            }
            else
            {
                InnerDoor.Hide();
                InnerDoor.Skip();
                // Deactivation comes only after Hide and Skip, so the object is already fully
                // dissolved when it is switched off.
                InnerDoor.gameObject.SetActive(false);
            }
        }

        if (InnerWall)
        {
            if (PersistentExtras.Materialized)
            {
                InnerWall.Hide();
                InnerWall.Skip();
                InnerWall.gameObject.SetActive(false);
            }
            else
            {
                InnerWall.gameObject.SetActive(true);
                InnerWall.Appear();
                InnerWall.Skip();
            }
        }

        // The wall material depends only on Projected, so it is refreshed whichever branch ran
        // above.
        UpdateProjection();
    }

    /// <summary>
    ///  Generates a string with the current persistent values of this object
    /// </summary>
    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    /// <summary>
    /// Initialize and validate dependencies
    /// </summary>
    ///	<seealso cref="AnchoredItem"/>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (!_dissolver)
        {
            _dissolver = GetComponent<Dissolver>();
        }

        if (InnerWall && _emptyMaterials == null)
        {
            // Renderer.materials hands back a new array, so the empty and projected sets are
            // separate arrays that differ only in slot 0. InnerWall must have a Renderer.
            _emptyMaterials = InnerWall.GetComponent<Renderer>().materials;
            _emptyMaterials[0] = EmptyWallMaterial;
        }

        if (InnerWall && _projectedMaterials == null)
        {
            _projectedMaterials = InnerWall.GetComponent<Renderer>().materials;
            _projectedMaterials[0] = ProjectedWallMaterial;
        }
    }

    /// <summary>
    /// Sets back the persistent values stored in the extras argument
    /// </summary>
    public override void ParseExtras(string extras)
    {
        var deserialized = JsonConvert.DeserializeObject<PersistentProjectedDoorExtras>(extras);

        // A null result, for example from the text "null", keeps the current extras instead of
        // clearing them.
        if (deserialized == null)
        {
            return;
        }

        PersistentExtras = deserialized;
    }

    /// <summary>
    /// Do the switch materialization animation.
    /// </summary>
    public void Switch(bool materialize, bool animate)
    {
        // If the door is already in the requested state, no coroutine starts. A non-animated call
        // still snaps the children so their visuals match the stored state.
        if (PersistentExtras.Materialized == materialize)
        {
            if (!animate)
            {
                FixChildren();
            }

            return;
        }

        // The stored state changes before the animation starts. A repeated call with the same
        // value during the animation then hits the early return, and a save made mid-animation
        // records the target state.
        PersistentExtras.Materialized = materialize;
        StartCoroutine(SwitchLater(materialize, animate));
    }

    /// <summary>
    /// Switcht the door later.
    /// </summary>
    private IEnumerator SwitchLater(bool materialize, bool animate)
    {
        if (materialize)
        {
            // Waits 0.5 s before the door is set to its closed frame.
            yield return new WaitForSeconds(0.5f);

            InvokeClosedOrReturnedFrame();

            if (InnerDoor)
            {
                InnerDoor.gameObject.SetActive(true);
                InnerDoor.OnEnable();
                // Hide plus Skip resets the dissolver to fully hidden, so Appear always animates
                // from nothing.
                InnerDoor.Hide();
                InnerDoor.Skip();
                InnerDoor.Appear();

                if (!animate)
                {
                    InnerDoor.Skip();
                }
            }

            if (InnerWall)
            {
                InnerWall.gameObject.SetActive(true);
                InnerWall.Hide();

                if (!animate)
                {
                    InnerWall.Skip();
                }
            }
        }
        else
        {
            // Dematerializing closes the door first and only then restores the wall below.
            CloseOrReturn();
        }

        if (animate)
        {
            // Gives the dissolves 2 s to play before the final state is applied.
            yield return new WaitForSeconds(2f);
        }

        if (materialize)
        {
            // Snaps the children to their final materialized state before the door opens.
            FixChildren();
            OpenOrMove();
        }
        else
        {
            if (InnerDoor)
            {
                InnerDoor.gameObject.SetActive(true);
                InnerDoor.Hide();

                if (!animate)
                {
                    InnerDoor.Skip();
                }
            }

            if (InnerWall)
            {
                InnerWall.gameObject.SetActive(true);
                InnerWall.Hide();
                InnerWall.Skip();
                InnerWall.Appear();

                if (!animate)
                {
                    InnerWall.Skip();
                }
            }

            if (animate)
            {
                // The wall appear gets another 5 s before the final snap. An animated
                // dematerialize therefore takes about 7 s in all.
                yield return new WaitForSeconds(5f);
            }

            FixChildren();
        }

        if (!animate)
        {
            // Non-animated switches resync the open state, and FixOpenOrMoved also calls
            // FixChildren again.
            FixOpenOrMoved();
        }
    }

    /// <summary>
    /// Updates the projection state.
    /// </summary>
    public void UpdateProjection()
    {
        CheckDependencies();

        if (InnerWall)
        {
            // Projected only chooses the wall material. It is independent of Materialized.
            InnerWall.GetComponent<Renderer>().materials = PersistentExtras.Projected ? _projectedMaterials : _emptyMaterials;
        }
    }

	#region Class Extensions

    [Serializable]
	public class PersistentProjectedDoorExtras
	{
		[HideInInspector]
		public bool Projected;

		[HideInInspector]
		public bool Materialized;
	}

    #endregion
}
