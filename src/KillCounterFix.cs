using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Timed_Kills.Kills can leave its kill counter as a free-standing object. Such a
    /// counter is dropped so it is rebuilt, and the result is drawn in world space over
    /// the player's health bar, parented to the player and placed above its crown position.
    ///
    /// Guarded by the mod's member names: if they are not found, the patch simply does
    /// not apply.
    /// </summary>
    static class KillCounterFix
    {
        static FieldInfo playerField, killsField;

        internal static void Install()
        {
            if (!Settings.FixKillCounter.Value) return;
            var type = AccessTools.TypeByName("Simple_Gamemodes.Monos.Timed_Kills");
            // The type belongs to another mod. When it is not loaded, nothing is patched.
            if (type == null) return;
            playerField = AccessTools.Field(type, "player");
            killsField = AccessTools.Field(type, "_kills");
            var getter = AccessTools.PropertyGetter(type, "Kills");
            var updateScore = AccessTools.Method(type, "UpdateScore");
            // UpdateScore is optional. Without both fields and the getter, nothing is patched.
            if (playerField == null || killsField == null || getter == null) return;
            Plugin.Harmony.Patch(getter,
                prefix: new HarmonyMethod(typeof(KillCounterFix), nameof(BeforeKills)),
                postfix: new HarmonyMethod(typeof(KillCounterFix), nameof(AfterKills)));
            // UpdateScore gets the same cleanup before it runs.
            if (updateScore != null)
                Plugin.Harmony.Patch(updateScore,
                    prefix: new HarmonyMethod(typeof(KillCounterFix), nameof(BeforeKills)));
            ModPatches.Active.Add("KillCounterFix");
        }

        static void BeforeKills(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            // The player field can be unset, so it is filled from a parent before the check below.
            if (playerField.GetValue(__instance) as Player == null)
            {
                // Fill in the player from the parent when it is not set.
                var p = __instance.GetComponentInParent<Player>();
                if (p != null) playerField.SetValue(__instance, p);
            }
            var k = killsField.GetValue(__instance) as GameObject;
            var pl = playerField.GetValue(__instance) as Player;
            // A counter with no parent is destroyed and the field is cleared, so the getter builds
            // a new one.
            if (k != null && k.transform.parent == null && pl != null)
            {
                Object.Destroy(k);
                killsField.SetValue(__instance, null);
            }
        }

        static void AfterKills(MonoBehaviour __instance, GameObject __result)
        {
            if (__result == null) return;

            var canvas = __result.GetComponent<Canvas>();
            // A canvas already in world space has been handled, so this work runs once per
            // counter.
            if (canvas == null || canvas.renderMode == RenderMode.WorldSpace) return;

            canvas.renderMode = RenderMode.WorldSpace;

            // Take the player's health bar canvas sorting layer with one order higher, so the
            // counter always draws over it.
            var player = playerField.GetValue(__instance) as Player;
            var healthbar = player != null
                ? player.transform.Find("WobbleObjects/Healthbar/Canvas")
                : null;
            var health = healthbar != null ? healthbar.GetComponent<Canvas>() : null;
            if (health != null)
            {
                canvas.sortingLayerID = health.sortingLayerID;
                canvas.sortingOrder = health.sortingOrder + 1;
            }
            else
            {
                // Without a health bar canvas, the counter goes on the MostFront layer.
                canvas.sortingLayerName = "MostFront";
            }
            if (player != null)
            {
                // Parenting keeps the current world position. The counter is then moved above the
                // crown when that exists.
                if (__result.transform.parent == null)
                    __result.transform.SetParent(player.transform, true);

                // Sit the count just above the crown position.
                var crownPos = player.transform.Find(
                    "WobbleObjects/Healthbar/Canvas/CrownPos");
                if (crownPos != null)
                    __result.transform.position = crownPos.position + Vector3.up;
            }
        }
    }
}
