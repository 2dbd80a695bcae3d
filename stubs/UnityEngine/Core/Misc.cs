// Stand-in for the Unity engine (UnityEngine): Debug, LogType, HideFlags, Resources, Application and SerializeField.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// Prints to the console.
    public static class Debug
    {
        static void Write(LogType type, string text, string stack = "")
        {
            Console.WriteLine((type == LogType.Log ? "" : type + ": ") + text + (stack.Length > 0 ? "\n" + stack : ""));
            Application.Raise(text, stack, type);
        }
        static string S(object o) => o?.ToString() ?? "Null";

        public static void Log(object message) => Write(LogType.Log, S(message));
        public static void Log(object message, Object context) => Write(LogType.Log, S(message));
        public static void LogWarning(object message) => Write(LogType.Warning, S(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, S(message));
        public static void LogError(object message) => Write(LogType.Error, S(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, S(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public static class Resources
    {
        /// Every live object of the type, prefabs and inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new System.Collections.Generic.List<T>(Object.Live<T>()).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var r = new System.Collections.Generic.List<Object>();
            foreach (Object o in Object.Live<Object>()) if (type.IsInstanceOfType(o)) r.Add(o);
            return r.ToArray();
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string text, string stack, LogType type) => logMessageReceived?.Invoke(text, stack, type);

        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static bool isEditor => false;
        /// Settable in the stand-in.
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin");
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string version { get; set; } = "1.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static int targetFrameRate { get; set; } = -1;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
