// Stand-in for UnityEngine.Debug, Application, Screen and Cursor.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Debug
    {
        static void Write(LogType type, string text)
        {
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            Application.Raise(text, type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString());
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message?.ToString()); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;
        internal static void Raise(string text, LogType type)
        {
            // The stack trace argument is always empty here, while Unity passes one for errors and
            // exceptions.
            logMessageReceived?.Invoke(text, "", type);
            logMessageReceivedThreaded?.Invoke(text, "", type);
        }

        public static string dataPath => Path.Combine(EngineHost.GameFolder, "Schedule I_Data");
        public static string persistentDataPath => Path.Combine(EngineHost.GameFolder, "PersistentData");
        public static string version => "0.4.0";
        public static string identifier => "com.TVGS.ScheduleI";
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isPlaying => true;
        static bool focused = true;
        public static bool isFocused { get => focused; set { if (focused != value) { focused = value; focusChanged?.Invoke(value); } } }
        public static bool IsQuitting { get; private set; }
        public static void Quit() => Quit(0);
        /// <summary>
        /// The exit code is ignored and the process keeps running, unlike Unity's Quit, which
        /// closes the player.
        /// </summary>
        public static void Quit(int exitCode) { IsQuitting = true; quitting?.Invoke(); }
        /// <summary>
        /// Only logs the link, where Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
