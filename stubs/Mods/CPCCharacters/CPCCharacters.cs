// Stand-in for the CPCCharacters card mod: its Whynack card, an uppercut while rising fast.
using System.Runtime.CompilerServices;
using BepInEx;
using CPCCore.Extensions;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace CPCCharacters
{
    [BepInPlugin("com.cpc.characters", "CPCCharacters", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class CPCCharactersPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.cpc.characters").Patch(AccessTools.Method(typeof(PlayerCollision), "FixedUpdate"),
                prefix: new HarmonyMethod(typeof(Patches.PlayerCollisionPatch), nameof(Patches.PlayerCollisionPatch.Prefix)));
            CustomCard.BuildCard<WhynackCard>();
        }
    }

    public class WhynackCard : CustomCard
    {
        protected override string GetTitle() => "Whynack";
        public override string GetModName() => "CPC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            characterStats.GetAdditionalData().whynackUpper = true;
    }
}

namespace CPCCharacters.Patches
{
    public class PlayerCollisionPatch
    {
        /// <summary>Every collision tick, on every client: a Whynack player rising fast knocks each enemy it touches upwards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(PlayerCollision __instance)
        {
            CharacterData data = __instance.data;
            if (!data.stats.GetAdditionalData().whynackUpper || data.playerVel.velocity.y <= 75f)
                return;
            foreach (Player p in PlayerManager.instance.players)
                if (p.teamID != data.player.teamID && Vector3.Distance(p.transform.position, data.transform.position) < 3f)
                    p.data.healthHandler.CallTakeForce(Vector2.up * 60f, ForceMode2D.Impulse, true);
        }
    }
}
