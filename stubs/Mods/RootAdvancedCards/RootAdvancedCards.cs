// Stand-in for the RootAdvancedCards mod: Shot Bust (bullets burst after a moment) and its block hook.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using RootAdvancedCards.GunEffects;
using UnboundLib.Cards;
using UnityEngine;

namespace RootAdvancedCards
{
    [BepInPlugin("com.root.advanced.cards", "RootAdvancedCards", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class RootAdvancedPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.root.advanced.cards").Patch(AccessTools.Method(typeof(Block), nameof(Block.blocked)),
                prefix: new HarmonyMethod(typeof(Patches.BlockPatchblocked), nameof(Patches.BlockPatchblocked.Prefix)));
            CustomCard.BuildCard<ShotBustCard>();
        }
    }

    public class ShotBustCard : CustomCard
    {
        protected override string GetTitle() => "Shot Bust";
        public override string GetModName() => "Root";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet => bullet.AddComponent<ShotBustBullet>();
    }
}

namespace RootAdvancedCards.Patches
{
    public class BlockPatchblocked
    {
        /// <summary>A blocked enemy bullet changes sides: the blocker becomes its owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(Block __instance, GameObject projectile)
        {
            ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
            if (hit.ownPlayer.teamID != __instance.GetComponent<Player>().teamID)
                hit.ownPlayer = __instance.GetComponent<Player>();
        }
    }
}

namespace RootAdvancedCards.GunEffects
{
    /// <summary>The bullet bursts (is destroyed over the network) a moment after it was fired, on every client that sees it.</summary>
    public class ShotBustBullet : MonoBehaviour
    {
        public float burstAfter = 0.25f;
        private float age;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            age += Time.deltaTime;
            if (age >= burstAfter)
                PhotonNetwork.Destroy(gameObject);
        }
    }
}
