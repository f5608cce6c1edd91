using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Represents an ignition buff, burning up to three tiles
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Ignition Buff", 1)]
public class IgnitionBuff : Buff
{
	/// <summary>
	/// The blocks that are affected by this buff
	/// </summary>
	[HideInInspector] public List<BuildingBlock> AffectedBlocks = new List<BuildingBlock>();

	/// <summary>
	/// The particle systems instantiated for this buff
	/// </summary>
	[HideInInspector] public List<ParticleSystemStopAndDestroy> ParticleInstances = new List<ParticleSystemStopAndDestroy>();

	/// <summary>
	/// List of attackables that have already been hit by this buff
	/// </summary>
	[HideInInspector] public List<Attackable> HitList = new List<Attackable>();
	
	/// <summary>
	/// Data for saving and loading the current game
	/// </summary>
	public IgnitionBuff.PersistentBuffExtras PersistentExtras;
	/// <summary>
	/// Represents an ignition buff
	/// </summary>
	/// <seealso cref="Buff" />
	public IgnitionBuff () {}
	
	/// <summary>
	/// Entries must be non-null, since each is stopped without a check.
	/// </summary>
	public override void OnDestroy()
	{
		for (int i = 0; i < ParticleInstances.Count; i++)
		{
			ParticleSystemStopAndDestroy f = ParticleInstances[i];
			f.StopAndDestroy();
		}
		
		base.OnDestroy();
	}
	/// <summary>
	/// Each step damages the attackables on the affected blocks at the cast height; HitList limits
	/// this to one hit per target over the buff's lifetime.
	/// </summary>
	public override void HandleStepAction ()
	{
		for (int i = 0; i < AffectedBlocks.Count; i++)
		{
			BuildingBlock b = AffectedBlocks[i];
			List<Attackable> targets = LevelDataDependent.LevelData.GetBlockAttackables(b, PersistentExtras.CastedHeight, true, false);

			for (int j = 0; j < targets.Count; j++)
			{
				Attackable t = targets[j];

				if (!HitList.Contains(t) && t && t.IsAffectedBySpell(CastingSpell))
				{
					// Damage is the magical attack reduced by magical defense, rounded; an attack
					// of 20 against a defense of 0.25 gives 15.
					t.SetScheduledDamage(Caster, Mathf.RoundToInt(PersistentExtras.MagicalAttack * (1f - t.GetMagicalDefense())));
					t.HandleScheduledDamage();
					HitList.Add(t);
				}
			}
		}
	}
	/// <summary>
	/// Blocks and hit targets are saved as block data and ids, so they can be looked up again after
	/// loading.
	/// </summary>
	public override string CreateExtras()
	{
		// Cleared first so repeated saves do not duplicate entries.
		PersistentExtras.AffectedBlocksData.Clear();
		for (int i = 0; i < AffectedBlocks.Count; i++)
		{
			BuildingBlock b = AffectedBlocks[i];
			PersistentExtras.AffectedBlocksData.Add(b.PersistentData);
		}
		
		PersistentExtras.HitListIds.Clear();
		for (int i = 0; i < HitList.Count; i++)
		{
			Attackable t = HitList[i];
			PersistentExtras.HitListIds.Add(t.UniqueObjectId);
		}
		
		return JsonConvert.SerializeObject(PersistentExtras);
	}
	public override void ParseExtras(string extras)
	{
		IgnitionBuff.PersistentBuffExtras persistent = JsonConvert.DeserializeObject<IgnitionBuff.PersistentBuffExtras>(extras);
		if (persistent == null) return;
		
		PersistentExtras = persistent;

		AffectedBlocks.Clear();
		for (int i = 0; i < persistent.AffectedBlocksData.Count; i++)
		{
			BuildingBlock.PersistentBlockData pb = persistent.AffectedBlocksData[i];
			BuildingBlock b = LevelDataDependent.LevelData.GetBlockByAnchor(pb.FloorNumber, pb.GridX, pb.GridZ);
			// Blocks that can no longer be found are dropped.
			if (b) AffectedBlocks.Add(b);
		}

		HitList.Clear();
		for (int i = 0; i < persistent.HitListIds.Count; i++)
		{
			string id = persistent.HitListIds[i];
			Attackable a = LevelDataDependent.LevelData.GetAttackableById(id);
			// Attackables that cannot be found are dropped, so they are not on the hit list after
			// loading.
			if (a) HitList.Add(a);
		}
		
		IgnitionSpell spell = CastingSpell as IgnitionSpell;
		if (spell)
		{
			// The block effects are recreated only after AffectedBlocks has been rebuilt, because
			// they are built from it.
			spell.InstantiateBlockEffects(this);
		}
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
		
		/// <summary>
		/// The height of the floor of the block the character cast the spell on to avoid having multiple spells
		/// that invoke a buff on the same destination
		/// </summary>
		[HideInInspector] public float CastedHeight;
		
		/// <summary>
		/// The blocks that are affected by this buff
		/// </summary>
		[HideInInspector] public List<BuildingBlock.PersistentBlockData> AffectedBlocksData = new List<BuildingBlock.PersistentBlockData>();
		
		/// <summary>
		/// List of attackables that have already been hit by this buff
		/// </summary>
		[HideInInspector] public List<string> HitListIds = new List<string>();
	}
}
