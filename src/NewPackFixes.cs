/*
 * Installs three optional Harmony patches aimed at particular mods, finding each target by name
 * through reflection, so a mod that is not loaded makes its installer return false. Try runs each
 * installer, records the applied ones in ModPatches.Active, and turns exceptions into warnings.
 * One patch lets WebCardArt lay itself out once and then turn itself off. Another rewrites
 * StandHud.Rescan to get Stand objects from FindCache, and the third answers GameApi.Players from
 * a per-frame array. FindCache keeps one array per type and refreshes it at most once per second
 * of unscaled time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    /// <summary>Fixes specific to a few of the newest packs.</summary>
    internal static class NewPackFixes
    {
        /// <summary>
        /// Set before Patch is called, because the transpiler runs during Patch and reads it.
        /// </summary>
        private static Type standType;
        /// <summary>
        /// Incremented by the transpiler. StandHud reports success only if at least one call was
        /// replaced.
        /// </summary>
        private static int replacedFinds;

        internal static void Install()
        {
            if (!Settings.NewPackFixes.Value) return;
            Try("WebCardArtOnce", WebCardArt);
            Try("StandHudScanCache", StandHud);
            Try("MildMayhemPlayers", MildMayhemPlayers);
        }

        /// MildMayhem.GameApi.Players() is replaced by a per-frame cached array of the active
        /// players taken from PlayerManager.
        private static bool MildMayhemPlayers()
        {
            var api = AccessTools.TypeByName("MildMayhem.GameApi");
            var method = api != null ? AccessTools.Method(api, "Players") : null;
            // The return type check makes sure the prefix's Player[] __result matches the patched
            // method.
            if (method == null || method.ReturnType != typeof(Player[])) return false;
            Plugin.Harmony.Patch(method, prefix: new HarmonyMethod(typeof(NewPackFixes), nameof(PlayersFromManager)));
            return true;
        }

        private static bool PlayersFromManager(ref Player[] __result)
        {
            // Returning true runs the original method while PlayerManager or its list is not yet
            // available.
            if (PlayerManager.instance == null || PlayerManager.instance.players == null) return true;
            int frame = Time.frameCount;
            // Only the first call in a frame rebuilds the array, and later calls that frame get
            // the same array. Null and inactive players are left out.
            if (frame != playersFrame)
            {
                playersFrame = frame;
                playersTmp.Clear();
                foreach (var p in PlayerManager.instance.players)
                    if (p != null && p.gameObject.activeInHierarchy) playersTmp.Add(p);
                // The array is reallocated only when the count changes. Otherwise it is
                // overwritten in place, so an array returned earlier changes its contents.
                if (playersCache.Length != playersTmp.Count) playersCache = new Player[playersTmp.Count];
                playersTmp.CopyTo(playersCache);
            }
            __result = playersCache;
            return false;
        }

        /// <summary>
        /// playersFrame starts at -1, which Time.frameCount never equals, so the first call always
        /// rebuilds.
        /// </summary>
        private static Player[] playersCache = new Player[0];
        private static int playersFrame = -1;
        private static readonly List<Player> playersTmp = new List<Player>(16);

        private static void Try(string name, Func<bool> install)
        {
            try { if (install()) ModPatches.Active.Add(name); }
            catch (Exception e) { Plugin.Log.LogWarning(name + " not applied: " + e.Message); }
        }

        /// The art mod's WebCardArt component re-applies its RectTransform layout every Update,
        /// which keeps the layout rebuilding. The replacement Update stretches the rect once and
        /// then disables the component.
        ///
        /// WebCardArt is internal to the art mod and the same script is shipped in more than one
        /// of its copies, so it is looked up by name.
        private static bool WebCardArt()
        {
            int patched = 0;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                // Assemblies whose lookup throws are skipped. The name is looked up in the global
                // namespace only.
                try { type = asm.GetType("WebCardArt", false); } catch { continue; }
                var update = type != null ? AccessTools.Method(type, "Update") : null;
                // The DeclaringType check skips an Update that the type only inherits, so each
                // copy of the script is patched on its own method.
                if (update == null || update.DeclaringType != type) continue;
                Plugin.Harmony.Patch(update, prefix: new HarmonyMethod(typeof(NewPackFixes), nameof(WebArtUpdate)));
                patched++;
            }
            return patched > 0;
        }

        private static bool WebArtUpdate(MonoBehaviour __instance)
        {
            // Returning false here also skips the original Update.
            if (__instance == null) return false;
            // Zero-to-one anchors with a zero sizeDelta make the rect fill its parent exactly.
            if (__instance.transform is RectTransform rect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = Vector2.zero;
            }
            // A disabled component stops getting Update calls, so this layout runs once per
            // enable.
            __instance.enabled = false;
            return false;
        }

        /// BizarreJoJoStands.StandHud.Rescan calls Object.FindObjectsOfType<Stand>(), which
        /// searches every loaded object. This swaps those calls for a one-second cache.
        private static bool StandHud()
        {
            var hud = AccessTools.TypeByName("BizarreJoJoStands.StandHud");
            var stand = AccessTools.TypeByName("BizarreJoJoStands.Stand");
            var method = hud != null ? AccessTools.Method(hud, "Rescan") : null;
            if (method == null || stand == null) return false;
            standType = stand;
            Plugin.Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(NewPackFixes), nameof(CacheFind)));
            return replacedFinds > 0;
        }

        private static IEnumerable<CodeInstruction> CacheFind(IEnumerable<CodeInstruction> instructions)
        {
            // The closed generic FindCache.Get<Stand>, which takes no arguments and returns
            // Stand[] just like the call it replaces.
            var cached = AccessTools.Method(typeof(FindCache), nameof(FindCache.Get)).MakeGenericMethod(standType);
            foreach (var instruction in instructions)
            {
                var method = instruction.operand as MethodInfo;
                // Only the parameterless generic FindObjectsOfType<Stand> call is matched. Other
                // overloads and other element types are left untouched.
                if (instruction.opcode == OpCodes.Call && method != null
                    && method.Name == "FindObjectsOfType" && method.IsGenericMethod
                    && method.GetParameters().Length == 0 && method.GetGenericArguments()[0] == standType)
                {
                    var replacement = new CodeInstruction(OpCodes.Call, cached);
                    // Labels and exception blocks are carried over so branches and try regions
                    // that pointed at the old call stay valid.
                    replacement.labels.AddRange(instruction.labels);
                    replacement.blocks.AddRange(instruction.blocks);
                    replacedFinds++;
                    yield return replacement;
                    continue;
                }
                yield return instruction;
            }
        }
    }

    /// <summary>A shared timed cache for Unity's all-object searches.</summary>
    public static class FindCache
    {
        /// <summary>
        /// Example: a first call at t=10.2 searches the scene, and calls until 11.2 return that
        /// same array. A call at 11.2 or later searches again.
        /// </summary>
        public static T[] Get<T>() where T : UnityEngine.Object
        {
            float now = Time.unscaledTime;
            if (Slot<T>.Items == null || now >= Slot<T>.Until)
            {
                Slot<T>.Items = UnityEngine.Object.FindObjectsOfType<T>();
                Slot<T>.Until = now + 1f;
            }
            return Slot<T>.Items;
        }

        /// <summary>
        /// Being a static generic class, Slot gets its own Items and Until fields for each T.
        /// </summary>
        private static class Slot<T> where T : UnityEngine.Object
        {
            public static T[] Items;
            public static float Until;
        }
    }
}
