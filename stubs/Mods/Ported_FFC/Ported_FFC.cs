// Stand-in for the Ported_FFC card mod: Instant Kill (a bullet finishes off a player below half health) and its hit prefix (a bullet passes through its own shooter).
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace Ported_FFC
{
    /// <summary>
    /// The hit prefix returns false, which skips the game's hit, when the struck object's root is
    /// the shooter. The card adds its effect to every bullet its holder fires, and that effect
    /// deals ten times max health to a target under half health.
    /// </summary>
    [BepInPlugin("com.ported.ffc", "Ported_FFC", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class FFCPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.ported.ffc").Patch(AccessTools.Method(typeof(ProjectileHit), "Hit"),
            prefix: new HarmonyMethod(typeof(Patches.ProjectileHitPatchHit), nameof(Patches.ProjectileHitPatchHit.Prefix)));

        private void Start() => CustomCard.BuildCard<InstantKillCard>();
    }

    public class InstantKillCard : CustomCard
    {
        protected override string GetTitle() => "Instant Kill";
        public override string GetModName() => "FFC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet => bullet.AddComponent<Monobehaviors.InstantKillHitEffect>();
    }
}

namespace Ported_FFC.Monobehaviors
{
    public class InstantKillHitEffect : RayHitEffect
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override HasToReturn DoHitEffect(HitInfo hit)
        {
            HealthHandler target = hit.transform != null ? hit.transform.GetComponentInParent<HealthHandler>() : null;
            if (target != null && target.data.health < target.data.maxHealth / 2f)
                target.CallTakeDamage(Vector2.up * target.data.maxHealth * 10f, hit.point, gameObject, GetComponent<ProjectileHit>().ownPlayer, true);
            return HasToReturn.canContinue;
        }
    }
}

namespace Ported_FFC.Patches
{
    public class ProjectileHitPatchHit
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance, HitInfo hit) =>
            hit.transform == null || hit.transform.root != __instance.ownPlayer.transform;
    }
}
