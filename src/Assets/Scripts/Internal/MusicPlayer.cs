/*
 * Represents one playing music attack tied to a player character, registered in
 * LevelData.MusicPlayers while enabled. Setting Attack or Player mirrors the attack's display name
 * and the player's id into PersistentData, and the Player setter also reparents this object under
 * the player. GetMaxVolume turns the active player's distance into a volume. OnDestroy
 * unregisters, removes spawned block effects and destroys the attack object once it has no active
 * music players left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MusicPlayer : LevelDataDependent
{
    [HideInInspector] public MusicPlayer.PersistentMusicPlayerData PersistentData;
    [HideInInspector] public List<BlockEffect> EffectInstances = new List<BlockEffect>();
    [HideInInspector] public FadeVolume FadeVolume;
    MusicAttack _attack;
    PlayerCharacter _player;

    public override void OnEnable()
    {
        base.OnEnable();
        // The Contains check keeps a re-enabled player from being listed twice.
        if (!LevelData.MusicPlayers.Contains(this))
        {
            LevelData.MusicPlayers.Add(this);
        }
    }

    public MusicAttack Attack
    {
        get { return _attack; }
        set
        {
            _attack = value;
            if (_attack)
            {
                PersistentData.AttackName = _attack.DisplayName;
            }
            else
            {
                PersistentData.AttackName = null;
            }
        }
    }

    public PlayerCharacter Player
    {
        get { return _player; }
        set
        {
            _player = value;
            if (_player)
            {
                transform.SetParent(_player.transform);
                PersistentData.PlayerId = _player.UniqueObjectId;
            }
            else
            {
                transform.SetParent(null);
                PersistentData.PlayerId = null;
            }

            // Reset after reparenting so the object sits at the player's position, or at the world
            // origin when detached.
            transform.localPosition = Vector3.zero;
        }
    }

    public float GetMaxVolume()
    {
        if (LevelData.ActiveEnvironmentDamage && LevelData.ActiveEnvironmentDamage.IsUnderwater)
        {
            // Under water, a Moses attack is heard at full volume or not at all, depending on
            // whether the active player is affected.
            var moses = _attack as Moses;
            if (moses)
            {
                return LevelData.ActiveEnvironmentDamage.IsPlayerAffected(LevelData.ActivePlayer) ? 0.0f : 1.0f;
            }
        }

        // Expects Attack to be set. Volume falls linearly from 1 at the player to 0 at 21.25
        // units: 8.5 units apart gives 1 - 0.4 = 0.6.
        if (_attack.IsInRange(LevelData.ActivePlayer.GetRealPosition(), this))
        {
            return 1.0f - Vector3.Distance(Player.GetRealPosition(), LevelData.ActivePlayer.GetRealPosition()) / 21.25f;
        }

        return 0f;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        if (LevelData)
        {
            LevelData.MusicPlayers.Remove(this);
        }

        DestroyVisualEffects();

        // Errors here are logged instead of thrown, so the rest of OnDestroy is not interrupted.
        try
        {
            if (Attack && Attack.GetActiveMusicPlayers().Count <= 0)
            {
                DestroyImmediate(Attack.gameObject);
            }
        }
        catch (Exception ex)
        {
            Debug.Log(ex);
        }
    }

    public bool IsInRange(Vector3 targetPosition)
    {
        if (Attack == null || Player == null)
        {
            return false;
        }

        return Attack.IsInRange(targetPosition, this);
    }

    [Serializable]
    public class PersistentMusicPlayerData
    {
        [HideInInspector] public int Level;
        [HideInInspector] public string PlayerId;
        [HideInInspector] public string AttackName;
        [HideInInspector] public bool WillStop;
        [HideInInspector] public int AttackStepCount;
    }

    public virtual void DestroyVisualEffects()
    {
        if (LevelData == null)
        {
            return;
        }

        for (var index = 0; index < EffectInstances.Count; index++)
        {
            var blockEffect = EffectInstances[index];
            if (blockEffect)
            {
                // Destroy is deferred to the end of the frame; the list is cleared right away
                // regardless.
                Destroy(blockEffect.gameObject);
            }
        }
        EffectInstances.Clear();
        if (LevelData.GroupControls == null)
        {
            return;
        }
        LevelData.GroupControls.CheckCameraEffect();
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (!FadeVolume)
        {
            FadeVolume = GetComponent<FadeVolume>();
            if (FadeVolume)
            {
                FadeVolume.LinkedMusicPlayer = this;
            }
        }
    }
}
