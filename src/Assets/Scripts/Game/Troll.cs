/*
 * Makes a digging enemy that can burrow away, ending fight mode, while it is ground-bound and has
 * no target in reach.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Troll")]


public class Troll : Enemy {
	public override void OnEnable() {
		CanDig = true;
		ToggleRenderers(true);
		base.OnEnable();
	}


	public override bool CrawlInAndEndFight() {
		if (!IsGroundBound) return false;
		if (CanHitAnyTarget()) return false;

		LevelData.FightMode = false;
		IsGroundBound = false;

		ActionInProgress = true;
		TriggerAnimator("CrawlIn");
		return true;
	}
}
