using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Magical buff to inflict damage over time
/// </summary>
[AddComponentMenu ("Seven Mages/Internal/Magical Illness Buff", 1)]
public class MagicalIllnessBuff : Buff
{
	/// <summary>
	/// Magical buff to inflict damage over time
	/// </summary>
	/// <seealso cref="Buff" />
	public MagicalIllnessBuff () {}

	/// <summary>
	/// The associated fx instance
	/// </summary>
	[HideInInspector] public ParticleSystemStopAndDestroy FxInstance;
	
	/// <summary>
	/// Data for saving and loading the current game
	/// </summary>
	[HideInInspector] public PersistentBuffExtras PersistentExtras;

	public override void OnDestroy()
	{
		if (FxInstance)
		{
			FxInstance.StopAndDestroy();
		}
		
		base.OnDestroy();
	}

	/// <summary>
	/// Evaluates if the buff is currently in range of a given character
	/// </summary>
	/// <remarks>
	/// Using the exact location of the character is a bit unfair. So lets say, if he is in the same block
	/// we deem it as in range.
	/// </remarks>
	public override bool IsInRange (Vector3 position) { return AssignedTarget.SharesBlockWith(AnchoredItem.Anchor.PositionToAnchor(position)); }
	
	/// <summary>
	/// Each round damages the target by its magical attack reduced by magical defense; an attack of
	/// 12 against a defense of 0.5 gives 6.
	/// </summary>
	public override void DoRoundAction ()
	{
		// Skipped when the target is gone or not affected by the casting spell.
		if (AssignedTarget && AssignedTarget.IsAffectedBySpell(CastingSpell))
		{
			AssignedTarget.SetScheduledDamage(Caster, Mathf.RoundToInt(PersistentExtras.MagicalAttack * (1f - AssignedTarget.GetMagicalDefense())));
			AssignedTarget.HandleScheduledDamage();
		}
	}
	
	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentExtras);
	}
	public override void ParseExtras(string extras)
	{
		MagicalIllnessBuff.PersistentBuffExtras persistent = JsonConvert.DeserializeObject<MagicalIllnessBuff.PersistentBuffExtras>(extras);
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
		/// Additional magical attack points for this buff
		/// </summary>
		[HideInInspector] public int MagicalAttack;
	}
}
