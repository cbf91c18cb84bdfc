// Stand-in for the WWC card mod's plugin and cards: Bleed, Bullet Jump and Fly Swatter, with its bleed patch on a player's damage and its player badges.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using WWC.Extensions;

namespace WWC
{
    [BepInPlugin("com.wwc.rounds", "WWC", "1.0.0")]
    public class WWCPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.wwc.rounds").Patch(AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.CallTakeDamage)),
                postfix: new HarmonyMethod(typeof(Patches.HealthHandler_Patch), nameof(Patches.HealthHandler_Patch.BleedEffect)));
            GameModeManager.AddHook(GameModeHooks.HookGameStart, AddBadges);
        }

        /// <summary>At game start each player without a badge gets one.</summary>
        private static IEnumerator AddBadges(IGameModeHandler gm)
        {
            foreach (Player player in PlayerManager.instance.players.Where(p => !Object.FindObjectsOfType<UI.FollowPlayer>().Any(b => b.player == p)))
                new GameObject("WWC Badge").AddComponent<UI.FollowPlayer>().player = player;
            yield break;
        }

        private void Start()
        {
            CustomCard.BuildCard<Bleed>();
            CustomCard.BuildCard<Effect<MonoBehaviours.BulletJumpEffect>>();
            CustomCard.BuildCard<Effect<MonoBehaviours.FlySwatter_Mono>>();
        }
    }

    /// <summary>Hits on the holder bleed: half their damage again over three seconds.</summary>
    public class Bleed : CustomCard
    {
        protected override string GetTitle() => "Bleed";
        public override string GetModName() => "WWC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            characterStats.GetAdditionalData().Bleed += 0.5f;
    }

    public class Effect<T> : CustomCard where T : MonoBehaviour
    {
        protected override string GetTitle() => typeof(T).Name.Replace("Effect", "").Replace("_Mono", "");
        public override string GetModName() => "WWC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<T>();
    }
}

namespace WWC.Extensions
{
    public class CharacterStatModifiersAdditionalData
    {
        public float Bleed;
    }

    public static class CharacterStatModifiersExtension
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterStatModifiers, CharacterStatModifiersAdditionalData> data =
            new System.Runtime.CompilerServices.ConditionalWeakTable<CharacterStatModifiers, CharacterStatModifiersAdditionalData>();

        public static CharacterStatModifiersAdditionalData GetAdditionalData(this CharacterStatModifiers stats) => data.GetOrCreateValue(stats);
    }
}

namespace WWC.Patches
{
    public class HealthHandler_Patch
    {
        /// <summary>After a hit is called in, a bleeding victim takes part of it again over time: only on the client that called the hit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BleedEffect(HealthHandler __instance, Vector2 damage, Vector2 damagePosition, Player damagingPlayer)
        {
            float bleed = __instance.GetComponent<CharacterStatModifiers>().GetAdditionalData().Bleed;
            if (bleed > 0f && damage != Vector2.zero)
                __instance.TakeDamageOverTime(damage * bleed, damagePosition, 2.875f + bleed / 4f, 0.25f, Color.red, null, damagingPlayer, true);
        }
    }
}

namespace WWC.MonoBehaviours
{
    /// <summary>Pressing fire in the air jumps again, at half strength.</summary>
    public class BulletJumpEffect : MonoBehaviour
    {
        public CharacterData data;

        private void Awake() => data = GetComponentInParent<CharacterData>();
        private void Update() => OnUpdate();

        /// <summary>Reads the player's keys, which a player without input actions (an AI minion) lacks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            if (data.playerActions.Fire.WasPressed && !data.isGrounded)
                data.jump.Jump(true, 0.5f);
        }
    }

    /// <summary>Enemies high above the holder, in sight, are swatted down each frame, by every client.</summary>
    public class FlySwatter_Mono : MonoBehaviour
    {
        public CharacterData data;
        public Player player;

        private void Awake()
        {
            data = GetComponentInParent<CharacterData>();
            player = GetComponentInParent<Player>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (player.data.dead || !data.playerVel.simulated)
                return;
            Vector2 pos = player.transform.position;
            foreach (Player o in PlayerManager.instance.players)
            {
                Vector2 to = o.transform.position;
                if (o.teamID == player.teamID || Vector2.Distance(to, pos) <= 2f || Vector2.Angle(Vector2.up, (to - pos).normalized) > 60f || !PlayerManager.instance.CanSeePlayer(pos, o).canSee)
                    continue;
                o.data.playerVel.AddForce(Vector2.down * 20f * player.data.playerVel.mass * (TimeHandler.deltaTime * 60f), ForceMode2D.Impulse);
            }
        }
    }
}
