/*
 * Bootstraps the mod under BepInEx and includes a reflection-based method profiler. Awake binds
 * settings and command-line switches, derives the StartupOn and RuntimeOn flags from them,
 * installs diagnostics and startup patches, and attaches lifetime components to one hidden
 * persistent GameObject. Start installs the runtime patch groups and queues the gameplay fixes,
 * which a coroutine installs only after StartupPatches.Loading clears or a 240 second cap passes.
 * Every installer runs through Safe, so one failing group is logged and skipped rather than
 * aborting the rest. Profiler wraps chosen methods in a timing prefix and finalizer that only
 * accumulate data between Begin and End; End returns a snapshot that Format and FormatByAlloc
 * render as a table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
 using UnityEngine;
using UnityEngine.SceneManagement;

namespace Overdrive
{
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pykess.rounds.plugins.moddingutils", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("pykess.rounds.plugins.performanceimprovements", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the prefix of the profiler's Harmony id, which is how the profiler tells
        /// its own patches apart from other mods' patches.
        /// </summary>
        public const string ModId = "overdrive.rounds.performance";
        public const string ModName = "Overdrive";
        public const string Version = "1.2.1";

        /// <summary>
        /// Assigned once in Awake so static helpers can reach the live plugin, its logger and its
        /// Harmony instance.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static Harmony Harmony;
        /// <summary>
        /// A folder named after the mod inside the BepInEx root; only the path is built here.
        /// </summary>
        internal static string DataDir;

        // True when this run applies the startup-group changes (loader overhaul, fast card build,
        // fast source-card resolution, on-disk bundle cache).
        internal static bool StartupOn;
        // True when the runtime patches run.
        internal static bool RuntimeOn;
        // Set once every deferred gameplay fix has been installed.
        internal static bool DeferredDone;
        // Gameplay fixes that wait until the startup loader has finished.
        private readonly List<KeyValuePair<string, Action>> deferred = new List<KeyValuePair<string, Action>>();

        /// <summary>
        /// Runs in a fixed order: settings and command line must be read before any flag below is
        /// computed, and the profiler hook goes in before anything it could measure.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            DataDir = Path.Combine(Paths.BepInExRootPath, ModName);

            Settings.Bind(Config);
            CommandLine.Parse();
            // One Harmony instance under ModId owns the plugin's own patches; the profiler creates
            // its own under a derived id.
            Harmony = new Harmony(ModId);

            // Diagnostics first, so everything else is measurable and reversible.
            Safe("StartupProfiler", StartupProfiler.Install);

            // The config switch and the master-off switch both gate the startup group; either one
            // leaves only diagnostics running.
            StartupOn = Settings.Enabled.Value && !CommandLine.MasterOff;
            // RuntimeOn can only be true when StartupOn is, so the runtime patches never run
            // without the startup group.
            RuntimeOn = StartupOn && !CommandLine.RuntimeOff;

            // Benchmark runs are headless-ish: mute audio.
            if (CommandLine.Bench != null)
                AudioListener.volume = 0f;

            if (!StartupOn)
            {
                // Names which switch disabled the mod so the log shows whether it came from the
                // command line or the config.
                Log.LogWarning("Overdrive is DISABLED (" + (CommandLine.MasterOff ? "-overdrive-off" : "config") + "). Only diagnostics are active.");
            }
            else
            {
                // Each of these is wrapped in Safe, so a failure in one group is logged and the
                // following groups still install.
                Safe("DisplayMode", DisplayModeApplier.Install);
                Safe("StartupPatches", StartupPatches.InstallEarly);
                Safe("FastCardBuild", FastCardBuild.Install);
                Safe("FastSourceCard", FastSourceCard.Install);
                Safe("BundleCache", BundleCache.Install);
            }

            if (RuntimeOn)
            {
                // Runtime-only guards installed in Awake rather than Start, so they are already
                // active when other plugins' Start methods run.
                Safe("LogGuard", LogGuard.Install);
                Safe("ExceptionFirewall", ExceptionFirewall.Install);
            }

            // Lifetime components so they survive scene loads and can do scene-based setup.
            var go = new GameObject(ModName);
            // The host object survives scene loads; HideAndDontSave keeps it out of the hierarchy
            // and out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<FrameStats>();
            go.AddComponent<Hud>();
            if (RuntimeOn)
                go.AddComponent<SkinGuard>();
            go.AddComponent<StartupMonitor>();
            go.AddComponent<DraftDiagnostics>();
            // Several components are optional: the self test only when it reports being requested,
            // the benchmark only when a bench run was given, network stats when logging or a send
            // rate above zero is configured.
            if (DraftSelfTest.Requested())
                go.AddComponent<DraftSelfTest>();
            if (RuntimeOn)
                go.AddComponent<GcGovernor>();
            if (RuntimeOn && CommandLine.On(Settings.SleepCardTemplates))
                go.AddComponent<TemplateSleep>();
            if (CommandLine.Bench != null)
                go.AddComponent<Benchmark>();
            if (Settings.NetLogging.Value || Settings.NetSendRate.Value > 0)
                go.AddComponent<NetStats>();
            // Attached only when a non-default display mode is chosen; the static
            // DisplayModeApplier.Install above runs for every startup-on run.
            if (StartupOn && Settings.Display.Value != DisplayMode.GameDefault)
                go.AddComponent<DisplayModeApplier>();
        }

        /// <summary>
        /// Unity calls Start after every plugin's Awake, so patches here can target types and
        /// patches that other mods set up in their Awake.
        /// </summary>
        private void Start()
        {
            StartupProfiler.Mark("Start phase begins (every plugin's Awake has run)");

            if (StartupOn)
                Safe("StartupPatches (late)", StartupPatches.InstallLate);
            if (Settings.NetLogging.Value)
                Safe("NetStats", NetStats.Install);
            // Installed in every run, like the other diagnostics, regardless of the startup and
            // runtime flags.
            Safe("DraftDiagnostics", DraftDiagnostics.Install);

            if (RuntimeOn)
            {
                Safe("EnginePatches", EnginePatches.Install);
                Safe("ModPatches", ModPatches.Install);
                // Registering the options menu is gated on RuntimeOn, so a disabled run shows no
                // menu entry.
                Safe("Menu", OptionsMenu.Register);
                Safe("RegionChoice", RegionChoice.Install);
                Safe("SessionSetupGuards", SessionSetupGuards.Install);
                // From here on, entries are only queued; the list keeps insertion order, and
                // InstallDeferred installs them in exactly that order.
                Safe("EmptyMapPoolGuard", EmptyMapPoolGuard.Install);

                // These wait for the startup loader to finish.
                deferred.Add(new KeyValuePair<string, Action>("WideScreenCards", WideScreenCards.Install));
                deferred.Add(new KeyValuePair<string, Action>("KillCounterFix", KillCounterFix.Install));
                deferred.Add(new KeyValuePair<string, Action>("FloatingNinjaFix", FloatingNinjaFix.Install));
                deferred.Add(new KeyValuePair<string, Action>("MinionFix", MinionFix.Install));
                deferred.Add(new KeyValuePair<string, Action>("MapTransitionGuard", MapTransitionGuard.Install));
                deferred.Add(new KeyValuePair<string, Action>("CompatGuards", CompatGuards.Install));
                deferred.Add(new KeyValuePair<string, Action>("BulkUpFix", BulkUpFix.Install));
                deferred.Add(new KeyValuePair<string, Action>("NewPackFixes", NewPackFixes.Install));
                deferred.Add(new KeyValuePair<string, Action>("ModFixesG2", ModFixesG2.Install));
                deferred.Add(new KeyValuePair<string, Action>("ModFixesG3", ModFixesG3.Install));
                deferred.Add(new KeyValuePair<string, Action>("ModFixesG4", ModFixesG4.Install));
                deferred.Add(new KeyValuePair<string, Action>("ModFixesG5", ModFixesG5.Install));
                deferred.Add(new KeyValuePair<string, Action>("ModFixesG6", ModFixesG6.Install));
                // The coroutine runs on this plugin behaviour and calls LogActive itself when
                // done, which is why LogActive only appears in the else branch.
                StartCoroutine(InstallDeferred());
            }
            else
            {
                LogActive();
            }
        }

        /// <summary>
        /// Waits one frame at a time while the loader reports Loading. With the 240 second cap, a
        /// loader still busy at that point (for example at 250 s of real time) no longer blocks the
        /// fixes; they install regardless.
        /// </summary>
        private IEnumerator InstallDeferred()
        {
            // Wait while the loader is still loading; the cap bounds the wait if it never finishes.
            float giveUp = Time.realtimeSinceStartup + 240f;
            // realtimeSinceStartup ignores time scale, so a paused or slowed game cannot stretch
            // the cap.
            while (StartupPatches.Loading && Time.realtimeSinceStartup < giveUp)
                yield return null;
            foreach (KeyValuePair<string, Action> e in deferred)
            {
                // Each fix goes through Safe, so a throwing installer is logged and the loop
                // continues with the next one.
                Safe(e.Key, e.Value);
                yield return null; // spread out over a few frames to avoid one long stall
            }
            // The list is cleared after all entries ran, and DeferredDone then tells other code
            // that every queued fix has been attempted.
            deferred.Clear();
            DeferredDone = true;
            StartupProfiler.Mark("gameplay fixes installed");
            LogActive();
        }

        private static void LogActive()
        {
            // Prints the names each patch group reports in its Active list, grouped by startup,
            // engine and mod patches.
            Log.LogInfo("Active: [startup] " + string.Join(", ", StartupPatches.Active.ToArray())
                + " [engine] " + string.Join(", ", EnginePatches.Active.ToArray())
                + " [mods] " + string.Join(", ", ModPatches.Active.ToArray()));
        }

        /// <summary>
        /// Central error boundary: runs the action and logs any exception with the given label
        /// instead of letting it escape to the caller.
        /// </summary>
        internal static void Safe(string what, Action action)
        {
            try { action(); }
            catch (Exception e) { Log.LogError("[" + what + "] failed and was skipped: " + e); }
        }
    }


    // ====================================================================================================== //
    //                                                Method profiler                                          //
    //  Instruments every Update/FixedUpdate/LateUpdate/OnGUI in the install — the game's own plus every      //
    //  loaded mod's.                                                                                          //
    // ====================================================================================================== //
    internal static class Profiler
    {
        /// <summary>
        /// One row of profiler output; Ticks and MaxTicks are Stopwatch ticks, and AllocBytes sums
        /// only positive managed heap growth per call.
        /// </summary>
        internal class Stat
        {
            internal string Name;
            internal long Ticks;
            internal long Calls;
            internal long MaxTicks;
            internal long Exceptions;
            internal long AllocBytes;
        }

        // Keyed by runtime method so two overloads with the same name never merge.
        private static readonly Dictionary<MethodBase, Stat> stats = new Dictionary<MethodBase, Stat>(8192);
        /// <summary>
        /// installed makes Install run only once and lets InstrumentPlayerEvents refuse to run
        /// before it; recording gates all accumulation in Fin.
        /// </summary>
        private static bool installed;
        private static bool recording;
        /// <summary>
        /// Counts every successful patch across all passes, including later player-event wrapping.
        /// </summary>
        internal static int PatchedCount;

        /// <summary>
        /// Only parameterless void methods with one of these names are taken from MonoBehaviour
        /// types.
        /// </summary>
        private static readonly string[] MessageNames = { "Update", "FixedUpdate", "LateUpdate", "OnGUI" };

        // Methods worth measuring that are not lifecycle messages.
        private static readonly string[][] Extra =
        {
            new[] { "ProjectileHit", "RPCA_DoHit" }, new[] { "ProjectileHit", "Hit" },
            new[] { "ObjectsToSpawn", "SpawnObject" }, new[] { "Gun", "BulletInit" },
            new[] { "Gun", "ApplyProjectileStats" }, new[] { "Gun", "DoAttack" },
            new[] { "ProjectileInit", "OFFLINE_Init" }, new[] { "Explosion", "Explode" },
            new[] { "HealthHandler", "DoDamage" }, new[] { "HealthHandler", "CallTakeDamage" },
            new[] { "DynamicParticles", "PlayBulletHit" }, new[] { "GamefeelManager", "GameFeel" },
            new[] { "Photon.Pun.PhotonNetwork", "Instantiate" }, new[] { "Photon.Pun.PhotonNetwork", "Destroy" },
            new[] { "Photon.Pun.PhotonNetwork", "RPC" },
            new[] { "SetTeamColor", "TeamColorThis" }, new[] { "SpawnedAttack", "CopySpawnedAttackTo" },
            new[] { "ApplyCardStats", "ApplyStats" }, new[] { "CardBar", "AddCard" },
            new[] { "Block", "RPCA_DoBlock" }, new[] { "UnityEngine.Canvas", "SendWillRenderCanvases" },
            new[] { "Sonigon.SoundManager", "Play" }, new[] { "Sonigon.SoundManager", "PlayAtPosition" },
        };

        /// <summary>
        /// Patches in several passes: lifecycle methods and iterator MoveNext in loaded assemblies,
        /// then the fixed Extra list, then other mods' patch methods on watched targets, then
        /// optionally card callbacks. All patches share one prefix and finalizer pair, and
        /// TryPatch's dictionary check keeps any method from being wrapped twice.
        /// </summary>
        internal static void Install()
        {
            if (installed)
                return;
            installed = true;
            Stopwatch sw = Stopwatch.StartNew();

            // Prefix at First and finalizer at Last make the measured span enclose other mods'
            // prefixes, postfixes and finalizers on the same method.
            HarmonyMethod pre = new HarmonyMethod(typeof(Profiler), nameof(Pre)) { priority = Priority.First };
            HarmonyMethod fin = new HarmonyMethod(typeof(Profiler), nameof(Fin)) { priority = Priority.Last };
            Harmony h = new Harmony(Plugin.ModId + ".profiler");
            Assembly selfAsm = typeof(Profiler).Assembly;

            int skipped = 0;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The profiler's own assembly and runtime, Harmony, MonoMod, BepInEx and
                // hook-generated assemblies are skipped, so the profiler does not time itself or
                // patching infrastructure.
                if (asm == selfAsm)
                    continue;
                string n = asm.GetName().Name;
                if (n == "mscorlib" || n.StartsWith("System") || n.StartsWith("Mono.")
                    || n.StartsWith("0Harmony") || n.StartsWith("MonoMod") || n.StartsWith("BepInEx")
                    || n.StartsWith("MMHOOK") || n == "UnityEngine.CoreModule")
                    continue;

                Type[] types;
                // On a partial load the exception still carries the types that did load; failed
                // entries are null and are dropped by the check below.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                if (types == null)
                    continue;

                foreach (Type t in types)
                {
                    if (t == null || t.IsGenericTypeDefinition || t.ContainsGenericParameters || t.IsInterface)
                        continue;
                    bool isMb, isCoroutine;
                    try
                    {
                        isMb = typeof(MonoBehaviour).IsAssignableFrom(t);
                        // A non-MonoBehaviour nested type whose name starts with '<' and
                        // implements IEnumerator is treated as an iterator, and its MoveNext is
                        // timed as one coroutine step.
                        isCoroutine = !isMb && t.IsNested && t.Name.StartsWith("<") && typeof(IEnumerator).IsAssignableFrom(t);
                    }
                    catch { continue; }
                    if (!isMb && !isCoroutine)
                        continue;

                    MethodInfo[] ms;
                    // DeclaredOnly means an Update inherited from a base class is patched once on
                    // the type that declares it, not again on each subclass.
                    try { ms = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                    catch { continue; }

                    foreach (MethodInfo m in ms)
                    {
                        bool want = false;
                        if (isMb)
                        {
                            if (m.GetParameters().Length != 0 || m.ReturnType != typeof(void))
                                continue;
                            for (int i = 0; i < MessageNames.Length; i++)
                            {
                                if (m.Name == MessageNames[i])
                                {
                                    want = true;
                                    break;
                                }
                            }
                        }
                        else if (m.Name == "MoveNext")
                        {
                            want = true; // compiler-generated coroutine state machine
                        }
                        if (!want)
                            continue;

                        // Labels carry the assembly name and a "[co] " tag for iterators; only
                        // failures in this pass add to skipped.
                        if (!TryPatch(h, m, pre, fin, (isCoroutine ? "[co] " : "") + n + ": " + Pretty(t) + "." + m.Name))
                            skipped++;
                    }
                }
            }

            const BindingFlags AllDeclared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.DeclaredOnly;

            foreach (string[] e in Extra)
            {
                Type t = AccessTools.TypeByName(e[0]);
                if (t == null)
                    continue;
                // Every non-generic overload with the listed name is patched; the parameter count
                // in the label separates overloads in the output.
                foreach (MethodInfo m in t.GetMethods(AllDeclared))
                    if (m.Name == e[1] && !m.IsGenericMethodDefinition)
                        TryPatch(h, m, pre, fin, "  (inner) " + e[0] + "." + e[1] + "/" + m.GetParameters().Length);
            }

            // Second pass: collect the watched methods so other mods' patches on them can be instrumented too.
            List<MethodBase> found = new List<MethodBase>();
            foreach (string[] e in Extra)
            {
                Type t = AccessTools.TypeByName(e[0]);
                if (t == null)
                    continue;
                foreach (MethodInfo m in t.GetMethods(AllDeclared))
                    if (m.Name == e[1])
                        found.Add(m);
            }
            // These targets are both patched and collected into found in one loop, so each one is
            // timed and its other-mod hooks become visible too.
            foreach (string[] set in new[]
            {
                new[] { "RayCastTrail", "Update" }, new[] { "ProjectileCollision", "HitSurface" },
                new[] { "ProjectileHit", "Update" }, new[] { "MoveTransform", "Update" },
                new[] { "RemoveAfterSeconds", "Update" }, new[] { "Gun", "Attack" }, new[] { "Gun", "FireBurst" },
                new[] { "CharacterStatModifiers", "ResetStats" }, new[] { "Gun", "ResetStats" },
                new[] { "Player", "FullReset" },
                new[] { "ModdingUtils.Utils.Cards", "AddCardToPlayer" },
                new[] { "ModdingUtils.Utils.Cards", "RemoveAllCardsFromPlayer" },
                new[] { "ModdingUtils.Utils.Cards", "PlayerIsAllowedCard" },
                new[] { "CardBarHandler", "AddCard" }, new[] { "HealthHandler", "Revive" },
                new[] { "CharacterStatModifiers", "WasUpdated" },
                new[] { "CharacterStatModifiers", "ConfigureMassAndSize" },
                new[] { "ApplyCardStats", "CopyGunStats" },
                new[] { "SoundImplementation.SoundGun", "RefreshSoundModifiers" },
                new[] { "PlayerAudioModifyers", "AddToStack" },
                new[] { "CardBar", "AddCard" },
                new[] { "UnboundLib.Cards.CustomCard", "OnAddCard" },
                new[] { "GunAmmo", "ReloadAmmo" }, new[] { "CharacterStatModifiers", "OnReload" },
                new[] { "Block", "ResetCD" }, new[] { "PlayerCollision", "IgnoreWallForFrames" },
                new[] { "StunHandler", "StopStun" }, new[] { "SilenceHandler", "StopSilence" },
                new[] { "GunAmmo", "ReDrawTotalBullets" }, new[] { "GunAmmo", "SetActiveBullets" },
                new[] { "ApplyCardStats", "Pick" }, new[] { "ApplyCardStats", "OFFLINE_Pick" },
                new[] { "CardBarHandler", "AddCard" }, new[] { "Player", "FullReset" }
            })
            {
                Type t = AccessTools.TypeByName(set[0]);
                if (t == null)
                    continue;
                foreach (MethodInfo m in t.GetMethods(AllDeclared))
                {
                    if (m.Name != set[1] || m.IsGenericMethodDefinition)
                        continue;
                    found.Add(m);
                    TryPatch(h, m, pre, fin, "  (inner) " + set[0] + "." + set[1] + "/" + m.GetParameters().Length);
                }
            }

            int hooked = 0;
            // Harmony.GetPatchInfo returns null for methods nobody patched; those have no hooks to
            // wrap.
            foreach (MethodBase tm in found)
            {
                Patches pi = Harmony.GetPatchInfo(tm);
                if (pi == null)
                    continue;
                foreach (ReadOnlyCollection<Patch> set in new[] { pi.Prefixes, pi.Postfixes, pi.Finalizers })
                    foreach (Patch pp in set)
                    {
                        // Any owner starting with ModId is skipped, which covers both the plugin's
                        // Harmony id and the profiler's derived id.
                        if (pp.owner.StartsWith(Plugin.ModId))
                            continue; // our own patches are the overhead being measured, not a mod's
                        // Patching the patch method itself gives each mod's hook its own row,
                        // separate from the method it hooks.
                        if (TryPatch(h, pp.PatchMethod, pre, fin,
                            "    (hook on " + tm.DeclaringType.Name + "." + tm.Name + ") " + pp.owner + ": "
                            + pp.PatchMethod.DeclaringType.FullName + "." + pp.PatchMethod.Name))
                            hooked++;
                    }
            }

            // Third pass (benchmark tag "cards"): instrument the OnAddCard/OnRemoveCard overrides of every CustomCard subclass.
            if (CommandLine.Bench != null && CommandLine.Bench.Tag.Contains("cards"))
            {
                Type baseCard = AccessTools.TypeByName("UnboundLib.Cards.CustomCard");
                if (baseCard != null)
                {
                    foreach (Assembly cardAsm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type[] tt;
                        try { tt = cardAsm.GetTypes(); }
                        catch (ReflectionTypeLoadException e) { tt = e.Types; }
                        catch { continue; }
                        if (tt == null)
                            continue;
                        foreach (Type ct in tt)
                        {
                            // Abstract and open generic card types are skipped, as is CustomCard
                            // itself through the isCard check below.
                            if (ct == null || ct.IsAbstract || ct.ContainsGenericParameters)
                                continue;
                            bool isCard;
                            try { isCard = baseCard.IsAssignableFrom(ct) && ct != baseCard; }
                            catch { continue; }
                            if (!isCard)
                                continue;
                            foreach (string mn in new[] { "OnAddCard", "OnRemoveCard" })
                            {
                                // DeclaredOnly lookup finds only overrides written in that
                                // subclass, so an inherited callback is not attributed to every
                                // subclass.
                                MethodInfo m = ct.GetMethod(mn, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                                if (m != null && TryPatch(h, m, pre, fin, "    (card) " + cardAsm.GetName().Name + ": " + ct.FullName + "." + mn))
                                    hooked++;
                            }
                        }
                    }
                }
            }

            // hooked counts both mod hooks and card callbacks, while PatchedCount includes every
            // pass.
            Plugin.Log.LogInfo("Profiler: instrumented " + PatchedCount + " methods (" + hooked + " mod hooks/card callbacks) in "
                + sw.ElapsedMilliseconds + " ms (" + skipped + " skipped).");
        }

        /// <summary>
        /// For nested types the label uses the declaring type's full name plus '+' and the nested
        /// name.
        /// </summary>
        private static string Pretty(Type t)
        {
            if (!t.IsNested || t.DeclaringType == null)
                return t.FullName;
            return t.DeclaringType.FullName + "+" + t.Name;
        }

        // Event delegates held in fields of the players' components are not lifecycle methods, so they are
        // found in the live instances and wrapped individually.
        internal static void InstrumentPlayerEvents()
        {
            // Requires Install to have run, since it relies on the profiler's prefix, finalizer
            // and stats table, and needs a live PlayerManager.
            if (!installed || PlayerManager.instance == null)
                return;
            HarmonyMethod pre = new HarmonyMethod(typeof(Profiler), nameof(Pre)) { priority = Priority.First };
            HarmonyMethod fin = new HarmonyMethod(typeof(Profiler), nameof(Fin)) { priority = Priority.Last };
            Harmony h = new Harmony(Plugin.ModId + ".profiler");
            int events = 0;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null)
                    continue;
                // The gun hangs under the weapon handler rather than on the player object, so it
                // is added to the scanned components by hand.
                List<Component> parts = new List<Component>(p.GetComponents<Component>());
                if (p.data != null && p.data.weaponHandler != null && p.data.weaponHandler.gun != null)
                    parts.Add(p.data.weaponHandler.gun);
                foreach (Component c in parts)
                {
                    if (c == null)
                        continue;
                    // Walks declared fields up the hierarchy and stops at MonoBehaviour, so Unity
                    // base-class fields are not scanned; non-MonoBehaviour components walk until
                    // BaseType is null.
                    for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        {
                            if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                                continue;
                            Delegate d = f.GetValue(c) as Delegate;
                            if (d == null)
                                continue;
                            // A multicast delegate may hold several subscribers; each target
                            // method is wrapped separately. Calling this again re-wraps nothing
                            // already in the stats table.
                            foreach (Delegate hk in d.GetInvocationList())
                            {
                                MethodInfo hm = hk.Method;
                                if (hm == null || hm.DeclaringType == null || hm.IsGenericMethod || hm.DeclaringType.ContainsGenericParameters)
                                    continue;
                                if (TryPatch(h, hm, pre, fin, "    (event " + t.Name + "." + f.Name + ") " + hm.DeclaringType.FullName + "." + hm.Name))
                                    events++;
                            }
                        }
                }
            }
            if (events > 0)
                Plugin.Log.LogInfo("Profiler: instrumented " + events + " player event handlers.");
        }

        /// <summary>
        /// Returns false for abstract or bodiless methods, for methods already in the table, and
        /// for any exception while patching; the stats entry is only created after Patch succeeds.
        /// </summary>
        private static bool TryPatch(Harmony h, MethodInfo m, HarmonyMethod prefix, HarmonyMethod finalizer, string name)
        {
            try
            {
                if (m.IsAbstract || m.GetMethodBody() == null || stats.ContainsKey(m))
                    return false;
                h.Patch(m, prefix: prefix, finalizer: finalizer);
                stats[m] = new Stat { Name = name };
                PatchedCount++;
                return true;
            }
            catch { return false; }
        }

        // The heap is only sampled while recording.
        private struct Mark { public long Ticks; public long Heap; }
        /// <summary>
        /// The heap is read only while recording, so outside a capture the prefix costs one
        /// timestamp.
        /// </summary>
        private static void Pre(out Mark __state)
        {
            __state.Heap = recording ? GC.GetTotalMemory(false) : 0L;
            __state.Ticks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Returning the incoming exception unchanged keeps the original method's exception
        /// behaviour; a null return means nothing was thrown.
        /// </summary>
        private static Exception Fin(Mark __state, MethodBase __originalMethod, Exception __exception)
        {
            if (recording)
            {
                // Times are inclusive: a call containing other instrumented calls also carries
                // their cost.
                long t = Stopwatch.GetTimestamp() - __state.Ticks;
                // A collection during the call can make this negative; only positive growth is
                // added below.
                long heap = GC.GetTotalMemory(false) - __state.Heap;
                Stat s;
                if (stats.TryGetValue(__originalMethod, out s))
                {
                    s.Ticks += t;
                    s.Calls++;
                    if (t > s.MaxTicks)
                        s.MaxTicks = t;
                    if (__exception != null)
                        s.Exceptions++;
                    if (heap > 0)
                        s.AllocBytes += heap; // managed heap growth across the call
                }
            }
            return __exception;
        }

        /// <summary>
        /// Zeroes every counter before enabling recording, so a capture only holds calls made after
        /// Begin.
        /// </summary>
        internal static void Begin()
        {
            foreach (Stat s in stats.Values)
                s.Ticks = s.Calls = s.MaxTicks = s.Exceptions = s.AllocBytes = 0;
            recording = true;
        }

        /// <summary>
        /// Returns copies of rows with at least one call, sorted by total ticks descending, so a
        /// later Begin cannot change the list already handed out.
        /// </summary>
        internal static List<Stat> End()
        {
            recording = false;
            List<Stat> list = new List<Stat>();
            foreach (Stat s in stats.Values)
                if (s.Calls > 0)
                    list.Add(new Stat
                    {
                        Name = s.Name, Ticks = s.Ticks, Calls = s.Calls, MaxTicks = s.MaxTicks,
                        Exceptions = s.Exceptions, AllocBytes = s.AllocBytes
                    });
            list.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
            return list;
        }

        // Same numbers as Format(), ranked by heap growth instead of CPU ticks.
        internal static string FormatByAlloc(List<Stat> list, int frames, int top)
        {
            // Sorts a copy so the caller's tick-ordered list stays as it is.
            List<Stat> ordered = new List<Stat>(list);
            ordered.Sort((a, b) => b.AllocBytes.CompareTo(a.AllocBytes));
            return Format(ordered, frames, top);
        }

        internal static string Format(List<Stat> list, int frames, int top)
        {
            StringBuilder sb = new StringBuilder();
            // Example: with a Frequency of 10,000,000, msPerTick is 0.0001, so 5,000,000 ticks
            // over 600 frames show 500.0 total ms and 0.8333 ms/frame.
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            sb.AppendLine("  ms/frame   total ms      calls  calls/frame   max ms   exceptions   KB alloc/frame  method");
            // top caps the row count; a top larger than the list prints every row.
            int n = Math.Min(top, list.Count);
            for (int i = 0; i < n; i++)
            {
                Stat s = list[i];
                // Invariant culture keeps the decimal point fixed, and Math.Max(1, frames) stops a
                // zero frame count from dividing by zero.
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                    "{0,10:F4} {1,10:F1} {2,10} {3,12:F1} {4,8:F2} {5,12} {6,16:F1}  {7}\n",
                    s.Ticks * msPerTick / Math.Max(1, frames), s.Ticks * msPerTick, s.Calls,
                    (double)s.Calls / Math.Max(1, frames), s.MaxTicks * msPerTick, s.Exceptions,
                    s.AllocBytes / 1024.0 / Math.Max(1, frames), s.Name);
            }
            return sb.ToString();
        }
    }
}
