/*
 * Runs the plugin in a separate host process and checks its log lines and the files it writes,
 * plus one in-process check of the load monitor. A single default run is started lazily on first
 * use and shared, unchanged, by these tests and the startup group's tests. Runs that need their
 * own config or launch switches get a fresh root or their own arguments instead, so the shared run
 * is never touched. Counters are read back from the log with Number.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Xunit;

namespace Overdrive.Tests
{
    public class StartTests
    {
        /// <summary>A default run, read (never changed) by the tests of the start and the startup group.</summary>
        internal static readonly Lazy<HostRun> Default = new Lazy<HostRun>(() => HostRun.Start());

        /// <summary>
        /// Returns the digits right after the first occurrence of the marker; for "Fast card
        /// inserts: 42" and "Fast card inserts: " it gives 42. If the marker is missing, the group
        /// is empty and int.Parse throws, which fails the test.
        /// </summary>
        internal static int Number(string text, string before) => int.Parse(Regex.Match(text, Regex.Escape(before) + @"(\d+)").Groups[1].Value);

        [Fact]
        public void PluginStartsLoadsAndListsWhatIsActiveOnceLoaded()
        {
            HostRun run = Default.Value;
            Assert.Equal(0, run.ExitCode);
            Assert.True(Number(run.Output, "s after launch: ") > 0);
            int loaded = run.Output.IndexOf("Pack finished loading");
            // The active list must be logged no earlier than the line saying the pack finished
            // loading.
            Assert.InRange(run.Output.IndexOf("Active: [startup]"), loaded, int.MaxValue);
            Assert.Contains("[mods] PerfModSettingsCache", run.Output);
            Assert.DoesNotContain("failed and was skipped", run.Output);
        }

        [Fact]
        public void ConfigHoldsEverySettingAndAnEditedValueTakesEffect()
        {
            string cfg = Default.Value.Read("config", "overdrive.rounds.performance.cfg");
            // Counts the static fields of Settings whose type is a config entry; each one must
            // appear as exactly one header block (description, setting type, default value) in the
            // written file.
            int settings = typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Count(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType));
            Assert.Equal(settings, Regex.Matches(cfg, @"## [^\n]+\n# Setting type: \w+\n# Default value: ").Count);
            Assert.Contains("[1. General]", cfg);

            // A fresh root holds a config that turns the plugin off before the first start; the
            // value must also survive the plugin writing the file back.
            string root = HostRun.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "overdrive.rounds.performance.cfg"), "[1. General]\nEnabled = false\n");
            HostRun off = HostRun.StartIn(root);
            Assert.Contains("Overdrive is DISABLED (config). Only diagnostics are active.", off.Output);
            Assert.Contains("Enabled = false", off.Read("config", "overdrive.rounds.performance.cfg"));
        }

        [Fact]
        public void LaunchSwitchesTurnOffTheGroupsAndTheNamedPatches()
        {
            HostRun off = HostRun.Start("-overdrive-off");
            Assert.Contains("Overdrive is DISABLED (-overdrive-off). Only diagnostics are active.", off.Output);
            // The newline right after the mods label pins all three groups as empty.
            Assert.Contains("Active: [startup]  [engine]  [mods] \n", off.Output);
            // The display hook is off too: the game's own ApplyOptions runs.
            Assert.DoesNotContain("Display: borderless", off.Output);

            // Turning off the runtime group and naming two patches leaves the rest of the startup
            // group listed, while the engine and mods groups stay empty.
            string active = HostRun.Start("-overdrive-runtime-off", "-overdrive-disable", "FastCardRegistry,BatchConfigSaves").Line("Active:");
            Assert.StartsWith("[Info   : Overdrive] Active: [startup] LazyCardMenus:ToggleCardsMenuHandler, FastCardBuild", active);
            Assert.EndsWith("[engine]  [mods] ", active.TrimEnd('\r'));
        }

        [Fact]
        public void LongLoadIsReportedAndEndsOnceTheCardCountHolds()
        {
            InGame.Boot();
            var log = new StringWriter();
            // The writer collects the plugin's log lines and is removed in the finally block, so
            // later tests do not keep writing into it.
            lock (BepInEx.Logging.Logger.Listeners)
                BepInEx.Logging.Logger.Listeners.Add(log);
            MainMenuHandler menu = MainMenuHandler.instance;
            try
            {
                // The pack loads again, with the main menu still to come: the monitor reports every 30 s after launch.
                StartupPatches.Loading = true;
                // With no main menu yet, loading cannot count as finished, so the monitor keeps
                // reporting.
                MainMenuHandler.instance = null;
                Assert.True(InGame.RunUntil(() => log.ToString().Contains("Still loading the pack: "), 2000));
                Assert.Matches("Still loading the pack: " + UnboundLib.Utils.CardManager.cards.Count + @" cards registered after \d+ s\.", log.ToString());
                MainMenuHandler.instance = menu;
                // The card count has to hold for a window before loading ends: it must not end
                // within 355 steps after the menu returns, but must end within the next 10.
                Assert.False(InGame.RunUntil(() => !StartupPatches.Loading, 355));
                Assert.True(InGame.RunUntil(() => !StartupPatches.Loading, 10));
                Assert.Contains("Pack finished loading ", log.ToString());
            }
            finally
            {
                // Shared static state is restored even when an assertion fails, so other
                // in-process tests see a finished load.
                MainMenuHandler.instance = menu;
                StartupPatches.Loading = false;
                lock (BepInEx.Logging.Logger.Listeners)
                    BepInEx.Logging.Logger.Listeners.Remove(log);
            }
        }

        [Fact]
        public void StartupTimelineRunsFromTheFirstFrameToTheGameplayFixes()
        {
            string[] marks = Default.Value.Read("Overdrive", "startup-timeline.txt").Trim().Split('\n');
            Assert.Contains(marks, m => m.Contains("s  first frame (all plugin Awake done), "));
            Assert.Contains(marks, m => m.Contains("s  loading done (card count stable since "));
            // The gameplay fixes must be the last mark; TrimEnd drops a carriage return left by
            // CRLF line endings.
            Assert.EndsWith("s  gameplay fixes installed", marks[^1].TrimEnd('\r'));
        }
    }
}
