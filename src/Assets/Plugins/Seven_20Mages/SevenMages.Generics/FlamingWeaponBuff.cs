using UnityEngine;

/// <summary>
/// Magical buff to increase damage of a weapon
/// </summary>
[AddComponentMenu ("Seven Mages/Internal/Flaming Weapon Buff", 1)]
public class FlamingWeaponBuff : Buff
{
	/// <summary>
	/// Magical buff to increase damage of a weapon
	/// </summary>
	/// <seealso cref="Buff" />
	public FlamingWeaponBuff ()
	{}

	/// <summary>
	/// The associated fx prefab
	/// </summary>
	[HideInInspector] public ParticleSystemStopAndDestroy FxPrefab;

	/// <summary>
	/// The associated fx material
	/// </summary>
	[HideInInspector] public Material FxMaterial;

	/// <summary>
	/// Evaluates if the current buff is currently in range for the passed position
	/// </summary>
	/// <param name="position">The position to check against</param>
	/// <returns>Flag indicating wheter or not the buff is in range</returns>
	public override bool IsInRange (Vector3 position)
	{
		// Applies only while the assigned item is the active weapon and is owned by the active
		// player.
		return AssignedItem && LevelDataDependent.LevelData.ActiveWeapon == AssignedItem && AssignedItem.PersistentData.OwnerId == LevelDataDependent.LevelData.ActivePlayer.UniqueObjectId;
	}

	/// <summary>
	/// Returns the magical damage logic attack value for the passed level
	/// </summary>
	[HideInInspector] public int[] MagicalAttack = new[] { 5, 10, 15 };

	/// <summary>
	/// Returns the magical damage attack value for the current character
	/// </summary>
	public override int GetMagicalAttack () { return MagicalAttack[PersistentData.Level] + LevelDataDependent.LevelData.ActivePlayer.GetElementBonus(Element); }

	public override void OnDestroy ()
	{
		if (AssignedItem)
		{
			// Cleanup needs an assigned item; a destroyed or missing item skips it.
			Renderer[] renderers = AssignedItem.GetComponentsInChildren<Renderer>();
			if (renderers != null)
			{
				UVTextureAnimator uvScroller = AssignedItem.GetComponent<UVTextureAnimator>();
				if (uvScroller) Destroy(uvScroller);

				for (int i = 0; i < renderers.Length; i++)
				{
					Renderer ren = renderers[i];
					// restore the original material
					LevelDataDependent.LevelData.RemoveMaterial(ren, FxMaterial);
				}

				// A found stop-and-destroy effect is only stopped; without one, every child of the
				// item is destroyed, not just effects.
				ParticleSystemStopAndDestroy foundFx = AssignedItem.GetComponentInChildren<ParticleSystemStopAndDestroy>();
				if (foundFx)
				{
					foundFx.StopAndDestroy();
				}
				else
				{
					for (int i = AssignedItem.transform.childCount - 1; i >= 0; i--)
					{
						Destroy(AssignedItem.transform.GetChild(i).gameObject);
					}
				}
			}
		}

		base.OnDestroy();
	}
}
