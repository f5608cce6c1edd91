/*
 * Runs a clickable bell. Once it has its clapper, a click starts it ringing. After Delay seconds,
 * every character near the bell is turned upside down for Duration rounds. Each round action
 * counts the remaining rounds down, and at zero the bell crossfades to its stop clip and fades its
 * sound out. The ringing state, clapper and countdown are saved as JSON extras, and OnEnable and
 * FixOpenOrMoved restore the matching animation and sound from them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Bell")]
public class Bell : ClickableEnvironmentItem
{
    [HideInInspector] // this is used at serialization time
    public Bell.PersistentBellExtras PersistentBellExtrasData;

    public AudioClip BellSound;
    /// <summary>
    /// Reach in grid squares, compared as straight-line distance between a character's block and
    /// the bell, scaled by LevelData.SquareSize.
    /// </summary>
    public int Radius = 4;
    /// <summary>
    /// Rounds the bell keeps ringing and the rounds characters stay upside down.
    /// </summary>
    public int Duration = 3;
    public float Delay = 1f;

    /// <summary>
    /// Set from the click until the delayed coroutine finishes, covering the Delay window in which
    /// Activated is still false.
    /// </summary>
    private bool _switchInProgress;

    public bool Activated
    {
        get { return PersistentBellExtrasData.Activated; }
    }

    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();

        // An active bell loops its clip and sound, while an idle one is posed on the first frame
        // of Bell_start and kept silent.
        if (PersistentBellExtrasData.Activated)
        {
            if (Animation)
            {
                Animation.Stop();
                Animation.clip = Animation.GetClip("Bell_loop");
                Animation.Play();
            }
            if (AudioSource)
            {
                AudioSource.Stop();
                AudioSource.loop = true;
                AudioSource.clip = BellSound;
                AudioSource.timeSamples = 0;
                AudioSource.volume = 1f;
                AudioSource.Play();
            }

            // Re-registers as a round receiver so an active bell keeps counting down.
            if (!LevelDataDependent.LevelData.RoundActionReceivers.Contains(this))
            {
                LevelDataDependent.LevelData.RoundActionReceivers.Add(this);
            }
        }
        else
        {
            if (Animation)
            {
                Animation.Stop();
                Animation.clip = Animation.GetClip("Bell_start");
                Animation["Bell_start"].normalizedTime = 0f; // reset animation
                Animation.Play();
                Animation.Sample(); // immediately pose model
                Animation.Stop();
            }
            if (AudioSource)
            {
                AudioSource.Stop();
            }
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelDataDependent.LevelData.Bells.Contains(this))
        {
            LevelDataDependent.LevelData.Bells.Add(this);
        }
        if (!LevelDataDependent.LevelData.RoundActionReceivers.Contains(this))
        {
            LevelDataDependent.LevelData.RoundActionReceivers.Add(this);
        }
        if (PersistentBellExtrasData.Activated)
        {
            if (Animation)
            {
                Animation.Stop();
                Animation.clip = Animation.GetClip("Bell_loop");
                Animation.Play();
            }
            if (AudioSource)
            {
                AudioSource.Stop();
                AudioSource.loop = true;
                AudioSource.clip = BellSound;
                AudioSource.timeSamples = 0;
                AudioSource.volume = 1f;
                AudioSource.Play();
            }
        }
        else
        {
            if (Animation)
            {
                Animation.Stop();
                Animation.clip = Animation.GetClip("Bell_start");
                Animation["Bell_start"].normalizedTime = 0f; // reset animation
                Animation.Play();
                Animation.Sample(); // immediately pose model
                Animation.Stop();
            } 
            if (AudioSource)
            {
                AudioSource.Stop();
            }
        }

        // Clicks must reach OnItemClicked even without the clapper item; a bell with no required
        // item counts as having its clapper.
        DisableInteractionsWithoutItem = false;
        if (!RequiredItem)
        {
            PersistentBellExtrasData.HasClapper = true;
        }
    }

    public override void OnDestroy()
    {
        LevelDataDependent.LevelData.Bells.Remove(this);
        base.OnDestroy();
    }

    public override void DoRoundAction()
    {
        base.DoRoundAction();
        // With Duration 3, RoundsRemaining goes 3, 2, 1, 0, so the third round action after
        // activation stops the bell.
        if (PersistentBellExtrasData.Activated)
        {
            PersistentBellExtrasData.RoundsRemaining--;
        }
        if (PersistentBellExtrasData.Activated && PersistentBellExtrasData.RoundsRemaining == 0)
        {
            PersistentBellExtrasData.Activated = false;
            if (Animation)
            {
                Animation.CrossFade("Bell_stop", 1.1f, PlayMode.StopAll);
            }
            if (AudioSource)
            {
                AudioSource.loop = false;
                StartCoroutine(FadeOut());
            }
        }
    }

    /// <summary>
    /// Lowers volume by two per second, so a full-volume sound fades in about half a second; it
    /// stops early if the AudioSource is gone and ends at zero.
    /// </summary>
    IEnumerator FadeOut()
    {
        float volume = AudioSource.volume;
        while (volume > 0.01f && AudioSource)
        {
            volume -= Time.deltaTime * 2f;
            if (volume < 0f)
            {
                volume = 0f;
            }
            AudioSource.volume = volume;
            yield return new WaitForEndOfFrame();
        }
        AudioSource.volume = 0f;
    }

    private IEnumerator MoveUpsideDownCoroutine()
    {
        yield return new WaitForSeconds(Delay);
        PersistentBellExtrasData.Activated = true;
        PersistentBellExtrasData.RoundsRemaining = Duration;

        for (int i = 0; i < LevelDataDependent.LevelData.Characters.Count; i++)
        {
            Character character = LevelDataDependent.LevelData.Characters[i];
            var block = LevelDataDependent.LevelData.GetBlockByCoordinates(character.transform.position);
            // Every character whose block lies within Radius squares of the bell is flipped,
            // enemies and players alike.
            if (block != null && (block.transform.position - transform.position).magnitude <= Radius * LevelData.SquareSize) // a piece of level geometry is around 2.5 m large
            {
                character.MoveUpsideDown(Duration);
            }
        }
        _switchInProgress = false;
    }

    public override void OnItemClicked()
    {
        if (!RequiredItem)
        {
            PersistentBellExtrasData.HasClapper = true;
        }
        // A candidate item is consumed as the clapper and the visuals are refreshed before the
        // ring check.
        if (RequiredItemCandidate)
        {
            Destroy(RequiredItemCandidate.gameObject);
            PersistentBellExtrasData.HasClapper = true;
            FixOpenOrMoved();
        }

        if (!PersistentBellExtrasData.HasClapper)
        {
            return;
        }

        // A ringing bell ignores clicks; otherwise the default clip plays, crossfades into
        // Bell_loop, and the sound loops at full volume until the countdown ends.
        if (!PersistentBellExtrasData.Activated && !_switchInProgress)
        {
            _switchInProgress = true; // avoid the bell can be switched on/off multiple times
            base.OnItemClicked();
            if (Animation)
            {
                Animation.Play();
                Animation.CrossFadeQueued("Bell_loop");
            }
            if (AudioSource)
            {
                AudioSource.loop = true;
                AudioSource.clip = BellSound;
                AudioSource.timeSamples = 0;
                AudioSource.volume = 1f;
                AudioSource.Play();
            }
            StartCoroutine(MoveUpsideDownCoroutine());
        }
    }

    public override string CreateExtras()
    {
        return Newtonsoft.Json.JsonConvert.SerializeObject(PersistentBellExtrasData);
    }

    public override void ParseExtras(string extras)
    {
        var persistentData = Newtonsoft.Json.JsonConvert.DeserializeObject<PersistentBellExtras>(extras);
        if (persistentData == null)
        {
            return;
        }
        this.PersistentBellExtrasData = persistentData;
    }

    [System.Serializable]
    public class PersistentBellExtras
    {
        public bool Activated;
        public bool HasClapper;
        public int RoundsRemaining;
    }
}
