/*
 * A pressure plate that lowers while a living, available character or a whitelisted weighted item
 * stands on its grid cell, and fires events when it becomes activated or released. UpdatePlatform
 * works out the weighted state and requires every linked platform's stored weighted state for
 * activation. It plays the "up" or "down" clip from the point the previous clip had reached and
 * stores both flags in PersistentExtras. CheckDependencies registers the clips once and links
 * AutomaticDoor event targets back to this platform. OnEnable freezes the platform in the pose
 * that matches the saved flag, and the flags are saved and loaded as JSON.
 */
using System.Collections.Generic;
using static GameSave;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

[AddComponentMenu ("Seven Mages/Game/Platform")]
public class Platform : EnvironmentItem
{
    [System.Serializable]
    public class PersistentPlatformExtras
    {
        [HideInInspector]
        public bool WeightedLastTime;
        [HideInInspector]
        public bool ActivatedLastTime;
    }

    //Storage:
    [HideInInspector]
    public PersistentPlatformExtras PersistentExtras;

    //Inspector:
    public AnimationEntry DownAnimation;
    public AnimationEntry UpAnimation;
    public List <InteractionEvent> PlatformWeightedEvents = new List <InteractionEvent> ();
    public List <InteractionEvent> PlatformReleasedEvents = new List <InteractionEvent> ();

    public List <EnvironmentItem> ItemsWhitelist = new List <EnvironmentItem> ();
    public List <Platform> LinkedPlatforms = new List <Platform> ();

    //Events:
    [System.NonSerialized]
    private bool _dependenciesChecked;

    /// <summary>
    /// Restores the visual state from the saved flag, so the platform shows already down or up
    /// without playing the clip.
    /// </summary>
    public override void OnEnable ()
    {
        base.OnEnable ();
        CheckDependencies ();

        Renderers = null;

        if (LevelData && !LevelData.Platforms.Contains (this))
            LevelData.Platforms.Add (this);

        if (PersistentExtras.WeightedLastTime)
            InvokeDownFrame ();
        else
            InvokeUpFrame ();
    }

    /// <summary>
    /// Recomputes weight and activation, fires events and animates only when a flag has changed
    /// since the stored state.
    /// </summary>
    public void UpdatePlatform ()
    {
        CheckDependencies ();

        // Does nothing while no player is alive.
        if (!LevelData || LevelData.GetLivingPlayersCount () <= 0)
            return;

        var weighted = false;
        var activated = false;

        // closestRange stays 0 when a whitelist is set, so the distance shortcut below never stops
        // those platforms.
        var closestRange = 0f;
        if (ItemsWhitelist.Count <= 0) {
            closestRange = float.MaxValue;
            for (var i = 0; i < LevelData.Characters.Count; i++) {
                var character = LevelData.Characters [i];

                if (!character)
                    continue;

                // The distance is taken before the health and availability checks, so dead or
                // unavailable characters still count toward the 12.5 range.
                var range = Vector3.Distance (character.transform.position, transform.position);
                if (range < closestRange)
                    closestRange = range;

                if (character.GetHealth () <= 0 || character is PlayerCharacter && ((PlayerCharacter)character).PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available)
                    continue;

                // Coordinates are refreshed before the cell comparison.
                character.UpdateFutureCoordinates ();

                if (character.FloorNumber == FloorNumber && character.GridX == GridX && character.GridZ == GridZ) {
                    weighted = true;
                    break;
                }
            }
        }

        // With no character on the cell and none within 12.5 units, the update stops here without
        // touching the stored flags.
        if (!weighted && closestRange > 12.5f)
            return;

        if (!weighted)
            weighted = CheckItemsForWeight (LevelData.WeightedItems);

        // Activation needs this platform to be weighted and every linked platform's stored
        // WeightedLastTime, which holds the result of that platform's most recent update.
        activated = weighted && LinkedPlatformsWeighted ();

        if (weighted == PersistentExtras.WeightedLastTime && activated == PersistentExtras.ActivatedLastTime)
            return;

        // Events fire only when activation changes, not when weight alone changes.
        if (activated != PersistentExtras.ActivatedLastTime) {
            HandleEvents (activated ? PlatformWeightedEvents : PlatformReleasedEvents);
            PersistentExtras.ActivatedLastTime = activated;
        }

        // secondsElapsed is a fraction, 1 minus the playing clip's progress: a clip at 0.3 s of 1
        // s gives 0.7.
        if (weighted != PersistentExtras.WeightedLastTime && Animation) {
            var secondsElapsed = 0f;
            if (Animation.isPlaying) {
                var currentClipName = GetCurrentPlayingAnimationClipName (Animation);
                var currentAnimationState = Animation [currentClipName];

                if (currentAnimationState)
                    secondsElapsed = 1f - currentAnimationState.time / currentAnimationState.length;
            }

            if (!weighted) {
                var animationState = Animation ["up"];
                animationState.speed = UpAnimation.ReverseAnimation ? -1 : 1;

                if (secondsElapsed > 0f) {
                    // If exactly one of the two clips is reversed, the new clip starts at (1 -
                    // fraction) of its length, else at the fraction of it; with fraction 0.7 and a
                    // 2 s clip, that is 0.6 s or 1.4 s.
                    animationState.time = UpAnimation.ReverseAnimation != DownAnimation.ReverseAnimation ? animationState.length - secondsElapsed * animationState.length : secondsElapsed * animationState.length;
                } else {
                    // Nothing is playing: start from the beginning, or from the end when the clip
                    // is reversed.
                    animationState.time = UpAnimation.ReverseAnimation ? animationState.length : 0f;
                }

                Animation.Play ("up");
                if (UpAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled) {
                    AudioSource.clip = UpAnimation.Sound;
                    // The sound is skipped when the offset would reach the clip's end, as with a
                    // fraction of 1.
                    if (secondsElapsed * AudioSource.clip.length < AudioSource.clip.length) {
                        AudioSource.time = secondsElapsed * AudioSource.clip.length;
                        AudioSource.Play ();
                    }
                }
            } else {
                var animationState = Animation ["down"];
                animationState.speed = DownAnimation.ReverseAnimation ? -1 : 1;

                if (secondsElapsed > 0f) {
                    // Same offset rule as for the "up" clip.
                    animationState.time = UpAnimation.ReverseAnimation != DownAnimation.ReverseAnimation ? animationState.length - secondsElapsed * animationState.length : secondsElapsed * animationState.length;
                } else {
                    animationState.time = DownAnimation.ReverseAnimation ? animationState.length : 0f;
                }

                Animation.Play ("down");
                if (DownAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled) {
                    AudioSource.clip = DownAnimation.Sound;
                    if (secondsElapsed * AudioSource.clip.length < AudioSource.clip.length) {
                        AudioSource.time = secondsElapsed * AudioSource.clip.length;
                        AudioSource.Play ();
                    }
                }
            }
        }

        // Stored last, so the next call compares against this result.
        PersistentExtras.WeightedLastTime = weighted;
    }

    /// <summary>
    /// True when there are no linked platforms or all of them were weighted at their last update.
    /// </summary>
    private bool LinkedPlatformsWeighted ()
    {
        var activated = true;

        for (var i = 0; i < LinkedPlatforms.Count; i++) {
            var linkedPlatform = LinkedPlatforms [i];
            if (!linkedPlatform.PersistentExtras.WeightedLastTime) {
                activated = false;
                break;
            }
        }

        return LinkedPlatforms.Count <= 0 || activated;
    }

    /// <summary>
    /// Finds an item on the same cell that passes the whitelist; inventory items with a non-empty
    /// OwnerId are skipped.
    /// </summary>
    private bool CheckItemsForWeight (List <EnvironmentItem> items)
    {
        for (var i = 0; i < items.Count; i++) {
            var item = items [i];
            if (item.FloorNumber == FloorNumber && item.GridX == GridX && item.GridZ == GridZ && IsOnWhitelist (item)) {
                var asInventoryItem = item as InventoryItem;
                if (asInventoryItem && !string.IsNullOrEmpty (asInventoryItem.PersistentData.OwnerId))
                    continue;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An empty whitelist accepts every item; otherwise the match is a substring of the object
    /// name, so an entry named "Crate" accepts "Crate (2)".
    /// </summary>
    private bool IsOnWhitelist (EnvironmentItem item)
    {
        if (ItemsWhitelist.Count <= 0)
            return true;

        for (var i = 0; i < ItemsWhitelist.Count; i++) {
            var whitelistedItem = ItemsWhitelist [i];
            if (item.name.Contains (whitelistedItem.name))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Freezes the "up" clip on its final frame (its first frame when reversed) at speed 0 and
    /// marks the platform as open or moved; StopAnimationLater is started on LevelData.
    /// </summary>
    public void InvokeUpFrame ()
    {
        CheckDependencies ();

        var animationState = Animation == null ? null : Animation ["up"];
        if (animationState) {
            animationState.time = UpAnimation.ReverseAnimation ? 0f : animationState.length;
            animationState.speed = 0f;

            Animation.Play ("up");
            LevelData.StartCoroutine (StopAnimationLater ());
        }

        IsOpenOrMoved = true;
    }

    /// <summary>
    /// Freezes the "down" clip in the same way and clears IsOpenOrMoved.
    /// </summary>
    public void InvokeDownFrame ()
    {
        CheckDependencies ();

        var animationState = !Animation ? null : Animation ["down"];
        if (animationState) {
            animationState.time = DownAnimation.ReverseAnimation ? 0f : animationState.length;
            animationState.speed = 0f;

            Animation.Play ("down");
            LevelData.StartCoroutine (StopAnimationLater ());
        }

        IsOpenOrMoved = false;
    }

    public override void CheckDependencies ()
    {
        base.CheckDependencies ();
        // The part below runs only once per instance.
        if (_dependenciesChecked)
            return;

        if (Animation) {
            // Each clip is added under the fixed name "up" or "down" that UpdatePlatform plays,
            // then the field is cleared so the clip cannot be added twice.
            if (DownAnimation.Clip) {
                Animation.AddClip (DownAnimation.Clip, "down");
                DownAnimation.Clip = null;
            }

            if (UpAnimation.Clip) {
                Animation.AddClip (UpAnimation.Clip, "up");
                UpAnimation.Clip = null;
            }
        }

        // In both event lists, AutomaticDoor targets get LinkedPlatform set to this platform.
        for (var i = 0; i < PlatformWeightedEvents.Count; i++) {
            var theEvent = PlatformWeightedEvents [i];
            if (theEvent.Target) {
                theEvent.Target.CheckDependencies ();

                if (theEvent.Target is AutomaticDoor)
                    ((AutomaticDoor)theEvent.Target).LinkedPlatform = this;
            }
        }

        for (var i = 0; i < PlatformReleasedEvents.Count; i++) {
            var theEvent = PlatformReleasedEvents [i];
            if (theEvent.Target) {
                theEvent.Target.CheckDependencies ();

                if (theEvent.Target is AutomaticDoor)
                    ((AutomaticDoor)theEvent.Target).LinkedPlatform = this;
            }
        }

        _dependenciesChecked = true;
    }

    //Extra-data events:
    public override string CreateExtras ()
    {
        return JsonConvert.SerializeObject (PersistentExtras);
    }

    public override void ParseExtras (string extras)
    {
        // JSON that deserializes to null leaves the current state unchanged.
        var extrasObject = JsonConvert.DeserializeObject <PersistentPlatformExtras> (extras);
        if (extrasObject == null)
            return;

        PersistentExtras = extrasObject;
    }
}
