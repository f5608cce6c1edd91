/*
 * A breakable watermill that can be switched into an interfering state. Turning it on stops the
 * music of every player, plays the interference sound and the mill animation, and clears
 * RequiresScript. Turning it off stops the sound and animation and sets RequiresScript again. The
 * state lives in a serializable extras object, and FixOpenOrMoved re-applies it. On enable the
 * mill registers itself as LevelData.Watermill, and it clears that reference on destroy only if it
 * is still the registered one.
 */
using UnityEngine;


using System;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Water Mill")]
public class Watermill : BreakableEnvironmentItem
{
    public AudioClip InterferenceSound;

    [HideInInspector]
    public PersistentWatermillExtras PersistentWatermillExtrasData;

    public bool IsInterfering { get { return PersistentWatermillExtrasData.IsInterfering; } }

    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();

        EnableInterference(PersistentWatermillExtrasData.IsInterfering);
    }

    public void EnableInterference(bool enable)
    {
        PersistentWatermillExtrasData.IsInterfering = enable;

        if (enable)
        {
            // Player music is stopped only when interference is enabled; disabling it does not
            // restart the music.
            for (int i = 0; i < LevelData.Players.Count; i++)
            {
                PlayerCharacter player = LevelData.Players[i];
                LevelData.StopMusicOfCharacter(player);
            }
        }

        // Sound is handled only when both the source and the clip exist; the stored flag changes
        // either way.
        if (AudioSource && InterferenceSound)
        {
            if (enable)
            {
                AudioSource.clip = InterferenceSound;
                AudioSource.Play();
            }
            else
            {
                AudioSource.Stop();
            }
        }

        if (Animation)
        {
            if (enable)
            {
                Animation.Play();
            }
            else
            {
                Animation.Stop();
            }
        }

        RequiresScript = !enable;
    }

    public override void OnEnable()
    {
        base.OnEnable();

        if (LevelData)
            LevelData.Watermill = this;

        // Only RequiresScript is set from the saved flag; sound and animation wait for
        // FixOpenOrMoved.
        RequiresScript = !PersistentWatermillExtrasData.IsInterfering;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        if (LevelData && LevelData.Watermill == this)
            LevelData.Watermill = null;
    }

    [System.Serializable]
    public class PersistentWatermillExtras
    {
        public bool IsInterfering;
    }
}
