/*
 * Trigger spawns the enemy at the center of the point's block, or at the point itself when no
 * block is found. It gives the enemy a fresh id, enables and settles it, then tells every
 * registered listener. The point registers itself once in LevelData.EnemyPoints.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Spawns an instance of EnemyPrefab when triggered (by its TriggerKey from a dialogue, or by a siege wave).
[AddComponentMenu("Seven Mages/Game/Enemy Point")]
public class EnemyPoint : EnvironmentItem
{
    public interface IEnemyPointListener
    {
        void OnEnemySpawned(Enemy enemy);
    }

    public Enemy EnemyPrefab;
    public string TriggerKey;

    [HideInInspector]
    public Enemy LastSpawnedInstance;

    private readonly List<IEnemyPointListener> _listeners = new List<IEnemyPointListener>();

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelData.EnemyPoints.Contains(this))
        {
            LevelData.EnemyPoints.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.EnemyPoints.Remove(this);
        }
        base.OnDestroy();
    }

    public void AddListener(IEnemyPointListener listener)
    {
        if (!_listeners.Contains(listener))
        {
            _listeners.Add(listener);
        }
    }

    public void RemoveListener(IEnemyPointListener listener)
    {
        _listeners.Remove(listener);
    }

    public virtual void Trigger()
    {
        // Cleared first, so a point without a prefab reports no spawn.
        LastSpawnedInstance = null;
        if (!EnemyPrefab)
        {
            return;
        }

        BuildingBlock block = LevelData.GetBlockByCoordinates(transform.position);
        Vector3 position = block ? block.GetCenterPosition(true, this) : transform.position;
        Enemy enemy = Instantiate(EnemyPrefab, position, transform.rotation);
        enemy.SetTargetRotation(enemy.transform.rotation);
        enemy.UniqueObjectId = Guid.NewGuid().ToString();
        // OnEnable is called again by hand; the Contains checks in the Attackable and Character
        // versions keep this from registering the enemy twice.
        enemy.OnEnable();
        enemy.FixForcedMovement();
        LastSpawnedInstance = enemy;

        // Listeners run in the order they were added, after LastSpawnedInstance is set.
        for (int i = 0; i < _listeners.Count; i++)
        {
            _listeners[i].OnEnemySpawned(enemy);
        }
    }

    public virtual void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        // Drawn one unit above the point along its own up axis.
        Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1f);
    }
}
