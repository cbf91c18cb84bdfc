/*
 * When the ModFixes setting is on, Install puts a Harmony prefix on another mod's ResetBulkUp,
 * found by type name. The prefix replaces that method completely. It divides the player's movement
 * speed and jump by each per-hit multiplier raised to the number of hits taken, then zeroes the
 * hit count.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    // BulkUp's stacking pushes each hit's multipliers into persistent player
    // stats. This replaces ResetBulkUp so the round-end reset divides both
    // multipliers back out once per hit taken.
    internal static class BulkUpFix
    {
        internal static void Install()
        {
            if (!Settings.ModFixes.Value)
            {
                return;
            }
            System.Type bulkUp = AccessTools.TypeByName("CCC.Cards.BulkUp_Mono");
            MethodInfo reset = bulkUp != null
                ? AccessTools.Method(bulkUp, "ResetBulkUp")
                : null;
            // The prefix injects hitsTaken and data by field name, so the patch is only applied
            // when both fields exist on the type.
            if (reset == null
                || AccessTools.Field(bulkUp, "hitsTaken") == null
                || AccessTools.Field(bulkUp, "data") == null)
            {
                return;
            }
            Plugin.Harmony.Patch(reset,
                prefix: new HarmonyMethod(typeof(BulkUpFix), nameof(Reset)));
            ModPatches.Active.Add("BulkUpReset");
        }

        private static bool Reset(
            ref int ___hitsTaken, CharacterData ___data,
            float ___movementSpeedMult, float ___jumpMult)
        {
            // Example: with a jump multiplier of 1.1 and 3 hits, jump is divided by 1.1^3 = 1.331,
            // so a boosted 1.331 goes back to 1.
            if (___hitsTaken > 0 && ___data != null && ___data.stats != null)
            {
                ___data.stats.movementSpeed
                    /= Mathf.Pow(___movementSpeedMult, ___hitsTaken);
                ___data.stats.jump
                    /= Mathf.Pow(___jumpMult, ___hitsTaken);
            }
            // Zeroing through ref writes back to the instance, so a second reset divides nothing.
            // Returning false skips the original ResetBulkUp.
            ___hitsTaken = 0;
            return false;
        }
    }
}
