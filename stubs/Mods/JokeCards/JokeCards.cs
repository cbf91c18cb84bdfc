// Stand-in for the JokeCards card mod: Hurry Up (when a player picks, a 5 s hurry starts and the offered cards flip for everyone) and its input postfix.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace JokeCards
{
    [BepInPlugin("com.jokecards.rounds", "JokeCards", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class JokeCardsPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.jokecards.rounds").Patch(AccessTools.Method(typeof(GeneralInput), "Update"),
            postfix: new HarmonyMethod(typeof(Cards.GeneralInputPatchUpdate), nameof(Cards.GeneralInputPatchUpdate.Postfix)));

        private void Start()
        {
            CustomCard.BuildCard<Cards.HurryUpCard>();
            GameModeManager.AddHook(GameModeHooks.HookPlayerPickStart, PickStart);
        }

        private static IEnumerator PickStart(IGameModeHandler gm)
        {
            foreach (Cards.HurryUpCard.LetsGoVisualAndFlipEffect effect in FindObjectsOfType<Cards.HurryUpCard.LetsGoVisualAndFlipEffect>())
                effect.Selected();
            yield break;
        }
    }
}

namespace JokeCards.Cards
{
    public class HurryUpCard : CustomCard
    {
        protected override string GetTitle() => "Hurry Up";
        public override string GetModName() => "JokeCards";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<LetsGoVisualAndFlipEffect>();

        public class LetsGoVisualAndFlipEffect : MonoBehaviour
        {
            public bool triggered;
            public float timer;
            public float factor = 1f;

            /// <summary>Starts the hurry and flips the offered cards on every client.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Selected()
            {
                triggered = true;
                timer = 5f;
                factor = 1f;
                NetworkingManager.RPC(typeof(LetsGoVisualAndFlipEffect), nameof(RPCA_Flip));
            }

            private static void RPCA_Flip()
            {
                foreach (GameObject card in CardChoice.instance.spawnedCards)
                    card.transform.Rotate(new Vector3(0f, 180f, 0f));
            }

            private void Update()
            {
                if (triggered && (timer -= Time.deltaTime * factor) <= 0f)
                    triggered = false;
            }
        }
    }

    public class GeneralInputPatchUpdate
    {
        /// <summary>Holding fire during a hurry makes it run twice as fast.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(GeneralInput __instance)
        {
            bool fire = __instance.data.playerActions.Fire.IsPressed;
            HurryUpCard.LetsGoVisualAndFlipEffect effect = __instance.GetComponent<HurryUpCard.LetsGoVisualAndFlipEffect>();
            if (fire && effect != null && effect.triggered)
                effect.factor = 2f;
        }
    }
}
