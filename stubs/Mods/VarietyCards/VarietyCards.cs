// Stand-in for the VarietyCards mod: its Capitalist card, whose owner takes a cut of every heal.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;
using VarietyCards.MonoBehaviours;

namespace VarietyCards
{
    [BepInPlugin("com.variety.rounds.cards", "VarietyCards", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class VarietyCardsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.variety.rounds.cards").Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.Heal)),
                prefix: new HarmonyMethod(typeof(Patches.HealthHandler_Patch), nameof(Patches.HealthHandler_Patch.Heal)));
            CustomCard.BuildCard<CapitalistCard>();
        }
    }

    public class CapitalistCard : CustomCard
    {
        protected override string GetTitle() => "Capitalist";
        public override string GetModName() => "Variety";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<Capitalist_Mono>();
    }
}

namespace VarietyCards.Patches
{
    public class HealthHandler_Patch
    {
        /// <summary>Every Capitalist in play takes its cut of a heal: the healed player's own too, and on a heal that heals nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Heal(CharacterData ___data, float amount)
        {
            foreach (Capitalist_Mono capitalist in Object.FindObjectsOfType<Capitalist_Mono>())
                capitalist.Heal(amount);
        }
    }
}

namespace VarietyCards.MonoBehaviours
{
    public class Capitalist_Mono : MonoBehaviour
    {
        public float cut = 0.01f;

        /// <summary>A cut of another player's heal becomes damage on the owner's gun.</summary>
        public void Heal(float amount) => GetComponentInParent<CharacterData>().weaponHandler.gun.damage += amount * cut;
    }
}
