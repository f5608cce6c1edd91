using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Remote Teleport.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Remote Teleport")]
public class RemoteTeleport : Teleport
{
    /// <summary>
    /// Stop polling for changes
    /// </summary>
    public override void UpdateTeleport()
    {
    }

    /// <summary>
    /// Sets user input disable and set a black fade on screen.
    /// </summary>
    ///	<seealso cref="Teleport"/>
    public override void TeleportPlayers(List<PlayerCharacter> players)
    {
        if (LevelData)
        {
            // Input is disabled and the screen fades to black before the base teleport runs.
            // Nothing here turns input back on.
            LevelData.GroupControls.DisableUserInput = true;
            LevelData.SetTargetFade(Color.black, 1f);
        }

        base.TeleportPlayers(players);
    }

    /// <summary>
    /// Draw Teleport Innard to help the level designer see the affected location.
    /// </summary>
    ///	<seealso cref="Teleport"/>
    private void OnDrawGizmos()
    {
        Color transparentCyan = Color.cyan;
        transparentCyan.a = 0.8f;
        Gizmos.color = transparentCyan;
        // Draws a 0.625 radius sphere at the teleport position, with the cyan made partly
        // transparent.
        Gizmos.DrawSphere(transform.position, 0.625f);
    }
}
