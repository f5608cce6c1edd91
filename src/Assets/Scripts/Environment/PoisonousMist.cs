/*
 * A mist tile that damages every attackable on its block each round while enabled, and after a set
 * number of rounds enables the mist tiles next to it. CheckDependencies runs once: it gets the
 * particle system, registers for round actions, applies the saved enabled flag and schedules the
 * neighbour search for after the next fixed update. EnableMist and DestroySpreadedMist switch
 * emission on and off and keep the saved flags in step, and DestroySpreadedMist clears every
 * enabled mist reachable through neighbour links. The flags and counters are saved and loaded as
 * JSON.
 */
using System.Collections;
using System.Collections.Generic;
using static GameSave;
using Newtonsoft.Json;
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Poisonous Mist")]
public class PoisonousMist : EnvironmentItem
{
    /// <summary>
    /// Spreaded marks that this mist has already enabled its neighbours, RoundCounter counts rounds
    /// of activity, and RoundEnabled is the level round in which it was last enabled.
    /// </summary>
    [System.Serializable]
    public class PersistentPoisonousMistExtras
    {
        public bool Spreaded;
        public bool IsEnabled;
        public int RoundCounter;
        public long RoundEnabled;
    }

    //Storage:
    [HideInInspector]
    public PersistentPoisonousMistExtras PersistentPoisonousMistExtrasData;

    //Inspector:
    public int DamageEachRound = 5;
    /// <summary>
    /// Number of counted rounds before the neighbours are enabled.
    /// </summary>
    public int RoundsToSpread = 3;

    public GameObject PoisonousMistPrefab;

    /// <summary>
    /// Filled once, after the first fixed update, with the mists on the close neighbour blocks.
    /// </summary>
    [HideInInspector]
    public List <PoisonousMist> NeighboringMists = new List <PoisonousMist> ();

    private ParticleSystemStopAndDestroy _particleSystem;

    //Events:
    [System.NonSerialized]
    private bool _dependenciesChecked;

    public override void OnEnable ()
    {
        base.OnEnable ();
        CheckDependencies ();
    }

    /// <summary>
    /// Reapplies the saved enabled state; enabling also sets RoundEnabled to the current round
    /// again.
    /// </summary>
    public override void FixOpenOrMoved ()
    {
        base.FixOpenOrMoved ();
        CheckDependencies ();
        
        EnableMist (PersistentPoisonousMistExtrasData.IsEnabled);
    }

    public override void CheckDependencies ()
    {
        base.CheckDependencies ();
        if (_dependenciesChecked)
            return;

        _particleSystem = GetComponent <ParticleSystemStopAndDestroy> ();
        if (LevelData && !LevelData.RoundActionReceivers.Contains (this))
            LevelData.RoundActionReceivers.Add (this);

        // The search waits for the next fixed update, and a list that is already filled is kept as
        // it is.
        if (NeighboringMists.Count == 0) {
            StartCoroutine (SpreadMistLater ());
        }

        if (PersistentPoisonousMistExtrasData.IsEnabled) {
            EnableMist (true);
        } else {
            EnableMist (false);
        }

        _dependenciesChecked = true;
    }

    IEnumerator SpreadMistLater ()
    {
        yield return new WaitForFixedUpdate ();
        FindNeighboringMists ();
        yield break;
    }

    void FindNeighboringMists ()
    {
        if (NeighboringMists.Count > 0)
            return;

        var neighbours = LevelData.GetCloseNeighbours (FloorNumber, GridX, GridZ);
        for (var j = 0; j < neighbours.Count; j++) {

            var neighbour = neighbours [j];
            if (neighbour == null) {
                continue;
            }

            // Only one mist per neighbour block is taken, through GetComponentInChildren, and
            // duplicates are skipped.
            if (neighbour.GetComponentInChildren <PoisonousMist> ()) {
                var item = neighbour.GetComponentInChildren <PoisonousMist> ();
                if (item != null && !NeighboringMists.Contains (item)) {
                    NeighboringMists.Add (item);
                }
            }
        }
    }

    /// <summary>
    /// Without a particle system nothing changes, including the saved flags.
    /// </summary>
    public void EnableMist (bool enable)
    {
        if (_particleSystem) {
            if (enable) {
                _particleSystem.StartEmissions ();
                PersistentPoisonousMistExtrasData.IsEnabled = true;
                PersistentPoisonousMistExtrasData.RoundEnabled = LevelData.RoundCounter;
            } else {
                _particleSystem.StopEmissions ();
                PersistentPoisonousMistExtrasData.IsEnabled = false;
                PersistentPoisonousMistExtrasData.RoundEnabled = 0;
            }
        }
    }

    /// <summary>
    /// The enabled flag is cleared before recursing, so mists that list each other stop the
    /// recursion instead of looping.
    /// </summary>
    public void DestroySpreadedMist ()
    {
        if (PersistentPoisonousMistExtrasData.IsEnabled) {
            if (_particleSystem) {
                _particleSystem.StopEmissions ();
            }
            PersistentPoisonousMistExtrasData.IsEnabled = false;
            PersistentPoisonousMistExtrasData.Spreaded = false;
            for (var j = 0; j < NeighboringMists.Count; j++) {
                var item = NeighboringMists [j];
                if (item != null) {
                    item.DestroySpreadedMist ();
                }
            }
        }
    }

    /// <summary>
    /// Damage is scheduled with a null source and applied at once.
    /// </summary>
    private void DoDamageTo (Attackable attackable)
    {
        var damage = DamageEachRound;

        attackable.SetScheduledDamage (null, damage);
        attackable.HandleScheduledDamage ();
    }

    public override void DoRoundAction ()
    {
        base.DoRoundAction ();

        if (!PersistentPoisonousMistExtrasData.IsEnabled)
            return;

        if (!PersistentPoisonousMistExtrasData.Spreaded) {
            // Counting starts the round after the mist was enabled: if the level round rises by
            // one per round, a mist enabled in round 5 with RoundsToSpread 3 raises its counter to
            // 3 over rounds 6, 7 and 8 and spreads in round 8.
            if (PersistentPoisonousMistExtrasData.RoundEnabled < LevelData.RoundCounter) {
                PersistentPoisonousMistExtrasData.RoundCounter++;
                if (PersistentPoisonousMistExtrasData.RoundCounter >= RoundsToSpread) {
                    for (var j = 0; j < NeighboringMists.Count; j++) {
                        var item = NeighboringMists [j];
                        if (!item.PersistentPoisonousMistExtrasData.IsEnabled) {
                            item.EnableMist (true);
                        }
                    }
                    PersistentPoisonousMistExtrasData.Spreaded = true;
                }
            }
        }

        // Damage is dealt in every enabled round, including the round in which the mist spreads.
        var attackables = LevelData.GetBlockAttackables (ParentBlock, 2f, true, true);

        for (var i = 0; i < attackables.Count; i++) {
            var target = attackables [i];
            DoDamageTo (target);
        }
    }

    //Extra-data events:
    public override string CreateExtras ()
    {
        return JsonConvert.SerializeObject (PersistentPoisonousMistExtrasData);
    }

    public override void ParseExtras (string extras)
    {
        // JSON that deserializes to null leaves the current state unchanged.
        var extrasObject = JsonConvert.DeserializeObject <PersistentPoisonousMistExtras> (extras);
        if (extrasObject == null)
            return;

        PersistentPoisonousMistExtrasData = extrasObject;
    }
}
