/*
 * Installs three independent Harmony patches around the move between maps. Each one applies only
 * if its target method is found, and each adds its name to ModPatches.Active. A finalizer on
 * NextArt swallows its exceptions and logs a sample of them. A prefix on Move substitutes
 * SafeMove's coroutine, which uses the cached Toggle method. A prefix on DoBlink skips it for
 * blinks that are inactive or have no SpriteRenderer.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Guards the move between maps. An exception escaping ArtHandler.NextArt is
    /// contained and logged, MapTransition.Move is replaced by a coroutine that checks its
    /// target and curve at each step, and a ColorBlink only blinks while it is active and
    /// has a sprite renderer.
    /// </summary>
    static class MapTransitionGuard
    {
        /// <summary>
        /// Count of exceptions contained so far, across all NextArt calls.
        /// </summary>
        static int swallowed;
        static MethodInfo toggle;

        internal static void Install()
        {
            if (!Settings.GuardMapTransition.Value) return;

            var nextArt = AccessTools.Method(typeof(ArtHandler),nameof(ArtHandler.NextArt));
            if (nextArt != null)
            {
                Plugin.Harmony.Patch(nextArt, finalizer:
                    new HarmonyMethod(typeof(MapTransitionGuard),nameof(Contain)));
                ModPatches.Active.Add("MapTransitionGuard");
            }

            var move = AccessTools.Method(typeof(MapTransition),nameof(MapTransition.Move),
                new []{typeof(GameObject),typeof(Vector3),typeof(Map)});
            toggle = AccessTools.Method(typeof(MapTransition),nameof(MapTransition.Toggle),
                new []{typeof(GameObject),typeof(bool)});
            // The slide is only replaced when Toggle was found too, because SafeMove calls it.
            if (move != null && toggle != null)
            {
                Plugin.Harmony.Patch(move, prefix:
                    new HarmonyMethod(typeof(MapTransitionGuard),nameof(SafeMovePrefix)));
                ModPatches.Active.Add("SafeMapSlide");
            }

            var doBlink = AccessTools.Method(typeof(ColorBlink),"DoBlink");
            if (doBlink != null)
            {
                Plugin.Harmony.Patch(doBlink, prefix:
                    new HarmonyMethod(typeof(MapTransitionGuard),nameof(BlinkOnlyWithSprite)));
                ModPatches.Active.Add("ColorBlinkGuard");
            }
        }

        static bool SafeMovePrefix(MapTransition __instance, GameObject target, Vector3 distance,
            Map targetMap, ref IEnumerator __result)
        {
            // Returning false skips the original body, so the caller receives SafeMove's
            // enumerator as Move's result.
            __result = SafeMove(__instance, target, distance, targetMap);
            return false;
        }

        // Replacement for Move that checks its target and curve before each step.
        static IEnumerator SafeMove(MapTransition self, GameObject target, Vector3 distance, Map targetMap)
        {
            // The flag stays set until both waits are done, even when the slide itself is skipped.
            MapTransition.isTransitioning = true;

            // A random delay of up to a quarter second before the slide; the rest of the
            // quarter second is waited after it.
            var randomDelay = UnityEngine.Random.Range(0f, 0.25f);
            yield return new WaitForSecondsRealtime(randomDelay);

            // Without a target or a curve with keys, no movement happens, but the flag is still
            // cleared after the remaining wait.
            if (target != null && self != null && self.curve != null && self.curve.keys.Length > 0)
            {
                var start = target.transform.position;
                // The slide runs until the time of the curve's last key.
                var end = self.curve.keys[self.curve.keys.Length - 1].time;
                var elapsed = 0f;
                while (elapsed < end && target != null)
                {
                    // Unscaled time keeps the slide's speed independent of Time.timeScale.
                    elapsed += Time.unscaledDeltaTime;
                    target.transform.position = start + distance * self.curve.Evaluate(elapsed);
                    yield return null;
                }
                if (target != null)
                {
                    // The target is snapped to the exact end, since the last step can stop short
                    // of or past the curve's end.
                    target.transform.position = start + distance;
                    try
                    {
                        // Exceptions from Toggle are only logged at debug level, so the coroutine
                        // still reaches its cleanup.
                        toggle.Invoke(self, new object[] { target, true });
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogDebug("Map slide toggle: " + e.Message);
                    }
                }
            }

            // The two waits add up to a quarter second; a 0.1 s first delay leaves 0.15 s here.
            yield return new WaitForSecondsRealtime(0.25f - randomDelay);
            MapTransition.isTransitioning = false;
            if (targetMap != null) targetMap.hasEntered = true;
        }

        static bool BlinkOnlyWithSprite(ColorBlink __instance)
        {
            // Returning false skips DoBlink.
            return __instance != null && __instance.isActiveAndEnabled &&
                   __instance.GetComponent<SpriteRenderer>() != null;
        }

        static Exception Contain(Exception __exception)
        {
            if (__exception == null) return null;
            swallowed++;
            // Only the 1st, 2nd and 3rd exceptions are logged, then every 50th, such as the 50th
            // and the 100th.
            if (swallowed <= 3 || swallowed % 50 == 0)
            {
                var at = __exception.StackTrace ?? "";
                var newline = at.IndexOf('\n');
                // Only the first line of the stack trace is kept for the log message.
                if (newline > 0) at = at.Substring(0, newline);
                Plugin.Log.LogWarning("Map change: contained " + __exception.GetType().Name +
                                      " from " + at.Trim() +
                                      " so the map transition can finish (" + swallowed + " so far)");
            }
            // A finalizer that returns null tells Harmony the exception is handled, so NextArt's
            // caller continues.
            return null;
        }
    }
}
