/*
 * Links the first enemy spawned at a spawn point to this belfry and, every RoundsPerHeal round
 * actions, restores all non-friendly enemies to full health while the linked enemy is alive. The
 * link is stored as an id in JSON extras, and after loading the enemy is looked up again by that
 * id. When the linked enemy is gone, the link and counter are cleared so the next spawn can take
 * its place.
 */
using System.Collections;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Belfry")]
public class Belfry : EnvironmentItem, EnemyPoint.IEnemyPointListener
{
    [HideInInspector] // this is used at serialization time
    public Belfry.PersistentBelfryExtras PersistentBelfryExtrasData;

    /// <summary>
    /// Spawn point whose listener list this belfry joins in OnEnable; the first enemy it reports
    /// becomes the linked enemy.
    /// </summary>
    public VillageSpawnPoint LinkedSpawnPoint;

    [HideInInspector] // this is used at serialization time
    public Enemy LinkedEnemy;

    public GameObject HealProjectile;
    public AnimationEntry AnimationEntry;
    /// <summary>
    /// Heal interval in rounds; with 2, the second round action after a reset heals and the counter
    /// goes back to 0.
    /// </summary>
    public int RoundsPerHeal = 2;

    /// <summary>
    /// Only the first spawned enemy is linked while a live link exists; it is pinned in place, set
    /// to patrol, and its id is stored so a reload can relink it.
    /// </summary>
    void EnemyPoint.IEnemyPointListener.OnEnemySpawned(Enemy enemy)
    {
        if (!LinkedEnemy)
        {
            LinkedEnemy = enemy;
            PersistentBelfryExtrasData.LinkedEnemyGuid = enemy.UniqueObjectId;

            enemy.Fixed = true;
            enemy.PersistentData.Guard = Enemy.GuardMode.Patrol;
        }
    }

    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();
        // After loading, the reference is empty while the stored id may not be, so the enemy is
        // resolved by id one fixed update later.
        if (!LinkedEnemy && PersistentBelfryExtrasData.LinkedEnemyGuid != string.Empty)
        {
            StartCoroutine(FindLinkedEnemyLater());
        }
    }

    private IEnumerator FindLinkedEnemyLater()
    {
        yield return new WaitForFixedUpdate();
        LinkedEnemy = LevelDataDependent.LevelData.GetCharacterById(PersistentBelfryExtrasData.LinkedEnemyGuid) as Enemy;
    }

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelDataDependent.LevelData.RoundActionReceivers.Contains(this))
        {
            LevelDataDependent.LevelData.RoundActionReceivers.Add(this);
        }
        if (LinkedSpawnPoint)
        {
            LinkedSpawnPoint.AddListener(this);
        }
    }

    public override void OnDestroy()
    {
        // Without level data nothing is unregistered and base.OnDestroy is not reached.
        if (!LevelDataDependent.LevelData)
        {
            return;
        }
        if (LinkedSpawnPoint)
        {
            LinkedSpawnPoint.RemoveListener(this);
        }
        base.OnDestroy();
    }

    public override void DoRoundAction()
    {
        base.DoRoundAction();
        if (LinkedEnemy)
        {
            PersistentBelfryExtrasData.RoundCounter++;
            if (PersistentBelfryExtrasData.RoundCounter == RoundsPerHeal)
            {
                PersistentBelfryExtrasData.RoundCounter = 0;
                // The counter resets even when the linked enemy has no health left; only the heal
                // is skipped then.
                if (LinkedEnemy.GetHealth() > 0)
                {
                    if (AudioSource)
                    {
                        AudioSource.clip = AnimationEntry.Sound;
                        AudioSource.Play();
                    }
                    if (Animation)
                    {
                        Animation.clip = AnimationEntry.Clip;
                        Animation.Play();
                    }

                    // heal ally enemies
                    for (int j = 0; j < LevelDataDependent.LevelData.Enemies.Count; j++)
                    {
                        Enemy enemy = LevelDataDependent.LevelData.Enemies[j];
                        if (!enemy || enemy.IsFriendly(LevelDataDependent.LevelData.ActivePlayer))
                        {
                            continue;
                        }
                        enemy.PersistentData.Health = enemy.GetMaxHealth();
                        enemy.UpdateStats();
                        if (HealProjectile)
                        {
                            GameObject instance = Instantiate(HealProjectile, transform.position + Vector3.up * 1, transform.rotation) as GameObject;
                            if (instance)
                            {
                                Projectile projectile = instance.GetComponent<Projectile>();
                                ParticleSystemAutoDestroy selfDestroy = instance.GetComponent<ParticleSystemAutoDestroy>();
                                if (projectile)
                                {
                                    projectile.SetTargetPosition(enemy.GetHitPosition());
                                }
                                if (selfDestroy)
                                {
                                    selfDestroy.Trigger();
                                }
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // Reached when the linked enemy is missing or destroyed, so the id and counter are
            // reset with it.
            LinkedEnemy = null;
            PersistentBelfryExtrasData.LinkedEnemyGuid = string.Empty;
            PersistentBelfryExtrasData.RoundCounter = 0;
        }
    }

    public override string CreateExtras()
    {
        return Newtonsoft.Json.JsonConvert.SerializeObject(PersistentBelfryExtrasData);
    }

    public override void ParseExtras(string extras)
    {
        // A null deserialization result keeps the current extras.
        var persistentData = Newtonsoft.Json.JsonConvert.DeserializeObject<PersistentBelfryExtras>(extras);
        if (persistentData == null)
        {
            return;
        }
        this.PersistentBelfryExtrasData = persistentData;
    }

    [System.Serializable]
    public class PersistentBelfryExtras
    {
        public string LinkedEnemyGuid;
        public int RoundCounter;
    }
}
