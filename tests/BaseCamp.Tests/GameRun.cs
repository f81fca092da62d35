/*
 * Runs the real game as a separate process for the tests. The constructor copies the built game
 * folder, named by the assembly's "GameDir" metadata, into a new temporary folder. Play starts
 * Game.dll there with dotnet, types the actions and then quit, and keeps all it printed in Output,
 * which Lines searches. Later Play calls on the same GameRun reuse the folder, so a save one run
 * writes is there for the next run to load and for Save to read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace BaseCamp.Tests
{
    /// <summary>A fresh copy of the game's start with the plug-in in BepInEx/plugins, played as a
    /// player plays it: actions typed on standard input, what the player sees read back.</summary>
    internal sealed class GameRun
    {
        internal readonly string Dir;
        internal string Output = "";

        internal GameRun()
        {
            // First throws if the test assembly carries no "GameDir" metadata.
            string built = typeof(GameRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameDir").Value;
            Dir = Path.Combine(Path.GetTempPath(), "basecamp-" + Guid.NewGuid().ToString("N"));
            Copy(built, Dir);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
            {
                string name = Path.GetFileName(d);
                // Config and saves folders are skipped at every depth, so each copy starts with no
                // settings or saves.
                if (name == "config" || name == "saves") continue;
                Copy(d, Path.Combine(to, name));
            }
        }

        internal string ConfigFile { get { return Path.Combine(Dir, "BepInEx", "config", "com.alsatra.sailwind.basecamp.cfg"); } }

        /// <summary>Starts the game, types the actions, and returns all it printed.</summary>
        internal string Play(string args, params string[] actions)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Dir, "Game.dll") + "\" " + args)
            {
                WorkingDirectory = Dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using (Process p = Process.Start(psi))
            {
                // Both output streams are being read before any action is written, so a full pipe
                // cannot leave the game and the test waiting on each other.
                var err = p.StandardError.ReadToEndAsync();
                var outp = p.StandardOutput.ReadToEndAsync();
                foreach (string a in actions) p.StandardInput.WriteLine(a);
                p.StandardInput.WriteLine("quit");
                p.StandardInput.Close();
                if (!p.WaitForExit(180000)) { p.Kill(true); throw new TimeoutException("the game did not quit"); }
                // Standard error comes after all standard output, not interleaved, so its lines
                // follow the last action's text.
                Output = outp.Result + err.Result;
            }
            return Output;
        }

        /// <summary>The save the game wrote for its current slot.</summary>
        internal SaveContainer Save()
        {
            // The newest file in saves by write time whose path holds no "backup"; First throws if
            // there is none.
            string path = Directory.GetFiles(Path.Combine(Dir, "saves")).OrderByDescending(File.GetLastWriteTimeUtc).First(f => !f.Contains("backup"));
            using (FileStream f = File.OpenRead(path))
                return (SaveContainer)new BinaryFormatter().Deserialize(f);
        }

        /// <summary>Lines holding the text, in order.</summary>
        internal List<string> Lines(string part)
        {
            return Output.Split('\n').Where(l => l.Contains(part)).Select(l => l.TrimEnd('\r')).ToList();
        }
    }
}
