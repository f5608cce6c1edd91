/*
 * Forwards an animation clip's sound event to the level's registered dragon, when one exists.
 */
using UnityEngine;

public class DragonTransportEvents : LevelDataDependent
{
    public void PlaySound(AnimationEvent animationEvent) {
        if (LevelData != null && LevelData.DragonTransport != null) {
            LevelData.DragonTransport.PlaySound(animationEvent);
        }
    }
}
