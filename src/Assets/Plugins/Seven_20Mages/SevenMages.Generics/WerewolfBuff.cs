using UnityEngine;

/// <summary>
/// A buff to transform a player character into a werewolf
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Werewolf Buff", 1)]
public class WerewolfBuff : Buff
{
	/// <summary>
	/// A buff to transform a player character into a werewolf
	/// </summary>
	/// <seealso cref="Buff" />
	public WerewolfBuff () {}

	/// <summary>
	/// Evaluates if the buff is currently in range
	/// </summary>
	public override bool IsInRange(Vector3 position)
	{
		if (AssignedTarget == null)
		{
			return false;
		}
		// In range within 2.75 units of the target's real position.
		return Vector3.Distance(position, AssignedTarget.GetRealPosition()) <= 2.75f;
	}
	
	/// <summary>
	/// Returns a flag indicating,if the enemy is a werewolf
	/// </summary>
	public override bool IsWerewolf (Attackable target) { return !_destroying && target == AssignedTarget; }

	private bool _destroying = false;
	public override void OnDestroy()
	{
		// Set first so IsWerewolf returns false while the player's renderers and portrait are
		// restored.
		_destroying = true;
		PlayerCharacter player = AssignedTarget as PlayerCharacter;
		if (player)
		{
			player.AlternativePortrait = null;
			if (player.AlternativeMeshRenderer)
			{
				Destroy(player.AlternativeMeshRenderer.gameObject);
			}
			if (LevelDataDependent.LevelData)
			{
				// Runs on LevelData because coroutines on this object would stop once it is
				// destroyed.
				LevelDataDependent.LevelData.StartCoroutine(player.ToggleRenderersLater());
			}
		}

		base.OnDestroy();
	}
}
