// Stand-in for the Unity engine: ParticleSystem (no particles are simulated; play state and lifetimes follow the clock).
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }

    public class ParticleSystem : Component
    {
        public float duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, emissionRate = 10f;
        public bool loop = true, enableEmission = true;
        public Color startColor = Color.white;
        public ParticleSystemSimulationSpace simulationSpace;
        bool _playing; float _started, _aliveUntil;

        public bool isPlaying => _playing && Time.time < EmittingUntil;
        public void Play() { if (!isPlaying) _started = Time.time; _playing = true; }
        float EmittingUntil => loop ? float.MaxValue : _started + duration;
        public void Stop() { if (_playing) _aliveUntil = Math.Max(_aliveUntil, Math.Min(Time.time, EmittingUntil) + startLifetime); _playing = false; }
        public void Clear() => _aliveUntil = 0f;
        public void Emit(Vector3 position, Vector3 velocity, float size, float lifetime, Color color) => _aliveUntil = Math.Max(_aliveUntil, Time.time + lifetime);
        // Playing, or particles emitted earlier still live.
        public bool IsAlive() => isPlaying || Time.time < _aliveUntil || (_playing && Time.time < EmittingUntil + startLifetime);
    }

    public class ParticleSystemRenderer : Renderer { }
}
