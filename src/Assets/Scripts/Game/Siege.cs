/*
 * Runs a wave-based village defence driven by game rounds. StartSiege resets the saved state and
 * calls NextWave, which advances CurrentWave and triggers the spawn points for that wave.
 * OnEnemyAdded and OnEnemyDied keep the villager and enemy counts. Clearing a wave either
 * completes the siege or starts a pause, which DoRoundAction counts down outside fight mode before
 * the next wave begins. All progress sits in PersistentSiegeExtrasData and is saved as JSON, and
 * FixOpenOrMoved rebuilds the HUD and the special wave effects from it after a load.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Game/Siege")]
[Serializable]
public class Siege : EnvironmentItem
{
    /// <summary>
    /// StartSiege sets CurrentWave to StartingWave - 1, so the first NextWave call lands on this
    /// wave.
    /// </summary>
    public int StartingWave = 1;
    /// <summary>
    /// The siege completes when the enemies of this wave are cleared, and DoRoundAction stops
    /// counting down any pause once CurrentWave has reached it.
    /// </summary>
    public int NumberOfWaves = 7;
    /// <summary>
    /// A villager death that leaves fewer than this many villagers fails the siege at once; with 3,
    /// dropping from 3 to 2 fails.
    /// </summary>
    public int RequiredVillagers = 3;
    /// <summary>
    /// These wave numbers pick the special effects. If two share a number, OnWaveChanged's else-if
    /// chain applies only the first match in watermill, crystal, fog order, while CheckWaveSpecials
    /// applies all of them.
    /// </summary>
    public int WatermillWave = 3;
    public int ManaDrainCrystalWave = 6;
    public int PoisonousFogWave = 7;
    /// <summary>
    /// Indexed by the number of the wave just cleared, so entry 2 is the pause after wave 2. The
    /// array must be at least NumberOfWaves long, because the highest index read is NumberOfWaves -
    /// 1.
    /// </summary>
    public int[] TurnsBetweenRounds;
    public int WaveToDisplay = 1;
    
    /// <summary>
    /// Filled from the scene by CheckDependencies only while empty; StartSiege disables every exit
    /// and OnSiegeCompleted re-enables them.
    /// </summary>
    [HideInInspector]
    public List<Stairs> Exits = new List<Stairs>();
    
    [HideInInspector]
    public SiegeHudResize SiegeCanvas;

    public Text RoundsUntilNextWaveText;
    public Text VillagersLeftText;
    
    public bool SpawnVillagersAtStart = true;
    public bool StartAutomaticallyAtStart = true;
    
    [HideInInspector]
    public List<VillageSpawnPoint> SpawnPoints = new List<VillageSpawnPoint>();

    /// <summary>
    /// Rebuilt by FindManaCrystals, which disables every crystal it adds.
    /// </summary>
    private List<ManaDrainCrystal> _manaDrainCrystals = new List<ManaDrainCrystal>();
    
    public PoisonousMist PoisonousMist;
    
    public bool DisplayOnlyOneWave;
    
    /// <summary>
    /// Ensures the automatic start is scheduled at most once per component instance.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Makes CheckDependencies run its body once; FixOpenOrMoved clears it to force a fresh pass.
    /// </summary>
    private bool _dependenciesChecked;
    
    [HideInInspector]
    public PersistentSiegeExtras PersistentSiegeExtrasData;
    
    public Dialogue FinalDialogueInstance;

    /// <summary>
    /// Everything a save needs to resume the siege, written by CreateExtras and read back by
    /// ParseExtras.
    /// </summary>
    [Serializable]
    public class PersistentSiegeExtras
    {
        /// <summary>
        /// Number of the wave in progress, or of the last cleared wave while paused.
        /// </summary>
        public int CurrentWave;
        /// <summary>
        /// Counts only non-villager enemies; the wave ends when it reaches zero.
        /// </summary>
        public int RemainingEnemies;
        /// <summary>
        /// Decremented once per non-fight round while IsPaused is set; reaching exactly 0 starts
        /// the next wave.
        /// </summary>
        public int PauseRoundsRemaining;
        public bool IsPaused;
        public bool HasStarted;
        /// <summary>
        /// Living villagers, compared against RequiredVillagers on every villager death.
        /// </summary>
        public int VillagersLeft;
        public bool IsFinished;
    }

    /// <summary>
    /// CheckDependencies must run before InitializeSiege and FixPositions, because it finds the
    /// spawn points and the HUD canvas and texts that both of them use.
    /// </summary>
    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();
        
        _dependenciesChecked = false;
        
        CheckDependencies();
        InitializeSiege();
        
        FixPositions();
    }
    
    /// <summary>
    /// Reapplies the HUD layout every time the component is enabled.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        
        FixPositions();
    }

    /// <summary>
    /// Anchors both texts to the top edge, stretched across the full width, with a height of 5.5%
    /// and a font of 4% of the screen height. Both share one y offset, and their pivots (bottom for
    /// villagers, top for rounds) put the villagers line above that offset and the rounds line
    /// below it. At 1080 pixels, height is 59.4 and font is 43, with an offset of -280.8 on mobile
    /// or -129.6 otherwise.
    /// </summary>
    private void FixPositions()
    {
        SiegeCanvas.OnEnable();
        
        VillagersLeftText.rectTransform.anchorMin = new Vector2(0.0f, 1.0f);
        VillagersLeftText.rectTransform.anchorMax = new Vector2(1.0f, 1.0f);
        VillagersLeftText.rectTransform.pivot = new Vector2(0.5f, 0.0f);
        VillagersLeftText.rectTransform.offsetMin = new Vector2(0.0f, 0.0f);
        VillagersLeftText.rectTransform.offsetMax = new Vector2(0.0f, 0.0f);
        VillagersLeftText.rectTransform.sizeDelta = new Vector2(VillagersLeftText.rectTransform.sizeDelta.x, Screen.height * 0.055f);
        VillagersLeftText.fontSize = Mathf.RoundToInt(Screen.height * 0.04f);

        RoundsUntilNextWaveText.rectTransform.anchorMin = new Vector2(0.0f, 1.0f);
        RoundsUntilNextWaveText.rectTransform.anchorMax = new Vector2(1.0f, 1.0f);
        RoundsUntilNextWaveText.rectTransform.pivot = new Vector2(0.5f, 1.0f);
        RoundsUntilNextWaveText.rectTransform.offsetMin = new Vector2(0.0f, 0.0f);
        RoundsUntilNextWaveText.rectTransform.offsetMax = new Vector2(0.0f, 0.0f);
        RoundsUntilNextWaveText.rectTransform.sizeDelta = new Vector2(RoundsUntilNextWaveText.rectTransform.sizeDelta.x, Screen.height * 0.055f);
        RoundsUntilNextWaveText.fontSize = Mathf.RoundToInt(Screen.height * 0.04f);

        if (LevelData.IsMobile())
        {
            VillagersLeftText.rectTransform.anchoredPosition3D = new Vector3(VillagersLeftText.rectTransform.anchoredPosition3D.x, -Screen.height * 0.26f);
            RoundsUntilNextWaveText.rectTransform.anchoredPosition3D = new Vector3(RoundsUntilNextWaveText.rectTransform.anchoredPosition3D.x, -Screen.height * 0.26f);
        }
        else
        {
            VillagersLeftText.rectTransform.anchoredPosition3D = new Vector3(VillagersLeftText.rectTransform.anchoredPosition3D.x, -Screen.height * 0.12f);
            RoundsUntilNextWaveText.rectTransform.anchoredPosition3D = new Vector3(RoundsUntilNextWaveText.rectTransform.anchoredPosition3D.x, -Screen.height * 0.12f);
        }
    }

    /// <summary>
    /// Starts from an empty list so repeated calls don't duplicate entries. The crystals are left
    /// disabled, and callers switch them on afterwards when needed.
    /// </summary>
    private void FindManaCrystals()
    {
        _manaDrainCrystals.Clear();

        foreach (var aCrystal in FindObjectsOfType<ManaDrainCrystal>())
        {
            if (!aCrystal)
            {
                continue;
            }

            _manaDrainCrystals.Add(aCrystal);

            aCrystal.EnableCrystal(false);
        }
    }

    /// <summary>
    /// Base checks always run; the rest runs once until _dependenciesChecked is cleared. It
    /// registers this siege with LevelData, but only if no siege is registered yet, and adds it
    /// once to the round receivers so DoRoundAction is called.
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }
        
        if (LevelData && !LevelData.VillageSiege)
        {
            LevelData.VillageSiege = this;
        }
        
        if (!LevelData.RoundActionReceivers.Contains(this))
        {
            LevelData.RoundActionReceivers.Add(this);
        }
        
        // The villager spawn points fire right away, before any wave, when the siege has not
        // started and SpawnVillagersAtStart is set. NextWave then skips those points.
        if (SpawnPoints.Count == 0)
        {
            VillageSpawnPoint[] spawnPoints = FindObjectsOfType<VillageSpawnPoint>();
            
            SpawnPoints.InsertRange(0, spawnPoints);
            
            if (!PersistentSiegeExtrasData.HasStarted && SpawnVillagersAtStart)
            {
                List<VillageSpawnPoint> villagerSpawnPoints = SpawnPoints.FindAll(e => e.EnemyPrefab && e.EnemyPrefab is Villager);

                for (int i = 0; i < villagerSpawnPoints.Count; i++)
                {
                    VillageSpawnPoint villageSpawnPoint = villagerSpawnPoints[i];
                    
                    villageSpawnPoint.Trigger();
                }
            }
        }

        if (Exits.Count == 0)
        {
            for (int i = 0; i < FindObjectsOfType<Stairs>().Length; i++)
            {
                Stairs aStairs = FindObjectsOfType<Stairs>()[i];
                
                Exits.Add(aStairs);
            }
        }

        // Found by child name under the HUD canvas; text fields already assigned in the inspector
        // are kept.
        if (!SiegeCanvas)
        {
            Transform aChild = LevelData.HudCanvas.transform.Find("SiegeCanvas");
            
            if (aChild)
            {
                SiegeCanvas = aChild.GetComponent<SiegeHudResize>();

                if (!VillagersLeftText)
                {
                    VillagersLeftText = aChild.transform.Find("VillagersLeft").GetComponent<Text>();
                }

                if (!RoundsUntilNextWaveText)
                {
                    RoundsUntilNextWaveText = aChild.transform.Find("RoundsUntilNextWave").GetComponent<Text>();
                }
            }
        }
        
        _dependenciesChecked = true;
    }

    private void InitializeSiege()
    {
        StartCoroutine(InitializeSiegeCoroutine());
    }
    
    /// <summary>
    /// After one fixed update, it hides both counters. For a running siege, it shows the villager
    /// counter, and the rounds counter only while paused, then refreshes their text. The refresh
    /// must follow the Enable calls, because those clear the text. Otherwise it schedules the
    /// automatic start once. FindManaCrystals disables all crystals, so CheckWaveSpecials has to
    /// come after it to turn on the current wave's effects.
    /// </summary>
    private IEnumerator InitializeSiegeCoroutine()
    {
        yield return new WaitForFixedUpdate();
        
        EnableRoundsUntilNextWave(false);
        EnableVillagersLeft(false);

        if (PersistentSiegeExtrasData.HasStarted && !PersistentSiegeExtrasData.IsFinished)
        {
            if (PersistentSiegeExtrasData.IsPaused)
            {
                EnableRoundsUntilNextWave(true);
            }
            else
            {
                EnableRoundsUntilNextWave(false);
            }
            EnableVillagersLeft(true);
            
            CheckRoundsUntilNextWaveText();
            CheckVillagersLeftText();
        }
        else
        {
            EnableRoundsUntilNextWave(false);
            EnableVillagersLeft(false);

            if (!_initialized)
            {
                if (!PersistentSiegeExtrasData.HasStarted && StartAutomaticallyAtStart)
                {
                    StartCoroutine(DelayedStartCoroutine());
                }
                
                _initialized = true;
            }
        }

        FindManaCrystals();
        CheckWaveSpecials();
    }

    /// <summary>
    /// Clears the LevelData registration only if it still points at this siege.
    /// </summary>
    public override void OnDestroy()
    {
        if (LevelData && LevelData.VillageSiege == this)
        {
            LevelData.VillageSiege = null;
        }
        
        base.OnDestroy();
    }

    /// <summary>
    /// The pause counts down only outside fight mode and before the last wave. With a pause of 3,
    /// the text shows 2, 1 and then 0, and on that third round the counter is hidden, the siege
    /// unpauses and the next wave begins.
    /// </summary>
    public override void DoRoundAction()
    {
        base.DoRoundAction();

        if (PersistentSiegeExtrasData.IsPaused && PersistentSiegeExtrasData.CurrentWave < NumberOfWaves)
        {
            if (LevelData && !LevelData.FightMode)
            {
                PersistentSiegeExtrasData.PauseRoundsRemaining--;

                CheckRoundsUntilNextWaveText();
                
                if (PersistentSiegeExtrasData.PauseRoundsRemaining == 0)
                {
                    EnableRoundsUntilNextWave(false);
                    
                    PersistentSiegeExtrasData.IsPaused = false;
                    
                    LevelData.ReleaseMemory(false);
                    
                    NextWave();
                }
            }
        }
    }

    /// <summary>
    /// Runs with started true when a wave begins and false when it is cleared. It toggles watermill
    /// interference or the mist, and for the crystal wave it enables the crystals or breaks each
    /// one.
    /// </summary>
    private void OnWaveChanged(int wave, bool started)
    {
        if (wave == WatermillWave)
        {
            if (LevelData && LevelData.Watermill)
            {
                LevelData.Watermill.EnableInterference(started);
            }
        }

        else if (wave == ManaDrainCrystalWave)
        {
            // Rescans the scene first, so crystals created since the last scan are included. The
            // scan disables them, and the loop below then sets their final state.
            FindManaCrystals();
            
            // The loop walks backwards so RemoveAt on destroyed crystals doesn't skip the next
            // entry.
            for (int i = _manaDrainCrystals.Count - 1; i >= 0; i--)
            {
                ManaDrainCrystal aCrystal = _manaDrainCrystals[i];

                if (!aCrystal)
                {
                    _manaDrainCrystals.RemoveAt(i);
                    continue;
                }

                if (started)
                {
                    aCrystal.EnableCrystal(true);
                }
                else
                {
                    BreakableEnvironmentItem aBreakable = aCrystal.GetComponent<BreakableEnvironmentItem>();
                    if (aBreakable)
                    {
                        aBreakable.SetScheduledDamage(null, aBreakable.GetMaxHealth()); // break it right away
                        aBreakable.HandleScheduledDamage();
                    }
                }
            }
        }

        else if (wave == PoisonousFogWave)
        {
            if (PoisonousMist)
            {
                if (started)
                {
                    PoisonousMist.EnableMist(true);
                }
                else
                {
                    PoisonousMist.DestroySpreadedMist();
                }
            }
        }
    }

    /// <summary>
    /// Sets each effect from the saved state rather than from an event: it is on only when
    /// CurrentWave equals its wave and the siege is neither paused nor finished. With CurrentWave 3
    /// while paused, the watermill interference is off.
    /// </summary>
    public void CheckWaveSpecials()
    {
        if (LevelData && LevelData.Watermill)
        {
            LevelData.Watermill.EnableInterference(PersistentSiegeExtrasData.CurrentWave == WatermillWave && !PersistentSiegeExtrasData.IsPaused && !PersistentSiegeExtrasData.IsFinished);
        }
        
        for (int i = 0; i < _manaDrainCrystals.Count; i++)
        {
            ManaDrainCrystal aCrystal = _manaDrainCrystals[i];

            if (aCrystal)
            {
                aCrystal.EnableCrystal(PersistentSiegeExtrasData.CurrentWave == ManaDrainCrystalWave && !PersistentSiegeExtrasData.IsPaused && !PersistentSiegeExtrasData.IsFinished);
            }
        }
        
        if (PoisonousMist)
        {
            PoisonousMist.EnableMist(PersistentSiegeExtrasData.CurrentWave == PoisonousFogWave && !PersistentSiegeExtrasData.IsPaused && !PersistentSiegeExtrasData.IsFinished);
        }
    }
    
    /// <summary>
    /// Started from within InitializeSiegeCoroutine, so its fixed-update wait lets the crystal scan
    /// and CheckWaveSpecials finish before the siege starts.
    /// </summary>
    private IEnumerator DelayedStartCoroutine()
    {
        yield return new WaitForFixedUpdate();
        
        StartSiege();
    }
    
    /// <summary>
    /// Does nothing once started. With StartingWave 1, CurrentWave becomes 0 and then 1 in
    /// NextWave.
    /// </summary>
    public void StartSiege()
    {
        if (PersistentSiegeExtrasData.HasStarted)
        {
            return;
        }

        PersistentSiegeExtrasData.CurrentWave = StartingWave - 1;
        PersistentSiegeExtrasData.IsPaused = false;
        PersistentSiegeExtrasData.PauseRoundsRemaining = 0;

        PersistentSiegeExtrasData.HasStarted = true;
        PersistentSiegeExtrasData.IsFinished = false;
        PersistentSiegeExtrasData.RemainingEnemies = 0;

        // The villager count is reset only when villagers were not spawned up front; otherwise the
        // count they already built up is kept.
        if (!SpawnVillagersAtStart)
        {
            PersistentSiegeExtrasData.VillagersLeft = 0;
        }

        if (RoundsUntilNextWaveText)
        {
            EnableRoundsUntilNextWave(true);
            
            RoundsUntilNextWaveText.text = string.Empty;
        }
        
        if (VillagersLeftText)
        {
            EnableVillagersLeft(true);
            
            VillagersLeftText.text = string.Empty;
        }
        
        for (int i = 0; i < Exits.Count; i++)
        {
            Stairs aStair = Exits[i];
            
            aStair.PersistentTeleportExtrasData.IsEnabled = false;
        }

        NextWave();
    }

    /// <summary>
    /// Increments the wave, fires its start effects and triggers every spawn point whose WaveNumber
    /// matches. When SpawnVillagersAtStart is false, villager points are triggered by wave number
    /// like any other point.
    /// </summary>
    private void NextWave()
    {
        PersistentSiegeExtrasData.CurrentWave++;
        
        OnWaveChanged(PersistentSiegeExtrasData.CurrentWave, true);
        
        CheckVillagersLeftText();
        
        for (int i = 0; i < SpawnPoints.Count; i++)
        {
            VillageSpawnPoint aPoint = SpawnPoints[i];

            if (SpawnVillagersAtStart && aPoint.EnemyPrefab && aPoint.EnemyPrefab is Villager)
            {
                continue; // villagers were already spawned at start
            }
            
            if (aPoint.WaveNumber == PersistentSiegeExtrasData.CurrentWave)
            {
                aPoint.Trigger();
            }
        }
    }

    /// <summary>
    /// Ends the game, then kills every player by scheduling damage equal to their maximum health
    /// and applying it at once.
    /// </summary>
    private void OnSiegeFailed()
    {
        LevelData.GameOver();
        for (int i = 0; i < LevelData.Players.Count; i++)
        {
            PlayerCharacter aPlayer = LevelData.Players[i];
            aPlayer.SetScheduledDamage(null, aPlayer.GetMaxHealth());
            aPlayer.HandleScheduledDamage();
        }
    }
    

    /// <summary>
    /// Setting IsFinished makes OnEnemyDied stop advancing waves and CheckWaveSpecials turn every
    /// effect off.
    /// </summary>
    private void OnSiegeCompleted()
    {
        for (int i = 0; i < Exits.Count; i++)
        {
            Stairs aStair = Exits[i];
            
            aStair.PersistentTeleportExtrasData.IsEnabled = true;
        }

        EnableRoundsUntilNextWave(false);
        EnableVillagersLeft(false);
        
        PersistentSiegeExtrasData.IsFinished = true;

        if (LevelData)
        {
            LevelData.OnMinigameCompleted(gameObject);
        }
    }

    /// <summary>
    /// Clears the text as well as toggling it, so callers that want text shown must call
    /// CheckVillagersLeftText afterwards.
    /// </summary>
    private void EnableVillagersLeft(bool enable)
    {
        if (VillagersLeftText)
        {
            VillagersLeftText.gameObject.SetActive(enable);
            
            VillagersLeftText.text = string.Empty;
        }
    }
    
    /// <summary>
    /// Like EnableVillagersLeft, this clears the text; CheckRoundsUntilNextWaveText must follow if
    /// the count should show.
    /// </summary>
    private void EnableRoundsUntilNextWave(bool enable)
    {
        if (RoundsUntilNextWaveText)
        {
            RoundsUntilNextWaveText.gameObject.SetActive(enable);
            
            RoundsUntilNextWaveText.text = string.Empty;
        }
    }

    private void CheckVillagersLeftText()
    {
        if (VillagersLeftText)
        {
            // Shows the count, a space and the localized label.
            VillagersLeftText.text = PersistentSiegeExtrasData.VillagersLeft + " " + LevelData.GetText("villagers_left");
        }
    }

    private void CheckRoundsUntilNextWaveText()
    {
        if (RoundsUntilNextWaveText)
        {
            RoundsUntilNextWaveText.text = PersistentSiegeExtrasData.PauseRoundsRemaining + " " + LevelData.GetText("rounds_to_next_wave");
        }
    }

    /// <summary>
    /// Villagers and hostile enemies are counted separately, so only hostile enemies decide when a
    /// wave is cleared.
    /// </summary>
    public void OnEnemyAdded(Enemy who)
    {
        if (who is Villager)
        {
            PersistentSiegeExtrasData.VillagersLeft++;
            
            CheckVillagersLeftText();
        }
        else
        {
            PersistentSiegeExtrasData.RemainingEnemies++;
        }
    }

    /// <summary>
    /// A villager death below RequiredVillagers fails the siege and returns before any wave logic;
    /// with RequiredVillagers 3, VillagersLeft going from 3 to 2 fails.
    /// </summary>
    public void OnEnemyDied(Enemy who)
    {
        if (who is Villager)
        {
            PersistentSiegeExtrasData.VillagersLeft--;

            CheckVillagersLeftText();
            
            if (PersistentSiegeExtrasData.VillagersLeft < RequiredVillagers)
            {
                OnSiegeFailed();
                return;
            }
        }
        else
        {
            PersistentSiegeExtrasData.RemainingEnemies--;
        }
        
        // Once the hostile count reaches zero, the clamp keeps it from going negative, and deaths
        // during a pause or after the finish change nothing more.
        if (PersistentSiegeExtrasData.RemainingEnemies <= 0)
        {
            PersistentSiegeExtrasData.RemainingEnemies = 0; // safety

            if (PersistentSiegeExtrasData.IsPaused || PersistentSiegeExtrasData.IsFinished)
            {
                return;
            }

            // The wave counts as won only if villagers remain and a player is still alive;
            // otherwise the siege fails.
            if (PersistentSiegeExtrasData.VillagersLeft > 0 && LevelData && LevelData.GetLivingPlayersCount() > 0)
            {
                OnWaveChanged(PersistentSiegeExtrasData.CurrentWave, false);
                
                if (PersistentSiegeExtrasData.CurrentWave == NumberOfWaves)
                {
                    OnSiegeCompleted();
                }
                else
                {
                    // For example, if wave 2 is cleared and TurnsBetweenRounds[2] is 3,
                    // DoRoundAction starts wave 3 after three non-fight rounds.
                    PersistentSiegeExtrasData.PauseRoundsRemaining = TurnsBetweenRounds[PersistentSiegeExtrasData.CurrentWave];
                    PersistentSiegeExtrasData.IsPaused = true;
                    
                    if (RoundsUntilNextWaveText)
                    {
                        EnableRoundsUntilNextWave(true);
                    }
                    
                    CheckRoundsUntilNextWaveText();
                }
            }
            else
            {
                OnSiegeFailed();
            }
        }
    }

    public override string CreateExtras()
    {
        return JsonConvert.SerializeObject(PersistentSiegeExtrasData);
    }
    
    /// <summary>
    /// A null result from the JSON keeps the current data.
    /// </summary>
    public override void ParseExtras(string extras)
    {
        PersistentSiegeExtras data = JsonConvert.DeserializeObject<PersistentSiegeExtras>(extras);
        if (data == null)
        {
            return;
        }

        PersistentSiegeExtrasData = data;
    }
}
