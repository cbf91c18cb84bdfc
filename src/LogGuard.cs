/*
 * Wraps Unity's log handler so that repeats of the same kind of line are counted and dropped after
 * a limit within a ten-second window. Each message is keyed by a hash of its log type, its format
 * with digits removed, and its first argument. Admit keeps a per-key entry under a lock and
 * decides whether the line passes. When a line gets through after some were dropped, the handler
 * writes it with a note of how many were skipped. Install can also turn off crash-report exception
 * capture, strip stack traces from warnings and plain logs, and silence Sonigon's debug warnings.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Rate-limits repeated log lines. The first few of each kind within a window are
    /// kept; repeats are dropped and their count is written with the next line of that
    /// kind that gets through.
    /// </summary>
    static class LogGuard
    {
        /// <summary>
        /// Total across all kinds since start, shown on the HUD.
        /// </summary>
        internal static long TotalSuppressed;

        /// <summary>
        /// Milliseconds, compared against Environment.TickCount.
        /// </summary>
        const int WindowMs = 10000;

        class Entry
        {
            internal int WindowStart;
            internal int Count;
            internal int Suppressed;
        }

        /// <summary>
        /// Keyed by hash alone, so two kinds that collide share one counter.
        /// </summary>
        static readonly Dictionary<int, Entry> seen = new Dictionary<int, Entry>(256);
        static readonly object gate = new object();
        /// <summary>
        /// Number of lines of one kind allowed per window; replaced from the settings on install.
        /// </summary>
        static int limit = 3;

        internal static void Install()
        {
            // Stop Unity's crash reporter from capturing every exception.
            if (CommandLine.On(Settings.NoCrashReports))
                Plugin.Safe("NoCrashReports", () => UnityEngine.CrashReportHandler.CrashReportHandler
                    .enableCaptureExceptions = false);
            if (!CommandLine.On(Settings.LogGuardEnabled)) return;
            limit = Settings.LogRepeatLimit.Value;
            Settings.LogRepeatLimit.SettingChanged += (s, e) => limit = Settings.LogRepeatLimit.Value;

            var current = Debug.unityLogger.logHandler;
            // A handler that is already ours is not wrapped a second time.
            if (!(current is Handler))
                Debug.unityLogger.logHandler = new Handler { Inner = current };

            if (Settings.StripStackTraces.Value)
            {
                // Errors and exceptions keep their stack traces.
                Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
                Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            }

            // Sonigon's debug warnings are switched off at the source.
            if (Settings.SilenceNullSounds.Value) Plugin.Safe("Sonigon warnings", () =>
            {
                var type = AccessTools.TypeByName("Sonigon.Internal.SoundManagerDataSetting");
                var method = type == null ? null : AccessTools.Method(type, "GetDebugWarnings");
                if (method == null) return;
                Plugin.Harmony.Patch(method, prefix:
                    new HarmonyMethod(typeof(LogGuard), nameof(NoDebugWarnings)));
            });
        }

        /// <summary>
        /// Returning false skips the original method, and the result is forced to false.
        /// </summary>
        static bool NoDebugWarnings(ref bool __result)
        {
            __result = false;
            return false;
        }

        // Hashes the message without its numbers, so that two lines that differ only in an
        // id or a count still fold together.
        static int Hash(string s, int h)
        {
            if (s == null) return h;
            // Only the first 200 characters count, which bounds the hashing cost for long
            // messages.
            var n = s.Length < 200 ? s.Length : 200;
            for (var i = 0; i < n; i++)
            {
                var c = s[i];
                if (c >= '0' && c <= '9') continue;
                // An FNV-1a step that wraps on overflow; with digits skipped, "Player 12 left" and
                // "Player 7 left" give the same hash.
                h = (h ^ c) * 16777619;
            }
            return h;
        }

        static bool Admit(LogType type, string format, object[] args, out int suppressedBefore)
        {
            suppressedBefore = 0;
            // Seeding with the log type keeps the same text at different levels counted apart.
            var h = unchecked((int)2166136261) ^ (int)type;
            h = Hash(format, h);
            if (args != null && args.Length > 0)
                h = Hash(args[0] as string ?? args[0]?.GetType().Name, h);

            // Lines of the same kind are counted within a window of WindowMs.
            int now = Environment.TickCount;
            lock (gate)
            {
                if (!seen.TryGetValue(h, out var e))
                {
                    // Past 4096 kinds the whole table is emptied, so every counter starts over.
                    if (seen.Count > 4096) seen.Clear();
                    e = new Entry { WindowStart = now };
                    seen[h] = e;
                }
                if (now - e.WindowStart > WindowMs)
                {
                    e.WindowStart = now;
                    e.Count = 0;
                }
                e.Count++;
                if (e.Count > limit)
                {
                    e.Suppressed++;
                    TotalSuppressed++;
                    return false;
                }
                suppressedBefore = e.Suppressed;
                e.Suppressed = 0;
                return true;
            }
        }

        class Handler : ILogHandler
        {
            internal ILogHandler Inner;

            public void LogFormat(LogType logType, UnityEngine.Object context, string format,
                params object[] args)
            {
                if (!Admit(logType, format, args, out var suppressed)) return;
                if (suppressed > 0)
                {
                    string msg;
                    try { msg = args == null || args.Length == 0 ? format : string.Format(format, args); }
                    catch { msg = format; }
                    // The message is formatted here and passed through "{0}", so braces in the
                    // formatted text are not read as format items again.
                    Inner.LogFormat(logType, context, "{0}",
                        msg + "\n[Overdrive] the line above repeated " +
                        suppressed + " more times and was not written.");
                    return;
                }
                Inner.LogFormat(logType, context, format, args);
            }

            public void LogException(Exception exception, UnityEngine.Object context)
            {
                // Repeated exceptions are not written again, but they are still counted.
                if (!Admit(LogType.Exception,
                        exception == null ? "null" : exception.GetType().Name + (exception.TargetSite != null ? exception.TargetSite.Name : ""),
                        null, out _))
                {
                    // Dropped exceptions still reach ExceptionFirewall and FrameStats, so those
                    // counts include them.
                    ExceptionFirewall.Observe(exception);
                    FrameStats.ExceptionCount++;
                    return;
                }
                Inner.LogException(exception, context);
            }
        }
    }
}
