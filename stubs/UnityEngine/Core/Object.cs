// Stand-in for the Unity engine: UnityEngine.Object (null-on-destroy, Instantiate, Destroy, Find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        string _name;
        internal bool destroyed;

        public string name
        {
            get { return this is Component c && c.gameObject != null ? c.gameObject.name : _name; }
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else _name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => (this ? name : "null") + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => id;

        // As in Unity: a destroyed object equals null, but two destroyed objects are still different objects.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, null) ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(b, null) ? a.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // Instantiate: clones the object (a GameObject with its whole tree) and remaps references inside the tree.
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                // The memberwise copy here is shallow, so lists and nested objects stay shared
                // with the original. It also carries over the readonly id, so the copy has the
                // same GetInstanceID and hash code. Unity copies serialized data into a new
                // instance with a new ID.
                var copy = (Object)original.MemberwiseClone();
                copy.destroyed = false;
                copy._name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root;
            using (EngineHost.Defer())
            {
                root = CloneTree(src.transform, map);
                root.name = src.name + "(Clone)";
                foreach (var pair in map.ToList())
                    if (pair.Key is Transform t) ((Transform)pair.Value).CopyFrom(t);
                    else if (pair.Key is Component c) CopyFields(c, pair.Value, map);
                if (!pos.HasValue && src.transform.parentValue != null && !(src.transform is RectTransform) && (parent == null || worldStays))
                { pos = src.transform.position; rot = src.transform.rotation; }
                if (pos.HasValue) { root.transform.position = pos.Value; root.transform.rotation = rot.Value; }
                if (parent != null) root.transform.SetParent(parent, worldStays);
            }
            return map[original];
        }

        static GameObject CloneTree(Transform t, Dictionary<Object, Object> map)
        {
            var s = t.gameObject;
            var go = new GameObject(s.name) { tag = s.tag, layer = s.layer, isStatic = s.isStatic };
            go.hideFlags = s.hideFlags;
            go.activeSelfValue = s.activeSelfValue;
            map[s] = go;
            if (t is RectTransform) go.AddComponent<RectTransform>();
            map[t] = go.transform;
            foreach (var c in s.components.Skip(1))
                if (c) map[c] = go.AddComponent(c.GetType());
            foreach (Transform child in t)
                CloneTree(child, map).transform.SetParent(go.transform, false);
            return go;
        }

        // Copies the fields Unity would serialize (all fields for engine types); Object references into the tree are remapped.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            bool engine = from.GetType().Namespace?.StartsWith("UnityEngine") == true;
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (engine || (f.IsPublic ? !f.IsDefined(typeof(NonSerializedAttribute), false) : f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && Serializable(f.FieldType))
                        f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
            if (from is Behaviour b) ((Behaviour)to).enabledValue = b.enabledValue;
        }

        // Unity's serializer leaves no serialized field null: strings, arrays, lists and [Serializable] classes start empty.
        internal static void InitSerialized(object o, int depth = 0)
        {
            if (depth > 6 || o.GetType().Namespace?.StartsWith("UnityEngine") == true) return;
            for (var t = o.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (f.GetValue(o) != null || f.IsInitOnly || (f.IsPublic ? f.IsDefined(typeof(NonSerializedAttribute), false) : !f.IsDefined(typeof(SerializeField), true))
                        || !Serializable(ft) || ft.IsValueType || typeof(Object).IsAssignableFrom(ft)) continue;
                    object v = ft == typeof(string) ? "" : ft.IsArray ? Array.CreateInstance(ft.GetElementType(), 0)
                        : ft.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(ft, true) : null;
                    if (v == null) continue;
                    f.SetValue(o, v);
                    if (!ft.IsArray && !ft.IsGenericType && ft != typeof(string)) InitSerialized(v, depth + 1);
                }
        }

        static bool Serializable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray && Serializable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0])
            || t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !t.IsGenericType;

        // A listener written as a lambda in a host-built prefab acts like a persistent call: its captured objects follow the clone.
        static object CloneClosure(object closure, Dictionary<Object, Object> map, int depth)
        {
            var copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(closure.GetType());
            foreach (var f in closure.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(copy, CopyValue(f.GetValue(closure), map, depth + 1));
            return copy;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Delegate d)
                return Delegate.Combine(d.GetInvocationList().Select(x => x.Target is Object t && map.TryGetValue(t, out var n)
                    ? Delegate.CreateDelegate(x.GetType(), n, x.Method)
                    : x.Target != null && x.Target.GetType().IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false)
                        ? Delegate.CreateDelegate(x.GetType(), CloneClosure(x.Target, map, depth), x.Method) : x).ToArray());
            if (depth > 7) return v;
            if (v is Array a)
            {
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) nl.Add(CopyValue(x, map, depth + 1));
                return nl;
            }
            if (!v.GetType().IsDefined(typeof(SerializableAttribute), false) || v.GetType().Namespace?.StartsWith("System") == true) return v;
            var copy = v.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(v.GetType(), true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(v.GetType());
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) EngineHost.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineHost.DestroyNow(obj); }
        /// <summary>
        /// The allowDestroyingAssets flag is ignored, so assets are destroyed either way. Unity
        /// refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (var go in EngineHost.SceneObjects())
                if (go.activeInHierarchy)
                {
                    if (type.IsInstanceOfType(go)) list.Add(go);
                    foreach (var c in go.components) if (c && type.IsInstanceOfType(c)) list.Add(c);
                }
            return list.ToArray();
        }
    }
}
