// Stand-in for Unity's runtime statics: Time, Input, Application, Debug and its log path, Screen, settings.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// realtimeSinceStartup advances by the dt given to Advance each frame, not by wall-clock
        /// time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedDeltaTime { get; set; } = PlayerLoop.FrameTime;
        /// <summary>
        /// fixedTime and timeSinceLevelLoad both equal time here: there is no separate fixed step,
        /// and loading a scene resets nothing.
        /// </summary>
        public static float fixedTime => time;
        public static float timeScale { get; set; } = 1f;
        public static float timeSinceLevelLoad => time;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>Presses keys for the next frame, as a player would.</summary>
        public static void Press(params KeyCode[] keys) => pending.UnionWith(keys);
        internal static void NextFrame()
        {
            down = new HashSet<KeyCode>(pending);
            pending.Clear();
        }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// Same as GetKeyDown: a key counts as held only during the frame NextFrame made it down.
        /// Unity's GetKey stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
        /// <summary>
        /// Key releases and mouse buttons are never reported; GetKeyUp and GetMouseButtonDown are
        /// always false.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition { get; set; }
        public static bool GetMouseButtonDown(int button) => false;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }
    public enum RuntimePlatform { WindowsPlayer = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();
        private static readonly Dictionary<LogType, StackTraceLogType> traceTypes = new Dictionary<LogType, StackTraceLogType>();

        public static event LogCallback logMessageReceived;
        public static event LowMemoryCallback lowMemory;
        public static event Action quitting;
        public static int targetFrameRate { get; set; } = -1;
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static string version => "1.0";
        public static string productName => "Rounds";
        public static string dataPath { get; set; } = "Rounds_Data";
        public static string persistentDataPath { get; set; } = "persistent";
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        /// <summary>The exit code asked for by Quit, or null while the program runs.</summary>
        public static int? QuitCode { get; private set; }

        public static void Quit() => Quit(0);
        /// <summary>
        /// Only the first exit code is kept and nothing stops. Unlike Unity, Quit does not raise
        /// quitting; only RaiseQuitting does.
        /// </summary>
        public static void Quit(int exitCode) { if (QuitCode == null) QuitCode = exitCode; }
        public static StackTraceLogType GetStackTraceLogType(LogType type) =>
            traceTypes.TryGetValue(type, out var t) ? t : StackTraceLogType.ScriptOnly;
        public static void SetStackTraceLogType(LogType type, StackTraceLogType stackTraceType) => traceTypes[type] = stackTraceType;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        internal static void RaiseQuitting() => quitting?.Invoke();
        public static void RaiseLowMemory() => lowMemory?.Invoke();
    }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public interface ILogger : ILogHandler
    {
        ILogHandler logHandler { get; set; }
        bool logEnabled { get; set; }
        void Log(LogType logType, object message);
    }

    public class Logger : ILogger
    {
        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
        public ILogHandler logHandler { get; set; }
        public bool logEnabled { get; set; } = true;
        public void Log(LogType logType, object message)
        {
            if (logEnabled)
                logHandler.LogFormat(logType, null, "{0}", new[] { message is string ? message : message?.ToString() ?? "Null" });
        }
        public void LogFormat(LogType logType, Object context, string format, params object[] args) { if (logEnabled) logHandler.LogFormat(logType, context, format, args); }
        public void LogException(Exception exception, Object context) { if (logEnabled) logHandler.LogException(exception, context); }
    }

    /// <summary>Unity's own handler: writes the player log and raises Application.logMessageReceived with a Unity-format stack trace.</summary>
    internal sealed class DebugLogHandler : ILogHandler
    {
        public void LogFormat(LogType logType, Object context, string format, params object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            string trace = Application.GetStackTraceLogType(logType) == StackTraceLogType.None ? "" : Frames(new StackTrace(1, true).ToString());
            Debug.WritePlayerLog(text, trace);
            Application.RaiseLog(text, trace, logType);
        }

        public void LogException(Exception exception, Object context)
        {
            string text = exception.GetType().Name + ": " + exception.Message, trace = Frames(exception.StackTrace ?? "");
            Debug.WritePlayerLog(text, trace);
            Application.RaiseLog(text, trace, LogType.Exception);
        }

        // "   at Ns.Type.Method(int a) in file:line 3" becomes "Ns.Type.Method (int a) (at file:3)"; the engine's
        // own log frames, the dispatchers and everything outside the game and its plugins are dropped.
        internal static string Frames(string managed)
        {
            var sb = new StringBuilder();
            foreach (string raw in managed.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("at "))
                    line = line.Substring(3);
                if (line.Length == 0 || line.StartsWith("System.") || line.StartsWith("UnityEngine.Logger") || line.StartsWith("UnityEngine.Debug")
                    || line.StartsWith("UnityEngine.DebugLogHandler") || line.StartsWith("UnityEngine.PlayerLoop") || line.StartsWith("Host.")
                    || line.StartsWith("BepInEx.Logging") || line.StartsWith("Microsoft.") || line.StartsWith("Xunit") || line.StartsWith("---"))
                    continue;
                int paren = line.IndexOf('(');
                int at = line.IndexOf(" in ");
                string loc = at > 0 ? " (at " + line.Substring(at + 4).Replace(":line ", ":") + ")" : "";
                if (at > 0)
                    line = line.Substring(0, at);
                // The type and method stay joined by a dot, where Unity's own traces use a colon
                // (Ns.Type:Method).
                sb.Append(paren > 0 ? line.Substring(0, paren) + " " + line.Substring(paren) : line).Append(loc).Append('\n');
            }
            return sb.ToString();
        }
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new Logger(new DebugLogHandler());
        /// <summary>Where the player log goes (Unity's Player.log); the host sets it.</summary>
        public static TextWriter PlayerLog { get; set; }
        /// <summary>A message and, below it, its stack trace (if its log type keeps one) and a blank line.</summary>
        internal static void WritePlayerLog(string text, string trace)
        {
            try { PlayerLog?.WriteLine(trace.Length == 0 ? text : text + "\n" + trace); } catch (ObjectDisposedException) { }
        }
        public static bool isDebugBuild => false;

        public static void Log(object message) => unityLogger.Log(LogType.Log, message);
        /// <summary>
        /// These overloads drop the context object; Unity passes it on to the logger.
        /// </summary>
        public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message);
        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message);
        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
        public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message);
        public static void LogException(Exception exception) => unityLogger.LogException(exception, null);
        public static void LogException(Exception exception, Object context) => unityLogger.LogException(exception, context);
        public static void LogFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Log, null, format, args);
        public static void LogWarningFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Warning, null, format, args);
        public static void LogErrorFormat(string format, params object[] args) => unityLogger.LogFormat(LogType.Error, null, format, args);
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution
    {
        public int width, height, refreshRate;
        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen => fullScreenMode != FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { new Resolution { width = 1280, height = 720, refreshRate = 60 }, currentResolution };
        /// <summary>
        /// The new size takes effect at once; Unity applies a resolution change when the current
        /// frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = mode;
        }
        public static void SetResolution(int width, int height, bool fullscreen) =>
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth { get; set; } = 2560;
        public int systemHeight { get; set; } = 1440;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        public static int processorCount { get; set; } = Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        public static string operatingSystem => Environment.OSVersion.ToString();
        /// <summary>
        /// Returns the machine name, not a generated per-device identifier as Unity does.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this dictionary for the life of the process, and Save does nothing,
        /// so unlike Unity nothing persists between runs.
        /// </summary>
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static void SetString(string key, string value) => values[key] = value;
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void Save() { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => PlayerLoop.AllObjects().OfType<T>().ToArray();
        /// <summary>
        /// Always null: no Resources folder is searched, where Unity would load the asset at that
        /// path.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled }
        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        public static bool enableCaptureExceptions { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        internal int Handle => handle;
        public string name => handle == 1 ? SceneManager.ActiveName : SceneManager.names.TryGetValue(handle, out string n) ? n : null;
        public bool IsValid() => handle != 0;
        public bool isLoaded => handle != 0;
        /// <summary>
        /// Every valid scene reports build index 1, including created ones; in Unity a scene
        /// created at run time reports -1.
        /// </summary>
        public int buildIndex => handle != 0 ? 1 : -1;
        public GameObject[] GetRootGameObjects()
        {
            int h = handle;
            return PlayerLoop.AllObjects().OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneHandle == h).ToArray();
        }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static string ActiveName = "Main";
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        public static int sceneCount => Loaded().Count;
        public static Scene GetActiveScene() => new Scene(1);
        public static Scene GetSceneAt(int index) => new Scene(index >= 0 && index < Loaded().Count ? Loaded()[index] : 0);
        /// <summary>An empty scene beside the main one (as additive loading makes); it stays loaded while it holds objects.</summary>
        public static Scene CreateScene(string sceneName)
        {
            int handle = names.Count + 2;
            names[handle] = sceneName;
            return new Scene(handle);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneHandle = scene.Handle;
        private static List<int> Loaded() => new[] { 1 }.Concat(PlayerLoop.AllObjects().OfType<GameObject>()
            .Where(g => g.transform.parent == null && g.sceneHandle > 1).Select(g => g.sceneHandle).Distinct().OrderBy(h => h)).ToList();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>Names the active scene and raises sceneLoaded, as loading a scene does.</summary>
        public static void LoadScene(string name)
        {
            ActiveName = name;
            sceneLoaded?.Invoke(new Scene(1), LoadSceneMode.Single);
        }
    }
}
