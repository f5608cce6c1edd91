// Stand-in for the Unity engine: Resources (host-registered assets, text files, blank placeholders) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Func<Object>> factories = new Dictionary<string, Func<Object>>();
        internal static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        internal static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly string[] extensions = { "", ".txt", ".json", ".bytes", ".csv", ".srt", ".xml" };

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var type = systemTypeInstance;
            if (factories.TryGetValue(path, out var factory))
            {
                if (!cache.TryGetValue(path, out var o) || !o)
                    using (EngineHost.Defer()) { o = factory(); EngineHost.MakeAsset(o); cache[path] = o; }
                var found = Match(o, type);
                if (found || type != typeof(TextAsset)) return found;
            }
            if (type == typeof(TextAsset) || type == typeof(Object))
            {
                var file = extensions.Select(e => Path.Combine(AppContext.BaseDirectory, "Resources", path + e)).FirstOrDefault(File.Exists);
                if (file != null) return Cached(path + "|text", () => new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) });
                if (type == typeof(TextAsset)) return null;
            }
            if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                // A blank prefab named after the path, kept out of the scene, with the component asked for.
                var go = (GameObject)Cached(path, () => { var g = new GameObject(Path.GetFileName(path)) { asset = true }; return g; });
                if (typeof(Component).IsAssignableFrom(type) && go.GetComponent(type) == null && !type.IsAbstract && !type.IsInterface)
                    go.AddComponent(type);
                return Match(go, type);
            }
            if (type.IsAbstract) return null;
            // A path with nothing registered and no file still gives a new object named after the
            // path here, where Unity returns null for a missing resource.
            return Cached(path + "|" + type.FullName, () =>
            {
                var o = type == typeof(Texture2D) ? new Texture2D(2, 2) : (Object)Activator.CreateInstance(type, true);
                o.name = Path.GetFileName(path);
                return o;
            });
        }
        static Object Cached(string key, Func<Object> make) => cache.TryGetValue(key, out var o) && o ? o : cache[key] = make();
        static Object Match(Object o, Type type)
        {
            if (type.IsInstanceOfType(o)) return o;
            if (o is GameObject g && typeof(Component).IsAssignableFrom(type)) return g.GetComponent(type);
            if (o is Component c && type == typeof(GameObject)) return c.gameObject;
            return null;
        }

        /// <summary>
        /// This stub does nothing here, while Unity unloads the asset from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true, progress = 1f };
    }
}
