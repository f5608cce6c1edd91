/*
 * Crystal that, while its open-or-moved flag is set, drains energy each round from every player
 * within a radius counted in blocks, and sends a drain projectile from the player back toward
 * itself. The same flag shows or hides its renderers and switches whether it blocks walking and
 * throwing. It registers itself as a round action receiver on enable.
 */
using UnityEngine;

// drains energy from nearby players each round
[AddComponentMenu("Seven Mages/Game/Mana Drain Crystal")]
public class ManaDrainCrystal:BreakableEnvironmentItem
{
	public GameObject EnergyDrainProjectilePrefab;
	public int DrainRadius = 5;
	public int EnergyDrain = 10;
	
	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();
		EnableCrystal(PersistentEnvironmentData.IsOpenOrMoved);
	}

	public override void DoRoundAction()
	{
		base.DoRoundAction();
		if (PersistentEnvironmentData.IsOpenOrMoved)
		{
			for (int i = 0; i < LevelDataDependent.LevelData.Players.Count; i++)
			{
				PlayerCharacter player = LevelDataDependent.LevelData.Players[i];
				// Distance in whole squares from the center of the player's block, e.g. 5.9
				// squares floors to 5, so a DrainRadius of 5 still includes that player.
				float distance = Mathf.Floor((LevelDataDependent.LevelData.GetBlockByCoordinates(player.transform.position).GetCenterPosition(false, this) - transform.position).magnitude / LevelData.SquareSize);
				if (distance <= DrainRadius)
				{
					GameObject energyDrainer = Instantiate(EnergyDrainProjectilePrefab, player.GetHitPosition(), player.GetRealRotation()) as GameObject;
					player.PersistentData.Energy -= EnergyDrain;
					LevelDataDependent.LevelData.UpdateHUD(false);
					if (energyDrainer)
					{
						Projectile projectile = energyDrainer.GetComponent<Projectile>();
						if (projectile)
						{
							projectile.SetTargetPosition(transform.position + Vector3.up * 0.8f);
						}
					}
				}
			}
		}
	}

	public void EnableCrystal(bool enable)
	{
		for (int i = 0; i < Renderers.Length; i++)
		{
			Renderer r = Renderers[i];
			r.enabled = enable;
		}
		// A shown crystal blocks walking and throwing; a hidden one lets both through.
		WalkThrough = !enable;
		ThrowThrough = !enable;
		PersistentEnvironmentData.IsOpenOrMoved = enable;
	}

	public override void OnEnable()
	{
		base.OnEnable();
		// The Contains check keeps repeated enables from registering the crystal twice.
		if (LevelDataDependent.LevelData && !LevelDataDependent.LevelData.RoundActionReceivers.Contains(this))
		{
			LevelDataDependent.LevelData.RoundActionReceivers.Add(this);
		}
		PersistentData.DoNotDestroy = false;
	}
}
