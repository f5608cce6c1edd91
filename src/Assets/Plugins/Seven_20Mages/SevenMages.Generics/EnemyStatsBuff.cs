using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Buff to add health bars to all enemies
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Enemy Stats Buff", 1)]
public class EnemyStatsBuff : Buff
{
	/// <summary>
	/// Instances of the stats assigned to enemies
	/// </summary>
	[HideInInspector] public List<EnemyStats> StatsInstances = new List<EnemyStats>();

	/// <summary>
	/// Buff to add health bars to all enemies
	/// </summary>
	/// <seealso cref="Buff" />
	public EnemyStatsBuff () {}

	/// <summary>
	/// Called when the buff is destroyed
	/// </summary>
	public override void OnDestroy()
	{
		// Every stats instance this buff created is hidden before the base cleanup runs.
		for (int i = 0; i < StatsInstances.Count; i++)
		{
			EnemyStats enemyStats = StatsInstances[i];
			if (enemyStats) enemyStats.HideAndDestroy();
		}
		
		base.OnDestroy();
	}
	
	/// <summary>
	/// Creates stats for an enemy
	/// </summary>
	public void CreateStatsForEnemy (Enemy enemy, EnemyStats statsPrefab, LevelData levelData)
	{
		// Old stats are removed from the list before being destroyed, so OnDestroy never visits a
		// destroyed instance and each enemy keeps at most one.
		if (enemy.EnemyStats)
		{
			if (StatsInstances.Contains(enemy.EnemyStats))
			{
				StatsInstances.Remove(enemy.EnemyStats);
			}
			Object.DestroyImmediate(enemy.EnemyStats.gameObject);
		}
		
		// Medusa gets no stats, but any stats it already had are still removed above.
		if (enemy is Medusa) return;
		
		EnemyStats instance = Instantiate(statsPrefab);
		instance.Level = PersistentData.Level;
		instance.Target = enemy;
		instance.Target.EnemyStats = instance;
		instance.OnEnable();
		instance.RectTransform.SetParent(enemy.transform);
		instance.UpdateHeight();
		// Discovery is set one above the buff level, so a level 0 buff reveals at level 1.
		levelData.UpdateEnemyDiscovery(enemy, PersistentData.Level + 1);
		instance.UpdateData();
		StatsInstances.Add(instance);
	}
}
