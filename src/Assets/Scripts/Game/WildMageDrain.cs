/*
 * Makes an enemy that deals its normal damage at once and sends a projectile from the target back
 * to itself, healing when it lands.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Wild Mage - Drain")]


public class WildMageDrain : Enemy {
	public SmoothTools ProjectilePrefab;


	public override void DealDamage(int effectType) {
		if (FightTarget == null) return;

		Projectile projectile = ((SmoothTools) Instantiate(ProjectilePrefab, FightTarget.GetHitPosition(), FightTarget.transform.rotation)).GetComponent<Projectile>();
		projectile.transform.SetParent(null);
		projectile.SetTargetPosition(GetHitPosition());
		ParticleSystemAutoDestroy fx = projectile.GetComponent<ParticleSystemAutoDestroy>();
		if (fx) fx.Trigger();

		projectile.AddImpactListener(new ImpactListener(this));
		base.DealDamage(effectType);
	}


	public class ImpactListener : Projectile.IImpactListener {
		private WildMageDrain _enemy;

		public ImpactListener(WildMageDrain enemy) {
			_enemy = enemy;
		}

		public void OnImpact() {
			// Heals by MagicalAttack, capped at max health: health 8, attack 5 and max 10 give 10.
			_enemy.PersistentData.Health = Mathf.Max(0, System.Math.Min(_enemy.GetHealth() + _enemy.MagicalAttack, _enemy.GetMaxHealth()));
		}
	}
}
