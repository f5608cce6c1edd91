/*
 * Spawns enemies for the village siege: it sets its trigger key, spawns only when LevelData has a
 * VillageSiege, and reports each spawned instance to the siege. The rest draws editor gizmos. The
 * marker colour runs from red to cyan by wave number, and it can be limited to the one wave the
 * siege selects. A cube marks a Villager prefab and a sphere anything else. A yellow arrow shows
 * the facing. The arrow's direction changes when a Waterfall, or a FishFountain in ReversingFirth
 * mode, sits on the same object.
 */
using UnityEngine;


using System;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Village Spawn Point")]
public class VillageSpawnPoint : EnemyPoint
{
    /// <summary>
    /// Found lazily by OnDrawGizmos and used only for gizmo settings.
    /// </summary>
    Siege _villageSiege;

    public int WaveNumber = 1;

    /// <summary>
    /// Scales the gizmo colour; 7 applies until a siege is found or Trigger reads the real wave
    /// count.
    /// </summary>
    int _maxWaveNumber = 7;

    public override void OnEnable()
    {
        // Set before base.OnEnable so the base sees this key.
        TriggerKey = "VillageSpawnPoint";
        base.OnEnable();
    }

    public override void Trigger()
    {
        if (!LevelData || !LevelData.VillageSiege)
            return;

        _maxWaveNumber = LevelData.VillageSiege.NumberOfWaves;
        base.Trigger();
        // LastSpawnedInstance is read after base.Trigger, so it is the enemy that call spawned.
        LevelData.VillageSiege.OnEnemyAdded(LastSpawnedInstance);
    }

    public override void OnDrawGizmos()
    {
        bool displayAll = true;
        int waveToDisplay = 1;

        // The scene is searched only while nothing is cached.
        if (!_villageSiege && FindObjectOfType<Siege>())
            _villageSiege = FindObjectOfType<Siege>();

        if (_villageSiege)
        {
            displayAll = !_villageSiege.DisplayOnlyOneWave;
            waveToDisplay = _villageSiege.WaveToDisplay;
            _maxWaveNumber = _villageSiege.NumberOfWaves;
        }

        if (displayAll || (!displayAll && waveToDisplay == this.WaveNumber))
        {
            // The colour fraction is WaveNumber over the wave count, multiplied by 1f to force
            // float division. Wave 3 of 6 gives 0.5, halfway from red to cyan, and the last wave
            // is pure cyan.
            Color c = Color.Lerp(Color.red, Color.cyan, WaveNumber / (_maxWaveNumber * 1f));
            c.a = 0.8f;

            Gizmos.color = c;
            if (!EnemyPrefab || (EnemyPrefab && !(EnemyPrefab is Villager)))
                Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1f);
            else
                Gizmos.DrawCube(transform.TransformPoint(Vector3.up), Vector3.one * 2f);

            Gizmos.color = Color.yellow;
            // The default arrow points along local forward. The shaft runs from -1/6 to +1/6
            // square, and the head lines join the tip to points 1/12 square forward and 1/12 to
            // either side. With SquareSize 6 that is a shaft from z -1 to 1 and head points at
            // (±0.5, 0.5).
            Vector3 leftmost = transform.TransformPoint(Vector3.back * LevelData.SquareSize / 6f + Vector3.up);
            Vector3 rightmost = transform.TransformPoint(Vector3.forward * LevelData.SquareSize / 6f + Vector3.up);
            Vector3 middleLeft = transform.TransformPoint(Vector3.forward * LevelData.SquareSize / 12f +
                                Vector3.left * LevelData.SquareSize / 12f + Vector3.up);
            Vector3 middleRight = transform.TransformPoint(Vector3.forward * LevelData.SquareSize / 12f + 
                                Vector3.right * LevelData.SquareSize / 12f + Vector3.up);
            // On a waterfall the arrow points along local right instead.
            if (GetComponent<Waterfall>())
            {
                leftmost = transform.TransformPoint(Vector3.left * LevelData.SquareSize / 6f + Vector3.up);
                rightmost = transform.TransformPoint(Vector3.right * LevelData.SquareSize / 6f + Vector3.up);
                middleLeft = transform.TransformPoint(Vector3.right * LevelData.SquareSize / 12f + 
                                Vector3.forward * LevelData.SquareSize / 12f + Vector3.up);
                middleRight = transform.TransformPoint(Vector3.right * LevelData.SquareSize / 12f + 
                                Vector3.back * LevelData.SquareSize / 12f + Vector3.up);
            }
            // For a ReversingFirth fountain the arrow points along local back. This check comes
            // last, so it wins if a Waterfall is also present.
            if (GetComponent<FishFountain>() && GetComponent<FishFountain>().Mode == FishFountain.FountainMode.ReversingFirth)
            {
                leftmost = transform.TransformPoint(Vector3.forward * LevelData.SquareSize / 6f + Vector3.up);
                rightmost = transform.TransformPoint(Vector3.back * LevelData.SquareSize / 6f + Vector3.up);
                middleLeft = transform.TransformPoint(Vector3.back * LevelData.SquareSize / 12f + 
                                Vector3.right * LevelData.SquareSize / 12f + Vector3.up);
                middleRight = transform.TransformPoint(Vector3.back * LevelData.SquareSize / 12f + 
                                Vector3.left * LevelData.SquareSize / 12f + Vector3.up);
            }

            Gizmos.DrawLine(leftmost, rightmost);
            Gizmos.DrawLine(rightmost, middleLeft);
            Gizmos.DrawLine(rightmost, middleRight);
        }
    }
}
