// Stand-in for the Unity engine (UnityEngine): Debug, LogType, HideFlags, Resources and SerializeField.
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
        }
        static string S(object o) => o?.ToString() ?? "Null";
        public static void LogWarning(object message) => Write(LogType.Warning, S(message));
        public static void LogError(object message) => Write(LogType.Error, S(message));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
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
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
