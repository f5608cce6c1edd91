/*
 * Utility methods for the level controller. They restore the HUD after a game over, decide when
 * saving or leaving is blocked, and build floor names. They switch lights per floor and play a
 * cutscene video with localized voiceover and subtitles. They also handle memory release, settings
 * persistence, cycling characters and menu buttons, volume conversion and music syncing.
 * PlayVideoAndTransfer and HideVideo share the scheduled-transfer fields: the first sets them
 * before the video starts, and the second reads them when the video ends or is skipped.
 * HandleMovieFrame advances a subtitle index that PlayVideoAndTransfer resets.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

using Newtonsoft.Json;
using SubtitlesParser.Classes;
using SubtitlesParser.Classes.Parsers;

public partial class LevelData : MonoBehaviour {
    /// <summary>
    /// Brings the HUD pieces back and has every enemy re-run CheckGameRange(false). Nothing is done
    /// while ConfiguratorCanvas is present.
    /// </summary>
    public void RevertGameOver() {

        // Editor
        if (ConfiguratorCanvas) {
            return;
        }

        CheckDependencies();

        // The flash message is hidden first and its smooth transition is then skipped, so it does
        // not keep animating over the restored HUD.
        HideFlashMessage();
        FlashMessageSmoothTools.Skip();

        if (Minimap) {
            Minimap.gameObject.SetActive(true);
        }
        if (Compass) {
            Compass.gameObject.SetActive(true);
        }
        if (MoneyBox) {
            MoneyBox.gameObject.SetActive(true);
        }
        if (HudContainer) {
            HudContainer.gameObject.SetActive(true);
        }

        for (int i = 0; i < Enemies.Count; ++i) {
            Enemy enemy = Enemies[i];
            enemy.CheckGameRange(false);
        }
    }

    /// <summary>
    /// Returns true as soon as any blocking condition holds and false only when none do. The order
    /// only decides which check short-circuits first.
    /// </summary>
    public bool ShouldBlockSave() {
        if (ConfiguratorCanvas) {
            return true;
        }
        if (PurchaseShown) {
            return true;
        }
        if (BossDefeated || (Morighael && Morighael.GetHealth() <= 0)) {
            return true;
        }
        // Fight mode blocks saving unless it was entered manually. Saving is also blocked while
        // loading or when no player is alive.
        if ((FightMode && !ManualFightMode) || GlobalData.Instance.IsLoading || GetLivingPlayersCount() <= 0) {
            return true;
        }
        if (FindFightingEnemy(true)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Looks up the music attack at the player's position and returns it unchanged when its
    /// DisplayName matches. Otherwise it clears the old one and reuses an active attack with the
    /// wanted name, or instantiates a new one from SpellsController.
    /// </summary>
    public MusicAttack ClearOldMusicOrReturnCurrent(PlayerCharacter player, string displayName) {
        MusicAttack music = GetLocalMusicAttack(player.GetRealPosition());
        if (!music || music.DisplayName != displayName) {
            if (music) {
                bool shouldKeep = false;
                List<MusicPlayer> players = music.GetAllMusicPlayers();
                for (int i = 0; i < players.Count; ++i) {
                    MusicPlayer musicPlayer = players[i];
                    // Only the old attack's players that cover the player's position are
                    // destroyed. One out of range is enough to keep the attack component alive.
                    if (musicPlayer.IsInRange(player.GetRealPosition())) {
                        DestroyImmediate(musicPlayer.gameObject);
                    }
                    else {
                        shouldKeep = true;
                    }
                }

                if (!shouldKeep) {
                    DestroyImmediate(music);
                }

                // Cleared so the name search below always runs after an old attack was handled.
                music = null;
            }

            List<MusicAttack> attacks = GetAllActiveMusicAttacks();
            for (int i = 0; i < attacks.Count; ++i) {
                MusicAttack attack = attacks[i];
                if (attack && attack.DisplayName == displayName) {
                    music = attack;
                    break;
                }
            }

            if (!music) {
                music = Instantiate(SpellsController.GetAttackByName(displayName) as MusicAttack);
            }
        }

        return music;
    }

    /// <summary>
    /// The raw floor number selects a special floor key, while the adjusted number is what gets
    /// displayed. With no special key and an adjusted floor of 3, the result is the level name, the
    /// separator, then map_floor_template formatted with 3. With 0 or less, only the level name is
    /// returned.
    /// </summary>
    public string GetFloorName(string currentLevelName, int rawFloorNumber, int adjustedFloorNumber, string separator) {
        string specialFloorKey = SheetValuesInterpreter.GetSpecialFloorNameKey(currentLevelName, rawFloorNumber);
        if (!string.IsNullOrEmpty(specialFloorKey)) {
            return GetText("level_name_" + currentLevelName.ToLower()) + separator + GetText(specialFloorKey);
        }
        else if (adjustedFloorNumber > 0) {
            return GetText("level_name_" + currentLevelName.ToLower()) + separator + string.Format(GetText("map_floor_template"), adjustedFloorNumber);

        }
        else {
            return GetText("level_name_" + currentLevelName.ToLower());
        }
    }

    /// <summary>
    /// A light stays on only when targetSwitch is true and it sits on targetFloor or is
    /// directional. With floor 2, a floor-1 point light goes off, a floor-2 one stays on and a
    /// directional one stays on. Inventory lights get the opposite state.
    /// </summary>
    public void SwitchLights(bool targetSwitch, int targetFloor) {
        for (int i = 0; i < SceneLights.Count; ++i) {
            SceneLight sceneLight = SceneLights[i];
            // Disabled SceneLight components are skipped entirely, so their Light is left in
            // whatever state it had.
            if (!sceneLight.enabled) {
                continue;
            }

            // On mobile, non-directional lights lose shadows on every call. The setting is never
            // restored here.
            if (IsMobile() && sceneLight.Light.type != LightType.Directional) {
                sceneLight.Light.shadows = LightShadows.None;
            }

            sceneLight.Light.enabled = targetSwitch && (sceneLight.Floor == targetFloor || sceneLight.Light.type == LightType.Directional);
        }

        if (Inventory && Inventory.InventoryLights != null) {
            for (int i = 0; i < Inventory.InventoryLights.Length; ++i) {
                Light light = Inventory.InventoryLights[i];
                light.enabled = !targetSwitch;
            }
        }

        // Ambient light returns to its stored original value or drops to zero, in step with the
        // scene lights.
        RenderSettings.ambientIntensity = targetSwitch ? OriginalAmbientIntensity : 0f;
    }

    public void ShuffleAttackables() {
        Shuffler.Shuffle(Attackables);
    }

    /// <summary>
    /// BossDefeated is set before the coroutine starts, so ShouldBlockSave blocks immediately and
    /// PlayVideoAndTransfer takes its muting branch. Whether the MainMenu scene can be loaded
    /// decides between the full and demo outro and target menu. The video starts after 3 seconds,
    /// and credits come before the transfer.
    /// </summary>
    public void OnBossDefeated() {
        BossDefeated = true;

        StartCoroutine(
            PlayVideoAndTransfer(
                Application.CanStreamedLevelBeLoaded("MainMenu") ? "outro.mp4" : "outro_demo.mp4",
                new Teleport.LevelExitData {
                    TargetLevelName = Application.CanStreamedLevelBeLoaded("MainMenu") ? "MainMenu" : "DemoMenu",
                    RetainScene = true,
                    NotTransfer = true,
                },
                3,
                true
            )
        );
    }

    /// <summary>
    /// The delay uses real time, so it still elapses when timeScale is zero. The transfer data is
    /// stored before any video work, so HideVideo can act on it whether it runs at once or when the
    /// video ends.
    /// </summary>
    public IEnumerator PlayVideoAndTransfer(string videoName, Teleport.LevelExitData transferData, float delay = 0f, bool showCredits = false) {
        yield return StartCoroutine(RealtimeWaitForSeconds(delay));

        // Used by HideVideo() if any to transfer/credits
        _isTransferScheduled = true;
        _scheduledTransfer = transferData;
        _showCreditsBeforeScheduledTransfer = showCredits;

        if (!string.IsNullOrEmpty(videoName)) {
            if (!ConfiguratorCanvas) { // Not needed here
                // Fades to black and waits four real seconds before the video appears.
                SetTargetFade(Color.black, 1);
                yield return StartCoroutine(RealtimeWaitForSeconds(4));
            }

            if (GroupControls && GroupControls.CameraSmoothTools) {
                // Needed for transfers
                LocalMovement localMovement = GroupControls.CameraSmoothTools.GetComponent<LocalMovement>();
                if (localMovement) {
                    DestroyImmediate(localMovement);
                }
                LookAt lookAt = GroupControls.CameraSmoothTools.GetComponent<LookAt>();
                if (lookAt) {
                    DestroyImmediate(lookAt);
                }

                // Putting it out of any sensor range, just in case
                GroupControls.CameraSmoothTools.transform.position = Vector3.zero;
                GroupControls.CameraSmoothTools.TargetTransform.position = Vector3.zero;
            }

            if (BossDefeated) {
                PauseMusic();
                PausedMusicPlayers.Clear();

                // Just in case, to kill combat test
                UpdateButtons(true);

                if (AudioCharacterGroup) {
                    // -80 dB is the floor that DecibelToLinear maps to zero, which silences these
                    // mixer groups.
                    AudioCharacterGroup.audioMixer.SetFloat("CharacterVolume", -80);
                    AudioCharacterGroup.audioMixer.SetFloat("AmbientVolume", -80);
                    AudioCharacterGroup.audioMixer.SetFloat("FxVolume", -80);
                }
            }

            if (ActiveEnvironmentDamage) {
                AudioSource ambientSound = ActiveEnvironmentDamage.GetComponent<AudioSource>();
                if (ambientSound) {
                    ambientSound.enabled = false;
                }
            }

            if (VideoContainer && MediaPlayer) {
                VideoContainer.SetActive(true);

                FixVideoUi();

                // Only the last extension is stripped. "outro.mp4" becomes "outro", while
                // "a.b.mp4" becomes "a.b".
                string cleanVideoName = videoName;
                if (videoName.Contains(".")) {
                    cleanVideoName = videoName.Substring(0, videoName.LastIndexOf("."));
                }

                MediaPlayer.Load(videoName);

                if (GroupControls && GroupControls.CameraAudioSource) {
                    GroupControls.CameraAudioSource.outputAudioMixerGroup = AudioMusicGroup;

                    // The voiceover resource name is the clean video name, the lowercased language
                    // code and the gender suffix, for example outro_de_female. If no clip is
                    // found, the English name outro_en_female is tried.
                    string voiceoverName = cleanVideoName + "_" + LanguageCode.ToLower() + "_";
                    voiceoverName += GetGenderSuffixForPrimaryPlayer();
                    _currentVoiceover = Resources.Load<AudioClip>(voiceoverName);
                    if (!_currentVoiceover) { // no translation for the voiceover, try english
                        voiceoverName = cleanVideoName + "_en_";
                        voiceoverName += GetGenderSuffixForPrimaryPlayer();
                        _currentVoiceover = Resources.Load<AudioClip>(voiceoverName);
                    }

                    if (_currentVoiceover) {
                        GroupControls.CameraAudioSource.loop = false;
                        GroupControls.CameraAudioSource.clip = _currentVoiceover;
                        // The camera source is shared with GUI sounds, so looping, position and
                        // volume are reset before the voiceover plays.
                        GroupControls.CameraAudioSource.time = 0;
                        GroupControls.CameraAudioSource.volume = 1;
                        GroupControls.CameraAudioSource.Play();
                    }
                    else {
                        // No voiceover clip was found, so whatever the shared source was playing
                        // is stopped.
                        GroupControls.CameraAudioSource.Stop();
                    }
                }

                // Subtitles use the same naming and English fallback as the voiceover. They are
                // read as a TextAsset and parsed as SRT in UTF-8.
                string subtitlesName = cleanVideoName + "_" + LanguageCode.ToLower() + "_";
                subtitlesName += GetGenderSuffixForPrimaryPlayer();
                TextAsset subtitlesAsset = Resources.Load<TextAsset>(subtitlesName);
                if (!subtitlesAsset) { // no translation for the subtitles, try english
                    subtitlesName = cleanVideoName + "_en_";
                    subtitlesName += GetGenderSuffixForPrimaryPlayer();
                    subtitlesAsset = Resources.Load<TextAsset>(subtitlesName);
                }

                Stream subtitlesStream = null;
                if (subtitlesAsset != null) {
                    subtitlesStream = new MemoryStream(subtitlesAsset.bytes);
                }

                if (subtitlesStream != null) {
                    SrtParser parser = new SrtParser();
                    using (subtitlesStream) {
                        _currentSubtitles = parser.ParseStream(subtitlesStream, Encoding.UTF8);
                    }
                    subtitlesStream.Flush();
                    subtitlesStream.Close();
                    // The parsed list is kept in _currentSubtitles, so the raw asset is not needed
                    // after parsing.
                    Resources.UnloadAsset(subtitlesAsset);

                    // Restarting at the first cue is needed because HandleMovieFrame only moves
                    // forward through the list.
                    _subtitleIndex = 0;
                }
                else {
                    _currentSubtitles = null;
                }

                _isVideoLoaded = true;

                // HideVideo runs when playback ends. HideVideo sets OnEnd to null, which drops
                // this handler before the next video adds it again.
                MediaPlayer.OnEnd += HideVideo;
            }
            else {
                // Without a video container or player, HideVideo runs immediately, so the
                // scheduled transfer or credits still happen.
                HideVideo();
            }
        }
        else {
            HideVideo();
        }
    }

    /// <summary>
    /// Checks players in list order, and the first one with a matching prefab path decides the
    /// suffix.
    /// </summary>
    public string GetGenderSuffixForPrimaryPlayer() {
        for (int i = 0; i < Players.Count; ++i) {
            PlayerCharacter player = Players[i];
            // "female_player" contains "male_player" as a substring, so the female check has to
            // come first.
            if (player.PersistentData.PrefabPath.Contains("female_player")) {
                return "female";
            }
            else if (player.PersistentData.PrefabPath.Contains("male_player")) {
                return "male";
            }
        }

        // Must not happen
        return "male";
    }

    /// <summary>
    /// UI sizes scale with screen height. At 1080 pixels, the subtitle margins are 54 and the font
    /// size is 65 (64.8 rounded). Clearing the text stops a stale line from showing at the start.
    /// </summary>
    void FixVideoUi() {
        VideoSkipButton.sizeDelta = new Vector2(ButtonSize, ButtonSize);

        if (VideoSubtitles) {
            VideoSubtitles.rectTransform.offsetMin = new Vector2(Screen.height*0.05f, Screen.height*0.05f);
            VideoSubtitles.rectTransform.offsetMax = new Vector2(-Screen.height*0.05f, -Screen.height*0.05f);
            VideoSubtitles.fontSize = Mathf.RoundToInt(Screen.height*0.06f);
            VideoSubtitles.text = null;
        }
    }

    /// <summary>
    /// Shows the current subtitle cue for the playback position. Only the cue at _subtitleIndex is
    /// examined, so cues must be in time order and seeking backwards is not followed.
    /// </summary>
    void HandleMovieFrame() {
        if (!MediaPlayer || !_isVideoLoaded || !VideoSubtitles) {
            return;
        }

        int seek = MediaPlayer.GetSeekPosition();
        if (GroupControls.CameraAudioSource) {
            // When the camera source exists, its time drives the subtitles, converted to
            // milliseconds to match cue times. For example, 12.3456 seconds becomes 12346.
            seek = Mathf.RoundToInt(GroupControls.CameraAudioSource.time*1000);
        }
        if (_currentSubtitles == null || _subtitleIndex >= _currentSubtitles.Count) {
            VideoSubtitles.text = null;
            return;
        }

        SubtitleItem item = _currentSubtitles[_subtitleIndex];
        if (seek >= item.StartTime && seek <= item.EndTime) {
            VideoSubtitles.text = string.Join(System.Environment.NewLine, item.Lines.ToArray());
        }
        else {
            VideoSubtitles.text = null;
        }

        // Once the position passes a cue's end, the next call looks at the following cue. At most
        // one cue is advanced per call.
        if (seek >= item.EndTime) {
            ++_subtitleIndex;
        }
    }

    /// <summary>
    /// Unloads the video, stops the voiceover and drops the subtitles when a video was loaded. It
    /// always hides the container and then runs the action set by PlayVideoAndTransfer. If credits
    /// were requested they are shown instead of the transfer, and _isTransferScheduled is only
    /// cleared on the transfer path.
    /// </summary>
    public void HideVideo() {
        if (MediaPlayer && _isVideoLoaded) {
            MediaPlayer.Stop();
            MediaPlayer.UnLoad();
            MediaPlayer.OnEnd = null;
            if (GroupControls && GroupControls.CameraAudioSource) {
                GroupControls.CameraAudioSource.Stop();
                if (_currentVoiceover) {
                    Resources.UnloadAsset(_currentVoiceover);
                }
                if (_currentSubtitles != null) {
                    _currentSubtitles = null;
                }
            }
        }
        if (VideoContainer) {
            VideoContainer.gameObject.SetActive(false);
        }
        if (!_showCreditsBeforeScheduledTransfer) {
            if (_isTransferScheduled) {
                GlobalData.Instance.TransferBy(_scheduledTransfer, Vector3.zero);
                _isTransferScheduled = false;
            }
        }
        else {
            ShowCredits();
        }
        _isVideoLoaded = false;

        System.GC.Collect();
    }

    /// <summary>
    /// Without forced, a release runs at most once per 900 seconds of game time. If the last
    /// release was at 100, a call at 500 is skipped and a call at 1000 runs. The timestamp is
    /// updated before the coroutine actually runs.
    /// </summary>
    public void ReleaseMemory(bool forced) {
        if (!forced && (Time.time - _lastMemoryRelease < 900)) {
            return;
        }
        _lastMemoryRelease = Time.time;
        StartCoroutine(ReleaseMemoryLater());
    }

    /// <summary>
    /// Waits until the end of the frame. It then collects, unloads unused assets and collects once
    /// more to pick up anything the unload released.
    /// </summary>
    IEnumerator ReleaseMemoryLater() {
        yield return new WaitForEndOfFrame();
        System.GC.Collect();
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }

    /// <summary>
    /// An active siege or more than one group blocks leaving, and each shows a toast. The method
    /// returns false at the first active teleport that has no forbidden item, and also when no
    /// teleport is active.
    /// </summary>
    public bool IsExitBlocked() {
        if (VillageSiege && VillageSiege.PersistentSiegeExtrasData.HasStarted && !VillageSiege.PersistentSiegeExtrasData.IsFinished) {
            ShowToast(GetText("map_time_puzzle_in_progress"), 3);
            return true;
        }

        if (HasMoreGroups()) {
            ShowToast(GetText("map_regroup"), 3);
            return true;
        }

        InventoryItem invalidItem = null;
        for (int i = 0; i < Teleports.Count; ++i) {
            Teleport teleport = Teleports[i];
            if (!teleport.ExitData.IsActive()) {
                continue;
            }

            InventoryItem forbiddenItem = teleport.FindForbiddenItem();
            if (forbiddenItem) {
                invalidItem = forbiddenItem;
            }
            else {
                return false;
            }
        }

        // Reached only when every active teleport found a forbidden item. The toast names the one
        // found last.
        if (invalidItem) {
            ShowToast(string.Format(GetText("cant_leave_with"), GetText(invalidItem.DisplayName)), 3);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same as the three-argument overload with resetVisualEffect set to false.
    /// </summary>
    public IEnumerator DestroyObjectLater(GameObject target, float delay) {
        yield return DestroyObjectLater(target, delay, false);
    }

    /// <summary>
    /// Waits in real time, then destroys the target. VisualEffectInProgress is cleared only after
    /// the destroy call, when requested.
    /// </summary>
    public IEnumerator DestroyObjectLater(GameObject target, float delay, bool resetVisualEffect) {
        yield return StartCoroutine(RealtimeWaitForSeconds(delay));
        Destroy(target);
        if (resetVisualEffect) {
            VisualEffectInProgress = false;
        }
    }

    /// <summary>
    /// Fight mode turns on after the current frame ends plus half a real second, not on the frame
    /// of the call.
    /// </summary>
    public IEnumerator EnterFightModeLater() {
        yield return new WaitForEndOfFrame();
        yield return StartCoroutine(RealtimeWaitForSeconds(0.5f));
        FightMode = true;
    }

    /// <summary>
    /// Writes UserSettings as JSON to settings.dat under persistentDataPath, replacing any previous
    /// file. Errors are logged and not thrown to the caller.
    /// </summary>
    public void SaveSettings() {
        try {
            StreamWriter writer = File.CreateText(Application.persistentDataPath + "/settings.dat");
            writer.Write(JsonConvert.SerializeObject(UserSettings));
            writer.Close();
        }
        catch (System.Exception exception) {
            Debug.LogError(exception);
        }
    }

    /// <summary>
    /// A missing file or an exception while reading or parsing leaves the current UserSettings as
    /// they were.
    /// </summary>
    public void LoadSettings() {
        string settingsPath = Application.persistentDataPath + "/settings.dat";
        if (!File.Exists(settingsPath)) {
            return;
        }

        try {
            string content = File.ReadAllText(settingsPath);
            UserSettings = JsonConvert.DeserializeObject<SettingsCanvas.UserSettings>(content);
        }
        catch (System.Exception exception) {
            Debug.LogError(exception);
        }
    }

    /// <summary>
    /// learn_spell fires for every learned spell. learn_multitrack_music is considered only until
    /// it appears in FiredTutorialEvents, and only for a MusicAttack with more than one supported
    /// instrument; the as cast gives null for any other attack.
    /// </summary>
    public void OnSpellLearned(string displayName) {
        Tutorial.FireEvent("learn_spell");

        if (!FiredTutorialEvents.Contains("learn_multitrack_music")) {
            MusicAttack musicAttack = SpellsController.GetAttackByName(displayName) as MusicAttack;
            if (musicAttack && musicAttack.SupportedInstruments.Length > 1) {
                Tutorial.FireEvent("learn_multitrack_music");
            }
        }
    }

    /// <summary>
    /// Only raises _visibilityUpdateScheduled. The visibility work itself is not done in this
    /// method.
    /// </summary>
    public void UpdateLimitedVisibility() {
        _visibilityUpdateScheduled = true;
    }

    /// <summary>
    /// "row0", "row00" and "row000" all map to "row0". Other ids lose zeros after "row" one at a
    /// time, so "row007" becomes "row07" and then "row7", while "row10" stays unchanged.
    /// </summary>
    public string ClearRowId(string rowId) {
        if (rowId == "row0" || rowId == "row00" || rowId == "row000") {
            return "row0";
        }

        string cleared = rowId;
        while(cleared.Contains("row0")) {
            cleared = cleared.Replace("row0", "row");
        }

        return cleared;
    }

    public void OnTransfered() {
        for (int i = 0; i < PausedMusicPlayers.Count; ++i) {
            PausedMusicEntry entry = PausedMusicPlayers[i];

            // Unless the active environment damage is underwater, finding any paused entry whose
            // attack name contains "moses" clears the whole paused list. The loop stops there
            // because the list it walks is now empty.
            if (!ActiveEnvironmentDamage || !ActiveEnvironmentDamage.IsUnderwater) {
                if (entry.AttackName.Contains("moses")) {
                    PausedMusicPlayers.Clear();
                    break;
                }
            }
        }

        for (int i = 0; i < FrozenWalls.Count; ++i) {
            FrozenWall frozenWall = FrozenWalls[i];
            frozenWall.OnTransfered();
        }
    }

    /// <summary>
    /// Plays a clip on the camera audio source, replacing its current clip, which can include a
    /// voiceover. Nothing plays for a null clip, a missing source or while loading.
    /// </summary>
    public void PlayGuiSound(AudioClip clip) {
        if (!clip || !GroupControls || !GroupControls.CameraAudioSource || GlobalData.Instance.IsLoading) {
            return;
        }

        // Make sure sound dont abort just started inventory insertion sound
        if (GroupControls.CameraAudioSource.isPlaying && clip == InventoryInsertSound) {
            // An inventory insert sound does not interrupt an equip or unequip sound that is still
            // playing.
            if (GroupControls.CameraAudioSource.clip == EquipSound || GroupControls.CameraAudioSource.clip == UnequipSound) {
                return;
            }
        }

        GroupControls.CameraAudioSource.loop = false;
        GroupControls.CameraAudioSource.clip = clip;
        GroupControls.CameraAudioSource.time = 0;
        GroupControls.CameraAudioSource.Play();
    }

    public void PlayButtonSound() {
    }

    public void MoveTransformInHierarchy(Transform transform, int delta) {
        int currentSubIndex = transform.GetSiblingIndex();
        transform.SetSiblingIndex(currentSubIndex + delta);
    }

    /// <summary>
    /// Uses realtimeSinceStartup, so the wait continues while timeScale is zero. A time of zero or
    /// less ends on the first check without yielding.
    /// </summary>
    public static IEnumerator RealtimeWaitForSeconds(float time) {
        float start = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup < start + time) {
            yield return null;
        }
    }

    /// <summary>
    /// Collider bounds are the world-space axis-aligned box, so a rotated collider yields a larger
    /// size than its local extents.
    /// </summary>
    public Vector3 ColliderToScale(Collider collider) {
        return new Vector3(collider.bounds.size.x, collider.bounds.size.y, collider.bounds.size.z);
    }

    /// <summary>
    /// In the editor, PlayerPrefs platform_emulation 1 forces mobile and 2 forces computer. Any
    /// other value, and every non-editor run, returns true.
    /// </summary>
    public bool IsMobile() {
        if (Application.isEditor) {
            int value = PlayerPrefs.GetInt("platform_emulation", 0);
            switch (value) {
            case 1:
                return true;
            case 2:
                return false;
            }
        }

        // Default to mobile
        return true;
    }

    public bool IsComputer() {
        return !IsMobile();
    }

    /// <summary>
    /// Turns off shadow casting and receiving for each particle renderer. A null array and systems
    /// without a renderer are skipped.
    /// </summary>
    public void OptimizeParticles(ParticleSystem[] particleSystems) {
        if (particleSystems == null) {
            return;
        }

        for (int i = 0; i < particleSystems.Length; ++i) {
            ParticleSystem target = particleSystems[i];
            ParticleSystemRenderer renderer = target.GetComponent<ParticleSystemRenderer>();
            if (renderer) {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }
    }

    /// <summary>
    /// Ignored while a floor switch is in progress or with fewer than two living players. It tries
    /// portrait indices after the active one, wrapping around, and clicks the HUD of the first
    /// available player with health above zero.
    /// </summary>
    public void NextCharacter() {
        if (_switchingFloor) {
            return;
        }

        long count = GetLivingPlayersCount();
        if (!ActivePlayer || count <= 1) {
            return;
        }

        // The number of steps is the living-player count, not Players.Count. With four players,
        // active portrait 3 and three alive, indices 0 and 1 are tried.
        for (int i = 1; i < count; ++i) {
            PlayerCharacter switchPlayer = GetPlayerByPortraitIndex(ActivePlayer.PersistentData.PortraitIndex + i);
            if (switchPlayer && switchPlayer.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available && switchPlayer.GetHealth() > 0) {
                switchPlayer.Hud.SingleClick();
                break;
            }
        }

        if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
            ButtonHighlight.Default();
        }
    }

    /// <summary>
    /// Mirrors NextCharacter but walks portrait indices downwards. Negative indices are wrapped by
    /// GetPlayerByPortraitIndex.
    /// </summary>
    public void PreviousCharacter() {
        if (_switchingFloor) {
            return;
        }

        long count = GetLivingPlayersCount();
        if (!ActivePlayer || count <= 1) {
            return;
        }

        for (int i = 1; i < count; ++i) {
            PlayerCharacter switchPlayer = GetPlayerByPortraitIndex(ActivePlayer.PersistentData.PortraitIndex - i);
            if (switchPlayer && switchPlayer.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available && switchPlayer.GetHealth() > 0) {
                switchPlayer.Hud.SingleClick();
                break;
            }
        }

        if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
            ButtonHighlight.Default();
        }
    }

    public PlayerCharacter GetPlayerByPortraitIndex(int portraitIndex) {
        // The % operator keeps the sign of the dividend, so negative results are shifted up. With
        // four players, -1 % 4 is -1, which becomes 3, and 5 becomes 1. Null is returned when no
        // player holds that index.
        portraitIndex %= Players.Count;
        if (portraitIndex < 0) {
            portraitIndex = Players.Count + portraitIndex;
        }

        for (int i = 0; i < Players.Count; ++i) {
            PlayerCharacter player = Players[i];
            if (player.PersistentData.PortraitIndex == portraitIndex) {
                return player;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns int.MaxValue when no visible button with this alignment qualifies. Entries that are
    /// destroyed or have no Button are ignored.
    /// </summary>
    public int GetLowestButtonOrder(ResizeAndAlignButton.ButtonAlignment alignment, bool interactableOnly) {
        int smallest = int.MaxValue;

        for (int i = 0; i < Buttons.Count; ++i) {
            ResizeAndAlignButton otherButton = Buttons[i];
            if (!otherButton || !otherButton.Button) {
                continue;
            }
            if (otherButton.Order < smallest && otherButton.Alignment == alignment && otherButton.Visible) {
                if(!interactableOnly || otherButton.Button.interactable) {
                    smallest = otherButton.Order;
                }
            }
        }

        return smallest;
    }

    /// <summary>
    /// Counterpart of GetLowestButtonOrder, returning int.MinValue when nothing qualifies.
    /// </summary>
    public int GetHighestButtonOrder(ResizeAndAlignButton.ButtonAlignment alignment, bool interactableOnly) {
        int biggest = int.MinValue;

        for (int i = 0; i < Buttons.Count; ++i) {
            ResizeAndAlignButton otherButton = Buttons[i];
            if (!otherButton || !otherButton.Button) {
                continue;
            }
            if (otherButton.Order > biggest && otherButton.Alignment == alignment && otherButton.Visible) {
                if (!interactableOnly || otherButton.Button.interactable) {
                    biggest = otherButton.Order;
                }
            }
        }

        return biggest;
    }

    /// <summary>
    /// Returns the first matching button in list order, or null.
    /// </summary>
    public ResizeAndAlignButton GetButtonByOrder(int order, ResizeAndAlignButton.ButtonAlignment alignment, bool interactableOnly) {
        for (int i = 0; i < Buttons.Count; ++i) {
            ResizeAndAlignButton otherButton = Buttons[i];
            if (!otherButton || !otherButton.Button) {
                continue;
            }
            if (otherButton.Order == order && otherButton.Alignment == alignment && otherButton.Visible) {
                if (!interactableOnly || otherButton.Button.interactable) {
                    return otherButton;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Steps back one menu level. FinishOnCancel wins first. Then a physical attack with a manually
    /// chosen hand returns to hand selection, and a magic attack returns to element selection.
    /// Choosing an attack level returns to attack selection, and everything else, including a
    /// physical attack with an automatic hand, returns to action selection.
    /// </summary>
    public void OneActionBack() {
        if (ButtonHighlight && ButtonHighlight.gameObject.activeSelf) {
            ButtonHighlight.WentBack = true;
        }

        if (FinishOnCancel) {
            ActionSelection();
            return;
        }

        if (ChoosingAttack) {
            switch (ActiveAttackMode) {
            case AttackMode.Physical:
                if (!HandChosenAutomatically) {
                    HandSelection(0);
                    return;
                }
                break;
            case AttackMode.Magic:
                ElementSelection();
                return;
            }
        }

        if (ChoosingAttackLevel) {
            AttackSelection((int)ActiveHand);
            return;
        }

        ActionSelection();
    }

    /// <summary>
    /// Uses a divisor of 30 with -80 dB as silence. -30 dB gives 10^-1 = 0.1, 0 dB gives 1, and the
    /// result is clamped to 0..1.
    /// </summary>
    public float DecibelToLinear(float decibel) {
        float linear = decibel <= -80 ? 0 : Mathf.Pow(10, decibel / 30);
        linear = Mathf.Min(1, Mathf.Max(0, linear));
        return linear;
    }

    /// <summary>
    /// Inverse of DecibelToLinear. 0.1 gives -30 and 0.5 gives about -9.03. Results are clamped to
    /// -80..0, so any input above 1 yields 0.
    /// </summary>
    public float LinearToDecibel(float linear) {
        float decibel = linear <= 0 ? -80 : Mathf.Log10(linear) * 30;
        decibel = Mathf.Min(0, Mathf.Max(-80, decibel));
        return decibel;
    }

    /// <summary>
    /// WaitForSeconds follows timeScale, unlike RealtimeWaitForSeconds.
    /// </summary>
    public IEnumerator SyncMusicLater() {
        yield return new WaitForSeconds(1);
        SyncMusic();
    }

    /// <summary>
    /// A single player has nothing to align with, so syncing needs at least two.
    /// </summary>
    void SyncMusic() {
        if (MusicPlayers.Count < 2) {
            return;
        }

        for (int i = 0; i < MusicPlayers.Count; ++i) {
            MusicPlayer player = MusicPlayers[i];
            SyncMusicPlayer(player);
        }
    }

    /// <summary>
    /// FindMusicSyncPoint supplies a sample position and the reference player for this player's
    /// attack. Other players of the same attack name that drift more than 2000 samples from the
    /// reference are jumped to the sync point; at 44.1 kHz that is about 45 milliseconds.
    /// </summary>
    void SyncMusicPlayer(MusicPlayer player) {
        if (player == null) {
            return;
        }

        MusicPlayer childWithLongestTime;
        int syncPoint = FindMusicSyncPoint(player.Attack, out childWithLongestTime);

        // The loop runs backwards so RemoveAt does not shift entries still to be visited. A
        // destroyed entry is removed and ends this pass.
        for (int i = MusicPlayers.Count - 1; i >= 0; --i) {
            MusicPlayer otherPlayer = MusicPlayers[i];

            if (!otherPlayer) {
                MusicPlayers.RemoveAt(i);
                return;
            }

            if(player.Attack && otherPlayer.Attack.DisplayName == player.Attack.DisplayName && otherPlayer != childWithLongestTime) {
                int diff = Mathf.Abs(otherPlayer.FadeVolume.AudioSource.timeSamples - childWithLongestTime.FadeVolume.AudioSource.timeSamples);

                if(diff > 2000) {
                    otherPlayer.FadeVolume.AudioSource.timeSamples = syncPoint;
                }
            }
        }
    }
}
