/*
 * Rewrites ProjectileHit.Hit so that each parameterless GetComponentsInChildren<Collider2D>() call
 * becomes a static call to Get. The receiver already on the stack becomes Get's argument. Get
 * hands back one shared array per frame and component, and rebuilds it when the frame or component
 * changes or any cached collider is null or inactive. Within a frame, every caller for the same
 * component gets the same array instance. replaced counts the swapped calls and is read by Install
 * after patching.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Replaces ProjectileHit.Hit's GetComponentsInChildren&lt;Collider2D&gt;() calls with a lookup
    /// cached for the current frame and the same component.
    /// </summary>
    internal static class MapColliders
    {
        private static Collider2D[] cached;
        private static Component cachedFor;
        private static int cachedFrame = -1;
        /// <summary>
        /// Must stay public and static, taking one Component, so it can stand in for the instance
        /// call.
        /// </summary>
        private static readonly MethodInfo Replacement =
            typeof(MapColliders).GetMethod(nameof(Get), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        private static int replaced;

        internal static void Install()
        {
            HarmonyMethod transpiler = new HarmonyMethod(typeof(MapColliders), nameof(Transpile));
            Plugin.Harmony.Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.Hit)),
                transpiler: transpiler);
            // Harmony runs the transpiler during Patch, so replaced is final here, and nothing is
            // listed if no call matched.
            if (replaced > 0) EnginePatches.Active.Add("CacheMapColliders(" + replaced.ToString() + ")");
        }

        private static bool StillValid()
        {
            // An empty array passes this check and is kept until the frame or component changes.
            for (int i = 0; i < cached.Length; i++)
            {
                Collider2D c = cached[i];
                if (c == null || !c.gameObject.activeInHierarchy) return false;
            }
            return true;
        }

        // One array per frame and component, rebuilt when any cached collider is gone or inactive.
        public static Collider2D[] Get(Component map)
        {
            int frame = UnityEngine.Time.frameCount;
            // The cheap frame and reference tests come before StillValid, which walks the whole
            // array.
            if (frame != cachedFrame || !ReferenceEquals(cachedFor, map) || cached == null || !StillValid())
            {
                cached = map.GetComponentsInChildren<Collider2D>();
                cachedFor = map;
                cachedFrame = frame;
            }
            return cached;
        }

        // Labels and blocks are carried over, so no jump targets a removed instruction.
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction c in instructions)
            {
                // Both call forms are matched, and only the generic overload with no parameters
                // and a Collider2D type argument is replaced.
                if ((c.opcode == OpCodes.Callvirt || c.opcode == OpCodes.Call) &&
                    c.operand is MethodInfo m && m.Name == "GetComponentsInChildren" && m.IsGenericMethod &&
                    m.GetParameters().Length == 0 && m.GetGenericArguments()[0] == typeof(Collider2D))
                {
                    CodeInstruction call = new CodeInstruction(OpCodes.Call, Replacement);
                    call.labels.AddRange(c.labels);
                    call.blocks.AddRange(c.blocks);
                    // Each replacement is counted and reported by Install.
                    replaced++;
                    yield return call;
                }
                else
                {
                    yield return c;
                }
            }
        }
    }
}
