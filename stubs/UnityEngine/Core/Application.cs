// Stand-in for the Unity engine: Time, Application, Screen, SceneManagement.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum SystemLanguage { Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hungarian = 18 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Time
    {
        internal static float fixedTimeValue, levelLoadTime;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad => time - levelLoadTime;
        public static float fixedTime => fixedTimeValue;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
        // The process's clock (realtimeSinceStartup) runs on: the game's statics stamped with it outlive an engine reset.
        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTimeValue = levelLoadTime = 0;
            frameCount = 0; timeScale = 1f; fixedDeltaTime = .02f;
        }
    }

    public static class Application
    {
        internal static int loadedLevelValue = -1;
        public static int loadedLevel => loadedLevelValue;
        /// <summary>
        /// Unity returns a name for any loaded scene, but this stub gives an empty string whenever
        /// the current index has no entry in EngineHost.scenes, including -1 before any load.
        /// </summary>
        public static string loadedLevelName => EngineHost.scenes.TryGetValue(loadedLevelValue, out var s) ? s.Key : "";
        public static void LoadLevel(int index) => EngineHost.RequestLoad(index, null);
        public static void LoadLevel(string name) => EngineHost.RequestLoad(-1, name);
        public static AsyncOperation LoadLevelAsync(int index) => EngineHost.RequestLoad(index, null);
        public static AsyncOperation LoadLevelAsync(string levelName) => EngineHost.RequestLoad(-1, levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => EngineHost.FindScene(levelIndex, null, out _);
        public static bool CanStreamedLevelBeLoaded(string levelName) => EngineHost.FindScene(-1, levelName, out _);
        public static void Quit() { PlayerPrefs.Save(); EngineHost.QuitRequested = true; }
        /// <summary>
        /// Unity opens the address in the system browser, but this stub only records it in
        /// EngineHost.OpenedURL.
        /// </summary>
        public static void OpenURL(string url) => EngineHost.OpenedURL = url;

        /// <summary>
        /// Unity's folder depends on the platform and the project settings, but this stub uses the
        /// SEVENMAGES_DATA environment variable or a SevenMages folder under the temp path,
        /// creating it on each read.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("SEVENMAGES_DATA");
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Path.GetTempPath(), "SevenMages");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        /// <summary>
        /// Unity reports the running platform through a read-only property, but here it is a
        /// writable field that starts as LinuxPlayer.
        /// </summary>
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        /// <summary>
        /// Unity reads the operating system's language, but this stub starts at English unless the
        /// field is set.
        /// </summary>
        public static SystemLanguage systemLanguage = SystemLanguage.English;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static string version => "1.0";
        internal static void Reset() { loadedLevelValue = -1; targetFrameRate = -1; backgroundLoadingPriority = ThreadPriority.BelowNormal; }
    }

    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name => EngineHost.scenes.TryGetValue(buildIndex, out var s) ? s.Key : "";
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { buildIndex = Application.loadedLevel };
        public static void LoadScene(int sceneBuildIndex) => Application.LoadLevel(sceneBuildIndex);
        public static void LoadScene(string sceneName) => Application.LoadLevel(sceneName);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => Application.LoadLevelAsync(sceneBuildIndex);
        public static AsyncOperation LoadSceneAsync(string sceneName) => Application.LoadLevelAsync(sceneName);
    }
}
