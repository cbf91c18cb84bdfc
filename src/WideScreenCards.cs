/*
 * When CardLayoutAspect is above zero, prefixes replace another mod's WorldPoint and ScreenPoint
 * helpers. These convert between 0..1 screen fractions and world space. SafeArea gives the width
 * and left offset of a centred strip, and the two prefixes map through it in opposite directions
 * using the main camera. If there is no camera, or the setting has been turned off, the original
 * mapping runs.
 */
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    // The card layer's screen mapping is redirected into a centred area no
    // wider than the configured aspect, so the cards are not stretched
    // across wider screens.
    internal static class WideScreenCards
    {
        internal static void Install()
        {
            if (Settings.CardLayoutAspect.Value <= 0f)
            {
                return;
            }
            var helpers = AccessTools.TypeByName(
                "DrawNCards.WorldToScreenExtensions");
            if (helpers == null)
            {
                return;
            }
            // Only the overloads that take a single Vector3 are patched, and each one only if
            // found.
            var world = AccessTools.Method(helpers, "WorldPoint",
                new[] { typeof(Vector3) });
            var screen = AccessTools.Method(helpers, "ScreenPoint",
                new[] { typeof(Vector3) });
            if (world != null)
            {
                Plugin.Harmony.Patch(world,
                    prefix: new HarmonyMethod(typeof(WideScreenCards),
                        nameof(WorldPoint)));
            }
            if (screen != null)
            {
                Plugin.Harmony.Patch(screen,
                    prefix: new HarmonyMethod(typeof(WideScreenCards),
                        nameof(ScreenPoint)));
            }
            ModPatches.Active.Add("WideScreenCards");
        }

        // The aspect setting is read live on every call.
        private static void SafeArea(out float width, out float left)
        {
            // Example: on a 2560x1080 screen with an aspect of 16/9, width = min(2560, 1920) =
            // 1920 and left = 320. On a screen narrower than the aspect, width is the full screen
            // width and left is 0.
            float w = Screen.width;
            float h = Screen.height;
            width = Mathf.Min(w, h * Settings.CardLayoutAspect.Value);
            left = (w - width) * 0.5f;
        }

        private static Camera Cam()
        {
            // If MainCam.instance is null, this returns null, which makes both prefixes fall back
            // to the original.
            return MainCam.instance != null
                ? MainCam.instance.transform.GetComponent<Camera>()
                : null;
        }

        private static bool WorldPoint(Vector3 __0, ref Vector3 __result)
        {
            Camera cam = Cam();
            if (cam == null || Settings.CardLayoutAspect.Value <= 0f)
            {
                // Without a main camera, or with the limit turned off since Install, the original
                // mapping runs.
                return true;
            }
            SafeArea(out float width, out float left);
            var p = __0;
            // Only x is squeezed into the strip, while y spans the full height. With the 2560-wide
            // example, x 0.5 maps to 320 + 960 = 1280, the screen centre.
            p.x = left + p.x * width;
            p.y *= Screen.height;
            Vector3 result = cam.ScreenToWorldPoint(p);
            // z is always set to -5, whatever depth ScreenToWorldPoint returned.
            result.z = -5f;
            __result = result;
            return false;
        }

        private static bool ScreenPoint(Vector3 __0, ref Vector3 __result)
        {
            Camera cam = Cam();
            if (cam == null || Settings.CardLayoutAspect.Value <= 0f)
            {
                return true;
            }
            SafeArea(out float width, out float left);
            Vector3 p = cam.WorldToScreenPoint(__0);
            // This inverts WorldPoint: screen x 1280 gives (1280 - 320) / 1920 = 0.5, and z is
            // cleared to 0.
            p.x = (p.x - left) / width;
            p.y /= Screen.height;
            p.z = 0f;
            __result = p;
            return false;
        }
    }
}
