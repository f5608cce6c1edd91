/*
 * Makes an enemy that plays an effect centred on its target's block before applying normal attack
 * damage; without a target it does nothing.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Wild Mage - Block Attack")]


public class WildMageBlock : Enemy {
	public ParticleSystemAutoDestroy FxPrefab;


	public override void DealDamage(int effectType) {
		if (FightTarget == null) return;

		if (FxPrefab) {
			ParticleSystemAutoDestroy fxInstance = Instantiate(FxPrefab, LevelData.GetBlockByCoordinates(FightTarget.transform.position).GetCenterPosition(true, this), Quaternion.identity) as ParticleSystemAutoDestroy;
			if (fxInstance) fxInstance.Trigger();
		}
		
		base.DealDamage(effectType);
	}
}
