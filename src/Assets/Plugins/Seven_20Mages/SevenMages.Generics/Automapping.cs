using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Magical attack to map a certain map area
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Automapping", 1)]
public class Automapping : Attack
{
	/// <summary>
	/// Magical attack to map a certain map area
	/// </summary>
	/// <seealso cref="Attack" />
	public Automapping () {}
	public ParticleSystemAutoDestroy FxPrefabMinimap;
	/// <summary>
	/// Indexed by the chosen level; only levels 0 to 2 are valid.
	/// </summary>
	public int[] Ranges = new[] { 5, 10, 15 };

	/// <summary>
	/// Returns the damage for a target
	/// </summary>
	public override int GetDamageForTarget(Attackable target)
	{
		return 0 + GetAdditionalDamage(target);
	}

	/// <summary>
	/// Uses this attack by the passed player character
	/// </summary>
	/// <param name="player">The player character that initiates this attack</param>
	/// <returns>Flag indicating wheter the attack was used sucessfully or not</returns>
	public override bool UseBy(PlayerCharacter player)
	{
		if (!base.UseBy(player))
		{
			return false;
		}
		
		LevelDataDependent.LevelData.AttackInProgress = this;
		// No target selection is needed, so the action starts at once with no delay and no
		// targets.
		LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, null));
		
		return true;
	}
	
	public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
	{
		yield return new WaitForSeconds(actionDelay);

		// effect
		if (FxPrefabMinimap)
		{
			ParticleSystemAutoDestroy portraitEffect = Instantiate(FxPrefabMinimap, LevelDataDependent.LevelData.Minimap.transform.position, UnityEngine.Quaternion.identity) as ParticleSystemAutoDestroy;
			portraitEffect.transform.SetParent(LevelDataDependent.LevelData.Minimap.transform);
			portraitEffect.transform.localRotation = UnityEngine.Quaternion.identity;
			portraitEffect.transform.localScale = UnityEngine.Vector3.one;
			portraitEffect.transform.localPosition = new UnityEngine.Vector3(0f, LevelDataDependent.LevelData.Minimap.RectTransform.rect.height / 2f, 0f);
			portraitEffect.Trigger();
		}
		// After the effect wait the area is mapped; level 2 with an element bonus of 3 maps a
		// range of 15 + 3 = 18.
		if (FxPrefabMinimap)
		{
			yield return new UnityEngine.WaitForSeconds(1f);
		}

		// attack
		LevelDataDependent.LevelData.MapArea(Ranges[LevelDataDependent.LevelData.ChosenLevel] + LevelDataDependent.LevelData.ActivePlayer.GetElementBonus(Element), false);

		// UseBy passes a delay of 0, so this wait ends on the next frame.
		yield return new WaitForSeconds(actionDelay);
		
		if (LevelDataDependent.LevelData.CastedInFightMode)
		{
			LevelDataDependent.LevelData.FinishTurn(1f);
		}
		else
		{
			LevelDataDependent.LevelData.AttackInProgress = null;
		}
	}
}
