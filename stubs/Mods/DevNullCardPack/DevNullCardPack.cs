// Stand-in for the DevNullCardPack card mod: Mirror (the player's controls and velocity are mirrored left to right).
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace DevNullCardPack
{
    [BepInPlugin("com.devnull.rounds.cards", "DevNullCardPack", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class DevNullCardPackPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.devnull.rounds.cards");
            harmony.Patch(AccessTools.Method(typeof(PlayerCollision), "FixedUpdate"), prefix: new HarmonyMethod(typeof(Patches.PlayerCollisionPatchFixedUpdate), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(PlayerMovement), "Move"), prefix: new HarmonyMethod(typeof(Patches.PlayerMovementPatchMove), "Prefix"));
        }

        private void Start() => CustomCard.BuildCard<MirrorCard>();
    }

    public class MirrorCard : CustomCard
    {
        protected override string GetTitle() => "Mirror";
        public override string GetModName() => "DevNull";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<Mirrored>();
    }

    public class Mirrored : MonoBehaviour
    {
    }
}

namespace DevNullCardPack.Patches
{
    public class PlayerCollisionPatchFixedUpdate
    {
        /// <summary>Flips a mirrored body's horizontal velocity in place, in place of the game's wall check.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(PlayerCollision __instance)
        {
            if (__instance.GetComponent<Mirrored>() == null)
                return true;
            PlayerVelocity vel = __instance.data.playerVel;
            vel.velocity = new Vector2(-vel.velocity.x, vel.velocity.y);
            return false;
        }
    }

    public class PlayerMovementPatchMove
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(PlayerMovement __instance, ref Vector3 direction)
        {
            if (__instance.GetComponent<Mirrored>() != null)
                direction.x = -direction.x;
            return true;
        }
    }
}
