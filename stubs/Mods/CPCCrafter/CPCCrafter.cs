// Stand-in for the CPCCrafter card mod: Crafted Rounds, applied by its patch on the game's bullet hit.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;

namespace CPCCrafter
{
    [BepInPlugin("com.cpc.crafter", "CPCCrafter", "1.0.0")]
    public class CPCCrafter : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.cpc.crafter").Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.Hit)),
            prefix: new HarmonyMethod(typeof(Patches.ProjHitPatch), "Prefix"));

        private void Start() => CustomCard.BuildCard<CraftedRounds>();
    }

    public class CraftedRounds : CustomCard
    {
        protected override string GetTitle() => "Crafted Rounds";
        public override string GetModName() => "CPC";
    }
}

namespace CPCCrafter.Patches
{
    public class ProjHitPatch
    {
        /// <summary>Crafted Rounds: the holder's bullets hit 20% harder.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance)
        {
            if (__instance.ownPlayer.data.currentCards.Exists(c => c.cardName == "Crafted Rounds"))
                __instance.damage *= 1.2f;
            return true;
        }
    }
}
