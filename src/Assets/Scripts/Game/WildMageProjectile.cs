/*
 * Makes an enemy whose damage lands only when its projectile hits. DealDamage fires from FireBone,
 * or from its hit position, at the target and registers a listener that applies the base damage
 * later.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Wild Mage - Projectile")]


public class WildMageProjectile : Enemy {
	public SmoothTools ProjectilePrefab;
	public GameObject FireBone;


	public override void DealDamage(int effectType) {
		if (FightTarget == null) return;

		Projectile projectile = ((SmoothTools) Instantiate(ProjectilePrefab, (FireBone ? FireBone.transform.position : GetHitPosition()), transform.rotation)).GetComponent<Projectile>();
		projectile.transform.SetParent(null);
		projectile.SetTargetPosition(FightTarget.GetHitPosition());
		ParticleSystemAutoDestroy fx = projectile.GetComponent<ParticleSystemAutoDestroy>();
		if (fx) fx.Trigger();

		projectile.AddImpactListener(new ImpactListener(this, effectType));
	}


	/// <summary>
	/// Exposes Enemy's DealDamage, which the override skips, so the impact listener can apply it
	/// with the stored effect type.
	/// </summary>
	public void BaseDealDamage(int effectType) {
		base.DealDamage(effectType);
	}

	
	public class ImpactListener : Projectile.IImpactListener {
		private WildMageProjectile _enemy;
		private int _effectType;

		public ImpactListener(WildMageProjectile enemy, int effectType) {
			_enemy = enemy;
			_effectType = effectType;
		}

		public void OnImpact() {
			_enemy.BaseDealDamage(_effectType);
		}
	}
}
