// Stand-in for the Unity player: the music part of the level's tools set (the HUD's keep-playing and pause buttons) and the music
// prefabs the scripts load: tools_music_player, the melodies' tracks for each instrument, and the instruments a bard holds.
using UnityEngine;

public static partial class Scenes
{
    static GameObject _musicPrefabs;

    static partial void MusicTools(LevelData levelData, Transform tools)
    {
        RegisterMusicPrefabs(tools.Find("SpellsController").GetComponent<SpellsController>());
        var hud = tools.Find("HudCanvas");
        // A tap keeps the melody, a long press asks to keep all: its pointer events go to the button, as EndTurn's do.
        var keep = Img("KeepPlaying", hud).gameObject.AddComponent<KeepPlayingButton>();
        Press(keep.gameObject, keep.PointerDown, keep.PointerUp);
        FightButton(keep.gameObject, ResizeAndAlignButton.ButtonVisibility.ActiveFightingMusicianOnly, 2, "button_keep_playing");
        FightButton("KeepPlayingAll", hud.Find("ContainedButtons"), ResizeAndAlignButton.ButtonVisibility.KeepPlayingConfirmation, 0, null, levelData.KeepPlayingAll)
            .GetComponent<ResizeAndAlignButton>().Alignment = ResizeAndAlignButton.ButtonAlignment.Contained;
        FightButton("PauseMusic", hud, ResizeAndAlignButton.ButtonVisibility.CanPauseMusic, 0, null, levelData.PauseOrResumeMusic);
    }

    // Registered once after each engine reset: the looping player a melody instantiates, the tracks, the instruments.
    static void RegisterMusicPrefabs(SpellsController spells)
    {
        if (_musicPrefabs)
            return;
        Prefab("tools_music_player", () =>
        {
            var player = Obj("tools_music_player", null);
            var source = player.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            player.AddComponent<FadeVolume>().FadeSpeed = 0.5f;
            player.AddComponent<MusicPlayer>();
            return player;
        });
        _musicPrefabs = Resources.Load<GameObject>("tools_music_player");
        foreach (var name in spells.MusicSpellNames)
        {
            var melody = Resources.Load<MusicAttack>(name);
            melody.PercussionTrack = Track(name + "_percussion");
            melody.StringTrack = Track(name + "_string");
            melody.BrassTrack = Track(name + "_brass");
            melody.BowedTrack = Track(name + "_bowed");
            melody.WoodwindTrack = Track(name + "_woodwind");
        }
        Instrument("item_drum_bohdran", Attack.InstrumentType.Percussion, InventoryItem.Wearability.InOneHand);
        Instrument("item_string_lute", Attack.InstrumentType.String, InventoryItem.Wearability.InBothHands);
        Instrument("item_brass_trumpet", Attack.InstrumentType.Brass, InventoryItem.Wearability.InOneHand);
        Instrument("item_bowed_violin", Attack.InstrumentType.Bowed, InventoryItem.Wearability.InBothHands);
        Instrument("item_woodwind_flute", Attack.InstrumentType.Woodwind, InventoryItem.Wearability.InOneHand);
    }

    static AudioClip Track(string name) => new AudioClip { name = name, length = 120f };

    static void Instrument(string path, Attack.InstrumentType type, InventoryItem.Wearability wearable) =>
        Item<InventoryItem>(path, wearable, 60, i => i.InstrumentType = type);
}
