/*
 * Installs Harmony patches into other loaded mods, each gated by a command-line setting and each
 * skipped when its target type or method cannot be found. ModPatches.Install hands each installer
 * to Plugin.Safe, and an installer that gets as far as patching appends a label to Active. The
 * patches are of three kinds: prefixes that answer from a cache or skip a call, transpilers that
 * swap one call instruction for a static method with the same stack effect, and a hidden
 * MonoBehaviour that replays deferred calls in LateUpdate. Every cache here is static and is keyed
 * by frame number, instance id or object reference.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Overdrive
{
    // Removes per-frame memory churn and main-thread stalls caused by other mods.

    internal static class ModPatches
    {
        /// <summary>
        /// Labels of the patches that installed, in install order; some carry a count, such as
        /// CoalesceBulletScans(2) when both scan targets were found.
        /// </summary>
        internal static readonly List<string> Active = new List<string>();

        /// <summary>
        /// Each line is independent, so a disabled setting skips only its own installer;
        /// FixBrokenBehaviours gates two installers, the Update guards and the lightning probe.
        /// </summary>
        internal static void Install()
        {
            if (CommandLine.On(Settings.CachePerfModSettings)) Plugin.Safe("PerfModSettingsCache", PerfModSettingsCache.Install);
            if (CommandLine.On(Settings.FastBulletPairs)) Plugin.Safe("BulletProofOwners", BulletProofOwners.Install);
            if (CommandLine.On(Settings.FixBrokenBehaviours)) Plugin.Safe("KnownBrokenBehaviours", KnownBrokenBehaviours.Install);
            if (CommandLine.On(Settings.CoalesceBulletScans)) Plugin.Safe("CoalesceBulletScans", ProjectileScanCoalescer.Install);
            if (CommandLine.On(Settings.LazyBotMapScanner)) Plugin.Safe("LazyBotMapScanner", LazyMapScanner.Install);
            if (CommandLine.On(Settings.FastPlayerTimeScale)) Plugin.Safe("FastPlayerTimeScale", PlayerTimeScaleFix.Install);
            if (CommandLine.On(Settings.CacheObjectNames)) Plugin.Safe("CacheObjectNames", NameCache.Install);
            if (CommandLine.On(Settings.FastAmmoBar)) Plugin.Safe("FastAmmoBar", AmmoBar.Install);
            if (CommandLine.On(Settings.FixBrokenBehaviours)) Plugin.Safe("LightningSpotSearch", OverlapPointAllCount.Install);
        }

        /// <summary>
        /// Returns null instead of throwing when the type is not loaded; with an empty args array
        /// the method is looked up by name only, otherwise by its exact parameter types.
        /// </summary>
        internal static MethodInfo Find(string typeName, string method, params Type[] args)
        {
            var type = AccessTools.TypeByName(typeName);
            if (type == null) return null;
            return args.Length > 0 ? AccessTools.Method(type, method, args) : AccessTools.Method(type, method);
        }
    }

    // ---------------------------------------------------------------------------
    // PerformanceImprovements reads its settings through PlayerPrefs on every call.
    // The getters below are served from a dictionary instead. The setters write
    // through, so an in-game change still takes effect on the next read.
    internal static class PerfModSettingsCache
    {
        private const string TypeName = "PerformanceImprovements.PerformanceImprovements";
        /// <summary>
        /// Bools and ints share this dictionary, a bool stored as 1 or 0, so GetBool and GetInt on
        /// one name see the same cached value, just as both read the same PlayerPrefs int key on a
        /// miss.
        /// </summary>
        private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        /// <summary>
        /// Getters get prefixes that skip them, setters get postfixes, so a set runs the setter's
        /// own body first and then overwrites the cached value.
        /// </summary>
        internal static void Install()
        {
            var type = AccessTools.TypeByName(TypeName);
            if (type == null) return;

            var me = typeof(PerfModSettingsCache);
            var h = Plugin.Harmony;
            h.Patch(AccessTools.Method(type, "GetBool"), prefix: new HarmonyMethod(me, nameof(GetBool)));
            h.Patch(AccessTools.Method(type, "GetInt"), prefix: new HarmonyMethod(me, nameof(GetInt)));
            h.Patch(AccessTools.Method(type, "GetFloat"), prefix: new HarmonyMethod(me, nameof(GetFloat)));
            h.Patch(AccessTools.Method(type, "SetBool"), postfix: new HarmonyMethod(me, nameof(SetBool)));
            h.Patch(AccessTools.Method(type, "SetInt"), postfix: new HarmonyMethod(me, nameof(SetInt)));
            h.Patch(AccessTools.Method(type, "SetFloat"), postfix: new HarmonyMethod(me, nameof(SetFloat)));
            ModPatches.Active.Add("PerfModSettingsCache");
        }

        /// <summary>
        /// The PlayerPrefs key read on a cache miss, e.g. name Foo reads
        /// PerformanceImprovements_foo; the dictionaries use the name as given, so Foo and foo take
        /// two cache slots for one key.
        /// </summary>
        private static string Key(string name) => "PerformanceImprovements_" + name.ToLower();

        /// <summary>
        /// On a miss the pref is read once with the caller's default and that result is cached, so
        /// a later call with a different default still gets the first value; returning false skips
        /// the patched getter.
        /// </summary>
        private static bool GetBool(string name, bool defaultValue, ref bool __result)
        {
            if (!ints.TryGetValue(name, out int v)) { v = PlayerPrefs.GetInt(Key(name), defaultValue ? 1 : 0); ints[name] = v; }
            __result = v == 1;
            return false;
        }
        private static bool GetInt(string name, int defaultValue, ref int __result)
        {
            if (!ints.TryGetValue(name, out int v)) { v = PlayerPrefs.GetInt(Key(name), defaultValue); ints[name] = v; }
            __result = v;
            return false;
        }
        /// <summary>
        /// Floats have their own dictionary, so a float and an int setting with the same name do
        /// not collide.
        /// </summary>
        private static bool GetFloat(string name, float defaultValue, ref float __result)
        {
            if (!floats.TryGetValue(name, out float v)) { v = PlayerPrefs.GetFloat(Key(name), defaultValue); floats[name] = v; }
            __result = v;
            return false;
        }
        /// <summary>
        /// These run after the setter and store the value even if that name was never read, so the
        /// next get needs no PlayerPrefs read.
        /// </summary>
        private static void SetBool(string name, bool value) => ints[name] = value ? 1 : 0;
        private static void SetInt(string name, int value) => ints[name] = value;
        private static void SetFloat(string name, float value) => floats[name] = value;
    }

    // ---------------------------------------------------------------------------
    // Behaviours that throw on every frame once they are no longer usable. The prefixes
    // skip Update in that state.
    internal static class KnownBrokenBehaviours
    {
        /// <summary>
        /// Count of Update calls suppressed by all guards together; it is never reset.
        /// </summary>
        internal static long Skipped;

        internal static void Install()
        {
            Guard("CR.MonoBehaviors.FireballMono", "Update", "NoPlayer");
            Guard("CR.MonoBehaviors.HolyFireMono", "Update", "NoPlayer");
            Guard("CR.MonoBehaviors.IceTrailMono", "Update", "NoTrail");
        }

        /// <summary>
        /// The prefix is named by string and Harmony fills its triple-underscore parameters from
        /// the instance fields of those names, so the guarded type must have them. Priority.First
        /// puts the guard ahead of other prefixes on Update, and the label keeps only the short
        /// type name, e.g. Guard:FireballMono.
        /// </summary>
        private static void Guard(string typeName, string method, string prefix)
        {
            var original = ModPatches.Find(typeName, method);
            if (original == null) return;
            Plugin.Harmony.Patch(original,
                prefix: new HarmonyMethod(typeof(KnownBrokenBehaviours), prefix) { priority = Priority.First });
            ModPatches.Active.Add("Guard:" + typeName.Substring(typeName.LastIndexOf('.') + 1));
        }

        /// <summary>
        /// With startTime 5, updateDelay 0.5 and no player, Update still runs at time 5.4 and is
        /// skipped from 5.5 on; once a player is present again, Update runs again.
        /// </summary>
        private static bool NoPlayer(Player ___player, float ___startTime, float ___updateDelay)
        {
            // The player is treated as gone only once startTime + updateDelay has passed, so the
            // startup window still runs Update. Unity's equality also treats a destroyed Player as
            // null.
            if (___player == null && Time.time >= ___startTime + ___updateDelay)
            {
                Skipped++;
                return false;
            }
            return true;
        }
        /// <summary>
        /// A destroyed trail also compares equal to null under Unity's equality, so it is skipped
        /// as well.
        /// </summary>
        private static bool NoTrail(GameObject ___trail)
        {
            if (___trail == null) { Skipped++; return false; }
            return true;
        }
    }

    // ---------------------------------------------------------------------------
    // GunChargePatch and SimulationChamber both run Resources.FindObjectsOfTypeAll
    // over every ProjectileInit in SetOnReset. The prefixes defer those calls to one
    // LateUpdate pass, and inside that pass both methods share a single scan.
    internal class ProjectileScanCoalescer : MonoBehaviour
    {
        /// <summary>
        /// Patched SetOnReset methods in install order; a method's index here is its slot in
        /// pendingFlags, found by IndexOf in Defer.
        /// </summary>
        private static readonly List<MethodInfo> targets = new List<MethodInfo>();
        // One pending flag per target.
        private static readonly bool[] pendingFlags = new bool[8];
        /// <summary>
        /// Lets LateUpdate return at once on frames where nothing was deferred.
        /// </summary>
        private static bool anyPending;
        /// <summary>
        /// True only while LateUpdate replays the deferred calls, so Defer lets those calls through
        /// instead of deferring them again.
        /// </summary>
        private static bool running;
        /// <summary>
        /// Scan result for sharedFrame; LateUpdate sets it to null after its pass so a later Scan
        /// call scans again.
        /// </summary>
        private static ProjectileInit[] shared;

        /// <summary>
        /// Deferred counts skipped calls and Runs counts LateUpdate passes that had work; both are
        /// report counters only.
        /// </summary>
        internal static int Deferred;
        internal static int Runs;

        /// <summary>
        /// The prefix defers each call and the transpiler rewrites the body that LateUpdate later
        /// invokes; at most pendingFlags.Length targets are taken. The host object exists only when
        /// at least one target was patched, and DontDestroyOnLoad with HideAndDontSave keeps it
        /// alive and hidden across scene loads.
        /// </summary>
        internal static void Install()
        {
            foreach (var spec in new[]
            {
                "GunChargePatch.Patches.CheckBulletsAfterGettingCards",
                "SimulationChamber.Patches.CheckBulletsAfterGettingCards"
            })
            {
                var original = ModPatches.Find(spec, "SetOnReset");
                if (original == null || targets.Count >= pendingFlags.Length) continue;
                targets.Add(original);

                Plugin.Harmony.Patch(original,
                    prefix: new HarmonyMethod(typeof(ProjectileScanCoalescer), nameof(Defer)) { priority = Priority.First },
                    transpiler: new HarmonyMethod(typeof(ProjectileScanCoalescer), nameof(ShareScan)));
            }
            if (targets.Count == 0) return;

            var host = new GameObject("Overdrive.ProjectileScanCoalescer");
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<ProjectileScanCoalescer>();
            ModPatches.Active.Add("CoalesceBulletScans(" + targets.Count + ")");
        }

        /// <summary>
        /// Harmony supplies the patched method, whose index picks the flag. Repeated calls in one
        /// frame collapse into one flag, e.g. three calls to each of two targets give Deferred 6
        /// but only two replayed calls. The call's argument is not kept: LateUpdate replays with
        /// null.
        /// </summary>
        private static bool Defer(MethodBase __originalMethod)
        {
            if (running) return true;
            int i = targets.IndexOf((MethodInfo)__originalMethod);
            if (i < 0) return true;
            pendingFlags[i] = true;
            anyPending = true;
            Deferred++;
            return false;
        }

        // Redirects the scan call sites to one collection, valid for a frame.
        private static IEnumerable<CodeInstruction> ShareScan(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var inst in instructions)
            {
                // Only the generic FindObjectsOfTypeAll<ProjectileInit> call matches. Scan takes
                // no arguments and returns the same array type, so the stack is unchanged; labels
                // and exception blocks move to the new instruction so branches and try regions
                // aimed at the old call still reach it.
                if (inst.opcode == OpCodes.Call
                    && inst.operand is MethodInfo call
                    && call.Name == nameof(Resources.FindObjectsOfTypeAll)
                    && call.IsGenericMethod
                    && call.GetGenericArguments()[0] == typeof(ProjectileInit))
                {
                    var replacement = new CodeInstruction(OpCodes.Call, SharedScan);
                    replacement.labels.AddRange(inst.labels);
                    replacement.blocks.AddRange(inst.blocks);
                    yield return replacement;
                }
                else yield return inst;
            }
        }

        /// <summary>
        /// A static initialiser, so it is set before Install or any transpiler in this class can
        /// use it.
        /// </summary>
        private static readonly MethodInfo SharedScan = AccessTools.Method(typeof(ProjectileScanCoalescer), nameof(Scan));
        /// <summary>
        /// Public so the rewritten method body in another assembly can call it. Every call within
        /// one frame returns the same array, so both targets replayed in one LateUpdate share a
        /// single scan.
        /// </summary>
        public static ProjectileInit[] Scan()
        {
            int frame = Time.frameCount;
            if (frame != sharedFrame || shared == null)
            {
                shared = Resources.FindObjectsOfTypeAll<ProjectileInit>();
                sharedFrame = frame;
            }
            return shared;
        }
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Scan always scans.
        /// </summary>
        private static int sharedFrame = -1;

        // Runs every deferred SetOnReset once, then drops the shared scan.
        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so calls deferred from this frame's Updates are
            // replayed in the same frame.
            if (!anyPending) return;
            anyPending = false;

            running = true;
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    if (!pendingFlags[i]) continue;
                    pendingFlags[i] = false;
                    // The invoke goes through the patched method, where Defer lets it pass because
                    // running is set and the transpiled body uses Scan. Reflection wraps the
                    // thrown exception, hence InnerException, and each target is caught on its own
                    // so one failure does not stop the other.
                    try { targets[i].Invoke(null, new object[] { null }); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning(targets[i].DeclaringType.FullName + ".SetOnReset failed: " + (e.InnerException ?? e).Message);
                    }
                }
                Runs++;
            }
            finally
            {
                // In finally so deferring resumes and the scan is dropped even if something
                // outside the per-target catch throws.
                running = false;
                shared = null;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // RoundsWithBots' MapScanner.FixedUpdate rescans the whole map on every tick.
    // The tick is skipped here, and the scan runs at most once per tick, on the
    // first query the bots make after it.
    internal static class LazyMapScanner
    {
        /// <summary>
        /// tick counts skipped FixedUpdates, scannedTick is the tick the last scan served, and
        /// scanning stops a query made during a scan from starting another.
        /// </summary>
        private static int tick;
        private static int scannedTick;
        private static bool scanning;

        /// <summary>
        /// TicksSkipped is net: each scan takes one back, so after 10 ticks and 3 scans Scans is 3
        /// and TicksSkipped is 7.
        /// </summary>
        internal static int Scans;
        internal static int TicksSkipped;

        internal static void Install()
        {
            var type = AccessTools.TypeByName("RoundsWithBots.Pathfinding.Scanning.MapScanner");
            if (type == null) return;

            var fixedUpdate = AccessTools.Method(type, "FixedUpdate");
            var scanMap = AccessTools.Method(type, "ScanMap");
            if (fixedUpdate == null || scanMap == null) return;

            // Bound once so EnsureFresh can scan whichever instance is queried; exceptions from
            // ScanMap arrive wrapped by reflection.
            scan = o => scanMap.Invoke(o, null);

            Plugin.Harmony.Patch(fixedUpdate,
                prefix: new HarmonyMethod(typeof(LazyMapScanner), nameof(OnTick)));

            // Every declared instance method with a listed name is patched, overloads included, so
            // queries counts methods, not names; the label is added even when it is zero.
            int queries = 0;
            foreach (var name in new[] { "GetLineScanner", "GetLineScannerAtX", "GetVaildNodeInRange", "GetClosestPathNode" })
                foreach (var method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != name) continue;
                    Plugin.Harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(LazyMapScanner), nameof(EnsureFresh)));
                    queries++;
                }

            ModPatches.Active.Add("LazyBotMapScanner(" + queries + ")");
        }

        /// <summary>
        /// Only advances the tick and skips FixedUpdate; no scan happens here, so a map nobody
        /// queries is not rescanned.
        /// </summary>
        private static bool OnTick()
        {
            tick++;
            TicksSkipped++;
            return false;
        }

        private static System.Action<object> scan;

        /// <summary>
        /// Scans only when FixedUpdate has run at least once and no query has scanned for this tick
        /// yet. E.g. ticks 1 and 2 pass with no query, then three queries come: the first scans for
        /// tick 2, the others return at once, and tick 1 gets no scan. scannedTick is set first, so
        /// a failed scan waits for the next tick. The state is static, so with several scanner
        /// instances only the first one queried in a tick is scanned.
        /// </summary>
        private static void EnsureFresh(object __instance, MethodBase __originalMethod)
        {
            if (scanning || scannedTick == tick || tick == 0) return;
            scannedTick = tick;
            scanning = true;
            try
            {
                scan(__instance);
                Scans++;
                TicksSkipped--;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bot map scan failed: " + (e.InnerException ?? e).Message);
            }
            finally { scanning = false; }
        }

    }

    // ---------------------------------------------------------------------------
    // PlayerTimeScale's PlayerExtension.GetTimeScale walks the player's hierarchy
    // with GetComponentsInChildren and a reflected property read on every call.
    // The result is cached per player for the current frame.
    internal static class PlayerTimeScaleFix
    {
        /// <summary>
        /// Set in Install; Compute uses both and runs only after Install found them.
        /// </summary>
        private static Type ptsType;
        private static MethodInfo scaleGetter;
        /// <summary>
        /// Copy of Settings.FixTimeScaleBug taken at install, so later changes to the setting
        /// affect neither patch.
        /// </summary>
        private static bool fixOrigin;

        // Parallel lists, one slot per player, cleared once per frame.
        private static readonly List<Player> players = new List<Player>(16);
        /// <summary>
        /// scales[i] belongs to players[i]; lookup is a linear search, so its cost grows with the
        /// number of players seen in the frame.
        /// </summary>
        private static readonly List<float> scales = new List<float>(16);
        /// <summary>
        /// -1 never equals Time.frameCount, so the first call always starts a new frame.
        /// </summary>
        private static int frame = -1;

        /// <summary>
        /// Counts every cached-path call, hits and misses alike; null players are not counted.
        /// </summary>
        internal static long Lookups;

        internal static void Install()
        {
            var extension = AccessTools.TypeByName("PlayerTimeScale.PlayerExtension");
            ptsType = AccessTools.TypeByName("PlayerTimeScale.PlayerTimeScale");
            // The GetTimeScale patch needs both the extension method and the Scale getter; the
            // second patch, on the mod's gun prefix method, is added only when fixOrigin is on.
            var getTimeScale = extension == null ? null : AccessTools.Method(extension, "GetTimeScale", new[] { typeof(Player) });
            scaleGetter = ptsType == null ? null : AccessTools.PropertyGetter(ptsType, "Scale");
            if (getTimeScale == null || scaleGetter == null) return;

            fixOrigin = Settings.FixTimeScaleBug.Value;
            Plugin.Harmony.Patch(getTimeScale,
                prefix: new HarmonyMethod(typeof(PlayerTimeScaleFix), nameof(GetTimeScale)) { priority = Priority.First });

            var gunPatches = AccessTools.TypeByName("PlayerTimeScale.GunPatches");
            var prefix = gunPatches == null ? null : AccessTools.Method(gunPatches, "PatchMoveTransformUpdate", new[] { typeof(RemoveAfterSeconds) });
            if (prefix != null && fixOrigin)
                Plugin.Harmony.Patch(prefix,
                    prefix: new HarmonyMethod(typeof(PlayerTimeScaleFix), nameof(SkipWhileAllNormal)) { priority = Priority.First });

            ModPatches.Active.Add("FastPlayerTimeScale" + (fixOrigin ? "+originFix" : ""));
        }

        /// <summary>
        /// Clears the cached scales and the all-normal verdict together, so both always describe
        /// the same frame.
        /// </summary>
        private static void NewFrameIfNeeded()
        {
            var f = Time.frameCount;
            if (f == frame) return;
            frame = f;
            players.Clear();
            scales.Clear();
            allNormalFrameValid = false;
        }

        /// <summary>
        /// The scale is the product of every Scale in the hierarchy, clamped to 0..10: components
        /// with 2 and 0.5 give 1, and 4 and 3 give 12, clamped to 10. The getter's boxed result is
        /// unboxed to float.
        /// </summary>
        private static float Compute(Player player)
        {
            var components = player.GetComponentsInChildren(ptsType);
            if (components.Length == 0)
            {
                // Without FixTimeScaleBug the original's result is reproduced as is.
                return fixOrigin ? 1f : player.gameObject.transform.position.normalized.magnitude;
            }
            float scale = 1f;
            for (int i = 0; i < components.Length; i++)
                scale *= (float)scaleGetter.Invoke(components[i], null);
            return Mathf.Clamp(scale, 0f, 10f);
        }

        /// <summary>
        /// A null player falls through to the patched method. The null test is by reference, so a
        /// destroyed Player still reaches the cache, keyed by reference; only its first lookup in a
        /// frame pays for Compute.
        /// </summary>
        private static bool GetTimeScale(Player player, ref float __result)
        {
            if (player is null) return true;
            NewFrameIfNeeded();
            Lookups++;
            for (int i = 0; i < players.Count; i++)
                if (ReferenceEquals(players[i], player)) { __result = scales[i]; return false; }

            float scale = Compute(player);
            players.Add(player);
            scales.Add(scale);
            __result = scale;
            return false;
        }

        /// <summary>
        /// Per-frame verdict for SkipWhileAllNormal, invalidated by NewFrameIfNeeded.
        /// </summary>
        private static bool allNormalFrameValid;
        private static bool allNormal;

        // Skips the per-object adjustment while every player's time scale is exactly 1
        // this frame.
        private static bool SkipWhileAllNormal()
        {
            NewFrameIfNeeded();
            if (!allNormalFrameValid)
            {
                allNormalFrameValid = true;
                allNormal = true;
                var pm = PlayerManager.instance;
                if (pm != null)
                    for (int i = 0; i < pm.players.Count; i++)
                    {
                        var player = pm.players[i];
                        if (player == null) continue;
                        // Calls the prefix directly and fills the same per-frame cache. Any scale
                        // other than exactly 1, including 0 or a clamped 10, marks the frame
                        // abnormal and ends the loop; with no PlayerManager or no players the
                        // frame counts as all normal.
                        float scale = 0f;
                        GetTimeScale(player, ref scale);
                        if (scale != 1f) { allNormal = false; break; }
                    }
            }
            // False skips the patched prefix for the rest of the frame; true lets it run.
            return !allNormal;
        }
    }

    // ---------------------------------------------------------------------------
    // GearUpCards' BulletVFXScale.Update reads Object.name every frame. The transpiler
    // redirects those reads to a cache keyed by instance id and cleared periodically.
    internal static class NameCache
    {
        /// <summary>
        /// Keyed by instance id, so an object renamed after its first read keeps returning the old
        /// name until the next clear.
        /// </summary>
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>(4096);
        /// <summary>
        /// Frame of the last clear; it starts at 0, so the first clear comes once frameCount passes
        /// 300.
        /// </summary>
        private static int clearedAtFrame;

        /// <summary>
        /// Pairs of type name and method name to transpile.
        /// </summary>
        private static readonly string[][] Targets =
        {
            new[] { "GearUpCards.MonoBehaviours.Visuals.BulletVFXScale", "Update" }
        };

        internal static void Install()
        {
            foreach (var spec in Targets)
            {
                var original = ModPatches.Find(spec[0], spec[1]);
                if (original == null) continue;
                // Left alone when EnginePatches.HasForeignTranspiler reports another transpiler on
                // the method.
                if (EnginePatches.HasForeignTranspiler(original)) continue;
                Plugin.Harmony.Patch(original,
                    transpiler: new HarmonyMethod(typeof(NameCache), nameof(Transpile)));
            }
            // Transpile runs inside Patch, so by here rewritten holds the number of call sites
            // replaced across all targets; there is no label when nothing matched.
            if (rewritten > 0) ModPatches.Active.Add("CacheObjectNames(" + rewritten + ")");
        }

        /// <summary>
        /// The whole cache is cleared when more than 300 frames have passed since the last clear or
        /// it holds over 50000 names, bounding both staleness and size; e.g. cleared at frame 1000,
        /// a call at frame 1301 clears again. Public so rewritten code can call it.
        /// </summary>
        public static string Name(UnityEngine.Object o)
        {
            int frame = Time.frameCount;
            if (frame - clearedAtFrame > 300 || names.Count > 50000) { names.Clear(); clearedAtFrame = frame; }
            if (o is null) return o.name;
            int id = o.GetInstanceID();
            string name;
            if (!names.TryGetValue(id, out name)) { name = o.name; names[id] = name; }
            return name;
        }

        private static readonly MethodInfo GetName = AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name");
        private static readonly MethodInfo Cached = AccessTools.Method(typeof(NameCache), nameof(Name));

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var inst in instructions)
            {
                // Matches call and callvirt to the base Object.name getter. The static replacement
                // takes the object as its only argument and returns a string, so the stack is
                // unchanged, and labels and blocks carry over so branches into the old call still
                // land on it.
                if ((inst.opcode == OpCodes.Callvirt || inst.opcode == OpCodes.Call)
                    && inst.operand is MethodInfo method && method == GetName)
                {
                    var replacement = new CodeInstruction(OpCodes.Call, Cached);
                    replacement.labels.AddRange(inst.labels);
                    replacement.blocks.AddRange(inst.blocks);
                    rewritten++;
                    yield return replacement;
                }
                else yield return inst;
            }
        }

        private static int rewritten;
    }

    // =====================================================================
    // GunAmmo's ammo bar: cached icon animations, and a redraw that only adds or
    // removes the icons that differ.
    internal static class AmmoBar
    {
        /// <summary>
        /// Weak keys: once a GunAmmo is collected its cache entry goes with it, with no cleanup
        /// code.
        /// </summary>
        private static readonly ConditionalWeakTable<GunAmmo, IconCache> caches
            = new ConditionalWeakTable<GunAmmo, IconCache>();

        /// <summary>
        /// Keys[j] is the child transform at index j when Anims[j] was read from it; slot 0 stays
        /// unused.
        /// </summary>
        private sealed class IconCache
        {
            public Transform[] Keys = System.Array.Empty<Transform>();
            public CurveAnimation[] Anims = System.Array.Empty<CurveAnimation>();
        }

        // Counts of the short-circuits themselves, for the runtime report.
        internal static long RedrawsAvoided, IconsCreated, IconsRemoved;

        /// <summary>
        /// Both prefixes use Priority.Last, so other prefixes on these methods run first; each is
        /// added only if no foreign transpiler is present, but the label is added either way.
        /// </summary>
        internal static void Install()
        {
            var set = AccessTools.Method(typeof(GunAmmo), nameof(GunAmmo.SetActiveBullets));
            var redraw = AccessTools.Method(typeof(GunAmmo), nameof(GunAmmo.ReDrawTotalBullets));

            if (set != null && !EnginePatches.HasForeignTranspiler(set))
                Plugin.Harmony.Patch(set,
                    prefix: new HarmonyMethod(typeof(AmmoBar), nameof(SetActiveBullets)) { priority = Priority.Last });

            if (redraw != null && !EnginePatches.HasForeignTranspiler(redraw))
                Plugin.Harmony.Patch(redraw,
                    prefix: new HarmonyMethod(typeof(AmmoBar), nameof(ReDraw)) { priority = Priority.Last });

            ModPatches.Active.Add("FastAmmoBar");
        }

        // ---- SetActiveBullets -------------------------------------------
        //
        // Each CurveAnimation is cached against the child transform it was read from.
        private static bool SetActiveBullets(GunAmmo __instance, bool forceTurnOn)
        {
            var populate = __instance.populate.transform;
            int n = populate.childCount;

            var cache = caches.GetValue(__instance, _ => new IconCache());
            // Grows to at least double, e.g. from 5 to 10 when 6 children are needed, so a bar
            // that grows one icon at a time does not resize on every call.
            if (cache.Keys.Length < n)
            {
                int cap = System.Math.Max(n, cache.Keys.Length * 2);
                System.Array.Resize(ref cache.Keys, cap);
                System.Array.Resize(ref cache.Anims, cap);
            }

            int active = __instance.currentAmmo;

            // Index 0 is Populate.target, the source bullet that is never played in or out.
            for (int j = 1; j < n; j++)
            {
                var child = populate.GetChild(j);
                CurveAnimation animation;
                // A slot is reused only if the same transform still sits at index j, so after
                // icons are added or removed the slot is refilled by GetComponent; Unity's null
                // test also refreshes a destroyed animation.
                if (ReferenceEquals(cache.Keys[j], child) && cache.Anims[j] != null)
                {
                    animation = cache.Anims[j];
                }
                else
                {
                    animation = child.GetComponent<CurveAnimation>();
                    cache.Keys[j] = child;
                    cache.Anims[j] = animation;
                }

                // Icon j stands for bullet j: with currentAmmo 3, icons 1 to 3 play in and the
                // rest out. forceTurnOn plays every icon in, again even on icons already in.
                if (j <= active || forceTurnOn)
                {
                    if (animation.currentState != CurveAnimationUse.In || forceTurnOn)
                        animation.PlayIn();
                }
                else if (animation.currentState != CurveAnimationUse.Out)
                {
                    animation.PlayOut();
                }
            }
            // Returns false, so the patched SetActiveBullets body never runs.
            return false;
        }

        // ---- ReDrawTotalBullets ------------------------------------------
        //
        // Adds or removes only the icons needed to reach the wanted count, optionally
        // capped by AmmoIconCap, instead of rebuilding the whole bar.
        private static bool ReDraw(GunAmmo __instance)
        {
            // Falls back to the patched method whenever the bar is not in the shape this code
            // handles: no populator or target, targets not activated by the populator, or an
            // active source icon.
            var populate = __instance.populate;
            if (populate == null || populate.target == null || !populate.setTargetsActive || populate.target.activeSelf)
                return true;

            var root = populate.transform;
            int max = __instance.maxAmmo;
            if (max < 0) return true;

            // Set before the child checks below, so even when they fall back the magazine is
            // already full.
            __instance.currentAmmo = max;
            int cap = Settings.AmmoIconCap.Value;
            // An AmmoIconCap of 0 or less means no cap: maxAmmo 40 with cap 25 wants 25 icons,
            // with cap 0 wants 40.
            int wanted = cap > 0 ? System.Math.Min(max, cap) : max;

            // What is already there: target is child 0, then only ever one icon per slot.
            if (root.childCount == 0 || root.GetChild(0).gameObject != populate.target) return true;
            int have = 0;
            for (int i = 1; i < root.childCount; i++)
            {
                // Any inactive icon means the bar is not the simple shape assumed here, so the
                // patched method rebuilds it.
                if (!root.GetChild(i).gameObject.activeSelf) return true;
                have++;
            }

            if (have > wanted)
            {
                // Removes from the end and unparents first so childCount drops at once, since
                // Destroy takes effect later; e.g. have 7 and wanted 4 removes children 7, 6 and
                // 5.
                for (int i = root.childCount - 1; i >= 1 && have > wanted; i--, have--)
                {
                    var extra = root.GetChild(i).gameObject;
                    extra.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(extra);
                    IconsRemoved++;
                }
            }
            else if (have < wanted)
            {
                var target = populate.target;
                for (; have < wanted; have++)
                {
                    // New icons copy the target's world position and local scale and the root's
                    // rotation, and are activated because the target itself is inactive.
                    var icon = UnityEngine.Object.Instantiate(target, target.transform.position, root.rotation, root);
                    icon.transform.localScale = target.transform.localScale;
                    icon.SetActive(true);
                    IconsCreated++;
                }
            }

            // times records the drawn count on the populator; SetActiveBullets(true) then plays
            // every icon in, going through any prefix on that method, this class's included.
            populate.times = wanted;
            __instance.SetActiveBullets(true);
            RedrawsAvoided++;
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // The lightning card calls Physics2D.OverlapPointAll and only reads the length of
    // the result. OverlapPoint answers the same question without allocating.
    internal static class OverlapPointAllCount
    {
        /// <summary>
        /// Shared arrays used only for their length: 0 when nothing overlaps the point, 1 when
        /// something does, so the caller sees 1 however many colliders overlap.
        /// </summary>
        private static readonly Collider2D[] None = new Collider2D[0];
        private static readonly Collider2D[] Some = new Collider2D[1];

        private static int replaced;

        internal static void Install()
        {
            var method = ModPatches.Find("SpellsMod.Cards.LightninglMono", "OnBlock");
            if (method == null || EnginePatches.HasForeignTranspiler(method)) return;

            Plugin.Harmony.Patch(method,
                transpiler: new HarmonyMethod(typeof(OverlapPointAllCount), nameof(Transpile)));
            // replaced is counted while Patch runs the transpiler, so it is known here.
            if (replaced > 0) ModPatches.Active.Add("LightningSpotSearch");
        }

        /// <summary>
        /// Takes the same point and layer mask as the two-argument OverlapPointAll, so it replaces
        /// that call without changing the stack.
        /// </summary>
        public static Collider2D[] Probe(Vector2 point, int layerMask)
            => Physics2D.OverlapPoint(point, layerMask) != null ? Some : None;

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var replacement = AccessTools.Method(typeof(OverlapPointAllCount), nameof(Probe));
            // Stops one short of the end because each match checks the next instruction; a call is
            // replaced only when its result goes straight into ldlen, so a call whose array is
            // stored or indexed keeps the allocating version.
            for (int i = 0; i < code.Count - 1; i++)
            {
                var m = code[i].operand as MethodInfo;
                if (code[i].opcode != OpCodes.Call || m == null
                    || m.DeclaringType != typeof(Physics2D)
                    || m.Name != nameof(Physics2D.OverlapPointAll)
                    || m.GetParameters().Length != 2
                    || code[i + 1].opcode != OpCodes.Ldlen)
                    continue;

                var fast = new CodeInstruction(OpCodes.Call, replacement);
                fast.labels.AddRange(code[i].labels);
                fast.blocks.AddRange(code[i].blocks);
                code[i] = fast;
                replaced++;
            }
            return code;
        }
    }
}
