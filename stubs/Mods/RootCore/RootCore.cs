// Stand-in for the RootCore mod and its Thick Skin card: a cap on the damage one hit deals, lowered by each copy of the card.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace RootCore
{
    [BepInPlugin("com.rootcore.rounds", "RootCore", "1.0.0")]
    public class RootCore : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.rootcore.rounds").Patch(AccessTools.Method(typeof(HealthHandler), "DoDamage"),
            prefix: new HarmonyMethod(typeof(Patches.HealthHandlerPatchDoDamage), nameof(Patches.HealthHandlerPatchDoDamage.Prefix)));

        private void Start() => CustomCard.BuildCard<ThickSkin>();
    }

    /// <summary>No hit deals more than the holder's cap: 100, less 30 for each copy.</summary>
    public class ThickSkin : CustomCard
    {
        protected override string GetTitle() => "Thick Skin";
        public override string GetModName() => "Root";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            DamageCap cap = player.GetComponent<DamageCap>();
            if (cap == null)
                cap = player.gameObject.AddComponent<DamageCap>();
            cap.cap -= 30f;
        }
    }

    public class DamageCap : MonoBehaviour
    {
        public float cap = 100f;
    }
}

namespace RootCore.Patches
{
    public class HealthHandlerPatchDoDamage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(HealthHandler __instance, ref Vector2 damage)
        {
            DamageCap cap = __instance.GetComponent<DamageCap>();
            if (cap != null)
                damage = clampMagnatued(damage, cap.cap);
        }

        /// <summary>The vector shortened to at most max.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector2 clampMagnatued(Vector2 vector, float max) => vector.magnitude > max ? vector.normalized * max : vector;
    }
}
