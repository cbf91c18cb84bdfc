// Stand-in for the DamageIndicators mod: a floating number over a player for every hit and every heal.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DamageIndicators
{
    [BepInPlugin("com.damageindicators.rounds", "DamageIndicators", "1.0.0")]
    public class EntryPoint : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.damageindicators.rounds");
            harmony.Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.Heal)), postfix: new HarmonyMethod(typeof(EntryPoint), nameof(Healed)));
            harmony.Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.RPCA_SendTakeDamage)), postfix: new HarmonyMethod(typeof(EntryPoint), nameof(Damaged)));
        }

        private static void Healed(HealthHandler __instance, float amount) => SpawnDamageIndicator(__instance.player, amount, true);
        private static void Damaged(HealthHandler __instance, Vector2 damage) => SpawnDamageIndicator(__instance.player, damage.magnitude, false);

        /// <summary>One indicator per call, however small the value or however fast the calls come.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnDamageIndicator(Player target, float damage, bool healing)
        {
            DamageIndicator indicator = new GameObject("DamageIndicator").AddComponent<DamageIndicator>();
            indicator.target = target.transform;
            indicator.value = healing ? damage : -damage;
        }
    }

    /// <summary>Rises from above its target's head (as high as the player is big) for a second, then goes.</summary>
    public class DamageIndicator : MonoBehaviour
    {
        public Transform target;
        public float value, age;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            age += Time.deltaTime;
            transform.position = target.position + Vector3.up * (2f * target.GetComponent<CharacterData>().stats.sizeMultiplier + age);
            if (age > 1f)
                Destroy(gameObject);
        }
    }
}
