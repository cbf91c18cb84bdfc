/*
 * Restores a non-empty runtime map list on MapManager when it is found empty, leaving saved map
 * settings alone. Install patches GetRandomMap with a first-priority prefix and adds a GameStart
 * hook, and both call Repair. Repair leaves the list alone when it already has entries or a forced
 * map is set. Otherwise it tries the active level names, then the stored default list, then
 * registered maps in two base categories, and logs which source was used or an error when none
 * yields names.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Keeps the base-game map pool non-empty even if another mod, a lazy
    /// content reset, or stale LevelManager state leaves MapManager.levels
    /// empty. The saved config is untouched: this repairs only the volatile
    /// runtime pool.
    /// </summary>
    internal static class EmptyMapPoolGuard
    {
        /// <summary>
        /// Keeps repeated Install calls from patching twice or adding the hook twice.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Reflection handle to a non-public static field. If it is null, Repair treats the stored
        /// defaults as empty.
        /// </summary>
        private static readonly FieldInfo defaults = AccessTools.Field(typeof(LevelManager), "defaultLevels");

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            MethodInfo target = AccessTools.Method(typeof(MapManager), "GetRandomMap");
            // If the method cannot be found, only the GameStart hook performs repairs.
            if (target != null)
                Plugin.Harmony.Patch(target, prefix: new HarmonyMethod(typeof(EmptyMapPoolGuard), "BeforeRandom") { priority = Priority.First });
            // The pool is repaired immediately before a random selection and
            // again at game start, without changing the saved map settings.
            GameModeManager.AddHook("GameStart", OnGameStart, int.MinValue);
        }

        private static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            // Reads the current singleton; Repair returns immediately if it is null.
            Repair(MapManager.instance, "GameStart");
            yield break;
        }

        private static void BeforeRandom(MapManager __instance)
        {
            Repair(__instance, "GetRandomMap");
        }

        private static void Repair(MapManager manager, string source)
        {
            // Returns without change for a null manager, a non-empty list, or a non-blank
            // forceMap.
            if (manager == null || (manager.levels != null && manager.levels.Length != 0) ||
                !string.IsNullOrEmpty(manager.forceMap))
                return;
            try
            {
                // Prefer the names that are currently active: these are the
                // categories/modded maps selected for this game.
                string[] active = LevelManager.activeLevels != null
                    ? LevelManager.activeLevels.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray()
                    : new string[0];
                // Blank and duplicate names are removed first, so {"a","","a","b"} becomes
                // {"a","b"}.
                if (active.Length != 0)
                {
                    manager.levels = active;
                    Plugin.Log.LogWarning("[EmptyMapPool] source=" + source + " restored stale MapManager pool from activeLevels; maps=" + active.Length);
                    return;
                }

                // A null field or a value that is not a string array yields an empty array, which
                // moves on to the category fallback.
                string[] initDefaults = defaults != null ? defaults.GetValue(null) as string[] : null;
                initDefaults = initDefaults != null
                    ? initDefaults.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray()
                    : new string[0];
                // The last fallback selects registry keys whose level category is "Vanilla" or
                // "Default physics".
                if (initDefaults.Length == 0)
                    initDefaults = LevelManager.levels.Where(kv => kv.Value != null && (kv.Value.category == "Vanilla" || kv.Value.category == "Default physics"))
                        .Select(kv => kv.Key).Where(s => !string.IsNullOrEmpty(s)).ToArray();

                // With no names found, the list stays empty and only an error is logged.
                if (initDefaults.Length == 0)
                {
                    Plugin.Log.LogError("[EmptyMapPool] source=" + source + " active=0 and no base-game fallback registered; registered=" + LevelManager.levels.Count);
                    return;
                }
                manager.levels = initDefaults;
                Plugin.Log.LogWarning("[EmptyMapPool] source=" + source + " active=0 registered=" + LevelManager.levels.Count +
                    " fallbackBaseMaps=" + initDefaults.Length + " master=" + Photon.Pun.PhotonNetwork.IsMasterClient + " offline=" + Photon.Pun.PhotonNetwork.OfflineMode +
                    " enabledCategories=" + EnabledCategories() + "; using base-game maps for this empty runtime pool; saved map settings unchanged.");
            }
            catch (Exception e) { Plugin.Log.LogError("[EmptyMapPool] repair failed: " + e); }
        }

        /// <summary>
        /// Joins at most 10 categories whose flag value is true. Any exception returns
        /// "unavailable" so that logging never fails the repair.
        /// </summary>
        private static string EnabledCategories()
        {
            try
            {
                return string.Join(",", LevelManager.categoryBools.Where(kv => kv.Value != null && kv.Value.Value)
                    .Select(kv => kv.Key).Take(10).ToArray());
            }
            catch { return "unavailable"; }
        }
    }
}
