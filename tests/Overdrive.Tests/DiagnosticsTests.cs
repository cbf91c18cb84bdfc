/*
 * Checks Overdrive's diagnostics: benchmark runs started from the launch line or by Ctrl+F9, the
 * text reports they write, the F8 HUD, the frame-time ring and the statistics computed from it.
 * The host-run tests start the game through HostRun with scripted frames and keys, then read its
 * console output and the files it writes under the Overdrive and config folders. The other tests
 * call FrameStats and BenchSpec in process. The checks match the report text closely, so any
 * change to its wording or order has to be made here as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Overdrive.Tests
{
    public class DiagnosticsTests
    {
        /// <summary>
        /// Keeps only the lines of a seed section that begin with "player ", one per player, so
        /// sections can be compared on those lines alone.
        /// </summary>
        private static string CardLines(string seed) => string.Join("\n", seed.Split('\n').Where(l => l.StartsWith("player ")));

        [Fact]
        public void BenchmarkFromTheLaunchLineReportsEachSeedAndQuits()
        {
            // F8 long after the end: a program still running then would draw the HUD over the done message.
            HostRun run = HostRun.Start("--frames", "100000", "--keys", "F8@20000",
                "-overdrive-bench", "players=x;cards=5;seconds=5;seeds=1,2,1;quit=1");
            Assert.Equal(0, run.ExitCode);
            // players=x is rejected and logged, so the spec keeps 4 players. Seeds 1,2,1 run seed
            // 1 twice, so the first and third sections can be compared.
            Assert.Contains("Bad benchmark option 'players=x'", run.Output);
            Assert.Contains("[GUI] Overdrive benchmark done", run.Output);
            string report = run.Read("Overdrive", "bench-run.txt");
            Assert.StartsWith("status=ok", report);
            Assert.Contains("spec: players=4 cards=5 seconds=5", report);
            Assert.Contains("settings: Enabled=True", report);
            Assert.Contains("active: [startup] BatchConfigSaves", report);
            Assert.DoesNotContain("profile by", report);
            // Splitting on the section header gives the preamble plus one part per seed: 1 + 3 =
            // 4.
            string[] seeds = report.Split("== seed ");
            Assert.Equal(4, seeds.Length);
            foreach (string seed in seeds.Skip(1))
            {
                Assert.Matches(@"frames \d+ in .* fps .*1% low .*\nframe ms: p50 .* p99 .*\nGC collections \d+, heap \d+ -> \d+ MB, exceptions \d+, bullets peak \d+", seed);
                // With cards=5, every player line holds five comma-separated entries.
                Assert.All(CardLines(seed).Split('\n'), l => Assert.Equal(5, l.Split(", ").Length));
            }
            Assert.Equal(4, CardLines(seeds[1]).Split('\n').Length);
            // Seed 1 ran twice, and the same seed must give the same player lines both times.
            Assert.Equal(CardLines(seeds[1]), CardLines(seeds[3]));
        }

        [Fact]
        public void ProfiledBenchmarkReportsMethodsByTimeAndByAllocation()
        {
            HostRun run = HostRun.Start("-overdrive-bench", "cards=2;seconds=1;frames=1;delay=0;seeds=3;quit=1;profile=1;tag=cards-prof");
            string report = run.Read("Overdrive", "bench-cards-prof.txt");
            Assert.StartsWith("status=ok", report);
            Assert.Contains("Profiler: instrumented", run.Output);
            // The by-time table must come first and the by-allocation table after it, so each
            // slice can be searched on its own.
            int byTime = report.IndexOf("profile by time:\n  ms/frame   total ms"), byAlloc = report.IndexOf("profile by allocation:\n  ms/frame");
            Assert.True(byTime > 0 && byAlloc > byTime);
            Assert.Contains("PlayerAI.Update", report.Substring(byTime, byAlloc - byTime));
            Assert.Contains("PlayerAI.Update", report.Substring(byAlloc));
            // Per-frame figures divide by the frames recorded: each bot's AI runs once a frame.
            string bots = Regex.Match(report, @"(\d+) bots").Groups[1].Value;
            // The bot count is read from the report itself, so the check holds for however many
            // bots the run spawns.
            Assert.Matches(@"\s" + bots + @"\.0 +[\d.]+ +\d+ +\d+\.\d  Assembly-CSharp: PlayerAI\.Update", report);
            // A "cards" tag instruments the cards' callbacks, and the dealing is recorded.
            Assert.Contains(report.Split('\n'), l => l.Contains("(card) Mods: ") && l.Contains(".OnAddCard"));
        }

        [Fact]
        public void BenchmarkKeyStartsOneRunFromTheMainMenuOnly()
        {
            // One press at frame 300, from the main menu, must start a run within 320 frames.
            HostRun started = HostRun.Start("--frames", "320", "--keys", "LeftControl+F9@300");
            Assert.Contains("[GUI] Overdrive benchmark started - hands off", started.Output);
            // Pressed again while it runs, and after it in the match it leaves going.
            HostRun run = HostRun.Start("--frames", "7600", "--keys", "LeftControl+F9@300,LeftControl+F9@1500,LeftControl+F9@7000");
            string report = run.Read("Overdrive", "bench-manual.txt");
            Assert.StartsWith("status=ok", report);
            Assert.Contains("seeds=1,2,3", report);
            // Exactly one completion line: the later presses neither start a second run nor abort
            // the first.
            Assert.Single(run.Output.Split('\n'), l => l.Contains("Benchmark done"));
            Assert.DoesNotContain("Benchmark failed", run.Output);
        }

        [Fact]
        public void HudKeyShowsTheOverlayAndStoresTheSetting()
        {
            // Drawn after the first press; the second hides it again and stores that.
            HostRun run = HostRun.Start("--frames", "500", "--keys", "F8@100,F8@400");
            // The HUD line is matched as drawn, with version, fps, 1% low, worst frame, bullets,
            // GC, heap and the log and firewall counters in that order.
            Assert.Matches(@"\[GUI\] Overdrive 1\.2\.1 +\d+ fps +1% low \d+ +worst [\d.]+ ms / bullets \d+ +GC \d+ \([^)]*\) +heap \d+ MB / "
                + @"log lines suppressed \d+ +exceptions caught \d+ in \d+ methods", run.Output);
            Assert.Contains("ShowHud = false", run.Read("config", "overdrive.rounds.performance.cfg"));
        }

        [Fact]
        public void FrameStatsKeepsARingAndCountsExceptionsLoggedDuringACapture()
        {
            InGame.Boot();
            FrameStats stats = FrameStats.Instance;
            // 1100 frames fill the ring past its 1024 slots before the capture begins.
            InGame.Frames(1100);
            stats.BeginCapture();
            InGame.Frames(30);
            Debug.LogException(new InvalidOperationException("during the capture"));
            InGame.Frames(30);
            FrameSummary s = stats.EndCapture();
            // This exception is logged after EndCapture, so it must not change s.Exceptions.
            Debug.LogException(new InvalidOperationException("after the capture"));
            Assert.Equal(60, s.Frames);
            Assert.Equal(1, s.Exceptions);
            // Recent returns at most what the ring holds: asking for 5000 frames gives 1024.
            Assert.Equal(120, stats.Recent(120).Frames);
            Assert.Equal(1024, stats.Recent(5000).Frames);
        }

        [Fact]
        public void BenchSpecParseRules()
        {
            // Gives Parse a log source for reporting rejected options, creating one only if none
            // is set yet.
            Plugin.Log ??= new ManualLogSource("Overdrive");
            var log = new StringWriter();
            // The listener is removed in finally, so a throwing parse does not leave it attached
            // to BepInEx's shared listener list.
            BepInEx.Logging.Logger.Listeners.Add(log);
            BenchSpec b;
            try
            {
                // Trace: " Players = 6 " trims to players=6, CARDS matches cards, TRUE counts as
                // true but yes does not, tag keeps "a=b", noequals and other=1 change no asserted
                // field, and seeds and frames keep [1] and 600.
                b = BenchSpec.Parse(" Players = 6 ;CARDS=3;seconds=2.5;quit=TRUE;profile=yes;tag=a=b;noequals;seeds=1,x;frames=oops;capture=30;other=1");
            }
            finally
            {
                BepInEx.Logging.Logger.Listeners.Remove(log);
            }
            // Keys in any case, trimmed; split at the first '='; only 1/true switch on; a bad value keeps its default.
            Assert.Equal((6, 3, 2.5f, true, false, "a=b", 600, 30), (b.Players, b.Cards, b.Seconds, b.Quit, b.Profile, b.Tag, b.Frames, b.Capture));
            Assert.Equal(new[] { 1 }, b.Seeds);
            Assert.Contains("Bad benchmark option 'seeds=1,x'", log.ToString());
            Assert.Contains("Bad benchmark option 'frames=oops'", log.ToString());
            // Spaces around list items are trimmed.
            Assert.Equal(new[] { 3, 4, 5 }, BenchSpec.Parse("seeds=3, 4 ,5").Seeds);
            // Empty and null specs both give the defaults: 4 players, 20 cards, tag "run".
            Assert.Equal((4, 20, "run"), (BenchSpec.Parse("").Players, BenchSpec.Parse(null).Cards, BenchSpec.Parse(null).Tag));
        }

        [Fact]
        public void SummarizeGivesNearestRankPercentilesAndTheOnePercentLow()
        {
            // 200 frames of 1..200 ms, in any order.
            FrameSummary s = FrameStats.Summarize(Enumerable.Range(1, 200).Select(i => (float)(201 - i)).ToList());
            // Nearest rank takes the value at rank ceil(p × n). p50 is the 100th of 200, so 100
            // ms; p95 is the 190th; p99 is the 198th; p99.9 rounds 199.8 up to the 200th. The mean
            // of 1..200 is 100.5.
            Assert.Equal((200, 100.5, 100.0, 190.0, 198.0, 200.0, 200f), (s.Frames, s.AvgMs, s.P50Ms, s.P95Ms, s.P99Ms, s.P999Ms, s.MaxMs));
            // Frames strictly over each threshold: 7..200 is 194 frames, 17..200 is 184 and
            // 34..200 is 167.
            Assert.Equal((194, 184, 167), (s.Over6Ms, s.Over16Ms, s.Over33Ms));
            // 1% low: the mean of the slowest 2 frames; 0.1% low: at least one frame.
            Assert.Equal(1000 / 199.5, s.Low1Fps, 9);
            Assert.Equal(5.0, s.Low01Fps, 9);
            // 250 frames: 1% is 2.5 frames, rounded half to even.
            Assert.Equal(1000 / 249.5, FrameStats.Summarize(Enumerable.Range(1, 250).Select(i => (float)i).ToList()).Low1Fps, 9);
            // An empty list yields zero frames and 0 fps.
            Assert.Equal((0, 0.0), (FrameStats.Summarize(new List<float>()).Frames, FrameStats.Summarize(new List<float>()).AvgFps));
        }
    }
}
