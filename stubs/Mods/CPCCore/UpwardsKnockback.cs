// Stand-in for CPCCore's Upwards Knockback card and its patch on the game's bullet hit.
using System.Runtime.CompilerServices;
using UnboundLib.Cards;
using UnityEngine;

namespace CPCCore
{
    public class UpwardsKnockbackCard : CustomCard
    {
        protected override string GetTitle() => "Upwards Knockback";
        public override string GetModName() => "CPC";
    }
}

namespace CPCCore.Patches
{
    public class UpwardsKnockbackPatch
    {
        /// <summary>Upwards Knockback: the holder's hits push the player hit upwards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(ProjectileHit __instance, HitInfo hit)
        {
            if (__instance.ownPlayer.data.currentCards.Exists(c => c.cardName == "Upwards Knockback") && hit.transform != null)
                hit.transform.GetComponentInParent<HealthHandler>()?.CallTakeForce(Vector2.up * 3000f);
        }
    }
}
