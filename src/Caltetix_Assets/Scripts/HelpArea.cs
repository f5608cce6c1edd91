using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Help area that displays a given text (with the @"textKey.textValue" pattern)
/// whenever one of the level's player characters enters the hot zone.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Help Area")]
public class HelpArea : AnchoredItem 
{
	/// <summary>
	/// The text that may be a static text or an identifier that is resolved on runtime.
	/// The pattern is "textKey.textValue", but the prefix is optional.
	/// </summary>
	public string DisplayText;

	/// <summary>
	/// The maximum distance to determine a player to be inside the area.
	/// </summary>
	public float Radius = 5.0f;

	/// <summary>
	/// The player characters that are currently in the fence.
	/// </summary>
	[HideInInspector]
	public HashSet<PlayerCharacter> FencedCharacters = new HashSet<PlayerCharacter>();

	/// Registers the instance.
	public override void OnEnable()
	{
		base.OnEnable();

		if (!LevelData.HelpAreas.Contains(this))
		{
			LevelData.HelpAreas.Add(this);
		}
	}

	/// Unregisters the instance.
	public override void OnDestroy() 
	{
		// Without LevelData, the base OnDestroy is skipped as well.
		if (!LevelData)
		{
			return;
		}
		
		LevelData.HelpAreas.Remove(this);
		base.OnDestroy();
	}
	
	/// <summary>
	/// Prints an indicator in view.
	/// </summary>
	public void OnDrawGizmos()
	{
		// helper sphere
		Gizmos.color = new Color(Color.green.r, Color.green.g, Color.green.b, 0.5f);
		// The marker is drawn one unit above the area's origin, in local space.
		Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1.0f);
	}

	// print wire sphere with set radius
	protected void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		Gizmos.DrawWireSphere(transform.position, Radius);
	}

	/// <summary>
	/// Determines if passed player entered the fencing area
	/// (player can be fenced in multiple times).
	/// </summary>
	public void ShowHelpIfEntered(PlayerCharacter player)
	{
		// The toast appears once per entry. Leaving the radius clears the entry, so coming back
		// shows it again.
		if (Vector3.Distance(transform.position, player.GetRealPosition()) <= Radius)
		{
			if (!FencedCharacters.Contains(player))
			{
				FencedCharacters.Add(player);
				ShowHelp();
			}
		}
		else if (FencedCharacters.Contains(player))
		{
			FencedCharacters.Remove(player);
		}
	}

	/// <summary>
	/// Updates help overlay from player position.
	/// </summary>
	private void ShowHelp()
	{
		// The resolved text stays visible for 5 seconds.
		LevelData.ShowToast(LevelData.GetText(DisplayText), 5.0f);
	}
}
