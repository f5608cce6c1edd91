// Stand-in for the Unity engine: the player loop and the host's controls (scenes, resources, frames, input).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal sealed class Invocation { public MonoBehaviour owner; public string method; public float time, rate; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<Behaviour> starts = new List<Behaviour>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly List<GameObject> dirty = new List<GameObject>();
        static readonly HashSet<GameObject> dirtySet = new HashSet<GameObject>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        internal static readonly SortedDictionary<int, KeyValuePair<string, Action>> scenes = new SortedDictionary<int, KeyValuePair<string, Action>>();
        static int deferDepth, fixedSteps;
        static bool inEndOfFrame;
        static KeyValuePair<int, AsyncOperation>? pendingLoad;

        public static string OpenedURL;
        public static bool QuitRequested;
        public static readonly List<string> Errors = new List<string>();

        // ---- host registrations ----
        public static void RegisterScene(int index, string name, Action build) => scenes[index] = new KeyValuePair<string, Action>(name, build);
        public static void RegisterResource(string path, Func<Object> factory) { Resources.factories[path] = factory; Resources.cache.Remove(path); }
        public static void RegisterPrefab(string path, GameObject prefab) { MakeAsset(prefab); Resources.prefabs.Add(prefab); RegisterResource(path, () => prefab); }
        public static void RegisterPrefab(string path, Func<GameObject> build) => RegisterResource(path, build);
        internal static void MakeAsset(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (ReferenceEquals(go, null) || go.IsAsset) return;
            go.transform.SetParent(null, false);
            go.asset = true;
            Sync(go);
        }

        // Build: objects made inside get Awake/OnEnable once the whole build is done (as a scene or a prefab clone).
        public static void Build(Action build) { using (Defer()) build(); }
        internal static IDisposable Defer() { deferDepth++; return new Deferral(); }
        sealed class Deferral : IDisposable
        {
            public void Dispose()
            {
                if (--deferDepth > 0) return;
                var list = dirty.ToList(); dirty.Clear(); dirtySet.Clear();
                foreach (var g in list) Sync(g);
            }
        }

        public static IEnumerable<GameObject> SceneObjects() => objects.Where(g => !g.destroyed && !g.IsAsset).ToList();

        // ---- life cycle ----
        internal static MethodInfo FindMethod(Type type, string name, int argc)
        {
            var key = (type, name, argc);
            if (methods.TryGetValue(key, out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argc && !x.IsGenericMethodDefinition);
            return methods[key] = m;
        }
        internal static void Call(Behaviour b, MethodInfo m, object[] args)
        {
            try
            {
                var r = m.Invoke(b, args);
                if (r is IEnumerator e && b is MonoBehaviour mb) StartCoroutine(mb, e, null);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        static void Call(Behaviour b, string name) { var m = FindMethod(b.GetType(), name, 0); if (m != null) Call(b, m, null); }

        internal static void Sync(GameObject go, Behaviour only = null)
        {
            if (ReferenceEquals(go, null)) return;
            if (deferDepth > 0) { if (dirtySet.Add(go)) dirty.Add(go); return; }
            if (only != null) { Apply(only); return; }
            foreach (var g in go.Tree().ToList())
                foreach (var b in g.components.OfType<Behaviour>().ToList()) Apply(b);
        }
        static void Apply(Behaviour b)
        {
            bool Active() => !b.destroyed && b.go.activeInHierarchy && !b.go.IsAsset;
            if (!b.awoken && Active()) { b.awoken = true; Call(b, "Awake"); }
            bool want = Active() && b.enabledValue;
            if (want && !b.live)
            {
                b.live = true;
                Call(b, "OnEnable");
                if (!b.started && !b.startQueued) { b.startQueued = true; starts.Add(b); }
            }
            else if (!want && b.live) { b.live = false; Call(b, "OnDisable"); }
            if (!Active() && b is MonoBehaviour mb) StopCoroutines(mb, c => true);
        }
        static void RunStarts()
        {
            while (starts.Count > 0)
            {
                var list = starts.ToList(); starts.Clear();
                foreach (var b in list)
                {
                    b.startQueued = false;
                    if (b.live && !b.started) { b.started = true; Call(b, "Start"); }
                }
            }
        }
        static void Broadcast(string name)
        {
            foreach (var b in behaviours.ToArray())
                if (b.live && b.started && b is MonoBehaviour) Call(b, name);
        }

        internal static void ScheduleDestroy(Object obj, float t) => pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var tree = go.Tree().ToList();
                var all = tree.SelectMany(g => g.components.OfType<Behaviour>()).ToList();
                foreach (var b in all) if (b.live) { b.live = false; Call(b, "OnDisable"); }
                foreach (var b in all) if (b.awoken && !b.destroyed) Call(b, "OnDestroy");
                go.transform.parentValue?.children.Remove(go.transform);
                go.transform.parentValue = null;
                foreach (var g in tree) { g.destroyed = true; foreach (var c in g.components) c.destroyed = true; }
            }
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    if (b.live) { b.live = false; Call(b, "OnDisable"); }
                    if (b.awoken) Call(b, "OnDestroy");
                }
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        // ---- coroutines and Invoke ----
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string method)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!mb.gameObject.activeInHierarchy || mb.gameObject.IsAsset)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = mb, routine = routine, method = method };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour mb, Func<Coroutine, bool> which)
        {
            foreach (var c in coroutines) if (ReferenceEquals(c.owner, mb) && which(c)) c.done = true;
        }
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { co.done = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator inner) { co.stack.Push(inner); continue; }
                co.wait = y;
                co.readyFrame = Time.frameCount + 1;
                if (y is WaitForSeconds w) co.until = Time.time + w.seconds;
                else if (y is WaitForEndOfFrame) co.readyFrame = inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                else if (y is WaitForFixedUpdate) co.readyFixed = fixedSteps + 1;
                return;
            }
        }
        // phase: 0 after Update, 1 fixed step, 2 end of frame
        static bool Ready(Coroutine co, int phase)
        {
            switch (co.wait)
            {
                case WaitForEndOfFrame _: return phase == 2 && Time.frameCount >= co.readyFrame;
                case WaitForFixedUpdate _: return phase == 1 && fixedSteps >= co.readyFixed;
            }
            if (phase != 0) return false;
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.frameCount >= co.readyFrame && Time.time >= co.until;
                case Coroutine c: return c.done;
                case AsyncOperation a: return a.isDone;
                case WWW w: return w.isDone;
                default: return Time.frameCount >= co.readyFrame;
            }
        }
        static void Resume(int phase)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) co.done = true;
                else if (Ready(co, phase)) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float rate) =>
            invokes.Add(new Invocation { owner = mb, method = method, time = Time.time + time, rate = rate });
        static void RunInvokes()
        {
            foreach (var i in invokes.ToArray())
            {
                if (!i.owner) { invokes.Remove(i); continue; }
                if (Time.time < i.time || !invokes.Contains(i)) continue;
                if (i.rate > 0) i.time += i.rate; else invokes.Remove(i);
                var m = FindMethod(i.owner.GetType(), i.method, 0);
                if (m == null) Debug.LogError("Trying to Invoke method: " + i.owner.GetType().Name + "." + i.method + " couldn't be called.");
                else Call(i.owner, m, null);
            }
        }

        // ---- scenes ----
        internal static bool FindScene(int index, string name, out int found)
        {
            found = name == null ? index : scenes.FirstOrDefault(s => s.Value.Key == name).Key;
            return scenes.TryGetValue(found, out var s) && (name == null || s.Key == name);
        }
        internal static AsyncOperation RequestLoad(int index, string name)
        {
            if (!FindScene(index, name, out int found))
            {
                Debug.LogError("Level '" + name + "' (" + index + ") couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            // Only one load waits at a time, so a second request before the frame ends replaces
            // the first. Unity instead carries out queued loads one after another.
            pendingLoad = new KeyValuePair<int, AsyncOperation>(found, op);
            return op;
        }
        public static void LoadFirstScene() => LoadScene(0, null, false);
        static void LoadScene(int index, AsyncOperation op, bool notify)
        {
            foreach (var go in SceneObjects().Where(g => g.transform.parentValue == null && !g.keepOnLoad).ToList()) DestroyNow(go);
            Application.loadedLevelValue = index;
            Time.levelLoadTime = Time.time;
            Build(scenes[index].Value);
            if (notify)
                foreach (var b in behaviours.ToArray())
                    if (b.live && b is MonoBehaviour) { var m = FindMethod(b.GetType(), "OnLevelWasLoaded", 1); if (m != null) Call(b, m, new object[] { index }); }
            if (op != null) { op.progress = 1f; op.isDone = true; }
        }

        // ---- the frame ----
        public static void Frames(int n, float deltaTime = 1f / 30f) { for (int i = 0; i < n; i++) Frame(deltaTime); }
        public static void Frame(float deltaTime = 1f / 30f)
        {
            Time.Advance(deltaTime);
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                fixedSteps++;
                RunStarts();
                Broadcast("FixedUpdate");
                Resume(1);
            }
            RunStarts();
            Broadcast("Update");
            Resume(0);
            foreach (var b in behaviours.ToArray()) if (b.live && b is Animator animator) animator.Tick(Time.deltaTime);
            RunInvokes();
            Broadcast("LateUpdate");
            inEndOfFrame = true;
            Resume(2);
            inEndOfFrame = false;
            foreach (var p in pendingDestroy.ToList())
                if (p.Value <= Time.time) { pendingDestroy.Remove(p); DestroyNow(p.Key); }
            if (pendingLoad is KeyValuePair<int, AsyncOperation> load)
            {
                if (!load.Value.allowSceneActivation) load.Value.progress = .9f;
                else { pendingLoad = null; LoadScene(load.Key, load.Value, true); }
            }
            Input.EndFrame();
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }

        // ---- input ----
        public static void PressKey(KeyCode key) => Input.Press("K" + key);
        public static void SetKey(KeyCode key, bool down) => Input.Set("K" + key, down);
        public static void PressButton(string name) => Input.Press("B" + name);
        public static void SetButton(string name, bool down) => Input.Set("B" + name, down);
        public static void SetAxis(string name, float value) => Input.axes[name] = value;
        public static void SetMouse(Vector3 position, bool down) { Input.mousePosition = position; Input.Set("K" + KeyCode.Mouse0, down); }
        public static void ClickMouse(Vector3 position) { Input.mousePosition = position; Input.Press("K" + KeyCode.Mouse0); }
        public static void SetScroll(Vector2 delta) => Input.mouseScrollDelta = delta;
        public static void SetTouches(params Touch[] touches) => Input.touches = touches;
        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }
        // The application sent to the background (paused) or back: OnApplicationPause on every active script.
        public static void ApplicationPause(bool paused)
        {
            foreach (var b in behaviours.ToArray())
                if (b.live && b is MonoBehaviour) { var m = FindMethod(b.GetType(), "OnApplicationPause", 1); if (m != null) Call(b, m, new object[] { paused }); }
        }

        // ---- reset ----
        public static void Reset() => Reset(false);
        public static void ResetAll() => Reset(true);
        static void Reset(bool all)
        {
            foreach (var go in objects.Where(g => !g.destroyed && g.transform.parentValue == null && (all || !Resources.prefabs.Contains(g))).ToList()) DestroyNow(go);
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.Clear(); invokes.Clear(); starts.Clear(); pendingDestroy.Clear(); dirty.Clear(); dirtySet.Clear();
            pendingLoad = null; deferDepth = 0; fixedSteps = 0;
            Resources.cache.Clear();
            if (all) { scenes.Clear(); Resources.factories.Clear(); Resources.prefabs.Clear(); }
            Time.Reset(); Input.Reset(); Application.Reset(); PlayerPrefs.Reset();
            Screen.width = 1920; Screen.height = 1080;
            Errors.Clear(); OpenedURL = null; QuitRequested = false;
        }
    }
}
