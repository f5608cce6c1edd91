// Stand-in for the Unity engine: Animation, AnimationState, AnimationClip, AnimationEvent, Animator and its controller (nothing is posed; play state follows the clock).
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
        public float time, floatParameter;
        public string functionName, stringParameter;
        public int intParameter;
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
        /// <summary>
        /// The mode argument is ignored, so every other state is stopped whatever mode is passed.
        /// Unity's StopSameLayer stops only the states in the same layer.
        /// </summary>
        public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer)
        {
            var s = State(animation);
            if (s == null && clip != null && clip.name == animation) { AddClip(clip, animation); s = State(animation); }
            if (s == null) return false;
            foreach (var o in _states) if (o != s) o.Stop();
            _queued = null; s.enabled = true;
            return true;
        }
        /// <summary>
        /// fadeLength and mode are ignored, so this switches at once exactly as Play does. Unity
        /// instead blends the state weights over fadeLength seconds.
        /// </summary>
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
        /// <summary>
        /// The body is empty, so nothing is posed. Unity samples the current state of the
        /// animations onto the object's transforms.
        /// </summary>
        public void Sample() { }
        public bool IsPlaying(string name) { var s = State(name); return s != null && s.enabled; }
        public bool isPlaying { get { CheckQueue(); return _states.Exists(s => s.enabled) || _queued != null; } }
        public IEnumerator GetEnumerator() { CheckQueue(); return _states.ToArray().GetEnumerator(); }
    }

    // The controller asset: its states (a clip each: length, loop, events, the root motion it carries; the state it exits to, itself to stay),
    // the default state, and the transitions a trigger takes (from one state, or from any when From is null).
    public class RuntimeAnimatorController : Object
    {
        public class State { public string Name, Exit; public float Length = 1f; public bool Loop; public Vector3 Move; public float Turn; public AnimationEvent[] Events = new AnimationEvent[0]; }
        public class Transition { public string From, Trigger, To; }
        public List<State> States = new List<State>();
        public List<Transition> Transitions = new List<Transition>();
        public string DefaultState;
        public State AddState(string name, float length = 1f, bool loop = false, params AnimationEvent[] events)
        {
            var s = new State { Name = name, Length = length, Loop = loop, Events = events };
            States.Add(s); if (DefaultState == null) DefaultState = name;
            return s;
        }
        public void AddTransition(string trigger, string to, string from = null) => Transitions.Add(new Transition { From = from, Trigger = trigger, To = to });
        internal State Find(int hash) => States.Find(s => Animator.StringToHash(s.Name) == hash || Animator.StringToHash("Base Layer." + s.Name) == hash);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash, shortNameHash, nameHash;
        public float normalizedTime, length;
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash || Animator.StringToHash(name) == fullPathHash;
    }

    // Runs its controller after Update: enters the default state, a set trigger takes its transition, a state that does not loop
    // returns to its exit state when its length has passed; events go to the object's scripts as their time passes; root motion moves the object.
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
        HashSet<int> _triggers = new HashSet<int>();
        RuntimeAnimatorController.State _state;
        float _time;

        public static int StringToHash(string name)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name)) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); }
            return (int)~c;
        }
        void OnEnable() { _state = null; _triggers = new HashSet<int>(); }
        public void SetTrigger(string name) => _triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => _triggers.Add(id);
        public void ResetTrigger(string name) => _triggers.Remove(StringToHash(name));
        /// <summary>
        /// The layer argument is ignored, and a name no state matches does nothing. Only the single
        /// state machine of the controller is played.
        /// </summary>
        public void Play(string stateName, int layer = -1) { var s = runtimeAnimatorController ? runtimeAnimatorController.Find(StringToHash(stateName)) : null; if (s != null) Enter(s); }
        /// <summary>
        /// layerIndex is ignored because the stub models one layer only. Unity looks the state up
        /// in the layer given.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController && runtimeAnimatorController.Find(stateID) != null;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // layerIndex is ignored, so every index reports the one current state. Unity reports
            // the state of the layer given.
            Begin();
            if (_state == null) return default;
            int full = StringToHash("Base Layer." + _state.Name);
            return new AnimatorStateInfo { fullPathHash = full, nameHash = full, shortNameHash = StringToHash(_state.Name), length = _state.Length, normalizedTime = _state.Length > 0 ? _time / _state.Length : 0f };
        }
        void Begin() { if (_state == null && runtimeAnimatorController) Enter(runtimeAnimatorController.States.Find(s => s.Name == runtimeAnimatorController.DefaultState)); }
        void Enter(RuntimeAnimatorController.State s) { _state = s; _time = 0f; }

        internal void Tick(float deltaTime)
        {
            Begin();
            if (_state == null) return;
            var t = runtimeAnimatorController.Transitions.Find(x => (x.From == null || x.From == _state.Name) && _triggers.Contains(StringToHash(x.Trigger)));
            if (t != null) { _triggers.Remove(StringToHash(t.Trigger)); Enter(runtimeAnimatorController.Find(StringToHash(t.To))); }
            var s = _state; float from = _time, to = _time + deltaTime * speed, length = System.Math.Max(s.Length, 1e-4f);
            if (!s.Loop) to = System.Math.Min(to, length);
            _time = to;
            if (applyRootMotion && (s.Move != Vector3.zero || s.Turn != 0f))
            {
                var part = (to - from) / length;
                transform.position += transform.rotation * (s.Move * part);
                transform.rotation = transform.rotation * Quaternion.Euler(0f, s.Turn * part, 0f);
            }
            for (var cycle = Mathf.Floor(from / length) * length; cycle <= to && (s.Loop || cycle == 0f); cycle += length)
                foreach (var e in s.Events)
                    if (to > from && cycle + e.time >= from && (cycle + e.time < to || !s.Loop && to >= length && e.time <= to)) Send(e);
            if (_state == s && !s.Loop && to >= length && s.Exit != s.Name) Enter(runtimeAnimatorController.States.Find(x => x.Name == (s.Exit ?? runtimeAnimatorController.DefaultState)));
        }

        void Send(AnimationEvent e)
        {
            var found = false;
            foreach (var b in gameObject.GetComponents<MonoBehaviour>())
            {
                var m = EngineHost.FindMethod(b.GetType(), e.functionName, 1) ?? EngineHost.FindMethod(b.GetType(), e.functionName, 0);
                if (m == null || !b) continue;
                found = true;
                var p = m.GetParameters();
                var type = p.Length == 0 ? null : p[0].ParameterType;
                EngineHost.Call(b, m, type == null ? null : new[] { type == typeof(AnimationEvent) ? e : type == typeof(int) ? e.intParameter : type == typeof(float) ? e.floatParameter : type == typeof(string) ? e.stringParameter : (object)e.objectReferenceParameter });
            }
            if (!found) Debug.LogError("'" + name + "' AnimationEvent '" + e.functionName + "' has no receiver!");
        }
    }
}
