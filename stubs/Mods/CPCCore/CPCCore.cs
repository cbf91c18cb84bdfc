// Stand-in for the CPCCore card mod: per-player extra stats, Thorns (a hit fires a simulated shot back) and Block Mover (hits push blocking players).
using System.Runtime.CompilerServices;
using BepInEx;
using CPCCore.Extensions;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

namespace CPCCore
{
    [BepInPlugin("com.cpc.core", "CPCCore", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class CPCCorePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.cpc.core");
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), "Hit"), prefix: new HarmonyMethod(typeof(Patches.UpwardsKnockbackPatch), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(HealthHandler), "RPCA_SendTakeDamage"), postfix: new HarmonyMethod(typeof(Patches.HealtHandlerPatchRPCASendTakeDamage), "Postfix"));
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), "RPCA_DoHit"), postfix: new HarmonyMethod(typeof(Patches.ProjectileHitPatchRPCA_DoHit), "Postfix"));
        }

        private void Start()
        {
            CustomCard.BuildCard<ThornsCard>();
            CustomCard.BuildCard<BlockMoverCard>();
            CustomCard.BuildCard<UpwardsKnockbackCard>();
        }
    }

    public class ThornsCard : CustomCard
    {
        protected override string GetTitle() => "Thorns";
        public override string GetModName() => "CPC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            characterStats.GetAdditionalData().thorns = true;
    }

    public class BlockMoverCard : CustomCard
    {
        protected override string GetTitle() => "Block Mover";
        public override string GetModName() => "CPC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            characterStats.GetAdditionalData().blockMover = true;
    }

    /// <summary>A gun without a player's body, firing on the mod's behalf.</summary>
    public class SimulatedGun : Gun
    {
    }
}

namespace CPCCore.Extensions
{
    public class CharacterStatModifiersAdditionalData
    {
        public bool blockMover, whynackUpper, thorns;
    }

    public static class CharacterStatModifiersExtension
    {
        private static readonly ConditionalWeakTable<CharacterStatModifiers, CharacterStatModifiersAdditionalData> data =
            new ConditionalWeakTable<CharacterStatModifiers, CharacterStatModifiersAdditionalData>();

        public static CharacterStatModifiersAdditionalData GetAdditionalData(this CharacterStatModifiers statModifiers) => data.GetOrCreateValue(statModifiers);
    }
}

namespace CPCCore.Patches
{
    public class HealtHandlerPatchRPCASendTakeDamage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(HealthHandler __instance, Vector2 damage)
        {
            if (__instance.data.stats.GetAdditionalData().thorns)
                SimGun(__instance.player, damage);
        }

        /// <summary>Fires the hit back from the player through a new simulated gun, made for this one shot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SimGun(Player player, Vector2 damage)
        {
            SimulatedGun gun = new GameObject("CPC_SimulatedGun").AddComponent<SimulatedGun>();
            gun.player = player;
            gun.projectile = player.data.weaponHandler.gun.projectile;
            gun.damage = damage.magnitude / 10f;
            gun.transform.position = player.transform.position;
            gun.transform.rotation = Quaternion.LookRotation(-(Vector3)damage);
            gun.Attack(0f, true);
        }
    }

    public class ProjectileHitPatchRPCA_DoHit
    {
        /// <summary>Block Mover: a blocked bullet pushes the blocking player along the bullet's way.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(ProjectileHit __instance, Vector2 vel, int viewID, bool wasBlocked)
        {
            if (wasBlocked)
                PhotonNetwork.GetPhotonView(viewID).GetComponent<HealthHandler>().CallTakeForce(vel.normalized * 5000f, ForceMode2D.Impulse, false, true, 0f);
        }
    }
}
