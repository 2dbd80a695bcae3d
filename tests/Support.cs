/*
 * Test helpers that drive the example game in two ways. ExampleRun makes a temporary game folder,
 * writes "Section.Key = value" settings into its BepInEx cfg, runs Example.dll as a separate
 * dotnet process on a script file and returns what it printed; Count and After then search that
 * output. GameFixture instead starts one Host inside the test process, in its own fresh folder,
 * and every test in the "game" collection shares it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace MaceThunderbrand.Tests
{
    /// <summary>Runs the example as its own process, as a player would start it, and returns what it printed.</summary>
    public static class ExampleRun
    {
        public static string NewDir()
        {
            // A new GUID for each call gives each run its own folder, so cfg files and saves never
            // carry over between tests.
            string dir = Path.Combine(Path.GetTempPath(), "mt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string CfgPath(string dir) { return Path.Combine(dir, "BepInEx", "config", "cynotia.macethunderbrand.cfg"); }

        /// <summary>Sets "Key = value" lines in [Section] of the cfg, writing the file if it is not there.</summary>
        public static void Edit(string dir, params string[] settings)
        {
            string path = CfgPath(dir);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            foreach (string s in settings)
            {
                // Everything before the first '.' is the section, so "General.ArcCount = 3" gives
                // section General, key ArcCount and value 3.
                string section = s.Substring(0, s.IndexOf('.')), rest = s.Substring(s.IndexOf('.') + 1);
                string key = rest.Substring(0, rest.IndexOf('=')).Trim();
                int start = lines.IndexOf("[" + section + "]");
                if (start < 0) { lines.Add("[" + section + "]"); start = lines.Count - 1; }
                // The section ends at the next header line or at the end of the file, which limits
                // the key search to this section.
                int end = lines.FindIndex(start + 1, l => l.StartsWith("["));
                if (end < 0) end = lines.Count;
                // The count covers only the lines between the header and the next header; matching
                // "key =" keeps ArcCount from matching a longer key such as ArcCountMax.
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.StartsWith(key + " ="));
                // An existing line is replaced; otherwise a new key line goes directly under the
                // section header.
                if (at >= 0) lines[at] = key + " = " + rest.Substring(rest.IndexOf('=') + 1).Trim();
                else lines.Insert(start + 1, key + " = " + rest.Substring(rest.IndexOf('=') + 1).Trim());
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>The saved value of "Section.Key" in the cfg.</summary>
        public static string Value(string dir, string setting)
        {
            string section = "[" + setting.Substring(0, setting.IndexOf('.')) + "]", key = setting.Substring(setting.IndexOf('.') + 1) + " = ";
            string[] lines = File.ReadAllLines(CfgPath(dir));
            // When the section is absent, IndexOf returns -1 and the search runs from the file's
            // first line up to the first header.
            int start = System.Array.IndexOf(lines, section);
            string line = lines.Skip(start + 1).TakeWhile(l => !l.StartsWith("[")).FirstOrDefault(l => l.StartsWith(key));
            // Null when the key is absent; otherwise the untrimmed text after "key = ".
            return line == null ? null : line.Substring(key.Length);
        }

        public static string Run(string dir, string script, params string[] extraArgs)
        {
            string scriptPath = Path.Combine(dir, "script.txt");
            File.WriteAllText(scriptPath, script);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            psi.ArgumentList.Add("--dir");
            psi.ArgumentList.Add(dir);
            foreach (string a in extraArgs) psi.ArgumentList.Add(a);
            // The script path comes last, after any extra arguments.
            psi.ArgumentList.Add(scriptPath);
            using (Process p = Process.Start(psi))
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither pipe
                // can fill up and stall the child.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit fails the test and shows both streams.
                Assert.True(p.ExitCode == 0, "the example failed:\n" + output + err.Result);
                return output;
            }
        }

        /// <summary>Runs the script in a new game folder whose cfg has the given "Section.Key = value" settings.</summary>
        public static string RunInNewDir(string script, params string[] settings)
        {
            string dir = NewDir();
            Edit(dir, settings);
            return Run(dir, script);
        }

        /// <summary>How often text appears in output.</summary>
        public static int Count(string output, string text) { return Regex.Matches(output, Regex.Escape(text)).Count; }

        /// <summary>The lines printed after the first line that contains marker.</summary>
        public static string After(string output, string marker)
        {
            int at = output.IndexOf(marker, StringComparison.Ordinal);
            Assert.True(at >= 0, "no \"" + marker + "\" in:\n" + output);
            // The returned text starts at the marker itself, so it includes the rest of that line.
            return output.Substring(at);
        }
    }

    /// <summary>One game started in this process through the loader, shared by the tests of the collection.</summary>
    public class GameFixture
    {
        public Host Host { get; }
        public string Dir { get; }

        public GameFixture()
        {
            Dir = ExampleRun.NewDir();
            Host = Host.Start(Dir);
            // Discards what the shared host prints.
            Host.Out = TextWriter.Null;
        }
    }

    /// <summary>
    /// xUnit creates GameFixture once for this collection and runs its tests one after another, not
    /// in parallel.
    /// </summary>
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
