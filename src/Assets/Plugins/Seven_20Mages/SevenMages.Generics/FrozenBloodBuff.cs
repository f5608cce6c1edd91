using UnityEngine;

/// <summary>
/// Magical buff to reduce movement speed
/// </summary>
[AddComponentMenu ("Seven Mages/Internal/Frozen Blood Buff", 1)]
public class FrozenBloodBuff : Buff
{
	/// <summary>
	/// Magical buff to reduce movement speed
	/// </summary>
	/// <seealso cref="Buff" />
	public FrozenBloodBuff () {}

	/// <summary>
	/// The associated fx material
	/// </summary>
	[HideInInspector] public Material FxMaterial;

	/// <summary>
	/// The associated fx instance
	/// </summary>
	[HideInInspector] public ParticleSystemStopAndDestroy FxInstance;

	/// <summary>
	/// Reverses the slowing effect: the effect is stopped, the materials are restored and the enemy
	/// speed is reset.
	/// </summary>
	public override void OnDestroy()
	{
		if (FxInstance)
		{
			FxInstance.StopAndDestroy();
		}
		if (AssignedTarget)
		{
			Renderer[] renderers = AssignedTarget.GetComponentsInChildren<Renderer>();
			if (renderers != null)
			{
				WaterUvAnimation uvScroller = AssignedTarget.GetComponent<WaterUvAnimation>();
				if (uvScroller) Destroy(uvScroller);

				// Materials are left as they are when no LevelData exists.
				if (LevelDataDependent.LevelData)
				{
					for (int i = 0; i < renderers.Length; i++)
					{
						Renderer ren = renderers[i];
						// restore the original material
						LevelDataDependent.LevelData.RemoveMaterial(ren, FxMaterial);
					}
				}
			}

			// The enemy speed goes back to 1 regardless of any other slowing effect still active.
			if (AssignedTarget is Enemy)
			{
				(AssignedTarget as Enemy).EnemySpeed = 1f;
			}
		}

		base.OnDestroy();
	}
	
	/// <summary>
	/// Multiplicator to apply to the damage this buff's effected target causes
	/// </summary>
	public override float GetDamageMultiplier (Attackable target)
	{
		if (AssignedTarget == target)
		{
			// Only the assigned target is affected; a multiplier of 0.5 at the current level
			// halves the damage it causes.
			return PersistentData.LevelMultipliers[PersistentData.Level] * 1f;
		}
		
		return base.GetDamageMultiplier(target);
	}
}
