/*
 * Drives spikes that extend when a group's current sacrifice reaches its required amount and
 * retract when it falls below. Extending damages the players on the block and adds that damage to
 * the group's blood level. UpdateSpikes records whether players stand on the block and defers the
 * check to the end of the frame. The Invoke...Frame methods snap the model to the final spike or
 * retract pose. CheckDependencies registers both clips on the Animation component once.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

[AddComponentMenu("Seven Mages/Game/Blood Spikes")]
public class BloodSpikes : EnvironmentItem
{
    public int Group;
    public AnimationEntry SpikeAnimation;
    public AnimationEntry RetractAnimation;

    [NonSerialized]
    private bool _dependenciesChecked;

    [HideInInspector]
    public bool Weighted;

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelDataDependent.LevelData.Spikes.Contains(this))
        {
            LevelDataDependent.LevelData.Spikes.Add(this);
        }
    }

    public override void OnDestroy()
    {
        LevelDataDependent.LevelData.Spikes.Remove(this);
        base.OnDestroy();
    }

    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();

        CheckDependencies();
        // Snaps to the last frame of the spike clip, which is time 0 when it runs reversed, with
        // speed 0, so the model shows extended spikes without animating.
        AnimationState state = Animation == null ? null : Animation["spike"];
        if (state)
        {
            state.time = SpikeAnimation.ReverseAnimation ? 0f : state.length;
            state.speed = 0f; // do not play
            Animation.Play("spike");

            // do not wait for DoRoundAction, it needs a Weighted update immediately
            LevelDataDependent.LevelData.StartCoroutine(StopAnimationLater());
        }
    }

    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();

        CheckDependencies();
        AnimationState state = Animation == null ? null : Animation["retract"];
        if (state)
        {
            state.time = RetractAnimation.ReverseAnimation ? 0f : state.length;
            state.speed = 0f; // do not play
            Animation.Play("retract");

            // do not wait for DoRoundAction, it needs a Weighted update immediately
            LevelDataDependent.LevelData.StartCoroutine(StopAnimationLater());
        }
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();
        if (_dependenciesChecked)
        {
            return;
        }

        // Each clip moves into the Animation component under the name spike or retract and the
        // entry is cleared, so later code finds clips only by those names.
        if (Animation)
        {
            if (SpikeAnimation.Clip)
            {
                Animation.AddClip(SpikeAnimation.Clip, "spike");
                SpikeAnimation.Clip = null;
            }
            if (RetractAnimation.Clip)
            {
                Animation.AddClip(RetractAnimation.Clip, "retract");
                RetractAnimation.Clip = null;
            }
        }

        _dependenciesChecked = true;
    }

    public void UpdateSpikes()
    {
        var playersInBlock = LevelDataDependent.LevelData.GetBlockMembers(ParentBlock, this);
        // Weighted is set at once, while the sacrifice check waits until the end of the frame.
        Weighted = playersInBlock.Count > 0;
        StartCoroutine(EvaluateSacrificeLater());
    }

    private IEnumerator EvaluateSacrificeLater()
    {
        yield return new WaitForEndOfFrame();
        int requiredSacrifice = LevelDataDependent.LevelData.GetRequiredSacrifice(Group);
        bool sacrificed = LevelDataDependent.LevelData.GetCurrentSacrifice(Group) >= requiredSacrifice;

        // Nothing happens when the spikes already match the sacrifice state.
        if (sacrificed != IsOpenOrMoved)
        {
            float startTime = 0f; // reverse of the animation clip if something is playing at animation

            // startTime is the unplayed fraction of the interrupted clip: a 1 s clip at 0.3 s
            // gives 0.7. The new clip then starts at 0.7 of its length when both run in the same
            // direction, or at 0.3 when their directions differ, so the motion reverses from the
            // current pose.
            if (Animation && Animation.isPlaying)
            {
                string currentClipName = GetCurrentPlayingAnimationClipName(Animation);
                var currentClip = Animation[currentClipName];
                if (currentClip)
                {
                    startTime = 1f - currentClip.time / currentClip.length;
                }
            }

            if (!sacrificed)
            {
                // retract everything
                IsOpenOrMoved = false;
                if (!Animation)
                {
                    yield break;
                }

                AnimationState clip = Animation["retract"];
                clip.speed = RetractAnimation.ReverseAnimation ? -1 : 1;
                if (startTime > 0f)
                {
                    clip.time = RetractAnimation.ReverseAnimation != SpikeAnimation.ReverseAnimation ? clip.length - startTime * clip.length : startTime * clip.length;
                }
                else
                {
                    // With nothing interrupted, the clip starts at its beginning, or at its end
                    // when reversed.
                    clip.time = RetractAnimation.ReverseAnimation ? clip.length : 0f;
                }
                Animation.Play("retract");

                if (RetractAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
                {
                    AudioSource.clip = RetractAnimation.Sound;
                    // The sound starts at the same fraction and is skipped when startTime is 1,
                    // that is, when the interrupted clip had not advanced.
                    if (startTime * RetractAnimation.Sound.length < RetractAnimation.Sound.length)
                    {
                        AudioSource.time = startTime * RetractAnimation.Sound.length;
                        AudioSource.Play();
                    }
                }
            }
            else
            {
                // spike out everything
                IsOpenOrMoved = true;

                // Each player on the block takes DamageOnImpact at once and that amount is added
                // to the group's blood level; this happens even when there is no Animation to
                // play.
                var playersInBlock = LevelDataDependent.LevelData.GetBlockMembers(ParentBlock, this);
                for (int i = 0; i < playersInBlock.Count; i++)
                {
                    PlayerCharacter player = playersInBlock[i];
                    player.SetScheduledDamage(null, DamageOnImpact);
                    player.HandleScheduledDamage();
                    LevelDataDependent.LevelData.IncreaseBloodLevel(Group, DamageOnImpact, true);
                }

                if (!Animation)
                {
                    yield break;
                }

                AnimationState clip = Animation["spike"];
                clip.speed = SpikeAnimation.ReverseAnimation ? -1 : 1;
                if (startTime > 0f)
                {
                    clip.time = SpikeAnimation.ReverseAnimation != RetractAnimation.ReverseAnimation ? clip.length - startTime * clip.length : startTime * clip.length;
                }
                else
                {
                    clip.time = SpikeAnimation.ReverseAnimation ? clip.length : 0f;
                }
                Animation.Play("spike");

                if (SpikeAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
                {
                    AudioSource.clip = SpikeAnimation.Sound;
                    if (startTime * SpikeAnimation.Sound.length < SpikeAnimation.Sound.length)
                    {
                        AudioSource.time = startTime * SpikeAnimation.Sound.length;
                        AudioSource.Play();
                    }
                }
            }
        }
    }
}
