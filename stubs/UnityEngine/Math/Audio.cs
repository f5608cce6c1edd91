// Stand-in for the Unity engine: AudioSource, AudioClip, AudioListener, AudioMixer (nothing is heard; the play state follows the clock).
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
        public int frequency { get; set; } = 44100;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, dopplerLevel = 1f, spatialBlend, maxDistance = 500f;
        public bool loop, playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;
        bool _playing; float _time, _stamp;

        // Play position advanced by the clock since it was last set; a non-looping clip stops at its end.
        void Advance()
        {
            if (!_playing) return;
            float len = clip != null ? clip.length : 0f;
            _time += (Time.time - _stamp) * pitch; _stamp = Time.time;
            if (len <= 0f || _time < len) return;
            if (loop) _time %= len; else { _playing = false; _time = 0f; }
        }
        public bool isPlaying { get { Advance(); return _playing; } }
        public float time { get { Advance(); return _time; } set { Advance(); _time = value; _stamp = Time.time; } }
        public int timeSamples { get => (int)(time * (clip != null ? clip.frequency : 44100)); set => time = value / (float)(clip != null ? clip.frequency : 44100); }
        public void Play() { if (clip == null) return; _playing = true; _time = 0f; _stamp = Time.time; }
        public void Stop() { _playing = false; _time = 0f; }
    }

    public class AudioListener : Behaviour
    {
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        /// <summary>
        /// This always stores the value and returns true, for any name. Unity returns false and
        /// sets nothing when the name is not an exposed parameter of the mixer.
        /// </summary>
        public bool SetFloat(string name, float value) { _values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer;
    }
}
