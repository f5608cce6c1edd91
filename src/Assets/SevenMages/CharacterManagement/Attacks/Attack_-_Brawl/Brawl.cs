/*
 * A physical attack whose hit spreads in waves. The first targets take their scheduled damage;
 * each later wave hits the direct neighbours of characters struck in the previous wave, at a
 * reduced share of the damage. The coroutine and GetNeighbourTargets share one hit set, which
 * keeps each attackable from being hit twice in one use.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Collections;

[AddComponentMenu("Seven Mages/Internal/Brawl")]
public class Brawl : BasicPhysicalAttack
{
    #region Inspector fields

    /// <summary>
    /// Damage share for each wave; wave i uses entry i - 1, so the array needs at least ChosenLevel
    /// + 1 entries.
    /// </summary>
    public float[] WaveMultipliers = new[] { 0.75f, 0.5f, 0.25f };

    #endregion

    #region Private fields

    /// <summary>
    /// Everything already struck during the current use.
    /// </summary>
    private HashSet<Attackable> _hitList = new HashSet<Attackable>();

    #endregion

    #region Public methods

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);

        #region Visual effects and damage receiving

        // Cleared at the start of each use so targets from an earlier brawl can be hit again.
        _hitList.Clear();
        for (var i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            target.HandleScheduledDamage();
            _hitList.Add(target);
        }

        var previousTargets = targets;
        // Runs ChosenLevel + 1 waves, half a second apart. With a base damage of 20, wave one
        // deals RoundToInt(20 * 0.75) = 15, wave two 10 and wave three 5.
        for (var i = 1; i <= LevelDataDependent.LevelData.ChosenLevel + 1; i++)
        {
            yield return new WaitForSeconds(0.5f);

            var newTargets = new List<Attackable>();
            for (var j = 0; j < previousTargets.Count; j++)
            {
                var previousTarget = previousTargets[j];
                // Only characters spread the hit; other attackables end their branch of the
                // spread.
                var characterTarget = previousTarget as Character;
                if (characterTarget)
                    newTargets.AddRange(GetNeighbourTargets(characterTarget));
            }

            for (var j = 0; j < newTargets.Count; j++)
            {
                var target = newTargets[j];
                // Add returns false for anything already hit, which also drops duplicates when two
                // previous targets share a neighbour.
                if (!_hitList.Add(target))
                    continue;

                target.SetScheduledDamage(LevelDataDependent.LevelData.ActivePlayer,
                                          Mathf.RoundToInt(GetDamageForTarget(target)*WaveMultipliers[i - 1]));

                target.HandleScheduledDamage();
            }

            // The next wave spreads from this wave's candidates, including ones skipped as already
            // hit.
            previousTargets = newTargets;
        }

        #endregion

        if (LevelDataDependent.LevelData.CastedInFightMode)
            LevelDataDependent.LevelData.FinishTurn(1f);
        else
            LevelDataDependent.LevelData.AttackInProgress = null;
    }

    #endregion

    #region Private methods

    private List<Attackable> GetNeighbourTargets(Character attacker)
    {
        var objectsToDamage = new List<Attackable>();

        var currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(attacker.transform.position);

        var directNeighbours = LevelDataDependent.LevelData.GetDirectNeighbours(
            currentBlock.FloorNumber, currentBlock.GridX, currentBlock.GridZ);

        for (var i = 0; i < directNeighbours.Count; i++)
        {
            var neighbourBlock = directNeighbours[i];
            if (neighbourBlock == null)
                continue;

            // Players are considered only when FriendlyFire is set.
            var obstruction = neighbourBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest
            {
                Requester = this, 
                ThrowingObstructions = true,
                IncludeEnemies = true,
                IncludePlayers = FriendlyFire,
                DelayBasicObstructions = true
            }
                ) as Attackable;
            if (!obstruction) continue;
            // Targets already hit are filtered out here as well as in the caller.
            if (_hitList.Contains(obstruction) == false)
                AddObstructionIfPossible(objectsToDamage, obstruction);
        }

        return objectsToDamage;
    }

    #endregion
}
