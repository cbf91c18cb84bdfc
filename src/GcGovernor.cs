/*
 * Keeps the garbage collector switched off while a point is being played and runs one collection
 * when the point ends. Update drives it each frame: outside a point, or when the mode setting or
 * command line turns it off, the collector is handed back. During a point a collection is forced
 * once heap growth since the last baseline passes a budget derived from the settings and the
 * machine's RAM. SetDeferred and Collect share the deferred flag and that baseline, and the HUD
 * reads StateText and LastCollectMs.
 */
using System;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Scripting;

namespace Overdrive
{
    /// <summary>
    /// Puts the collector on manual during a point and collects on the frame the point
    /// ends. The heap is capped so it cannot run away while the collector is off.
    /// </summary>
    class GcGovernor : MonoBehaviour
    {
        internal static string StateText = "vanilla";
        internal static double LastCollectMs;
        internal static int ForcedCollections;

        bool deferred;
        long heapAtDefer;
        long budgetBytes;
        float battleEndedAt = -1f;
        int frame;
        float nextCapCheck;

        void Start()
        {
            var cap = Settings.GcHeapBudgetMb.Value;
            var ram = SystemInfo.systemMemorySize;
            // The cap is the smaller of the setting and a sixth of system RAM, with that sixth
            // floored at 256 MB; with 16384 MB of RAM and a 4096 MB setting, the cap is 2730 MB.
            if (ram > 0) cap = Mathf.Min(cap, Mathf.Max(256, ram / 6));
            // The long factors keep the byte count from overflowing int for caps of 2048 MB and
            // more.
            budgetBytes = cap * 1024L * 1024L;
            Application.lowMemory += OnLowMemory;
        }

        void OnDestroy()
        {
            Application.lowMemory -= OnLowMemory;
            SetDeferred(false);
        }

        void OnApplicationQuit()
        {
            SetDeferred(false);
        }

        void OnLowMemory()
        {
            if (deferred) Collect("low memory");
        }

        static void ApplyFrameCap()
        {
            var cap = Settings.TargetFrameRate.Value;

            // A benchmark measures what the game does, so it runs under the engine's default.
            if (cap <= 0 || QualitySettings.vSyncCount > 0 || CommandLine.Bench != null) return;

            // Only assign when the value differs.
            if (Application.targetFrameRate != cap) Application.targetFrameRate = cap;
        }

        void Update()
        {

            // Other mods can put the cap back mid-match.
            if (Time.unscaledTime > nextCapCheck)
            {
                // The frame cap is re-applied at most once every two seconds of real time.
                nextCapCheck = Time.unscaledTime + 2f;
                ApplyFrameCap();
            }

            if (Settings.Gc.Value != GcMode.DeferDuringBattle || CommandLine.Disabled.Contains("GarbageCollection"))
            {
                if (deferred) SetDeferred(false);
                StateText = "vanilla";
                return;
            }

            var g = GameManager.instance;
            if (g != null && g.battleOngoing && g.isPlaying)
            {
                battleEndedAt = -1f;
                // The frame counter only advances while deferred, so the heap is sampled on every
                // 64th frame of a point, not on every frame.
                if (!deferred) SetDeferred(true);
                else if ((++frame & 63) == 0 &&
                    GC.GetTotalMemory(false) - heapAtDefer > budgetBytes)
                {
                    Collect("heap budget reached");
                    ForcedCollections++;
                }
            }
            else if (deferred)
            {
                // The point has ended: collect now and hand the collector back.
                Collect("point end");
                // Collecting before handing the collector back means the point's garbage is
                // cleared in one pass on this frame.
                SetDeferred(false);
                battleEndedAt = Time.unscaledTime;
            }

            StateText = deferred ? "deferred" : "normal";
        }

        void SetDeferred(bool value)
        {
            if (deferred == value) return;
            deferred = value;
            try
            {
                GarbageCollector.GCMode = value
                    ? GarbageCollector.Mode.Disabled
                    : GarbageCollector.Mode.Enabled;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("GC mode switch failed, leaving the collector alone: " + e.Message);
                // Reverting the setting to Vanilla sends every later Update down the vanilla
                // branch, so the switch is not retried each frame.
                Settings.Gc.Value = GcMode.Vanilla;
                deferred = false;
                return;
            }
            // The baseline is taken after the switch, so the budget counts only growth during the
            // point.
            if (value) heapAtDefer = GC.GetTotalMemory(false);
        }

        void Collect(string why)
        {
            var sw = Stopwatch.StartNew();
            var wasDeferred = deferred;
            try
            {
                // The collector is turned on just for this call and then off again, so the
                // deferred state survives a forced collection.
                if (wasDeferred) GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                GC.Collect();
                if (wasDeferred) GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
            }
            catch { }
            LastCollectMs = sw.Elapsed.TotalMilliseconds;
            // Re-taking the baseline makes the next budget check measure growth from this
            // collection onward.
            heapAtDefer = GC.GetTotalMemory(false);
        }
    }
}
