/*
 * Holds the plugin's configuration and launch-line handling, plus a periodic repair component and
 * the startup-patch installer. Settings.Bind registers every BepInEx entry. CommandLine.Parse
 * reads the process arguments into two off switches, an optional BenchSpec and a case-insensitive
 * set of disabled setting keys. CommandLine.On combines a bool entry's value with that set, so it
 * gives a complete answer only after both Bind and Parse have run; an entry that Bind has not yet
 * assigned is null and throws there. SkinGuard runs every two seconds from Update to sweep minions
 * and repair invisible bodies. StartupPatches installs patches in an early phase and a late phase,
 * each gated through CommandLine.On.
 */
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Overdrive;

/// <summary>
/// Every knob the pack offers, in one place.
/// </summary>
internal static class Settings
{
    // 1. General
    internal static ConfigEntry<bool> Enabled;

    // 2. Log guard
    internal static ConfigEntry<bool> LogGuardEnabled;
    /// <summary>
    /// Bound with a default of 3 and an accepted range of 1 to 1000.
    /// </summary>
    internal static ConfigEntry<int>  LogRepeatLimit;           // per 10 s window
    internal static ConfigEntry<bool> StripStackTraces;
    internal static ConfigEntry<bool> SilenceNullSounds;
    internal static ConfigEntry<bool> FirewallEnabled;
    /// <summary>
    /// Default 15, accepted range 3 to 10000.
    /// </summary>
    internal static ConfigEntry<int>  FirewallThreshold;        // same-method exceptions per 10 s
    /// <summary>
    /// Default 0, range 0 to 600; 0 keeps the retry on every frame. Its config key is
    /// SkipFailingModComponentsUpToFrames, not the field name.
    /// </summary>
    internal static ConfigEntry<int>  FirewallBackoff;

    // 5. Engine (original game behaviour, identical results, cheaper)
    internal static ConfigEntry<bool> FastBulletPairs;
    internal static ConfigEntry<bool> SleepCardTemplates;
    internal static ConfigEntry<bool> CoalesceBulletScans;
    internal static ConfigEntry<bool> LazyBotMapScanner;
    internal static ConfigEntry<bool> FastPlayerTimeScale;
    internal static ConfigEntry<bool> CacheObjectNames;
    internal static ConfigEntry<bool> FastAmmoBar;

    // 9. Bug fixes (Rounds' own bugs that this pack's cards expose)
    internal static ConfigEntry<bool> FixTimeScaleBug;
    internal static ConfigEntry<bool> FixKillCounter;        // Simple Gamemodes' Timed Deathmatch
    internal static ConfigEntry<bool> FixFloatingNinja;      // TimeToGrind's Floating Ninja + Weird Bullets
    internal static ConfigEntry<bool> FixInvisibleBodies;    // players that disappear mid-match
    internal static ConfigEntry<bool> FixMinionIds;          // AI minions borrowing a real player's ID
    internal static ConfigEntry<bool> GuardMapTransition;    // another mod's exception aborting a map transition
    internal static ConfigEntry<bool> CompatGuards;          // stop per-frame exceptions from AI minions
    internal static ConfigEntry<bool> ModFixes;              // fixes for bugs found in the card mods
    /// <summary>
    /// Bound in section "3. In-game" with default 60 and no accepted range; 0 means no limit.
    /// </summary>
    internal static ConfigEntry<int>  AmmoIconCap;           // most icons the ammo bar draws per gun
    internal static ConfigEntry<bool> NewPackFixes;          // fixes for bugs in the newer card packs

    // 4. Memory
    internal static ConfigEntry<GcMode> Gc;
    /// <summary>
    /// Default 4096, accepted range 256 to 16384.
    /// </summary>
    internal static ConfigEntry<int>    GcHeapBudgetMb;

    // 5. Engine
    internal static ConfigEntry<bool> FastBulletRaycasts;
    internal static ConfigEntry<bool> CacheMapColliders;
    internal static ConfigEntry<bool> CachePerfModSettings;
    internal static ConfigEntry<bool> FixBrokenBehaviours;

    /// <summary>
    /// Bound under "6. Frame pacing", default 0, range 0 to 1000; 0 leaves the frame rate alone.
    /// </summary>
    internal static ConfigEntry<int>  TargetFrameRate;

    // 8. Startup
    internal static ConfigEntry<bool> LazyCardMenus;
    internal static ConfigEntry<bool> BatchConfigSaves;
    internal static ConfigEntry<bool> FastCardBuild;
    internal static ConfigEntry<bool> BundleCache;
    internal static ConfigEntry<bool> FastCardRegistry;  // binary-search insert instead of re-sorting the card list

    internal static ConfigEntry<bool> NoCrashReports;    // Unity cloud crash report per script exception
    internal static ConfigEntry<bool> MultithreadedPhysics;
    /// <summary>
    /// Default 60, range 0 to 120; 0 leaves the game's own value in place.
    /// </summary>
    internal static ConfigEntry<int>  NetSendRate;       // PhotonNetwork.SendRate (the game uses 30)
    /// <summary>
    /// Default "auto"; it is bound with no list of accepted values, so any string is stored as
    /// typed.
    /// </summary>
    internal static ConfigEntry<string> NetRegion;       // Photon region before ConnectUsingSettings
    internal static ConfigEntry<bool> NetLogging;        // per-peer ping/packetloss/msgs log

    // 11. Display / card pick
    internal static ConfigEntry<DisplayMode> Display;
    /// <summary>
    /// Default 1.7778, range 0 to 4; 0 turns the safe area off.
    /// </summary>
    internal static ConfigEntry<float> CardLayoutAspect;

    // 7. Diagnostics
    internal static ConfigEntry<bool>        HudEnabled;
    /// <summary>
    /// Default F8.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> HudKey;
    /// <summary>
    /// Default F9 with Left Control held.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> BenchKey;

    /// <summary>
    /// Each cfg.Bind registers one entry under a section and key with a default and a description.
    /// The key, not the field name, is what CommandLine.On looks up in the disable set. Several
    /// keys differ from their fields: FastCardBuild is "FastCardBuild2", BundleCache is
    /// "BundleCache_Experimental", FixTimeScaleBug is "FixPlayerTimeScaleOriginBug". Changing a key
    /// string therefore changes what users have to pass to -overdrive-disable.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        // This entry, LogGuardEnabled and FirewallEnabled all use the key "Enabled" in different
        // sections. Passing "-overdrive-disable Enabled" therefore makes CommandLine.On false for
        // all three.
        Enabled = cfg.Bind("1. General", "Enabled", true,
            "Master switch. Turn off to run the pack exactly as if Overdrive was not installed (diagnostics HUD still works).");

        LogGuardEnabled  = cfg.Bind("2. Log guard", "Enabled", true,
            "Rate-limits identical log lines. Broken cards can write thousands of identical warnings per minute; every one costs a stack trace and a disk write in the middle of a frame.");
        LogRepeatLimit   = cfg.Bind("2. Log guard", "RepeatsPerTenSeconds", 3,
            new ConfigDescription("How many times the same message may be written per 10 seconds before the rest are counted instead of written.",
                new AcceptableValueRange<int>(1, 1000)));
        StripStackTraces = cfg.Bind("2. Log guard", "NoStackTracesForInfoAndWarnings", true,
            "Skips stack-trace generation for plain Log/Warning messages (errors and exceptions keep theirs).");
        SilenceNullSounds = cfg.Bind("2. Log guard", "SilenceNullSoundWarnings", true,
            "Skips the audio engine's 'SoundEvent is null' warning path entirely (tens of thousands per session with some map objects).");
        FirewallEnabled  = cfg.Bind("3. Exception firewall", "Enabled", true,
            "When the same Update/FixedUpdate/LateUpdate keeps throwing every frame, catch the exception at that method instead of letting Unity log it each time. " +
            "Behaviour is identical (the frame's call still aborts), only the logging cost disappears.");
        FirewallThreshold = cfg.Bind("3. Exception firewall", "Threshold", 15,
            new ConfigDescription("Exceptions from the same method within 10 seconds before the firewall wraps it.", new AcceptableValueRange<int>(3, 10000)));
        // This is bound under "3. Exception firewall", next to FirewallEnabled and
        // FirewallThreshold.
        FirewallBackoff = cfg.Bind("3. Exception firewall", "SkipFailingModComponentsUpToFrames", 0,
            new ConfigDescription("A single component whose Update keeps throwing is retried less and less often, at most once every this many frames, until it works again. "
                + "0 = always retry every frame (default: exact original behaviour). Values like 30 save more time but can change what a half-broken component manages to do before it crashes.",
                new AcceptableValueRange<int>(0, 600)));

        FastBulletPairs = cfg.Bind("5. Engine", "FastBulletPairs", true,
            "Bullets of one volley all overlap each other. This answers the game's \"two bullets flying the same way ignore each other\" rule directly instead of " +
            "running the full collision callback (and every mod hooked into it) for each overlapping pair.");
        SleepCardTemplates = cfg.Bind("5. Engine", "SleepCardTemplates", true,
            "Every mod card keeps a live template object in the scene whose stat components run Update every frame for nothing (thousands in a big pack). " +
            "Switches those components off on the templates only; real cards made from them are unaffected.");
        CoalesceBulletScans = cfg.Bind("5. Engine", "CoalesceBulletScans", true,
            "GunChargePatch and SimulationChamber scan every object in memory after each card applied (~50 ms each with a big pack). Runs that check once per frame instead of once per card.");
        LazyBotMapScanner = cfg.Bind("5. Engine", "LazyBotMapScanner", true,
            "Rounds With Bots rebuilds its bot navigation grid 50 times a second even when no bot is playing. Rebuilds it only when a bot asks for it.");
        FastPlayerTimeScale = cfg.Bind("5. Engine", "FastPlayerTimeScale", true,
            "PlayerTimeScale (Root) searches the player hierarchy for every bullet and every timed effect, every frame. Computes it once per player per frame.");
        CacheObjectNames = cfg.Bind("5. Engine", "CacheObjectNames", true,
            "Per-bullet scripts that compare object names every frame (GearUp bullet visuals) read them from a cache instead of creating new strings (~200 KB of garbage per frame in big fights).");
        FastAmmoBar = cfg.Bind("5. Engine", "FastAmmoBar", true,
            "The ammo bar is walked icon by icon on every shot, and rebuilt from scratch on every reload and card pick (ModdingUtils). With ammo-stacking cards that is thousands of icons - up to 0.9 s per card pick. " +
            "Caches the icon lookups and skips rebuilds that would produce the same bar.");
        FixKillCounter = cfg.Bind("9. Bug fixes", "FixDeathmatchKillCounter", true,
            "Simple Gamemodes' Timed Deathmatch kill counter is created as a screen overlay, so every player's count is drawn on top of each other in the middle of the screen. " +
            "Draws each count above its player instead.");
        FixFloatingNinja = cfg.Bind("9. Bug fixes", "FixFloatingNinjaGun", true,
            "TimeToGrind's Floating Ninja minion has 0 max ammo (it is meant to only block shots), but the game still lets a 0-ammo gun fire a broken bullet after every reload. " +
            "Keeps that minion from firing.");
        FixInvisibleBodies = cfg.Bind("9. Bug fixes", "RepairInvisibleBodies", true,
            "Repairs players whose body circle became invisible (body masks moved to another sorting layer, or a transparency colour effect left behind with nothing applying it) and logs what was found.");
        FixMinionIds = cfg.Bind("9. Bug fixes", "FixMinionPlayerIds", true,
            "AI minions (ninja cards etc.) can get a player ID that a real player already has, so the minion's stats/cards land on that player " +
            "(he grows, turns invisible, hits himself) and online clients desync. Gives minions an unused ID and never applies minion stats to a real player.");
        GuardMapTransition = cfg.Bind("9. Bug fixes", "GuardMapTransition", true,
            "An exception from another mod's ArtHandler.NextArt patch (e.g. PerformanceImprovements with card-modified players) aborts the map transition and leaves the next map half loaded. Contains it so the transition finishes.");
        // This is the one entry bound without a ConfigDescription range, and it sits in section
        // "3. In-game" rather than with the bug-fix entries around it.
        AmmoIconCap = cfg.Bind("3. In-game", "AmmoBarIconCap", 60,
            "Most bullet icons drawn in the ammo bar (0 = no limit). Huge magazines (thousands of rounds) froze the game for seconds when the bar was drawn; above the cap the bar just shows full.");
        NewPackFixes = cfg.Bind("9. Bug fixes", "AddedPackFixes", true,
            "Performance fixes for card packs added in 1.2: DeckSmithUtil card art, ChaosRuPack translation pass, JoJo Stands HUD scan, bullet-pair hooks of Hugo's/Doly/Sanya cards.");
        ModFixes = cfg.Bind("9. Bug fixes", "CardModFixes", true,
            "Fixes for bugs found by reviewing the card mods' code: damage applied once per client, per-frame RPC spam, per-frame exceptions on minions and destroyed objects, cards that do not do what their text says, and per-frame performance hazards.");
        CompatGuards = cfg.Bind("9. Bug fixes", "MinionCompatGuards", true,
            "Stops per-frame exceptions caused by players without a controller (AI minions): TabInfo's Tab listener, the game's UI input, and PerformanceImprovements' skin hook on respawn.");

        FixTimeScaleBug = cfg.Bind("9. Bug fixes", "FixPlayerTimeScaleOriginBug", true,
            "PlayerTimeScale returns the length of the player's normalised position (instead of 1) when no time effect is active: 0 at the world origin, which freezes every bullet and effect of that player (they pile up by the thousand), and 0.99999994 elsewhere, which overwrites bullet speed changes from other cards. Returns 1 as intended.");

        // The default is DeferDuringBattle.
        Gc = cfg.Bind("4. Memory", "GarbageCollection", GcMode.DeferDuringBattle,
            "DeferDuringBattle: the (stop-the-world) garbage collector is paused while players are fighting and runs between points and during card picks instead, removing mid-fight hitches.");
        GcHeapBudgetMb = cfg.Bind("4. Memory", "DeferredHeapBudgetMB", 4096,
            new ConfigDescription("How much garbage may pile up during one battle before a collection runs anyway. Capped automatically at 1/6 of your system RAM (a 16 GB PC gets about 2.7 GB). Bigger = fewer collections, but the one at the end of the point takes longer.",
                new AcceptableValueRange<int>(256, 16384)));

        FastBulletRaycasts = cfg.Bind("5. Engine", "FastBulletRaycasts", true,
            "Allocation-free rewrite of the per-bullet, per-frame hit detection. Same hits, same order.");
        CacheMapColliders  = cfg.Bind("5. Engine", "CacheMapColliders", true,
            "Bullet hits look up their collider in a per-frame cache instead of re-scanning the whole map hierarchy for every single hit.");
        CachePerfModSettings = cfg.Bind("5. Engine", "CachePerformanceImprovementsSettings", true,
            "The 'Performance Improvements' mod reads its settings from the registry for every bullet every frame. This caches them.");
        FixBrokenBehaviours = cfg.Bind("5. Engine", "FixKnownBrokenBehaviours", true,
            "Null-guards for specific card behaviours in this pack that are known to throw every frame.");
        TargetFrameRate = cfg.Bind("6. Frame pacing", "FrameRateCap", 0,
            new ConfigDescription("0 = leave the frame rate alone. Any other value caps it, e.g. 165 for a 165 Hz monitor with V-Sync off (steadier frame pacing, less heat). Ignored while V-Sync is on.",
                new AcceptableValueRange<int>(0, 1000)));

        LazyCardMenus = cfg.Bind("8. Startup", "LazyCardMenus", true,
            "The card toggle menu and the sandbox card menu build a full animated preview of every card in the pack while the game starts. With this on, a preview is built the first time it is actually shown.");
        // The key ends in "2", so the disable switch must name "FastCardBuild2".
        FastCardBuild = cfg.Bind("8. Startup", "FastCardBuild2", true,
            "While UnboundLib builds a modded card it copies the template card, whose CardInfo.Awake builds a complete card visual that UnboundLib deletes on the next line. " +
            "That throwaway visual is skipped (an empty placeholder is deleted instead). Cards end up identical; ~15 s saved with 2,500 cards.");
        // This is the only entry in "8. Startup" that defaults to false.
        BundleCache = cfg.Bind("8. Startup", "BundleCache_Experimental", false,
            "Keeps a fast-loading (LZ4) copy of card mods' compressed asset bundles in BepInEx/cache/overdrive-bundles, so later launches skip decompressing them. Safe to delete the folder at any time.");
        BatchConfigSaves = cfg.Bind("8. Startup", "BatchConfigSaves", true,
            "Mods bind one setting per card and BepInEx rewrites the whole .cfg file for each of them. This writes each file once when loading is done (and at most twice a second afterwards).");
        FastCardRegistry = cfg.Bind("8. Startup", "FastCardRegistry", true,
            "Enabling a card re-sorts the complete card list every time. This keeps the same order with a binary-search insert instead.");

        // This is bound in section "2. Log guard" even though it is declared among the later
        // fields.
        NoCrashReports   = cfg.Bind("2. Log guard", "NoExceptionCrashReports", true,
            "Stops Unity from packaging and uploading a 'crash report' to Unity's cloud for every single script exception a mod throws.");
        MultithreadedPhysics = cfg.Bind("5. Engine", "MultithreadedPhysics", true,
            "Lets Unity's 2D physics solver spread its work over the worker threads instead of doing all of it on the main thread.");

        // Bound under "10. Online" and on by default.
        NetLogging = cfg.Bind("10. Online", "NetworkLog", true,
            "While in an online lobby, writes ping, packet loss, upload/download and which card effects send the most network messages to BepInEx/Overdrive/network.log every 30 seconds (and shows ping in the F8 overlay).");
        NetSendRate = cfg.Bind("10. Online", "SendRate", 60,
            new ConfigDescription("How many times per second queued network messages are sent. The game uses 30; 60 halves the time messages wait in the queue. 0 = leave the game's value.",
                new AcceptableValueRange<int>(0, 120)));
        NetRegion = cfg.Bind("10. Online", "Region", "auto",
            "Photon region when the game would pick the \"best\" one automatically: auto, us (US East), usw (US West), ussc (US South Central), cae (Canada East), sa (South America), eu, ru, rue, tr, uae, asia, hk, jp, kr, in, au, za. Everyone in a lobby plays through the region of the host, so the host should pick the one in the middle of the group.");

        Display = cfg.Bind("11. Display", "DisplayMode", DisplayMode.Borderless,
            "Borderless = borderless fullscreen window at your monitor's native resolution (also ultrawide; alt-tab friendly). Exclusive / Windowed = that mode at the resolution chosen in the game's options. Game = leave it to the game's options.");
        CardLayoutAspect = cfg.Bind("11. Display", "CardPickSafeAspect", 1.7778f,
            new ConfigDescription("When you pick cards on a wide screen, the offered cards are laid out inside the centre area of this aspect ratio (16:9 = 1.7778) so players with normal screens can see them all. 0 = off.",
                new AcceptableValueRange<float>(0f, 4f)));

        // Off by default; HudKey toggles it at runtime.
        HudEnabled = cfg.Bind("7. Diagnostics", "ShowHud", false,
            "Small overlay with FPS, 1% low, worst frame, live bullets and GC activity.");
        HudKey     = cfg.Bind("7. Diagnostics", "HudKey", new KeyboardShortcut(KeyCode.F8),
            "Toggles the overlay.");
        BenchKey   = cfg.Bind("7. Diagnostics", "BenchmarkKey", new KeyboardShortcut(KeyCode.F9, KeyCode.LeftControl),
            "From the main menu: runs the automated stress benchmark (4 bots, 20 random cards each, several card sets) and writes a report to BepInEx/Overdrive.");
    }
}

/// <summary>Options passed on the launch line: -overdrive-bench "players=4;cards=20;seconds=20;seeds=1,2,3".</summary>
internal class BenchSpec
{
    /// <summary>
    /// These field initialisers are the values used for any option that is absent from the spec or
    /// that fails to parse.
    /// </summary>
    internal int   Players = 4;
    internal int   Cards   = 20;
    internal int[] Seeds   = { 1 };
    internal float Seconds = 20f;
    internal string Tag    = "run";
    internal float StartDelay = 6f;
    internal int   Capture = 60;             // frames to average per capture
    internal int   Frames  = 600;
    internal float MaxWall = 90f;
    internal bool  Quit    = false;          // exit the game when done (for unattended runs)
    internal bool  Profile = false;

    /// <summary>
    /// Splits the spec on ';' and each part on its first '=', lower-cases and trims the key, and
    /// trims the value. For example "players=4;cards=20;seeds=1,2,3" gives Players 4, Cards 20 and
    /// Seeds [1,2,3], with every other field left at its default. Parts without '=' and unknown
    /// keys are skipped silently.
    /// </summary>
    internal static BenchSpec Parse(string spec)
    {
        var o = new BenchSpec();
        // A null or empty spec, which CommandLine passes when -overdrive-bench has no value,
        // yields the defaults.
        if (string.IsNullOrEmpty(spec)) return o;
        foreach (var part in spec.Split(';'))
        {
            // The split stops at two parts, so "tag=a=b" sets Tag to "a=b".
            var kv = part.Split(new[] { '=' }, 2);
            if (kv.Length != 2) continue;
            string k = kv[0].Trim().ToLowerInvariant(), v = kv[1].Trim();
            // The try sits around each part, so a bad value only logs a warning and keeps that
            // field's previous value while the remaining parts are still applied.
            try
            {
                switch (k)
                {
                    case "players":
                        // int.Parse is called without a culture argument, while the float options
                        // below use the invariant culture, so "seconds=20.5" always reads with a
                        // dot.
                        o.Players = int.Parse(v); break;
                    case "cards":
                        o.Cards = int.Parse(v); break;
                    case "seconds":
                        o.Seconds = float.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "quit":
                        // Only "1" or "true" in any letter case sets this; any other value, such
                        // as "yes", sets it to false.
                        o.Quit = v == "1" || v.ToLowerInvariant() == "true"; break;
                    case "profile":
                        o.Profile = v == "1" || v.ToLowerInvariant() == "true"; break;
                    case "tag":
                        o.Tag = v; break;
                    case "delay":
                        o.StartDelay = float.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "capture":
                        o.Capture = int.Parse(v); break;
                    case "frames":
                        o.Frames = int.Parse(v); break;
                    case "maxwall":
                        o.MaxWall = float.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "seeds":
                    {
                        var list = new System.Collections.Generic.List<int>();
                        // If any one seed fails to parse, the exception leaves the loop before
                        // Seeds is assigned. "seeds=1,x" therefore keeps the earlier Seeds array
                        // whole.
                        foreach (var n in v.Split(','))
                            list.Add(int.Parse(n.Trim()));
                        if (list.Count > 0) o.Seeds = list.ToArray();
                        break;
                    }
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Bad benchmark option '" + part + "': " + ex.Message); }
        }
        return o;
    }
}

/// <summary>Launch-line switches:<br/>
/// -overdrive-off             - sets the master-off switch.<br/>
/// -overdrive-runtime-off     - sets the runtime-off switch.<br/>
/// -overdrive-disable Key1,Key2 - turns off only the settings with those keys (e.g. -overdrive-disable FastBulletPairs,LazyCardMenus).<br/>
/// -overdrive-bench "players=4;cards=20;seconds=20;seeds=1,2"  - the automated stress benchmark.</summary>
internal static class CommandLine
{
    /// <summary>
    /// Set by -overdrive-off.
    /// </summary>
    internal static bool MasterOff;
    /// <summary>
    /// Set by -overdrive-runtime-off.
    /// </summary>
    internal static bool RuntimeOff;
    /// <summary>
    /// Null unless -overdrive-bench appeared on the launch line.
    /// </summary>
    internal static BenchSpec Bench;
    /// <summary>
    /// OrdinalIgnoreCase makes "fastbulletpairs" match the key "FastBulletPairs".
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<string> Disabled =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    internal static void Parse()
    {
        // GetCommandLineArgs includes the executable path at index 0, which simply matches no
        // switch.
        var args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // The switch itself is lower-cased, so "-Overdrive-Off" works too. Values taken for
            // -overdrive-disable are not lower-cased, but the set ignores case anyway.
            string a = args[i].ToLowerInvariant();
            if (a == "-overdrive-off") MasterOff = true;
            else if (a == "-overdrive-runtime-off") RuntimeOff = true;
            else if (a == "-overdrive-bench")
            {
                // The next argument is taken as the spec only if it exists and does not start with
                // '-'; ++i then consumes it. "-overdrive-bench -overdrive-off" therefore
                // benchmarks with defaults and still sets MasterOff. A second -overdrive-bench
                // replaces the first spec.
                string spec = (i + 1 < args.Length && !args[i + 1].StartsWith("-")) ? args[++i] : "";
                Bench = BenchSpec.Parse(spec);
            }
            else if (a == "-overdrive-disable" && i + 1 < args.Length)
                foreach (string name in args[++i].Split(','))
                    Disabled.Add(name.Trim());
        }
    }

    /// <summary>
    /// Both conditions must hold: the entry's value is true and its key is not in Disabled. Code
    /// that reads an entry's Value directly, as SkinGuard does, is not affected by the disable
    /// list.
    /// </summary>
    internal static bool On(ConfigEntry<bool> entry) => entry.Value && !Disabled.Contains(entry.Definition.Key);
}

/// <summary>Every two seconds: sweeps orphaned AI minions, then checks each living player for an invisible body
/// (body masks not on the body's sorting layer, or body particles stuck transparent with no colour effect left to
/// bring them back), logs what was found and repairs it.</summary>
internal class SkinGuard : MonoBehaviour
{
    /// <summary>
    /// Starts at 0, so the first Update does the work at once and later ones wait for the
    /// two-second gap.
    /// </summary>
    private float next;
    private void Update()
    {
        // Unscaled time keeps the two-second cadence independent of Time.timeScale, so slow motion
        // or a zero time scale does not stall the guard.
        float now = Time.unscaledTime;
        if (now < next) return;
        // The next deadline is set before any work, so the checks still wait two seconds even when
        // the sweep or a check throws.
        next = now + 2f;
        if (Settings.FixMinionIds.Value)
        {
            // The same minionStrikes dictionary is passed on every sweep, so whatever SweepOrphans
            // records there carries over between calls. A failure is only logged at debug level.
            try { MinionFix.SweepOrphans(minionStrikes); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Minion sweep: " + e.Message); }
        }
        // Turning this off still leaves the minion sweep running above.
        if (!Settings.FixInvisibleBodies.Value) return;
        if (PlayerManager.instance == null || PlayerManager.instance.players == null) return;
        var players = PlayerManager.instance.players;
        for (int i = 0; i < players.Count; i++)
        {
            // Each player has its own try, so one player that throws does not skip the checks on
            // the rest.
            try { Check(players[i], now); } catch (System.Exception e) { Plugin.Log.LogDebug("SkinGuard: " + e.Message); }
        }
    }

    // repeated log lines about the same player, once every 30 s is more than enough
    private readonly System.Collections.Generic.Dictionary<int, float> lastReport = new System.Collections.Generic.Dictionary<int, float>();
    /// <summary>
    /// Owned by this component and used only through MinionFix.SweepOrphans; the contents live as
    /// long as this instance does.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Player, int> minionStrikes = new System.Collections.Generic.Dictionary<Player, int>();

    private void Check(Player p, float now)
    {
        // Dead, inactive or half-built players are left alone, because a hidden body is expected
        // there.
        if (p == null || p.data == null || p.data.dead || !p.gameObject.activeInHierarchy) return;
        var skin = p.GetComponentInChildren<PlayerSkinHandler>();
        // Players using the simple skin, or with no skin handler, have no particle body to check.
        if (skin == null || skin.simpleSkin) return;
        var particles = skin.GetComponentsInChildren<PlayerSkinParticle>();
        if (particles.Length == 0) return;

        // The expected layer name is built from the zero-based ID, so player 0 expects "Player1".
        // It is used only in the log line.
        string layerName = "Player" + (p.playerID + 1);
        int expectedLayer = SortingLayer.NameToID(layerName);
        var bodyRenderer = particles[0].GetComponent<ParticleSystemRenderer>();
        // If the first body particle has no renderer, the actual layer falls back to the expected
        // one.
        int actualLayer = bodyRenderer != null ? bodyRenderer.sortingLayerID : expectedLayer;

        // The true argument includes masks on inactive objects, so a disabled mask on the wrong
        // layer also counts.
        var masks = p.GetComponentsInChildren<SpriteMask>(true);
        // A player with no masks at all is treated as having the layer right.
        bool masksOnBodyLayer = masks.Length == 0;
        foreach (var m in masks)
            if (m.frontSortingLayerID == actualLayer || m.backSortingLayerID == actualLayer) { masksOnBodyLayer = true; break; }

        // body particle systems transparent with no ColorEffect to bring them back
        bool transparent = true;
        // The body counts as transparent only if every particle system has both its min and max
        // start alpha at 0.08 or less. For example, all at 0.05 means transparent; one at 0.5
        // means not. Particles without a ParticleSystem are skipped, so if none has one, the body
        // stays flagged transparent.
        foreach (var ps in particles)
        {
            var sys = ps.GetComponent<ParticleSystem>();
            if (sys == null) continue;
            var c = sys.main.startColor;
            if (c.colorMax.a > 0.08f || c.colorMin.a > 0.08f) { transparent = false; break; }
        }
        bool colorEffect = HasColorEffect(p);

        // masksOnBodyLayer is true when the player has no masks at all, or when any mask already
        // fronts or backs the body's layer. Its negation is therefore true only when masks exist
        // and none of them touch that layer.
        bool layerBroken = !masksOnBodyLayer;
        // A transparent body is only treated as stuck when no ColorEffect is present, because a
        // ColorEffect can still bring it back itself.
        bool stuckTransparent = transparent && !colorEffect;
        if (!layerBroken && !stuckTransparent) return;

        // Logging is throttled per player ID: the first finding always logs, then at most one line
        // per ID every 30 seconds. Repairs below still run on every check.
        if (!lastReport.TryGetValue(p.playerID, out float lastTime) || now - lastTime > 30f)
        {
            lastReport[p.playerID] = now;
            var sb = new System.Text.StringBuilder();
            sb.Append("Invisible body on player ").Append(p.playerID).Append(" '").Append(SafeName(p)).Append("': ");
            sb.Append("body layer ").Append(SortingLayer.IDToName(actualLayer)).Append(", expected ").Append(SortingLayer.IDToName(expectedLayer));
            sb.Append(", masks on [");
            // At most the first six masks are listed, showing only each mask's front layer.
            for (int i = 0; i < masks.Length && i < 6; i++) sb.Append(i > 0 ? "," : "").Append(SortingLayer.IDToName(masks[i].frontSortingLayerID));
            sb.Append("], transparent ").Append(transparent).Append(", colour effects ").Append(colorEffect);
            sb.Append(", components: ").Append(ComponentList(p));
            Plugin.Log.LogWarning(sb.ToString());

        }

        if (layerBroken)
        {
            foreach (var m in masks)
            {
                // Masks are moved onto the body's current layer, not the expected one. Both front
                // and back are set to the same layer.
                m.frontSortingLayerID = actualLayer;
                m.backSortingLayerID = actualLayer;
            }
        }
        if (stuckTransparent)
        {
            // make the body opaque again, only when nothing else is animating it
            foreach (var ps in particles)
            {
                var sys = ps.GetComponent<ParticleSystem>();
                if (sys == null) continue;
                // ParticleSystem.MainModule and MinMaxGradient are structs. The colour is edited
                // on a copy and assigned back through main.startColor, and that assignment is what
                // writes it to the system.
                var main = sys.main;
                var c = main.startColor;
                var min = c.colorMin; var max = c.colorMax;
                // Only alpha is raised to 1; the existing RGB of both colour ends is kept.
                min.a = 1f; max.a = 1f;
                c.colorMin = min; c.colorMax = max;
                main.startColor = c;
            }
        }
    }

    /// <summary>
    /// Looks only at components on the player's own GameObject, not its children. It matches a type
    /// named "ColorEffect" in any namespace, and walks base types up to MonoBehaviour so subclasses
    /// count too.
    /// </summary>
    private static bool HasColorEffect(Player p)
    {
        foreach (var mb in p.GetComponents<MonoBehaviour>())
        {
            // Destroyed or missing-script components come back null here and are skipped.
            if (mb == null) continue;
            for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                if (t.Name == "ColorEffect") return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the comma-separated component list for the warning, capped at 25 names.
    /// </summary>
    private static string ComponentList(Player p)
    {
        var names = new System.Collections.Generic.List<string>();
        foreach (var mb in p.GetComponents<MonoBehaviour>())
        {
            if (mb == null) continue;
            var t = mb.GetType();
            // Types with no namespace that come from the game's own assembly are left out, so the
            // list shows only components added by mods.
            if ((t.Namespace ?? "").Length == 0 && t.Assembly == typeof(Player).Assembly) continue;  // game component
            names.Add(t.FullName);
            if (names.Count >= 25) break;
        }
        return string.Join(", ", names.ToArray());
    }

    private static string SafeName(Player p)
    {
        // Returns the Photon owner's nickname. It returns "?" when the view or owner is null or
        // when reading them throws.
        try { return p.data.view != null && p.data.view.Owner != null ? p.data.view.Owner.NickName : "?"; }
        catch { return "?"; }
    }
}
    /// Startup patches, each installed through Plugin.Safe so a failure in one never stops the others.
    internal static class StartupPatches
    {
        /// <summary>True until the game has finished loading its cards and menus.</summary>
        internal static bool Loading = true;
        internal static double LoadedAfterSeconds;
        internal static readonly System.Collections.Generic.List<string> Active = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Each patch is gated by CommandLine.On, so both the config value and -overdrive-disable
        /// apply. It is wrapped in Plugin.Safe under a name that identifies it.
        /// </summary>
        internal static void InstallEarly()
        {
            if (CommandLine.On(Settings.BatchConfigSaves)) Plugin.Safe("BatchConfigSaves", ConfigBatcher.Install);
            // Only the card toggle menu handler is patched here; the sandbox menu handler is
            // patched separately in InstallLate.
            if (CommandLine.On(Settings.LazyCardMenus)) Plugin.Safe("LazyCardMenus", () => LazyCardMenus.Patch("UnboundLib.Utils.UI.ToggleCardsMenuHandler"));
            if (CommandLine.On(Settings.FastCardRegistry)) Plugin.Safe("FastCardRegistry", FastCardRegistry.Install);
        }

        /// <summary>
        /// The LazyCardMenus check is repeated here, so disabling that key by config or launch line
        /// covers both the early and the late patch.
        /// </summary>
        internal static void InstallLate()
        {
            if (CommandLine.On(Settings.LazyCardMenus))
                Plugin.Safe("LazyCardMenus (Sandbox)", () => LazyCardMenus.Patch("SandboxImprovements.Utilities.CardSpawnMenuHandler"));
        }
    }
