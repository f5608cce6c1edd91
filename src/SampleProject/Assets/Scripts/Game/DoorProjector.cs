using UnityEngine;
using System;


using System.Collections.Generic;

/**
 * <p>A door projector links a door to a light beam produced by a light hook.</p>
 */
[AddComponentMenu("AlvaNex/Game/Door Projector")]
public class DoorProjector : EnvironmentItem
{
	/**
	 * <p>Toggle this flag to require an item of Shackles of Light equipped by a player in range to activate this door projector.</p>
	 */
	public bool NeedsEnergy = false;
	
	/**
	 * <p>The game object to activate when the hook is producing the direct beam.</p>
	 */
	public GameObject DirectBeam;
	
	/**
	 * <p>The game object to activate when the hook is producing the reflected beam.</p>
	 */
	public GameObject ReflectedBeam;
	
	/**
	 * <p>The linked door, if available.</p>
	 */
	public ProjectedDoor LinkedDoor;

	/**
	 * <p>The linked hook game object.</p>
	 */
	public MirrorHook LinkedHook;


	public override void OnEnable()
	{
		base.OnEnable();

		if(!LevelData.DoorProjectors.Contains(this))
		{
			LevelData.DoorProjectors.Add(this);
		}
		UpdateProjector();
	}

	/**
	 * <p>Update the projector to light up the linked door if neccessary.</p>
	 * <p>The projector needs a Shackles of Light equipped by a player in range, if <code>NeedsEnergy</code> is checked.</p>
	 */
	public void UpdateProjector()
	{
		// Without NeedsEnergy the projector always projects.
		bool projecting = !NeedsEnergy;

		// Check if at least one living player in range is wearing a Shackles of Light, when energy is needed.
		if (!projecting)
		{
			for (int p = 0; p < LevelData.Players.Count; p++)
			{
				PlayerCharacter player = LevelData.Players[p];
				if (!player || player.GetHealth() <= 0)
				{
					continue;
				}
				
				for (int i = 0; i < player.EquippedItems.Length; i++)
				{
					InventoryItem itemA = player.EquippedItems[i];
					ShacklesOfLight shackles = itemA as ShacklesOfLight;
					if (!shackles)
					{
						continue;
					}
	
					float distance = Vector3.Distance(player.GetRealPosition(), transform.position);
					// The range is in squares plus half a square. For example, Range 2 with
					// SquareSize 4 requires a distance under 10 units.
					if (distance < (shackles.Range + 0.5f) * LevelData.SquareSize)
					{
						projecting = true;
						break;
					}
				}
				if (projecting)
				{
					break;
				}
			}
		}

		// Update the state of both doors when the state changes.
		bool newState = projecting && (!LinkedHook || !LinkedHook.IsOpenOrMoved);
		// At most one of the two states is true. An open hook moves the beam to the hook's door;
		// without a hook only the direct beam can light.
		bool newReverseState = projecting && (LinkedHook && LinkedHook.IsOpenOrMoved);

		// Only changes trigger UpdateProjection and IncreaseBloodLevel, so repeated calls with an
		// unchanged state do nothing.
		if(LinkedDoor && (LinkedDoor.PersistentExtras.Projected != newState))
		{
			LinkedDoor.PersistentExtras.Projected = newState;
			LinkedDoor.UpdateProjection();
			LevelData.IncreaseBloodLevel(LinkedDoor.Group, 0, true);
		}
		if(LinkedHook && LinkedHook.LinkedDoor && (LinkedHook.LinkedDoor.PersistentExtras.Projected != newReverseState))
		{
			LinkedHook.LinkedDoor.PersistentExtras.Projected = newReverseState;
			LinkedHook.LinkedDoor.UpdateProjection();
			LevelData.IncreaseBloodLevel(LinkedHook.LinkedDoor.Group, 0, true);
		}

		// Activate or deactivate beam game objects as needed.
		if(DirectBeam)
		{
			DirectBeam.gameObject.SetActive(newState);
		}
		if(ReflectedBeam)
		{
			ReflectedBeam.gameObject.SetActive(newReverseState);
		}
	}

	public override void OnDestroy()
	{
		LevelData.DoorProjectors.Remove(this);
		base.OnDestroy();
	}
}
