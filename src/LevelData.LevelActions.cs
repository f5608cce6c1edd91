/*
 * Gathers level-wide actions of the partial LevelData component: sleeping with gradual
 * regeneration, stopping or replaying a character's music attack, blood channel levels that drive
 * projected doors and temple blood, grid path and throw checks, screenshots, closing overlays,
 * animation speed control, and queries over the player list. Sleep hands off to the ExecuteSleep
 * coroutine, which raises stats on a fixed real-time tick and restores input when it ends. Blood
 * levels live in the BloodChannelLevels dictionary keyed by group number, and every write goes
 * through SetBloodLevel so doors and temples follow the new value. Speed changes share
 * TargetSpeed, _savedSpeed and _speedLocked, which BulletTime uses to hold a slow speed for a set
 * time.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

#endregion

public partial class LevelData : MonoBehaviour
{
    /// <summary>
    ///     Returns if any of the living participants of this group are Half-drowned.
    /// </summary>
    public bool IsActiveGroupHalfDrowned()
    {
        // The living members of the active group are fetched again for the loop bound and for each
        // element, and the first half-drowned member ends the search with true; an empty group
        // gives false.
        for (int index = 0; index < GetLivingGroupMembers(GetActiveGroup()).Count; index++)
        {
            PlayerCharacter playerCharacter = GetLivingGroupMembers(GetActiveGroup())[index];
            if (playerCharacter.PersistentData.HalfDrowned)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    ///     Returns if any of the living participants of this group are Upside-Down.
    /// </summary>
    public bool IsActiveGroupUpsideDown()
    {
        // Same scan as the half-drowned check, but tests IsUpsideDown on each living member of the
        // active group and returns true on the first hit.
        for (int index = 0; index < GetLivingGroupMembers(GetActiveGroup()).Count; index++)
        {
            PlayerCharacter playerCharacter = GetLivingGroupMembers(GetActiveGroup())[index];
            if (playerCharacter.IsUpsideDown)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    ///     Stops Music On Active Player.
    /// </summary>
    public void StopActivePlayerMusic()
    {
        StopMusicOfCharacter(ActivePlayer);
    }

    /// <summary>
    ///     Stops Music Of Character.
    /// </summary>
    public void StopMusicOfCharacter(PlayerCharacter playerCharacter)
    {
        // With no music player for the character, only the paused list is cleared and the buttons
        // are refreshed.
        MusicPlayer targetMusicPlayer = GetMusicPlayerOfCharacter(playerCharacter);
        if (targetMusicPlayer)
        {
            // WillStop is set before HandleMusicRound so that this last round runs with the player
            // already marked to stop.
            targetMusicPlayer.PersistentData.WillStop = true;
            // Apply music attack now, so it won't be skipped when this method was invoked from the last turn.

            HandleMusicRound();
            ManualFightMode = false;
        }
        // Cleared whether or not the character had a music player.
        PausedMusicPlayers.Clear();
        UpdateButtons();
    }

    /// <summary>
    ///     Switches The Player to Sleep.
    /// </summary>
    public void Sleep()
    {
        // While the manual is shown, the press only forwards a "manual" event to the tutorial and
        // sleep is not started.
        if (Tutorial.ManualShown)
        {
            Tutorial.FireEvent("manual");
            return;
        }
        if (ActiveEnvironmentDamage && ActiveEnvironmentDamage.BlocksSleep)
        {
            ShowToast(GetText("cant_sleep_here"), 2);
            return;
        }
        // Check if any available player for any reason can't regenerate.

        for (int index = 0; index < Players.Count; index++)
        {
            PlayerCharacter player = Players[index];
            // Unavailable and dead players are skipped, so only an available, living player with
            // zero or less satiation blocks sleep.
            if (player.PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available)
            {
                continue;
            }
            if (player.GetHealth() <= 0)
            {
                continue;
            }
            if (player.GetSatiation() <= 0)
            {
                ShowToast(GetText("cant_sleep_hungry"), 2);
                return;
            }
        }
        // Checked after the hunger test, so a hungry group gets the hunger message even when an
        // enemy is also near.
        if (IsEnemyNearby())
        {
            ShowToast(GetText("cant_sleep_enemy_nearby"), 2f);
            return;
        }
        // Every music player is marked to stop, not only the active player's, before the final
        // music round runs.
        for (int musicIndex = 0; musicIndex < MusicPlayers.Count; musicIndex++)
        {
            MusicPlayer musicPlayer = MusicPlayers[musicIndex];
            musicPlayer.PersistentData.WillStop = true;
        }
        // Apply music attack now, so it won't be skipped when this method was invoked from the last turn.

        HandleMusicRound();
        ManualFightMode = false;
        UpdateButtons();
        // Input, minimap and compass are turned off and the screen fades to black here;
        // ExecuteSleep turns them back on when it finishes.
        Sleeping = true;
        // Disable input.

        GroupControls.DisableUserInput = true;
        Minimap.gameObject.SetActive(false);
        Compass.gameObject.SetActive(false);
        SetTargetFade(Color.black, 1f);
        ShowToast(GetText("sleeping"), 2f);
        // Update UI.

        UpdateButtons(true);
        // Trigger sleep process.

        StartCoroutine(ExecuteSleep());
        // Update Tutorial.

        Tutorial.FireEvent("sleep");
    }

    /// <summary>
    ///     Returns True if enemy is within a reasonable distance
    /// </summary>
    /// <returns></returns>
    private bool IsEnemyNearby()
    {
        // An enemy counts only when it is not hidden, not friendly to the active player, and
        // passes CheckGameRange; it then needs a walkable route to at least one entry of Players,
        // which are not filtered by health or availability here.
        for (int index = 0; index < Enemies.Count; index++)
        {
            Enemy enemy = Enemies[index];
            if (enemy.PersistentData.Hidden)
            {
                continue;
            }
            if (enemy.IsFriendly(ActivePlayer))
            {
                continue;
            }
            if (!enemy.CheckGameRange())
            {
                continue;
            }
            for (int playerIndex = 0; playerIndex < Players.Count; playerIndex++)
            {
                PlayerCharacter player = Players[playerIndex];
                // The first enemy that can walk to any player ends the search with true.
                if (enemy.CanWalkToTheTarget(player, true))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    ///     Executes the gradual healing while sleeping. Gets interrupted by hunger, a fight or full regeneration.
    /// </summary>
    private IEnumerator ExecuteSleep()
    {
        bool sleepInterrupted = false;
        // Waiting one frame lets the buttons be refreshed again after Sleep's own UI updates.
        yield return new WaitForEndOfFrame();
        UpdateButtons(true);
        while (!sleepInterrupted)
        {
            // Each tick waits 0.33 seconds through RealtimeWaitForSeconds, then applies one
            // increment to each qualifying player and runs one round of level actions.
            yield return StartCoroutine(RealtimeWaitForSeconds(0.33f));
            // Complete sleep only when all living players are at maximum condition  

            bool allRegenerated = true;
            for (int playerIndex = 0; playerIndex < Players.Count; playerIndex++)
            {
                PlayerCharacter player = Players[playerIndex];
                if (!player)
                {
                    continue;
                }
                if (player.GetHealth() <= 0)
                {
                    continue;
                }
                if (player.PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available)
                {
                    continue;
                }
                // Hunger sets the stop flag but the player still receives this tick's increments,
                // and the loop ends only after this tick's round actions.
                if (player.GetSatiation() <= 0)
                {
                    sleepInterrupted = true;
                }
                // Each stat is clamped to the range from 0 to its maximum; with health 95, an
                // increment of 10 and a maximum of 100, health becomes 100.
                player.PersistentData.Health = Mathf.Max(0, Mathf.Min(player.GetHealth() + GroupControls.SleepHealthIncrement, player.GetMaxHealth()));
                player.PersistentData.Energy = Mathf.Max(0, Mathf.Min(player.GetEnergy() + GroupControls.SleepEnergyIncrement, player.GetMaxEnergy()));
                player.PersistentData.Satiation = Mathf.Max(0, Mathf.Min(player.GetSatiation() + GroupControls.SleepSatiationIncrement, player.GetMaxSatiation()));
                // Only health and energy decide full regeneration; satiation is left out of this
                // test.
                if (player.GetHealth() < player.GetMaxHealth() || player.GetEnergy() < player.GetMaxEnergy())
                {
                    allRegenerated = false;
                }
            }
            // Test for loop breakers

            if (FightMode || allRegenerated)
            {
                sleepInterrupted = true;
            }
            // Round actions run once per sleep tick, so the rest of the level keeps advancing
            // while the group sleeps.
            DoRoundActions();
        }
        // Undoes what Sleep switched off: input, minimap and compass come back and the fade is
        // cleared.
        Sleeping = false;
        // Enable input.  

        GroupControls.DisableUserInput = false;
        Minimap.gameObject.SetActive(true);
        Compass.gameObject.SetActive(true);
        SetTargetFade(Color.black, 0f);
        UpdateButtons(true);
    }

    /// <summary>
    ///     Executes the spell of the original character again and finishes the turn.
    /// </summary>
    public void KeepPlaying(bool finishTurn)
    {
        // Uses the active player and forwards finishTurn unchanged to the overload below.
        KeepPlaying(ActivePlayer, finishTurn);
    }

    /// <summary>
    /// Replays the character's stored music attack at its stored level when it can still be used,
    /// and otherwise stops that character's music; without a music player nothing happens.
    /// </summary>
    public void KeepPlaying(PlayerCharacter player, bool finishTurn)
    {
        if (Tutorial.ManualShown)
        {
            Tutorial.FireEvent("manual");
            return;
        }
        MusicPlayer targetMusicPlayer = GetMusicPlayerOfCharacter(player);
        if (targetMusicPlayer)
        {
            // Replay last chosen spell one more time.

            if (targetMusicPlayer.Attack && targetMusicPlayer.Attack.CanUse(player, targetMusicPlayer.PersistentData.Level))
            {
                // ChosenLevel is set before UseBy so the stored level is the chosen one when the
                // attack runs.
                ChosenLevel = targetMusicPlayer.PersistentData.Level;
                targetMusicPlayer.Attack.UseBy(player);
                if (finishTurn)
                {
                    // The turn ends with a zero delay only when the caller asks for it.
                    FinishTurn(0f);
                }
            }
            else
            {
                // An attack that is missing or can no longer be used at its stored level stops the
                // music instead.
                StopMusicOfCharacter(player);
            }
            UpdateButtons();
        }
    }

    /// <summary>
    ///     Returns if the position lies in a dry spot of any music attack.
    /// </summary>
    public bool IsInDrySpot(Vector3 position)
    {
        // Despite its name, the flag is set when any music attack reports the position inside its
        // dry spot, so the method returns true on the first such attack and false when none does
        // or the list is empty.
        bool isWet = false;
        List<MusicAttack> targetList = GetAllMusicAttacks();
        foreach (MusicAttack musicAttack in targetList)
        {
            if (musicAttack.IsInDrySpot(position))
            {
                isWet = true;
                break;
            }
        }
        return isWet;
    }

    /// <summary>
    ///     Returns the adjusted floor to be used from GUI.
    /// </summary>
    public int GetAdjustedFloor(string levelName, int rawFloor)
    {
        // The available floors are sorted so the lowest one becomes the baseline the raw floor is
        // counted from.
        List<int> floors = GetAvailableFloors(levelName);
        floors.Sort();
        int baseLine = -1;
        if (floors.Count > 0)
        {
            baseLine = floors[0];
        }
        // With floors 3, 4 and 5 and raw floor 4, the result is 4 - 3 + 1 = 2; with one floor or
        // none the result is -1.
        return floors.Count > 1 ? rawFloor - baseLine + 1 : -1;
    }

    /// <summary>
    ///     Saves the screenshot to file.
    /// </summary>
    public IEnumerator SaveScreenshot(string filePath, bool allCameras, int quality)
    {
        // Uses the current screen size as the target size.
        yield return SaveScreenshot(filePath, allCameras, quality, new Vector2(Screen.width, Screen.height));
    }

    public IEnumerator SaveScreenshot(string filePath, bool allCameras, int quality, Vector2 targetSize)
    {
        // Render Current Screen At Original Resolution And Save It 

        yield return new WaitForEndOfFrame();
        int targetWidth = Mathf.RoundToInt(targetSize.x);
        int targetHeight = Mathf.RoundToInt(targetSize.y);
        // The render texture is created only when none exists, at the size requested by that call.
        if (!_renderTexture)
        {
            _renderTexture = new RenderTexture(targetWidth, targetHeight, 24);
        }
        // The readback texture is replaced only when it is missing or its size differs from the
        // requested one; the old one is destroyed first.
        if (!_fullScreenshot || _fullScreenshot.width != targetWidth || _fullScreenshot.height != targetHeight)
        {
            if (_fullScreenshot)
            {
                Destroy(_fullScreenshot);
            }
            _fullScreenshot = new Texture2D(targetWidth, targetHeight, TextureFormat.RGB24, false);
        }
        GC.Collect();
        try
        {
            if (allCameras)
            {
                // Every camera renders in turn into the same render texture and has its target
                // cleared afterwards, so it draws to the screen again.
                for (int i = 0; i < Camera.allCameras.Length; i++)
                {
                    Camera cam = Camera.allCameras[i];
                    cam.targetTexture = _renderTexture;
                    cam.Render();
                    cam.targetTexture = null;
                }
            }
            else
            {
                GroupControls.PerspectiveCamera.targetTexture = _renderTexture;
                GroupControls.PerspectiveCamera.Render();
                GroupControls.PerspectiveCamera.targetTexture = null;
            }
            GC.Collect();
            // ReadPixels copies from the active render texture, so it is made active for the copy
            // and reset afterwards.
            RenderTexture.active = _renderTexture;
            _fullScreenshot.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0, false);
            RenderTexture.active = null;
            // The render texture is destroyed after each successful capture, so a later call
            // creates a new one at the size it asks for.
            Destroy(_renderTexture);
        }
        catch (Exception ex)
        {
            // Errors are only logged; execution continues to the encoding step with whatever the
            // screenshot texture holds.
            Debug.Log(ex.ToString());
        }
        GC.Collect();
        yield return new WaitForEndOfFrame();
        try
        {
            // The pixels are encoded as JPEG at the given quality, and any existing file at the
            // path is deleted before the new bytes are written.
            byte[] bytes = _fullScreenshot.EncodeToJPG(quality);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            File.WriteAllBytes(filePath, bytes);
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
    }

    /// <summary>
    ///     Closes all overlays.
    /// </summary>
    public void CloseAll()
    {
        // Pressing close on the main menu with no overlay and no active configurator quits the
        // application instead of closing anything.
        if (!OverlayShown && MainMenuCanvas && MainMenuCanvas.gameObject.activeSelf)
        {
            if (!ConfiguratorCanvas || !ConfiguratorCanvas.gameObject.activeSelf)
            {
                Application.Quit();
                return;
            }
        }
        // The tutorial events depend on earlier events: the follow-up events fire only when
        // "learn_spell" or "show_talents" already appears in FiredTutorialEvents.
        if (InventoryShown)
        {
            if (Tutorial)
            {
                if (FiredTutorialEvents.Contains("learn_spell"))
                {
                    Tutorial.FireEvent("hide_inventory_or_dialogue_after_spell");
                }
                if (FiredTutorialEvents.Contains("show_talents"))
                {
                    Tutorial.FireEvent("hide_inventory_after_show_talents");
                }
                Tutorial.FireEvent("hide_inventory");
            }
            HideInventory();
        }
        // Dialogue closing fires its own follow-up tutorial events in the same way, keyed on
        // "learn_spell" and "add_character".
        if (DialogueShown)
        {
            if (Tutorial)
            {
                if (FiredTutorialEvents.Contains("learn_spell"))
                {
                    Tutorial.FireEvent("hide_inventory_or_dialogue_after_spell");
                }
                if (FiredTutorialEvents.Contains("add_character"))
                {
                    Tutorial.FireEvent("hide_dialogue_after_add_character");
                }
            }
            HideDialogue();
        }
        if (MapShown)
        {
            HideMap();
        }
        if (SettingsShown)
        {
            HideSettings();
            // Update Tutorial.

            if (Tutorial)
            {
                Tutorial.UpdateMessage();
            }
        }
        if (SaveLoadShown)
        {
            HideSaveLoad();
        }
        if (CreditsShown)
        {
            HideCredits();
        }
        if (PurchaseShown)
        {
            HidePurchase();
        }
        // Closing the library with a configurator present shows the configurator again and
        // returns, skipping the configurator Back step and the final tutorial update.
        if (LibraryShown)
        {
            HideLibrary();
            if (ConfiguratorCanvas)
            {
                ConfiguratorCanvas.gameObject.SetActive(true);
                return;
            }
        }
        // When a configurator exists, it steps back one screen on each close.
        if (ConfiguratorCanvas)
        {
            ConfiguratorCanvas.Back();
            UpdateButtons();
        }
        // Update Tutorial.


        if (Tutorial)
        {
            Tutorial.UpdateMessage();
        }
    }

    /// <summary>
    ///     Fast Forwards the animations.
    /// </summary>
    public void FastForward(bool changeAuto)
    {
        // A speed factor of 2; changeAuto decides whether it also becomes the saved speed.
        SetTargetSpeed(2, changeAuto);
    }

    /// <summary>
    ///     Changes the animations back to normal.
    /// </summary>
    public void StandardSpeed(bool changeAuto)
    {
        // A speed factor of 1; changeAuto decides whether it also becomes the saved speed.
        SetTargetSpeed(1, changeAuto);
    }

    /// <summary>
    ///     Sets the target fast forward speed.
    /// </summary>
    public void SetTargetSpeed(float targetSpeed, bool changeSaved)
    {
        // Don't accept user choice if locked

        if (_speedLocked)
        {
            // While bullet time holds the lock, every request, including ones from code, is
            // ignored.
            return;
        }
        TargetSpeed = targetSpeed;
        // Cleared on every accepted change.
        _speedOk = false;
        if (changeSaved)
        {
            // Only saved when asked, so temporary speeds such as bullet time leave the saved speed
            // untouched.
            _savedSpeed = targetSpeed;
        }
        UpdateButtons();
        if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf)
        {
            ButtonHighlight.Default();
        }
    }

    /// <summary>
    ///     Starts Bullet Time.
    /// </summary>
    public IEnumerator BulletTime(float duration)
    {
        // Bullet time does not start while an overlay is shown.
        if (OverlayShown)
        {
            yield break;
        }
        // The slow speed is set before the lock is taken, because SetTargetSpeed ignores every
        // request once _speedLocked is true.
        SetTargetSpeed(0.05f, false);
        _speedLocked = true;
        // Waited in real time through RealtimeWaitForSeconds.
        yield return StartCoroutine(RealtimeWaitForSeconds(duration));
        _speedLocked = false;
        // Respect previous fight speed

        SetTargetSpeed(GetCurrentFighter() is Enemy ? _savedSpeed : 1f, false);
    }

    /// <summary>
    ///     Shows Fight Start after an option delay and for a limited amouth of time.
    /// </summary>
    public IEnumerator ShowFightStartLater(float delay, float duration)
    {
        // Waits in real time, then shows the fight start flash message for the given duration.
        yield return StartCoroutine(RealtimeWaitForSeconds(delay));
        ShowFlashMessage(GetText("fight_start"), duration, FlashMessageMode.FightStart);
    }

    /// <summary>
    ///     Returns all living players.
    /// </summary>
    public List<PlayerCharacter> GetLivingPlayers()
    {
        List<PlayerCharacter> alivePlayers = new List<PlayerCharacter>();
        for (int i = 0; i < Players.Count; i++)
        {
            PlayerCharacter player = Players[i];
            // Living means present, health above 0 and availability Available;
            // GetLivingPlayersCount uses the same test.
            if (player && player.GetHealth() > 0 && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available)
            {
                alivePlayers.Add(player);
            }
        }
        return alivePlayers;
    }

    /// <summary>
    ///     Returns Alive Player Count
    /// </summary>
    public long GetLivingPlayersCount()
    {
        // Counted in an int and returned as long.
        int nAlive = 0;
        for (int i = 0; i < Players.Count; i++)
        {
            PlayerCharacter player = Players[i];
            if (player && player.GetHealth() > 0 && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available)
            {
                nAlive++;
            }
        }
        return nAlive;
    }

    /// <summary>
    ///     Returns Available Player Count
    /// </summary>
    public long GetAvailablePlayersCount()
    {
        int nAvailable = 0;
        for (int i = 0; i < Players.Count; i++)
        {
            PlayerCharacter player = Players[i];
            // Availability alone decides here, so dead players that are still Available are
            // counted.
            if (player && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available)
            {
                nAvailable++;
            }
        }
        return nAvailable;
    }

    /// <summary>
    ///     Activates the first main variant of the player character, if not dead.
    /// </summary>
    public void ActivatePrimaryPlayer()
    {
        for (int i = 0; i < Players.Count; i++)
        {
            PlayerCharacter player = Players[i];
            // First pass takes the first living, available player whose prefab path contains
            // "male_player" anywhere as a substring.
            if (player && player.GetHealth() > 0 && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available &&
                player.PersistentData.PrefabPath.Contains("male_player"))
            {
                ActivatePlayer(player);
                return;
            }
        }
        // Fallback pass takes the first living, available player of any prefab; with none, no
        // player is activated.
        for (int i = 0; i < Players.Count; i++)
        {
            PlayerCharacter player = Players[i];
            if (player && player.GetHealth() > 0 && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available)
            {
                ActivatePlayer(player);
                return;
            }
        }
    }

    /// <summary>
    ///     Switches watercourse of this group and stores it's direction.
    /// </summary>
    public void SwitchWatercourse(int groupNumber, bool shouldBeReversed)
    {
        // Every switcher of the group is switched, then the group's direction is recorded in
        // ReversedWatercourses.
        for (int i = 0; i < WatercourseSwitchers.Count; i++)
        {
            WatercourseSwitcher switcher = WatercourseSwitchers[i];
            if (switcher && switcher.Group == groupNumber)
            {
                switcher.Switch(shouldBeReversed);
            }
        }
        if (shouldBeReversed)
        {
            ReversedWatercourses.Add(groupNumber);
        }
        else
        {
            ReversedWatercourses.Remove(groupNumber);
        }
    }

    /// <summary>
    ///     Returns the current blood level in the specified group; 0-Blooded-Infinite.
    /// </summary>
    public int GetBloodChannelLevel(int groupNumber)
    {
        int result;
        // A group with no stored level reads as 0.
        bool success = BloodChannelLevels.TryGetValue(groupNumber, out result);
        if (!success)
        {
            return 0;
        }
        return result;
    }

    /// <summary>
    ///     Adjusts the current blood level.
    /// </summary>
    public void IncreaseBloodLevel(int groupNumber, int increment, bool animate)
    {
        int targetLevel;
        bool success = BloodChannelLevels.TryGetValue(groupNumber, out targetLevel);
        if (!success)
        {
            // A missing group starts from 0, and a result below 0 is raised to 0; level 2 with
            // increment -5 gives -3, stored as 0.
            targetLevel = 0;
        }
        targetLevel += increment;
        if (targetLevel < 0)
        {
            targetLevel = 0;
        }
        SetBloodLevel(groupNumber, targetLevel, animate);
    }

    /// <summary>
    ///     Sets specific blood level in this group.
    /// </summary>
    public void SetBloodLevel(int groupNumber, int targetLevel, bool animate)
    {
        int oldLevel;
        bool success = BloodChannelLevels.TryGetValue(groupNumber, out oldLevel);
        // The old entry is removed first because Dictionary.Add throws when the key already
        // exists.
        if (success)
        {
            BloodChannelLevels.Remove(groupNumber);
        }
        BloodChannelLevels.Add(groupNumber, targetLevel);
        // Update Doors.

        SwitchProjectedDoor(groupNumber, targetLevel > 0, animate);
        // Blood Lake Level Operation.

        for (int i = 0; i < TempleBloods.Count; i++)
        {
            TempleBlood temple = TempleBloods[i];
            if (temple.Group == groupNumber)
            {
                temple.Switch(targetLevel > 0);
                // Don't animate if not needed.

                if (!animate)
                {
                    // Without animation, Skip is called right after Switch on each temple of the
                    // group.
                    temple.Skip();
                }
            }
        }
    }

    /// <summary>
    ///     Returns the required sacrifice amount for this group, counting the Blood Spikes.
    /// </summary>
    public int GetRequiredSacrifice(int groupNumber)
    {
        // The first projected door of the group decides the requirement; a group without one needs
        // 1.
        for (int i = 0; i < ProjectedDoors.Count; i++)
        {
            ProjectedDoor projected = ProjectedDoors[i];
            if (projected.Group == groupNumber)
            {
                return projected.MinSacrifice;
            }
        }
        return 1;
    }

    /// <summary>
    ///     Returns the current sacrifice amount for this group, counting the Blood Spikes.
    /// </summary>
    public int GetCurrentSacrifice(int groupNumber)
    {
        // Available sacrifice.

        int currentSacrifice = 0;
        for (int index = 0; index < Spikes.Count; index++)
        {
            BloodSpikes item = Spikes[index];
            // Counts the group's spikes that are weighted, one per spike.
            if (item.Group == groupNumber && item.Weighted)
            {
                currentSacrifice++;
            }
        }
        return currentSacrifice;
    }

    /// <summary>
    ///     Materializes or dissolves a projected gap.
    /// </summary>
    public void SwitchProjectedDoor(int groupNumber, bool materialize, bool animate)
    {
        for (int i = 0; i < ProjectedDoors.Count; i++)
        {
            ProjectedDoor projectedEntry = ProjectedDoors[i];
            if (projectedEntry.Group == groupNumber)
            {
                // A door materializes only when asked and its PersistentExtras.Projected is set;
                // otherwise it is switched off.
                projectedEntry.Switch(materialize && projectedEntry.PersistentExtras.Projected, animate);
            }
        }
    }

    /// <summary>
    ///     Returns if all blocks between are free from walking and throwing restrictions.
    /// </summary>
    public bool CanThrowBetween(int floorNumber, int smallerX, int smallerZ, int biggerX, int biggerZ)
    {
        // Checks every block of the inclusive rectangle on one floor; the bounds must be ordered,
        // since a smaller value above the bigger one skips the loop and returns true.
        for (int j = smallerX; j <= biggerX; j++)
        {
            for (int k = smallerZ; k <= biggerZ; k++)
            {
                BuildingBlock block = GetBlockByAnchor(floorNumber, j, k);
                // A missing block anywhere in the rectangle fails the throw.
                if (!block)
                {
                    return false;
                }
                if (block.GetObstruction(new BuildingBlock.ObstructionRequest {WalkingObstructions = true, ThrowingObstructions = true}))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    ///     Returns True When Any Blood Channel Is Full
    /// </summary>
    public bool IsGemstonePoolFull()
    {
        bool isFull = false;
        for (int i = 0; i < CageGroups.Count; i++)
        {
            int CageGroup = CageGroups[i];
            // True when any cage group's blood level is above 0; once set, later groups are
            // skipped without a lookup.
            if (!isFull) isFull = GetBloodChannelLevel(CageGroup) > 0;
        }
        return isFull;
    }

    /// <summary>
    ///     Checks the gemstone cages of this group and updates its blood level.
    /// </summary>
    public bool CheckGemstoneCages(int groupNumber, bool animate = false)
    {
        // Blood Pool.

        bool removed = false;
        // The group counts as removed when any cage in it is open or moved.
        foreach (GemstoneCage cage in GemstoneCages)
        {
            if (cage.Group == groupNumber && cage.IsOpenOrMoved)
            {
                removed = true;
                break;
            }
        }
        // A removed cage fills the channel to int.MaxValue; otherwise it is emptied to 0.
        SetBloodLevel(groupNumber, removed ? int.MaxValue : 0, animate);
        // The boss's crystal dialogue starts once, guarded by CrystalsRemoved, only outside
        // loading, with an active player, and when no cage of the group is open or moved.
        if (ActivePlayer && !GlobalData.Instance.IsLoading && !removed && Morighael && Morighael.Dialogue && !Morighael.PersistentBossExtras.CrystalsRemoved)
        {
            Morighael.PersistentBossExtras.CrystalsRemoved = true;
            Morighael.Dialogue.StartFromAnchor(Morighael.CrystalsAnchor);
        }
        return removed;
    }

    /// <summary>
    ///     Activates all enemy points with this trigger key.
    /// </summary>
    public void TriggerEnemyPoints(string triggerKey)
    {
        for (int i = 0; i < EnemyPoints.Count; i++)
        {
            EnemyPoint enemyPoint = EnemyPoints[i];
            // Null enemy points are skipped; every point with an equal trigger key is triggered.
            if (enemyPoint && enemyPoint.TriggerKey == triggerKey)
            {
                enemyPoint.Trigger();
            }
        }
    }

    /// <summary>
    ///     Returns all props of projects in the scene with this name.
    /// </summary>
    /// <param name="targetName"></param>
    /// <returns></returns>
    public List<EnvironmentItem> FindEnvironmentItemsWithName(string targetName)
    {
        List<EnvironmentItem> onMatch = new List<EnvironmentItem>();
        for (int i = 0; i < EnvironmentItems.Count; i++)
        {
            EnvironmentItem item = EnvironmentItems[i];
            // Matches the game object name exactly; returns an empty list when nothing matches.
            if (item && item.name == targetName)
            {
                onMatch.Add(item);
            }
        }
        return onMatch;
    }

    public void FlameProjectileIfPossible(Projectile projectile)
    {
        if (!projectile)
        {
            return;
        }
        // Buffs are looked up at the active player's position, not at the projectile's.
        List<Buff> localBuffs = GetLocalBuffs(ActivePlayer.GetRealPosition());
        for (int i = 0; i < localBuffs.Count; i++)
        {
            Buff localBuff = localBuffs[i];
            FlamingWeaponBuff flamingWeaponBuff = localBuff as FlamingWeaponBuff;
            // Only the first flaming weapon buff found is applied, and the loop stops after it.
            if (flamingWeaponBuff)
            {
                Renderer[] targetRenderers = projectile.GetComponentsInChildren<Renderer>();
                if (targetRenderers != null)
                {
                    UVTextureAnimator animator = projectile.gameObject.AddComponent<UVTextureAnimator>();
                    for (int j = 0; j < targetRenderers.Length; j++)
                    {
                        Renderer targetRenderer = targetRenderers[j];
                        // The buff's effect material goes onto every renderer in the projectile.
                        AddMaterial(targetRenderer, flamingWeaponBuff.FxMaterial);
                    }
                    // The animator drives the last material of the first renderer, using a 16 by 8
                    // grid at 40 frames per second.
                    animator.AnimatedMaterialsNotInstance = new[] {targetRenderers[0].materials[targetRenderers[0].materials.Length - 1]};
                    animator.Columns = 16;
                    animator.Rows = 8;
                    animator.Fps = 40f;
                    animator.OffsetMat = 127;
                    animator.InitDefaultVariables();
                }
                if (flamingWeaponBuff.FxPrefab)
                {
                    ParticleSystemStopAndDestroy ps =
                        Instantiate(flamingWeaponBuff.FxPrefab, projectile.transform.position, projectile.transform.rotation) as ParticleSystemStopAndDestroy;
                    if (ps)
                    {
                        for (int k = 0; k < ps.CustomParticleSystems.Count; k++)
                        {
                            CustomMeshEmitter emitter = ps.CustomParticleSystems[k];
                            if (emitter)
                            {
                                // Each emitter takes its emission shape from the first MeshFilter
                                // under the projectile.
                                emitter.EmissionShapes = new[] {projectile.GetComponentInChildren<MeshFilter>().mesh};
                            }
                        }
                        // Parenting to the projectile keeps the effect moving with it.
                        ps.transform.SetParent(projectile.transform);
                        ps.StartEmissions();
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    ///     Discovers, locates and learns all spells and maneuvers.
    /// </summary>
    public void LearnAllSpells()
    {
        // Each name from eleven maneuver and spell name arrays goes into the discovered, located
        // and learned collections.
        for (int i = 0; i < SpellsController.BladeManeuverNames.Length; i++)
        {
            string key = SpellsController.BladeManeuverNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.BluntManeuverNames.Length; i++)
        {
            string key = SpellsController.BluntManeuverNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.BowsManeuverNames.Length; i++)
        {
            string key = SpellsController.BowsManeuverNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.PikesManeuverNames.Length; i++)
        {
            string key = SpellsController.PikesManeuverNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.ShieldsManeuverNames.Length; i++)
        {
            string key = SpellsController.ShieldsManeuverNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.FireSpellNames.Length; i++)
        {
            string key = SpellsController.FireSpellNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.WaterSpellNames.Length; i++)
        {
            string key = SpellsController.WaterSpellNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.EarthSpellNames.Length; i++)
        {
            string key = SpellsController.EarthSpellNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.AirSpellNames.Length; i++)
        {
            string key = SpellsController.AirSpellNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.MindSpellNames.Length; i++)
        {
            string key = SpellsController.MindSpellNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
        for (int i = 0; i < SpellsController.MusicSpellNames.Length; i++)
        {
            string key = SpellsController.MusicSpellNames[i];
            DiscoveredSpells.Add(key);
            LocatedSpells.Add(key);
            LearnedSpells.Add(key);
        }
    }

    /// <summary>
    ///     Upgrades the specified player.
    /// </summary>
    public void UpgradePlayer(PlayerCharacter player)
    {
        // Level becomes 50 and the four main stats take the value of GridSizeZ.
        player.PersistentData.Level = 50;
        player.PersistentData.Strength = GridSizeZ;
        player.PersistentData.Magic = GridSizeZ;
        player.PersistentData.Charisma = GridSizeZ;
        player.PersistentData.Speed = GridSizeZ;
        // Read after the stats are written, so any maximum derived from them uses the new values.
        player.PersistentData.Health = player.GetMaxHealth();
        player.PersistentData.Energy = player.GetMaxEnergy();
        player.PersistentData.Satiation = player.GetMaxSatiation();
    }

    /// <summary>
    ///     Returns if all blocks between from and to our clear of this type of obstruction.
    /// </summary>
    public bool IsPathClear(BuildingBlock from, BuildingBlock to, BuildingBlock.ObstructionRequest requestTemplate)
    {
        // A missing end block fails the path.
        if (!from || !to)
        {
            return false;
        }
        int smallerX = Math.Min(from.GridX, to.GridX);
        int smallerZ = Math.Min(from.GridZ, to.GridZ);
        int biggerX = Math.Max(from.GridX, to.GridX);
        int biggerZ = Math.Max(from.GridZ, to.GridZ);
        // Only straight paths along one axis are checked; a diagonal pair returns false.
        if (smallerX != biggerX && smallerZ != biggerZ)
        {
            return false;
        }
        // Sort all blocks in this path.

        List<BuildingBlock> blocksInAPath = new List<BuildingBlock>();
        for (int posX = smallerX; posX <= biggerX; posX++)
        {
            for (int posZ = smallerZ; posZ <= biggerZ; posZ++)
            {
                // Blocks are looked up on the start block's floor, and any gap in the line fails
                // the path.
                BuildingBlock targetBlock = GetBlockByAnchor(from.FloorNumber, posX, posZ);
                if (!targetBlock)
                {
                    return false;
                }
                // The same block can come back for several anchors; it is kept once so no block is
                // compared with itself.
                if (blocksInAPath.Contains(targetBlock))
                {
                    continue;
                }
                blocksInAPath.Add(targetBlock);
            }
        }
        // Check every two adjacent blocks for obstructions.

        if (blocksInAPath.Count < 2)
        {
            return false;
        }
        // From (2,5) to (4,5) the blocks at x 2, 3 and 4 are checked in the pairs 2-3 and 3-4,
        // each with a fresh request copied from the template.
        for (int i = 1; i < blocksInAPath.Count; i++)
        {
            BuildingBlock previous = blocksInAPath[i - 1];
            BuildingBlock next = blocksInAPath[i];
            if (previous.GetObstructionFrom(next, new BuildingBlock.ObstructionRequest(requestTemplate)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A finished minigame with a Siege component clicks its final dialogue item in
    /// system-exit-only mode.
    /// </summary>
    public void OnMinigameCompleted(GameObject controller)
    {
        if (!controller)
        {
            return;
        }
        Siege siege = controller.GetComponent<Siege>();
        if (siege && siege.FinalDialogueInstance)
        {
            siege.FinalDialogueInstance.SystemExitOnly = true;
            siege.FinalDialogueInstance.OnItemClicked();
        }
    }

    public string GetPlayerNameByPrefabPath(string prefabPath)
    {
        // An empty, null or "player" path gives the player's name, or the default name text when
        // that name is empty; any other path is looked up as a text key.
        if (string.IsNullOrEmpty(prefabPath) || prefabPath == "player")
        {
            if (string.IsNullOrEmpty(PlayerName))
            {
                return GetText("player_name_default");
            }
            return PlayerName;
        }
        return GetText(prefabPath);
    }

    /// <summary>
    ///     Starts the specified minigame.
    /// </summary>
    public void StartMinigame(Minigame minigame)
    {
        // Only the village siege is handled, and only when its object exists; other values do
        // nothing.
        switch (minigame)
        {
            case Minigame.VillageSiege:
                if (VillageSiege)
                {
                    VillageSiege.StartSiege();
                }
                break;
        }
    }

    /// <summary>
    /// X is tested before Z and both are rounded, so a move of (0.6, 0, 3) gives East and a move of
    /// (0.4, 0, 0.3) gives Middle.
    /// </summary>
    public AnchoredItem.CompassDirection MovementToDirection(Vector3 origin, Vector3 targetPosition)
    {
        Vector3 movement = targetPosition - origin;
        if (Mathf.RoundToInt(movement.x) > 0)
        {
            return AnchoredItem.CompassDirection.East;
        }
        if (Mathf.RoundToInt(movement.x) < 0)
        {
            return AnchoredItem.CompassDirection.West;
        }
        if (Mathf.RoundToInt(movement.z) > 0)
        {
            return AnchoredItem.CompassDirection.North;
        }
        if (Mathf.RoundToInt(movement.z) < 0)
        {
            return AnchoredItem.CompassDirection.South;
        }
        return AnchoredItem.CompassDirection.Middle;
    }

    /// <summary>
    ///     Returns the position of projectiles.
    /// </summary>
    public Vector3 GetProjectileSourcePosition()
    {
        // Half a unit above the group controls' position.
        return GroupControls.transform.position + Vector3.up * 0.5f;
    }

    /// <summary>
    ///     Returns the rotation used for projectiles.
    /// </summary>
    public Quaternion GetProjectileSourceRotation(Vector3 targetPosition)
    {
        return GetProjectileSourceRotation(GetProjectileSourcePosition(), targetPosition);
    }

    /// <summary>
    ///     Returns the rotation for the specified position.
    /// </summary>
    public Quaternion GetProjectileSourceRotation(Vector3 sourcePosition, Vector3 targetPosition)
    {
        // LookRotation is given the vector from the target to the source.
        return Quaternion.LookRotation(sourcePosition - targetPosition);
    }

    /// <summary>
    ///     Returns the name of the currently playing clip. Default is null
    /// </summary>
    public string GetCurrentPlayingAnimationClipName(Animation targetAnimation)
    {
        // This fixes a rare possibility that Prefab has Destroyed too early.

        if (targetAnimation == null)
        {
            return null;
        }
        // Errors while iterating the animation's states are swallowed and lead to the empty-string
        // result.
        try
        {
            foreach (AnimationState st in targetAnimation)
            {
                if (targetAnimation.IsPlaying(st.name))
                {
                    return st.name;
                }
            }
        }
        catch
        {
        }
        // Return a non-null string if none of the clips are playing.

        return String.Empty;
    }

    /// <summary>
    ///     Behaviour when the player dies.
    /// </summary>
    public void GameOver()
    {
        // No game-over screen is shown while a configurator exists or while loading.
        if (ConfiguratorCanvas || GlobalData.Instance.IsLoading)
        {
            return;
        }
        // The flash message is shown with a duration of -1.
        ShowFlashMessage(GetText("game_over"), -1f, FlashMessageMode.GameOver);
        if (Minimap)
        {
            Minimap.gameObject.SetActive(false);
        }
        if (Compass)
        {
            Compass.gameObject.SetActive(false);
        }
        if (MoneyBox)
        {
            MoneyBox.gameObject.SetActive(false);
        }
        if (HudContainer)
        {
            HudContainer.gameObject.SetActive(false);
        }
        if (ControlArrows)
        {
            ControlArrows.gameObject.SetActive(false);
        }
        SetTargetFade(Color.black, 1f);
        // Every enemy's game range is checked again, passing false.
        foreach (Enemy enemy in Enemies)
        {
            enemy.CheckGameRange(false);
        }
    }
}
