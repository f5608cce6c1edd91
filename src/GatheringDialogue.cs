/*
 * A dialogue component that gathers the party when enabled: every player not marked Hidden is
 * moved to this object's position and rotation, refilled to maximum health, energy and satiation,
 * reset, and given one shared group number one above the active player's. Gathering runs once
 * immediately and again at end of frame through a coroutine, and each pass then redistributes the
 * parent block's members for the active group.
 */
using System.Collections;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Gathering Dialogue")]
public class GatheringDialogue : Dialogue
{
    public override void OnEnable()
    {
        base.OnEnable();
        GatherPlayers();
        StartCoroutine(GatherPlayersLater());
    }

    private IEnumerator GatherPlayersLater()
    {
        yield return new WaitForEndOfFrame();
        GatherPlayers();
    }

    #region Gathering

    private void GatherPlayers()
    {
        // The number is read once before the loop, so changes made inside it don't shift it; e.g.
        // an active player in group 2 puts every gathered player in group 3.
        var groupNumber = LevelData.ActivePlayer.PersistentData.GroupNumber + 1;
        for (var i = 0; i < LevelData.Players.Count; i++)
        {
            var player = LevelData.Players[i];
            if (player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Hidden)
            {
                continue;
            }

            player.PersistentData.Availability = PlayerCharacter.PlayerAvailability.JustVisible;
            player.PersistentData.GroupNumber = groupNumber;
            player.PersistentData.Health = player.GetMaxHealth();
            player.PersistentData.Energy = player.GetMaxEnergy();
            player.PersistentData.Satiation = player.GetMaxSatiation();
            player.transform.position = transform.position;
            player.transform.rotation = transform.rotation;
            player.Reset();
            player.UpdateCoordinates();
            player.FixHiddenState();
        }

        // The parent block is looked up from this position only when none is assigned yet.
        if (!ParentBlock)
        {
            ParentBlock = LevelData.GetBlockByCoordinates(transform.position);
        }
        LevelData.DistributeBlockMembers(ParentBlock, this, LevelData.GetActiveGroup());
    }

    #endregion
    
    #region Debugging

    public void OnDrawGizmos()
    {
        Gizmos.color = new Color(Color.blue.r, Color.blue.g, Color.blue.b, 0.5f);
        Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1.0f);
    }

    #endregion
}
