// Stand-in for the CardsPlus card mod: Cyberpunk, whose effect styles the holder's name label in the mod's font.
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnboundLib.Cards;
using UnityEngine;

namespace CardsPlusPlugin
{
    [BepInPlugin("com.cardsplus.rounds", "CardsPlus", "1.0.0")]
    public class CardsPlus : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Cards.Cyberpunk.Cyberpunk>();
    }
}

namespace CardsPlusPlugin.Cards.Cyberpunk
{
    public class Cyberpunk : CustomCard
    {
        protected override string GetTitle() => "Cyberpunk";
        public override string GetModName() => "Cards+";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<CyberCardEffect>();
    }

    public class CyberCardEffect : MonoBehaviour
    {
        private void Start() => SetFont();

        /// <summary>Styles the holder's name label, which a player without one lacks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFont()
        {
            TextMeshProUGUI label = GetComponentInChildren<TextMeshProUGUI>();
            label.fontSize = 48f;
            label.alignment = TextAlignmentOptions.Center;
        }
    }
}
