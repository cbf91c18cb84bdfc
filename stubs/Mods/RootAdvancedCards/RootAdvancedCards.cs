// Stand-in for the RootAdvancedCards mod: Shot Bust (bullets burst after a moment) and Deflect (enemy bullets its holder blocks change sides).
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
            CustomCard.BuildCard<DeflectCard>();
        }
    }

    public class ShotBustCard : CustomCard
    {
        protected override string GetTitle() => "Shot Bust";
        public override string GetModName() => "Root";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet => bullet.AddComponent<ShotBustBullet>();
    }

    public class DeflectCard : CustomCard
    {
        protected override string GetTitle() => "Deflect";
        protected override string GetDescription() => "Enemy bullets you block become yours";
        public override string GetModName() => "Root";
    }
}

namespace RootAdvancedCards.Patches
{
    public class BlockPatchblocked
    {
        /// <summary>An enemy bullet blocked by a Deflect holder changes sides: the blocker becomes its owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(Block __instance, GameObject projectile)
        {
            ProjectileHit hit = projectile.GetComponent<ProjectileHit>();
            Player blocker = __instance.GetComponent<Player>();
            if (hit.ownPlayer.teamID != blocker.teamID && blocker.data.currentCards.Exists(c => c.cardName == "Deflect"))
                hit.ownPlayer = blocker;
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
