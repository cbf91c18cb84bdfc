// Stand-in for the PerformanceImprovements mod: its settings, read from PlayerPrefs on every call, and its patch on the players' skin particles.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PerformanceImprovements
{
    /// <summary>
    /// Settings live in PlayerPrefs under the prefix plus the lower-cased name, so names differing
    /// only in case share one entry. Bools are stored as 1 or 0 and read as true only for 1.
    /// </summary>
    [BepInPlugin("pykess.rounds.plugins.performanceimprovements", "Performance Improvements", "0.0.0")]
    public class PerformanceImprovements : BaseUnityPlugin
    {
        private void Awake() => new Harmony("pykess.rounds.plugins.performanceimprovements").Patch(
            AccessTools.Method(typeof(PlayerSkinParticle), "OnEnable"),
            postfix: new HarmonyMethod(typeof(PerformanceImprovements), nameof(SkinParticleOnEnable)));

        /// <summary>With DisablePlayerParticles set, a skin particle stops its system as soon as it is enabled.</summary>
        private static void SkinParticleOnEnable(PlayerSkinParticle __instance)
        {
            if (GetBool("DisablePlayerParticles", false))
                __instance.GetComponent<ParticleSystem>().Stop();
        }

        private static string Key(string name) => "PerformanceImprovements_" + name.ToLower();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetBool(string name, bool defaultValue) => PlayerPrefs.GetInt(Key(name), defaultValue ? 1 : 0) == 1;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetInt(string name, int defaultValue) => PlayerPrefs.GetInt(Key(name), defaultValue);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetFloat(string name, float defaultValue) => PlayerPrefs.GetFloat(Key(name), defaultValue);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetBool(string name, bool value) => PlayerPrefs.SetInt(Key(name), value ? 1 : 0);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetInt(string name, int value) => PlayerPrefs.SetInt(Key(name), value);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFloat(string name, float value) => PlayerPrefs.SetFloat(Key(name), value);
    }
}
