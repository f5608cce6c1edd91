// Stand-in for the Unity engine: yield instructions, Coroutine, AsyncOperation, WWW (local files only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal string method;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal bool done;
        internal int readyFrame, readyFixed;
        internal float until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
    }

    public class WWW : IDisposable
    {
        public string url { get; }
        public bool isDone { get; } = true;
        public string error { get; }
        public byte[] bytes { get; } = new byte[0];
        public string text => Encoding.UTF8.GetString(bytes);
        public float progress => 1f;

        // No network here: a file:// address is read from disk, any other fails as offline.
        public WWW(string url)
        {
            this.url = url;
            if (!url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) { error = "Cannot connect to destination host"; return; }
            var path = Uri.UnescapeDataString(url.Substring(7));
            if (path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1);
            if (File.Exists(path)) bytes = File.ReadAllBytes(path); else error = "Couldn't open file " + path;
        }
        /// <summary>
        /// The version argument is ignored and nothing is cached, unlike Unity, which keeps
        /// downloads keyed by version.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) => new WWW(url);
        public Texture2D texture { get { var t = new Texture2D(2, 2) { name = Path.GetFileName(url) }; t.LoadImage(bytes); return t; } }
        public Texture2D textureNonReadable => texture;
        public void Dispose() { }
    }
}
