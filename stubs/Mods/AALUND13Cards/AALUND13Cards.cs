// Stand-in for the AALUND13Cards card mod: its plugin, which applies the mod's patches, and its cards.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace AALUND13Cards
{
    [BepInPlugin("com.aalund13.rounds.cards", "AALUND13Cards", "1.0.0")]
    public class AALUND13Cards : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.aalund13.rounds.cards");
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.Hit)), prefix: new HarmonyMethod(typeof(Classes.Patches.ProjectileHitPatch), "Prefix"));
        }

        private void Start() => CustomCard.BuildCard<Classes.PhantomRounds>();
    }
}

namespace AALUND13Cards.Classes
{
    public class PhantomRounds : CustomCard
    {
        protected override string GetTitle() => "Phantom Rounds";
        public override string GetModName() => "AALUND13";
    }
}

namespace AALUND13Cards.Classes.Patches
{
    public class ProjectileHitPatch
    {
        /// <summary>Phantom Rounds: the holder's bullets fly through the map.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance, HitInfo hit) =>
            !(__instance.ownPlayer.data.currentCards.Exists(c => c.cardName == "Phantom Rounds")
                && hit.collider != null && hit.collider.gameObject.layer == LayerMask.NameToLayer("Map"));
    }
}
