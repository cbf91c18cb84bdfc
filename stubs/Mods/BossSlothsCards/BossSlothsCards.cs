// Stand-in for the BossSloth card mod: its plugin, the "BulletProof bullets" card and the card's prefix on ProjectileCollision.HitSurface.
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace BossSlothsCards
{
    [BepInPlugin("com.bosssloth.rounds.cards", "BossSlothsCards", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.bosssloth.rounds.cards").Patch(
            AccessTools.Method(typeof(ProjectileCollision), nameof(ProjectileCollision.HitSurface)),
            prefix: new HarmonyMethod(typeof(Patches.ProjectileCollisionPatch), nameof(Patches.ProjectileCollisionPatch.hitSurface)));

        private void Start()
        {
            CustomCard.BuildCard<BulletProofBullets>();
            CustomCard.BuildCard<Effect<MonoBehaviours.GetCamera_Mono>>();
            CustomCard.BuildCard<Effect<MonoBehaviours.ExplosionMap>>();
        }
    }

    public class BulletProofBullets : CustomCard
    {
        protected override string GetTitle() => "BulletProof bullets";
        protected override string GetDescription() => "Your bullets are not shot down by other bullets";
        public override string GetModName() => "BSC";
    }
}

namespace BossSlothsCards.Patches
{
    public class ProjectileCollisionPatch
    {
        /// <summary>
        /// Runs for every bullet that meets another: a bullet whose shooter holds the card survives an enemy bullet
        /// and stops it; every other meeting goes on to the game's own check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool hitSurface(ProjectileCollision __instance, HitInfo hit, GameObject projectile, ref ProjectileHitSurface.HasToStop __result)
        {
            Player shooter = __instance.GetComponentInParent<ProjectileHit>().ownPlayer;
            if (!shooter.data.currentCards.Any(c => c.cardName == "BulletProof bullets") || projectile.GetComponent<ProjectileHit>().ownPlayer == shooter)
                return true;
            __result = ProjectileHitSurface.HasToStop.HasToStop;
            return false;
        }
    }
}
