// Stand-in for the SeniorProject card mod: Vampire Rounds, applied by its patch on the game's bullet hit.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;

namespace SeniorProject
{
    [BepInPlugin("com.seniorproject.rounds", "SeniorProject", "1.0.0")]
    public class SeniorProject : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.seniorproject.rounds").Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.Hit)),
            prefix: new HarmonyMethod(typeof(MonoBehaviours.ProjectileHitPatchHit), "Prefix"));

        private void Start()
        {
            CustomCard.BuildCard<VampireRounds>();
            CustomCard.BuildCard<Lottery>();
            CustomCard.BuildCard<Green>();
        }
    }

    public class VampireRounds : CustomCard
    {
        protected override string GetTitle() => "Vampire Rounds";
        public override string GetModName() => "SeniorProject";
    }
}

namespace SeniorProject.MonoBehaviours
{
    public class ProjectileHitPatchHit
    {
        /// <summary>Vampire Rounds: a hit heals the holder by a tenth of the bullet's damage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(ProjectileHit __instance)
        {
            if (__instance.ownPlayer.data.currentCards.Exists(c => c.cardName == "Vampire Rounds"))
                __instance.ownPlayer.data.healthHandler.Heal(__instance.damage * 0.1f);
        }
    }
}
