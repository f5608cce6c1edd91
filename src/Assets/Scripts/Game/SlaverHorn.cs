/*
 * Summons minions when consumed on a call point. OnConsume hides the inventory and starts
 * SummonMinionLater on the active player rather than on this item. The coroutine plays the sound,
 * waits one second and then checks the player's position. For each spawn point assigned to the
 * matched call point, it places effects and a minion at that block's centre, facing a random right
 * angle.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Slaver Horn")]
public class SlaverHorn : InventoryItem
{
    /// <summary>
    /// Set only by StandsOnCallPoint, which SummonMinionLater calls just before reading it.
    /// </summary>
    private CallPoint _currentCallPoint;
    
    public Enemy MinionPrefab;
    public AudioClip Sound;
    
    public List<ParticleSystemAutoDestroy> SummonFxPrefabs = new List<ParticleSystemAutoDestroy>();

    public override void OnConsume()
    {
        base.OnConsume();
        
        LevelData.HideInventory();
        
        LevelData.ActivePlayer.StartCoroutine(SummonMinionLater());
    }

    private IEnumerator SummonMinionLater()
    {
        yield return new WaitForEndOfFrame();
        
        LevelData.PlayGuiSound(Sound);

        yield return new WaitForSeconds(1.0f);

        // Position is checked after the one-second wait, so the player's block at that moment
        // decides.
        if (!StandsOnCallPoint() || !MinionPrefab)
        {
            yield break;
        }

        for (int i = 0; i < _currentCallPoint.AssignedSpawnPoints.Count; i++)
        {
            SpawnPoint aSpawnPoint = _currentCallPoint.AssignedSpawnPoints[i];
            if (aSpawnPoint == null)
            {
                continue;
            }
            
            // Spawn points with no block at their position are skipped.
            BuildingBlock aBlock = LevelData.GetBlockByCoordinates(aSpawnPoint.transform.position);
            if (aBlock == null)
            {
                continue;
            }

            // Next(0, 4) yields 0 to 3, so the angle is 0, 90, 180 or 270, shared by this point's
            // effects and its minion.
            int desiredAngle = LevelData.Random.Next(0, 4) * 90;

            for (int j = 0; j < SummonFxPrefabs.Count; j++)
            {
                ParticleSystemAutoDestroy aFxPrefab = SummonFxPrefabs[j];
                if (aFxPrefab)
                {
                    ParticleSystemAutoDestroy aFxInstance = Instantiate(aFxPrefab, aBlock.GetCenterPosition(true, LevelData.ActivePlayer), Quaternion.Euler(0.0f, desiredAngle, 0.0f)) as ParticleSystemAutoDestroy;
                    
                    aFxInstance.Trigger();
                }
            }

            // Each minion gets a fresh GUID as its object id.
            Enemy aSummon = Instantiate(MinionPrefab, aBlock.GetCenterPosition(true, LevelData.ActivePlayer), LevelData.GroupControls.transform.rotation);
            aSummon.transform.rotation = Quaternion.Euler(0.0f, desiredAngle, 0.0f);
            aSummon.SetTargetRotation(aSummon.transform.rotation);
            aSummon.UniqueObjectId = Guid.NewGuid().ToString();
            
            aSummon.OnEnable();
            aSummon.FixForcedMovement();
            
            aSummon.PersistentData.MoveCounter = 5; // can't be summoned and move right away
        }
    }
    
    /// <summary>
    /// Compares the block under the player with the block under each call point, and stores the
    /// first match for the summon loop.
    /// </summary>
    private bool StandsOnCallPoint()
    {
        BuildingBlock playerBlock = LevelData.GetBlockByCoordinates(LevelData.ActivePlayer.GetRealPosition());
        for (int i = 0; i < LevelData.CallPoints.Count; i++)
        {
            CallPoint aPoint = LevelData.CallPoints[i];
            
            if (playerBlock == LevelData.GetBlockByCoordinates(aPoint.transform.position))
            {
                _currentCallPoint = aPoint;
                
                return true;
            }
        }
        
        return false;
    }
}
