using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Represents an invisibility buff
/// </summary>
[AddComponentMenu ("Seven Mages/Internal/Invisibility Buff", 1)]
public class InvisibilityBuff : Buff
{
	/// <summary>
	/// Data for saving and loading the current game
	/// </summary>
	public PersistentBuffExtras PersistentExtras;
	
	/// <summary>
	/// Represents an invisibility buff
	/// </summary>
	/// <seealso cref="Buff" />
	public InvisibilityBuff () {}

	/// <summary>
	/// Evaluates if the buff is currently in range of a given character
	/// </summary>
	public override bool IsInRange(Vector3 position)
	{
		// In range only on the same block as the target, not within a distance.
		if (AssignedTarget == null)
		{
			return false;
		}
		return AssignedTarget && LevelDataDependent.LevelData.GetBlockByCoordinates(position) == LevelDataDependent.LevelData.GetBlockByCoordinates(AssignedTarget.GetRealPosition()); 
	}

	/// <summary>
	/// Only the assigned target benefits from the defense bonus.
	/// </summary>
	protected bool CanUse (Attackable character)
	{
		return character == AssignedTarget;
	}

	public override void OnDestroy ()
	{
		// Without LevelData nothing is reset and base.OnDestroy is not called.
		if (!LevelDataDependent.LevelData) return;

		// Rounds are set to zero first so IsInvisible returns false during the rest of the
		// cleanup.
		PersistentData.RemainingRounds = 0;
		
		if (AssignedTarget)
		{
			Enemy enemy = AssignedTarget as Enemy;
			if (enemy) enemy.EnemySpeed = 1f;

			PlayerCharacter player = AssignedTarget as PlayerCharacter;
			if (player && player.InvisibleMeshRenderer) Destroy(player.InvisibleMeshRenderer.gameObject);
		}

		base.OnDestroy();
	}

	public override int GetMinPhysicalDefense (Attackable character)
	{
		// Minimum and maximum defense return the same value, so the bonus is fixed rather than a
		// range.
		if (AssignedTarget && CanUse(character))
		{
			return PersistentExtras.PhysicalDefense;
		}
		return 0;
	}

	public override int GetMaxPhysicalDefense (Attackable character)
	{
		if (AssignedTarget && CanUse(character))
		{
			return PersistentExtras.PhysicalDefense;
		}
		return 0;
	}

	/// <summary>
	/// Returns a flag indicating if the target is invisible. Attention: This is not the reciprocal value of WasDiscovered, because for invisible player
	/// characters these to values may be true at the same time.
	/// </summary>
	public override bool IsInvisible (Attackable target)
	{
		// Ends with the last round and applies only to the assigned target.
		return PersistentData.RemainingRounds > 0 && target == AssignedTarget;
	}
	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentExtras);
	}
	public override void ParseExtras(string extras)
	{
		InvisibilityBuff.PersistentBuffExtras persistent = JsonConvert.DeserializeObject<InvisibilityBuff.PersistentBuffExtras>(extras);
		// Unreadable or empty extras leave the current data as it is.
		if (persistent == null) return;
		
		PersistentExtras = persistent;
	}
	
	/// <summary>
	/// Data for saving and loading the current game
	/// </summary>
	[System.Serializable]
	public class PersistentBuffExtras
	{
		/// <summary>
		/// Additional physical defense points for this buff
		/// </summary>
		[HideInInspector] public int PhysicalDefense;
	}
}
