using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base for music attacks (as opposed to RingAttacks).
/// </summary>
public abstract class MusicAttack : Attack
{
    /// <summary>
    /// Track to play when there is a brass instrument user.
    /// </summary>
    public AudioClip BrassTrack;

    /// <summary>
    /// Track to play when there is a percussion instrument user.
    /// </summary>
    public AudioClip PercussionTrack;

    /// <summary>
    /// Track to play when there is a string instrument user.
    /// </summary>
    public AudioClip StringTrack;

    /// <summary>
    /// Track to play when there is a bowed instrument user.
    /// </summary>
    public AudioClip BowedTrack;

    /// <summary>
    /// Track to play when there is a woodwind instrument user.
    /// </summary>
    public AudioClip WoodwindTrack;

    /// <summary>
    /// This method is called when a player clicks a music attack spell.
    /// </summary>
    public override bool UseBy(PlayerCharacter player)
    {
        // Nothing changes when the base attack refuses.
        if (!base.UseBy(player))
            return false;

        // clear old music or get the current attack
        var currentAttack = LevelData.ClearOldMusicOrReturnCurrent(player, DisplayName);

        var musicPlayer = LevelData.GetMusicPlayerOfCharacter(player);

        if (musicPlayer == null)
        {
            // With no player for this character yet, one is spawned from the "tools_music_player"
            // resource. OnEnable is called directly before its fields are set below.
            musicPlayer = ((GameObject)Instantiate(Resources.Load("tools_music_player"))).GetComponent<MusicPlayer>();
            musicPlayer.OnEnable();
        }
        else
        {
            // A reused player keeps its visuals only for the same attack by DisplayName at the
            // same level. Otherwise the old effects go before the new ones are spawned.
            if (!musicPlayer.Attack || musicPlayer.Attack.DisplayName != DisplayName || musicPlayer.PersistentData.Level != LevelData.ChosenLevel)
            {
                musicPlayer.DestroyVisualEffects();
            }
        }
        
        // update player instrument
        musicPlayer.Player = player;

        // current attack is determined on click
        musicPlayer.Attack = currentAttack;

        // cancel paid flag
        musicPlayer.PersistentData.WillStop = false;

        // update level
        musicPlayer.PersistentData.Level = LevelData.ChosenLevel;

        // Music players and fight order are refreshed first, so the sync and button updates below
        // see this player.
        LevelData.CheckMusicPlayers(player);
        LevelData.CheckFightOrder();

        // start music
        LevelData.StartCoroutine(LevelData.SyncMusicLater());

        // update lists
        LevelData.UpdateButtons();

        // visual attack effects, wait for activation
        LevelData.StartCoroutine(HandleVisualEffectLater(currentAttack));

        // Payment for this round is recorded only in fight mode.
        if (LevelData.FightMode)
        {
            // update pay list
            LevelData.PaidForMusicThisRound.Add(player);
        }

        LevelData.UpdateHUD(false);

        return true;
    }

    /// <summary>
    /// Deferred visual effect spawning is easier this way.
    /// </summary>
    private IEnumerator HandleVisualEffectLater(MusicAttack currentAttack)
    {
        // The effect runs on currentAttack, which may be a different instance from this one, and
        // only after the end of the frame.
        yield return new WaitForEndOfFrame();

        currentAttack.HandleVisualEffect();
    }

    /// <summary>
    /// This method is called when a new round is pulled.
    /// </summary>
    public virtual void DoRoundAction()
    {
    }

    /// <summary>
    /// Gets the track to play in the current enviroment.
    /// </summary>
    public AudioClip GetTrackForInstrument(InstrumentType instrumentType)
    {
        switch (instrumentType)
        {
            case InstrumentType.Percussion: return PercussionTrack;
            case InstrumentType.String: return StringTrack;
            case InstrumentType.Brass: return BrassTrack;
            case InstrumentType.Bowed: return BowedTrack;
            case InstrumentType.Woodwind: return WoodwindTrack;
        }

        // None and any unlisted type have no track.
        return null;
    }

    /// <summary>
    /// Gets efficieny multiplier coefficient due to character's distance to music player.
    /// </summary>
    public float GetDistanceEfficiency(MusicPlayer musicPlayer, Character character)
    {
        // Player characters are measured from their real position and other characters from their
        // transform, always against the musician's real position.
        float distance = Vector3.Distance(character is PlayerCharacter ? ((PlayerCharacter)character).GetRealPosition() : character.transform.position, musicPlayer.Player.GetRealPosition());
        
        // making the decision easier
        int dis = Mathf.RoundToInt(distance / LevelData.SquareSize);

        // Distance in squares, rounded: 0 to 3 squares keep full effect, and each square after
        // that costs 0.1 up to 8. For example, 2.6 squares rounds to 3 and gives 1.0, 4 gives 0.9,
        // and 9 or more gives 0.
        switch (dis)
        {
            case 0:
            case 1:
            case 2:
            case 3: return 1f;
            case 4: return 0.9f;
            case 5: return 0.8f;
            case 6: return 0.7f;
            case 7: return 0.6f;
            case 8: return 0.5f;
            default: return 0f;
        }
    }

    /// <summary>
    /// Sums the bonuses of the closest music player for each instrument in range.
    /// </summary>
    public float GetTotalMultiplier(Character character, bool percentage)
    {
        // The sum starts at 0, so callers decide the base: Protection adds 1 and SongOfFear
        // subtracts from 1.
        float result = 0;

        // cannot apply your instrument's magic here at all
        var enemy = character as Enemy;
        // Immune enemies always get 0.
        if (enemy && enemy.IsImmuneToSpell(this))
            return result;

        // Only players whose own range check passes for this position are counted.
        var list = GetAllMusicPlayersInRange(character.GetRealPosition());

        // list instruments used
        List<InstrumentType> instrumentsVisited = new List<InstrumentType>();
        // First pass: collect each distinct instrument once, however many musicians play it.
        for (int i = 0; i < list.Count; i++)
        {
            MusicPlayer musicPlayer = list[i];
            // destroying this attack
            if (musicPlayer == null || musicPlayer.Player == null)
                continue;

            var instrument = musicPlayer.Player.GetInstrumentType();

            // cannot use
            if (instrument == InstrumentType.None)
                continue;

            // already calculated, act on known instruments
            if (instrumentsVisited.Contains(instrument))
                continue;

            instrumentsVisited.Add(instrument);
        }

        // for each instrument, pick player who is closest to us
        for (int j = 0; j < instrumentsVisited.Count; j++)
        {
            InstrumentType instrument = instrumentsVisited[j];
            MusicPlayer closestPlayer = null;
            float closestDistance = float.MaxValue;
            // Second pass: only the nearest musician per instrument contributes. Ties keep the
            // first in the list.
            for (int i = 0; i < list.Count; i++)
            {
                MusicPlayer musicPlayer = list[i];
                // destroying this attack
                if (musicPlayer == null || musicPlayer.Player == null)
                    continue;

                var i2 = musicPlayer.Player.GetInstrumentType();

                if (i2 == instrument)
                {
                    float dis = Vector3.Distance(character.GetRealPosition(), musicPlayer.Player.GetRealPosition());
                    if (dis < closestDistance)
                    {
                        closestDistance = dis;
                        closestPlayer = musicPlayer;
                    }
                }
            }

            // One term per instrument. For example, level multiplier 1, bonus 20 with percentage,
            // and efficiency 0.9 give (1 + 0.2) * 0.9 = 1.08. Without percentage the raw bonus 20
            // is added instead. PersistentData.Level must be a valid index into LevelMultipliers.
            if (closestPlayer)
            {
                // attack bonus starts with 1
                float multiplier = LevelMultipliers[closestPlayer.PersistentData.Level];
                // this is the bonus that instrument used provides
                if (percentage)
                    multiplier += closestPlayer.Player.GetInstrumentBonus(instrument) / 100f;
                else
                    multiplier += closestPlayer.Player.GetInstrumentBonus(instrument);
                // distance decreases efficiency
                multiplier *= GetDistanceEfficiency(closestPlayer, character);
                // add to multiplier accumulator
                result += multiplier;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns list of all music players with playing audio and current attack.
    /// </summary>
    public List<MusicPlayer> GetActiveMusicPlayers()
    {
        List<MusicPlayer> result = new List<MusicPlayer>();
        // editor or some other exaggerated case
        if (!LevelData)
            return result;
        // Only players of this attack whose audio is currently playing are returned.
        for (int i = 0; i < LevelData.MusicPlayers.Count; i++)
        {
            var musicPlayer = LevelData.MusicPlayers[i];
            if (musicPlayer && musicPlayer.Attack == this && musicPlayer.FadeVolume.AudioSource.isPlaying)
                result.Add(musicPlayer);
        }
        return result;
    }

    /// <summary>
    /// Gets all music players with matching type (current spell).
    /// </summary>
    public List<MusicPlayer> GetAllMusicPlayers()
    {
        List<MusicPlayer> result = new List<MusicPlayer>();
        // This assumes LevelData is set.
        for (int i = 0; i < LevelData.MusicPlayers.Count; i++)
        {
            var musicPlayer = LevelData.MusicPlayers[i];
            if (musicPlayer && musicPlayer.Attack == this)
                result.Add(musicPlayer);
        }
        return result;
    }

    /// <summary>
    /// Gets all music players with matching type (current spell).
    /// </summary>
    public List<MusicPlayer> GetAllMusicPlayersInRange(Vector3 position)
    {
        List<MusicPlayer> result = new List<MusicPlayer>();
        for (int i = 0; i < LevelData.MusicPlayers.Count; i++)
        {
            var musicPlayer = LevelData.MusicPlayers[i];
            // The range test is the music player's own, not this attack's IsInRange.
            if (musicPlayer && musicPlayer.Attack == this && musicPlayer.IsInRange(position))
                result.Add(musicPlayer);
        }
        return result;
    }

    /// <summary>
    /// Has magic requirements, has instruments to play it, check it.
    /// </summary>
    public override bool CanUse(PlayerCharacter player, int level)
    {
        // watermill interfering
        if (LevelData && LevelData.Watermill && LevelData.Watermill.IsInterfering)
            return false;

        // The watermill blocks every music attack before any other check.
        bool b = base.CanUse(player, level);
        if (!b)
            return false;

        // can player use keyboards etc?
        InventoryItem primaryWeapon = player.GetPrimaryWeapon();
        // With no primary weapon, compatibility is tested against InstrumentType.None.
        return IsCompatibleWithInstrument(primaryWeapon == null ? InstrumentType.None : primaryWeapon.InstrumentType);
    }

    /// <summary>
    /// Is character in range of a music player?
    /// </summary>
    public virtual bool IsInRange(Vector3 targetPosition, MusicPlayer musicPlayer)
    {
        // The limit is inclusive, measured in world units from the musician's real position.
        return Vector3.Distance(targetPosition, musicPlayer.Player.GetRealPosition()) <= 21.25f;
    }

    /// <summary>
    /// Gets how much player will attack again each turn.
    /// </summary>
    public virtual float GetAttackNumberMultiplier(PlayerCharacter player)
    {
        // The defaults below are neutral: multipliers and penalties are 1, increments 0 and flags
        // false, so an attack changes only what it overrides.
        return 1;
    }

    /// <summary>
    /// Gets how much enemy will attack again each turn.
    /// </summary>
    public virtual float GetAttackNumberPenalty(Enemy enemy)
    {
        return 1;
    }

    /// <summary>
    /// Gets how much magic power is incremented by.
    /// </summary>
    public virtual int GetMagicIncrement(PlayerCharacter player)
    {
        return 0;
    }

    /// <summary>
    /// Gets how much elemental bonus is incremented by.
    /// </summary>
    public virtual int GetElementalBonusIncrement(PlayerCharacter player)
    {
        return 0;
    }

    /// <summary>
    /// Gets how much experience multiplier is increased by.
    /// </summary>
    public virtual float GetExperienceMultiplier(PlayerCharacter player)
    {
        return 1;
    }

    /// <summary>
    /// Gets how much physical defense multiplier is increased by.
    /// </summary>
    public virtual float GetPhysicalDefenseMultiplier(PlayerCharacter player)
    {
        return 1;
    }

    /// <summary>
    /// Gets how much physical offense of enemy is reduced by.
    /// </summary>
    public virtual float GetPhysicalDefensePenalty(Enemy enemy)
    {
        return 1;
    }

    /// <summary>
    /// Gets how much mental penalty of enemy is increased by.
    /// </summary>
    public virtual float GetPsychicalDefensePenalty(Enemy enemy)
    {
        return 1;
    }

    /// <summary>
    /// Gets how much overall defense multiplier is increased by.
    /// </summary>
    public virtual float GetOverallDefenseMultiplier(PlayerCharacter player)
    {
        return 1;
    }

    /// <summary>
    /// Gets how much speed is incremented by.
    /// </summary>
    public virtual int GetSpeedIncrement(PlayerCharacter player)
    {
        return 0;
    }

    /// <summary>
    /// Gets how much speed is decremented by.
    /// </summary>
    public virtual int GetSpeedDecrement(Enemy enemy)
    {
        return 0;
    }

    /// <summary>
    /// Does music power fly player?
    /// </summary>
    public virtual bool IsFlying(PlayerCharacter player)
    {
        return false;
    }

    /// <summary>
    /// Are we in a dry spot?
    /// </summary>
    public virtual bool IsInDrySpot(Vector3 targetPosition)
    {
        return false;
    }

    /// <summary>
    /// Gets looting level for enemy.
    /// </summary>
    public virtual int GetLootingLevel(Enemy enemy)
    {
        return -1;
    }

    /// <summary>
    /// Gets multiplier of money/item bonus from a dead monster.
    /// </summary>
    public virtual float GetLootMultiplier(Enemy enemy)
    {
        return 1;
    }

    /// <summary>
    /// Has player scared some monsters with her/his voice?
    /// </summary>
    public virtual bool IsFearedBy(PlayerCharacter player, Enemy enemy)
    {
        return false;   
    }

    public virtual float GetMagicalDefenseMultiplier(PlayerCharacter player)
    {
        return 1;
    }

    public virtual float GetMagicalDefenseIncrement(PlayerCharacter player)
    {
        return 0;
    }

    public virtual float GetMagicalDefenseDecrement(Enemy enemy)
    {
        return 0;
    }

    public virtual bool ShowFightOrder()
    {
        // most attacks hide this order for now
        return false;
    }

    public virtual void HandleVisualEffect()
    {
        // most attacks have no visual effect
    }

    public string GetInstrumentsString()
    {
        var result = new System.Text.StringBuilder();
        var first = true;
        // Instruments with no name are skipped, and the separator goes only between names, as in
        // "A, B".
        for (int i = 0; i < SupportedInstruments.Length; i++)
        {
            InstrumentType instrumentType = SupportedInstruments[i];
            string instrumentName = LevelData.GetInstrumentTypeName(instrumentType);
            if (!string.IsNullOrEmpty(instrumentName))
            {
                if (!first)
                {
                    result.Append(", ");
                }
                result.Append(instrumentName);
                first = false;
            }
        }
        return result.ToString();
    }
}
