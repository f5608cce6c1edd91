using System;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Self closing door game object
/// </summary>
[AddComponentMenu("Seven Mages/Game/Self-Closing Door")]
public class SelfClosingDoor : Door
{
    /// <summary>
    /// The class holding extra persistent data
    /// </summary>
    [HideInInspector]
    public PersistentSelfClosingDoorExtras PersistentExtras;

    /// <summary>
    /// Total open rounds = the number of turns the door open for
    /// </summary>
    public int OpenRounds = 5;

    /// <summary>
    /// Adds to room event list on start
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // Registering twice would run DoRoundAction twice per round and halve the open time.
        if (!LevelData.RoundActionReceivers.Contains(this))
        {
            LevelData.RoundActionReceivers.Add(this);
        }
    }

    /// <summary>
    /// Resets the round count
    /// </summary>
    public override void OpenOrMove()
    {
        base.OpenOrMove();
        // Every opening restarts the countdown, including re-opening while the door is still open.
        PersistentExtras.RemainingRounds = OpenRounds;
    }

    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    /// <summary>
    /// Sets the class values to the serialized string reference
    /// </summary>
    public override void ParseExtras(string extras)
    {
        var deserialized = JsonConvert.DeserializeObject<PersistentSelfClosingDoorExtras>(extras);

        // A null result keeps the current extras.
        if (deserialized == null)
        {
            return;
        }

        PersistentExtras = deserialized;
    }

    /// <summary>
    /// Subtracts from remaining round number
    /// </summary>    
    public override void DoRoundAction()
    {
        // The count never drops below 0.
        if (PersistentExtras.RemainingRounds > 0)
        {
            PersistentExtras.RemainingRounds--;
        }

        // With OpenRounds 5 the count runs 4, 3, 2, 1, 0, and the door closes on the fifth round
        // action. With 0 or less it closes on the first.
        if (PersistentExtras.RemainingRounds <= 0 && IsOpenOrMoved)
        {
            CloseOrReturn();
        }
    }

    /// <summary>
    /// A class to hold the number of remaining rounds.
    /// </summary>
    [Serializable]
    public class PersistentSelfClosingDoorExtras
    {
        /// <summary>
        /// Remaining rounds open.
        /// </summary>
        [HideInInspector]
        public int RemainingRounds;
    }
}
