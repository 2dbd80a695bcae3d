// Stand-in for the BepInEx plug-in loader: log sources writing to the console and to BepInEx/LogOutput.log.
using System.IO;

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) { Logger.Log(level, SourceName, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    public static class Logger
    {
        private static StreamWriter file;

        public static ManualLogSource CreateLogSource(string name) { return new ManualLogSource(name); }

        internal static void OpenLogFile(string path)
        {
            if (file != null) file.Dispose();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            file = new StreamWriter(path, false) { AutoFlush = true };
        }

        /// <summary>
        /// Every level goes to both outputs here, while BepInEx filters each log listener by its
        /// configured levels.
        /// </summary>
        internal static void Log(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + data;
            System.Console.WriteLine(line);
            if (file != null) file.WriteLine(line);
        }
    }
}
