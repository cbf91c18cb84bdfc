// Stand-in for AALUND13Cards' Core and Standard parts: trail bullets and their hooks on hits and blocks.
using System.Runtime.CompilerServices;
using AALUND13Cards.Standard.MonoBehaviours.ProjectilesEffects;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

namespace AALUND13Cards.Core
{
    [BepInPlugin("com.aalund13.rounds.cards.core", "AALUND13Cards Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.aalund13.rounds.cards.core").Patch(AccessTools.Method(typeof(Block), nameof(Block.blocked)),
            prefix: new HarmonyMethod(typeof(Patches.BlockPatch), nameof(Patches.BlockPatch.BlockedPrefix)));
    }
}

namespace AALUND13Cards.Core.Patches
{
    public class BlockPatch
    {
        /// <summary>Blocking a bullet slows its shooter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BlockedPrefix(Block __instance, GameObject projectile)
        {
            CharacterStatModifiers stats = projectile.GetComponent<ProjectileHit>().ownPlayer.data.stats;
            stats.slow = Mathf.Max(stats.slow, 0.5f);
        }
    }
}

namespace AALUND13Cards.Standard
{
    [BepInPlugin("com.aalund13.rounds.cards.standard", "AALUND13Cards Standard", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class StandardPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.aalund13.rounds.cards.standard");
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit)),
                prefix: new HarmonyMethod(typeof(Patches.ProjectileHitPatch), nameof(Patches.ProjectileHitPatch.Prefix)));
            harmony.Patch(AccessTools.Method(typeof(Block), nameof(Block.blocked)), prefix: new HarmonyMethod(typeof(Patches.BlockPatch), nameof(Patches.BlockPatch.BlockedPrefix)));
            CustomCard.BuildCard<TrailBulletsCard>();
        }
    }

    public class TrailBulletsCard : CustomCard
    {
        protected override string GetTitle() => "Trail Bullets";
        public override string GetModName() => "AALUND13";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet => bullet.AddComponent<TrailBulletEffect>();
    }
}

namespace AALUND13Cards.Standard.Patches
{
    public class BlockPatch
    {
        /// <summary>Blocking a bullet takes a little health from its shooter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BlockedPrefix(Block __instance, GameObject projectile) => projectile.GetComponent<ProjectileHit>().ownPlayer.data.health -= 2f;
    }

    public class ProjectileHitPatch
    {
        /// <summary>A trail bullet that hits an enemy heals its shooter by a tenth of its damage; the game's hit goes on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel, int viewID)
        {
            CharacterData shooter = __instance.ownPlayer.data;
            Player target = PhotonNetwork.GetPhotonView(viewID).GetComponent<Player>();
            if (__instance.GetComponent<TrailBulletEffect>() != null && target.teamID != shooter.player.teamID)
                shooter.healthHandler.Heal(__instance.damage * 0.1f);
            return true;
        }
    }
}

namespace AALUND13Cards.Standard.MonoBehaviours.ProjectilesEffects
{
    /// <summary>A trail behind the bullet: a local one from Start, then a networked one the owner starts and moves.</summary>
    public class TrailBulletEffect : MonoBehaviour
    {
        public PhotonView view;
        public ProjectileHit bullet;
        public bool active;
        public PhotonView trailView;
        public GameObject trailObject;

        private void Awake()
        {
            view = GetComponent<PhotonView>();
            bullet = GetComponent<ProjectileHit>();
        }

        private void Start()
        {
            trailObject = new GameObject("Trail");
            trailObject.transform.SetParent(transform, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!view.IsMine)
                return;
            if (!active)
            {
                trailView = new GameObject("Trail of player " + bullet.ownPlayer.playerID, typeof(PhotonView)).GetComponent<PhotonView>();
                active = true;
            }
            trailView.transform.position = transform.position;
        }

        /// <summary>The trail stays behind for a second to fade.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            if (active)
                Destroy(trailView.gameObject, 1f);
            else
            {
                trailObject.transform.SetParent(null, true);
                Destroy(trailObject, 1f);
            }
        }
    }
}
