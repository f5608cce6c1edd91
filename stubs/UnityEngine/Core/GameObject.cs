// Stand-in for the Unity engine: GameObject (components, activation, lookup, messages).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true, keepOnLoad, asset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; Attach(new Transform()); EngineHost.objects.Add(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Unity throws on a tag that is not defined in the project, but this stub stores any
        /// string.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Unity accepts only layers 0 to 31 and logs an error otherwise, but this stub stores any
        /// int.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parentValue == null || transform.parentValue.gameObject.activeInHierarchy);
        internal bool IsAsset => transform.root.gameObject.asset;
        public void SetActive(bool value) { if (activeSelfValue == value) return; activeSelfValue = value; EngineHost.Sync(this); }

        internal void Attach(Component c) { c.go = this; components.Add(c); if (c is Behaviour b) EngineHost.behaviours.Add(b); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponent(type, true);
        internal Component AddComponent(Type type, bool required)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform r) return r;
                var rt = new RectTransform();
                transform.ReplaceWith(rt);
                return rt;
            }
            if (required)
                foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                    foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                        if (t != null && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            Object.InitSerialized(c);
            Attach(c);
            if (c is Behaviour b) EngineHost.Sync(this, b);
            return c;
        }

        // Pre-order walk of this object and its descendants.
        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        static IEnumerable<Component> Of(IEnumerable<GameObject> gos, Type type) => gos.SelectMany(g => g.components.ToArray()).Where(c => c && type.IsInstanceOfType(c));
        IEnumerable<GameObject> Ancestry() { for (var t = transform; t != null; t = t.parentValue) yield return t.gameObject; }

        public Component GetComponent(Type type) => Of(new[] { this }, type).FirstOrDefault();
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public Component[] GetComponents(Type type) => Of(new[] { this }, type).ToArray();
        public T[] GetComponents<T>() => Of(new[] { this }, typeof(T)).Cast<T>().ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Of(Tree(includeInactive), type).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Of(Tree(includeInactive), type).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Of(Tree(includeInactive), typeof(T)).Cast<T>().ToArray();
        public Component GetComponentInParent(Type type) => Of(Ancestry().Where(g => g.activeInHierarchy), type).FirstOrDefault();
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Of(Ancestry().Where(g => includeInactive || g.activeInHierarchy), typeof(T)).Cast<T>().ToArray();

        // SendMessage: calls the named method (any access) on every MonoBehaviour of this object (not sent to inactive objects).
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (!Send(new[] { this }, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (!Send(Tree(false).ToList(), methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        static bool Send(IEnumerable<GameObject> gos, string methodName, object value)
        {
            bool found = false;
            foreach (var b in gos.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()))
            {
                var m = value != null ? EngineHost.FindMethod(b.GetType(), methodName, 1) ?? EngineHost.FindMethod(b.GetType(), methodName, 0)
                    : EngineHost.FindMethod(b.GetType(), methodName, 0) ?? EngineHost.FindMethod(b.GetType(), methodName, 1);
                if (m == null || !b) continue;
                found = true;
                var ps = m.GetParameters();
                object arg = value;
                if (ps.Length == 1 && value is string s && ps[0].ParameterType != typeof(string) && ps[0].ParameterType != typeof(object))
                    arg = ps[0].ParameterType.IsEnum ? Enum.Parse(ps[0].ParameterType, s) : Convert.ChangeType(s, ps[0].ParameterType, System.Globalization.CultureInfo.InvariantCulture);
                EngineHost.Call(b, m, ps.Length == 0 ? null : new[] { arg });
            }
            return found;
        }

        // Find: an active scene object by name or by "a/b" path ("/a/b" from a root).
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var go in EngineHost.SceneObjects())
            {
                if (go.name != parts[parts.Length - 1] || !go.activeInHierarchy) continue;
                var t = go.transform;
                int i = parts.Length - 2;
                for (; i >= 0 && (t = t.parentValue) != null && t.name == parts[i]; i--) { }
                if (i < 0 && (!rooted || t.parentValue == null)) return go;
            }
            return null;
        }
    }
}
