// Stand-in for the TemporaryStatsPatch mod: its replacements of the game's updates of stats that hold while damage was dealt or health is full.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TemporaryStatsPatch
{
    [BepInPlugin("com.temporarystatspatch.rounds", "TemporaryStatsPatch", "1.0.0")]
    public class TemporaryStatsPatchPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.temporarystatspatch.rounds");
            harmony.Patch(AccessTools.Method(typeof(StatsAfterDealingDamage), "Update"), prefix: new HarmonyMethod(typeof(StatsAfterDealingDamagePatchUpdate), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(StatsWhenFullHP), "Update"), prefix: new HarmonyMethod(typeof(StatsWhenFullHPPatchUpdate), "Prefix"));
        }
    }

    public static class Holder
    {
        /// <summary>The player the stats sit on, looked up anew on every call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CharacterData Of(Component stats) => stats.GetComponentInParent<CharacterData>();
    }

    public class StatsAfterDealingDamagePatchUpdate
    {
        /// <summary>Replaces the game's Update, every frame: on while the holder dealt damage within the duration.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(StatsAfterDealingDamage __instance)
        {
            __instance.data = Holder.Of(__instance);
            __instance.isOn = __instance.data.stats.sinceDealtDamage < __instance.duration;
            return false;
        }
    }

    public class StatsWhenFullHPPatchUpdate
    {
        /// <summary>Replaces the game's Update, every frame: on while the holder's health is at the threshold share or above.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(StatsWhenFullHP __instance)
        {
            __instance.data = Holder.Of(__instance);
            __instance.isOn = __instance.data.health / __instance.data.maxHealth >= __instance.healthThreshold;
            return false;
        }
    }
}
