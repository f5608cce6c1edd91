/*
 * Fades through LevelData's ManualUpdate calls rather than Update, and looks up the AudioSource on
 * each call while it is unset. An active player and a linked music player with Attack and Player
 * set scale the target by its GetMaxVolume, clamped to 0..1. Once skipped, nothing changes until
 * SetTargetVolume is called.
 */
using UnityEngine;

// Fades its audio source towards a target volume; a linked music player limits the volume by distance.
[AddComponentMenu("Seven Mages/Internal/Fade Volume", 1)]
public class FadeVolume : LevelDataDependent
{
    public float FadeSpeed = 1f;
    public float TargetVolume = 1f;
    public bool StopOnZeroSkip;

    [HideInInspector] public AudioSource AudioSource;
    [HideInInspector] public MusicPlayer LinkedMusicPlayer;
    private bool _skipped;

    public override void OnEnable()
    {
        base.OnEnable();
        if (!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();
        if (!AudioSource)
        {
            AudioSource = GetComponent<AudioSource>();
        }
    }

    public void SetTargetVolume(float targetVolume)
    {
        TargetVolume = targetVolume;
        _skipped = false;
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();
        CheckDependencies();
        if (!AudioSource || _skipped)
        {
            return;
        }

        float target = TargetVolume;
        if (LinkedMusicPlayer && LinkedMusicPlayer.Attack && LinkedMusicPlayer.Player && LevelData.ActivePlayer)
        {
            target *= Mathf.Clamp01(LinkedMusicPlayer.GetMaxVolume());
        }
        float step = FadeSpeed * Time.deltaTime;
        // Clamp limits the change per frame: a volume of 0.2, a target of 1, a FadeSpeed of 1 and
        // a deltaTime of 0.1 give Clamp(1, 0.1, 0.3), which is 0.3.
        AudioSource.volume = Mathf.Clamp(target, AudioSource.volume - step, AudioSource.volume + step);

        // Faded out: stop the playback and leave the source alone until a new target is set.
        if (StopOnZeroSkip && target <= 0f && AudioSource.volume <= 0f)
        {
            AudioSource.Stop();
            _skipped = true;
        }
    }
}
