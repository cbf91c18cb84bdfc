using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// The startup timeline: named marks with their time since launch. Write puts them into
    /// startup-timeline.txt in the data folder when loading ends; later marks are appended to it.
    /// </summary>
    internal static class StartupProfiler
    {
        /// <summary>Always on: a mark is one line, and a launch makes a few dozen.</summary>
        internal static bool Enabled = true;

        private static readonly List<string> marks = new List<string>();
        private static string path;

        internal static void Install()
        {
            Mark("Overdrive Awake (settings read, diagnostics installing)");
        }

        /// <summary>Never throws: its callers are not wrapped in Plugin.Safe.</summary>
        internal static void Mark(string what)
        {
            if (!Enabled) return;
            try
            {
                string line = Time.realtimeSinceStartup.ToString("F2", CultureInfo.InvariantCulture).PadLeft(9) + " s  " + what;
                if (path == null) marks.Add(line);
                else File.AppendAllText(path, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>Called once, when the card count has been stable since stableSince.</summary>
        internal static void Write(float stableSince)
        {
            if (!Enabled || path != null) return;
            try
            {
                Mark("loading done (card count stable since " + stableSince.ToString("F2", CultureInfo.InvariantCulture) + " s)");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Overdrive " + Plugin.Version + " startup timeline (seconds since launch)");
                foreach (string line in marks) sb.AppendLine(line);
                Directory.CreateDirectory(Plugin.DataDir);
                string file = Path.Combine(Plugin.DataDir, "startup-timeline.txt");
                File.WriteAllText(file, sb.ToString());
                path = file;
                marks.Clear();
                Plugin.Log.LogInfo("Startup timeline written to " + file);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Startup timeline not written: " + e.Message); }
        }
    }
}
