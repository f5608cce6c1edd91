// Stand-in for the Unity engine: Animation, AnimationState, AnimationClip, AnimationEvent, Animator (nothing is posed; play state follows the clock).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public WrapMode wrapMode;
    }

    public class AnimationEvent
    {
        public Object objectReferenceParameter;
    }

    // Time runs from the clock while enabled; a clip that does not loop stops (and rewinds) at its end.
    public class AnimationState : TrackedReference
    {
        public string name;
        public AnimationClip clip;
        public WrapMode wrapMode;
        bool _enabled; float _time, _speed = 1f, _stamp;
        public float length => clip != null ? clip.length : 0f;
        bool Loops => (wrapMode == WrapMode.Default && clip != null ? clip.wrapMode : wrapMode) is WrapMode.Loop or WrapMode.PingPong or WrapMode.ClampForever;
        void Advance()
        {
            if (!_enabled) { _stamp = Time.time; return; }
            _time += (Time.time - _stamp) * _speed; _stamp = Time.time;
            if (!Loops && (_speed >= 0 ? _time >= length : _time <= 0)) { _enabled = false; _time = 0f; }
        }
        public bool enabled { get { Advance(); return _enabled; } set { Advance(); _enabled = value; } }
        public float time { get { Advance(); return _time; } set { Advance(); _time = value; } }
        public float speed { get => _speed; set { Advance(); _speed = value; } }
        public float normalizedTime { get => length > 0 ? time / length : 0f; set => time = value * length; }
        internal void Stop() { _enabled = false; _time = 0f; _stamp = Time.time; }
    }

    public class TrackedReference
    {
        public static implicit operator bool(TrackedReference r) => r != null;
    }

    public class Animation : Behaviour, IEnumerable
    {
        public AnimationClip clip;
        public AnimationCullingType cullingType;
        readonly List<AnimationState> _states = new List<AnimationState>();
        string _queued; float _queuedAt;

        AnimationState State(string name) { CheckQueue(); return _states.Find(s => s.name == name); }
        public AnimationState this[string name] => State(name);
        public void AddClip(AnimationClip clip, string newName)
        {
            var s = _states.Find(x => x.name == newName);
            if (s == null) _states.Add(s = new AnimationState { name = newName });
            s.clip = clip;
        }
        public AnimationClip GetClip(string name) => State(name)?.clip;
        public bool Play() => clip != null && Play(clip.name);
        public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer)
        {
            var s = State(animation);
            if (s == null && clip != null && clip.name == animation) { AddClip(clip, animation); s = State(animation); }
            if (s == null) return false;
            foreach (var o in _states) if (o != s) o.Stop();
            _queued = null; s.enabled = true;
            return true;
        }
        public void CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer) => Play(animation, mode);
        // Starts the named state when the playing ones have ended.
        public AnimationState CrossFadeQueued(string animation)
        {
            float end = Time.time;
            foreach (var s in _states) if (s.enabled) end = System.Math.Max(end, Time.time + (s.speed >= 0 ? s.length - s.time : s.time) / System.Math.Max(System.Math.Abs(s.speed), 1e-6f));
            if (end <= Time.time) { Play(animation); return State(animation); }
            _queued = animation; _queuedAt = end;
            return _states.Find(s => s.name == animation);
        }
        void CheckQueue()
        {
            if (_queued == null || Time.time < _queuedAt) return;
            var name = _queued; _queued = null; Play(name);
            var s = _states.Find(x => x.name == name);
            if (s != null) s.time = (Time.time - _queuedAt) * s.speed;
        }
        public void Stop() { _queued = null; foreach (var s in _states) s.Stop(); }
        public void Sample() { }
        public bool IsPlaying(string name) { var s = State(name); return s != null && s.enabled; }
        public bool isPlaying { get { CheckQueue(); return _states.Exists(s => s.enabled) || _queued != null; } }
        public IEnumerator GetEnumerator() { CheckQueue(); return _states.ToArray().GetEnumerator(); }
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash, shortNameHash;
    }

    // Holder: triggers and parameters are kept; the current state is the one last given to Play.
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        readonly HashSet<int> _triggers = new HashSet<int>(), _states = new HashSet<int>();
        AnimatorStateInfo _current;

        public static int StringToHash(string name)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name)) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
            return (int)~c;
        }
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => _triggers.Remove(StringToHash(name));
        public void Play(string stateName, int layer = -1)
        {
            var full = stateName.Contains(".") ? stateName : "Base Layer." + stateName;
            _current = new AnimatorStateInfo { fullPathHash = StringToHash(full), shortNameHash = StringToHash(full.Substring(full.LastIndexOf('.') + 1)) };
            _states.Add(_current.fullPathHash); _states.Add(_current.shortNameHash);
        }
        public bool HasState(int layerIndex, int stateID) => _states.Contains(stateID);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _current;
    }
}
