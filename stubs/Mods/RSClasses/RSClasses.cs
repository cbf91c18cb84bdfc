// Stand-in for the RSClasses card mod: the Voidseer's input hook, the Swordsman's slash and the Kaleido/Mirror/Prism bullet bounces.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

namespace RSClasses
{
    /// <summary>
    /// Three of the five cards that Start builds share one generic card, titled by its bounce
    /// type's name, which adds that bounce to the holder. On Start each bounce adds its
    /// velocity-reversing handler, under its class name, to the ChildRPC above it. A Swordsman shot
    /// spawns a slash, with its RemoveAfterSeconds set to 0.25, whose blade hits every other player
    /// within reach on each physics step. The input postfix zeroes movement and shooting for a
    /// Voidseer who is holding block.
    /// </summary>
    [BepInPlugin("com.rsclasses.rounds", "RSClasses", "1.0.0")]
    public class RSClasses : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.rsclasses.rounds").Patch(AccessTools.Method(typeof(GeneralInput), "Update"),
            postfix: new HarmonyMethod(typeof(Utilities.GeneralInputPatchUpdate), "Postfix"));

        private void Start()
        {
            CustomCard.BuildCard<Voidseer>();
            CustomCard.BuildCard<Swordsman>();
            CustomCard.BuildCard<BounceCard<KaleidoBounce>>();
            CustomCard.BuildCard<BounceCard<MirrorBounce>>();
            CustomCard.BuildCard<BounceCard<PrismBounce>>();
        }
    }

    public class Voidseer : CustomCard
    {
        protected override string GetTitle() => "Voidseer";
        public override string GetModName() => "RSClasses";
    }

    /// <summary>Each shot also slashes around the holder for a quarter second.</summary>
    public class Swordsman : CustomCard
    {
        protected override string GetTitle() => "Swordsman";
        public override string GetModName() => "RSClasses";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet =>
            {
                var slash = new GameObject("SwordSlash", typeof(SwordBlade), typeof(SwordSlash), typeof(RemoveAfterSeconds));
                slash.transform.position = player.transform.position;
                slash.GetComponent<SwordBlade>().owner = player;
                slash.GetComponent<RemoveAfterSeconds>().seconds = 0.25f;
            };
    }

    /// <summary>The blade's hit: damage to the player it touches.</summary>
    public class SwordBlade : RayHit
    {
        public Player owner;
        public float damage = 25f;

        public override void Hit(HitInfo hit, bool forceCall = false) =>
            hit.transform.GetComponentInParent<HealthHandler>()?.CallTakeDamage(Vector2.up * damage, hit.point, gameObject, owner, true);
    }

    /// <summary>The slash hits every other player in reach on each physics step.</summary>
    public class SwordSlash : MonoBehaviour
    {
        public float reach = 3f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            RayHit blade = GetComponent<RayHit>();
            foreach (Collider2D c in Physics2D.OverlapCircleAll(transform.position, reach, LayerMask.GetMask("Player")))
                if (c.GetComponentInParent<Player>() != GetComponent<SwordBlade>().owner)
                    blade.Hit(new HitInfo { transform = c.transform, collider = c, point = c.transform.position }, true);
        }
    }

    /// <summary>A bounce card: its effect on the holder.</summary>
    public class BounceCard<T> : CustomCard where T : Bounce
    {
        protected override string GetTitle() => typeof(T).Name;
        public override string GetModName() => "RSClasses";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<T>();
    }

    /// <summary>A bounce registers its RPC on the player's ChildRPC under its class name: a bounced bullet (by view) turns back.</summary>
    public abstract class Bounce : MonoBehaviour
    {
        protected void Register(string key) => GetComponentInParent<ChildRPC>().childRPCsVector2Vector2IntInt.Add(key, (position, normal, viewID, times) =>
        {
            MoveTransform bullet = PhotonNetwork.GetPhotonView(viewID)?.GetComponent<MoveTransform>();
            if (bullet != null)
                bullet.velocity = -bullet.velocity;
        });
    }

    public class KaleidoBounce : Bounce
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => Register("KaleidoBounce");
    }

    public class MirrorBounce : Bounce
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => Register("MirrorBounce");
    }

    public class PrismBounce : Bounce
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => Register("PrismBounce");
    }
}

namespace RSClasses.Utilities
{
    public class GeneralInputPatchUpdate
    {
        /// <summary>A Voidseer holding block peers into the void: it neither moves nor shoots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(GeneralInput __instance)
        {
            if (__instance.data.playerActions.Block.IsPressed && __instance.data.currentCards.Exists(c => c.cardName == "Voidseer"))
            {
                __instance.direction = Vector3.zero;
                __instance.shootIsPressed = false;
            }
        }
    }
}
