// Stand-in for the GameEnhancementCards card mod: Gambler, whose pick loads a Gamble card through the mod's card loader.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using GameEnhancementCards.Util;
using UnboundLib.Cards;
using UnityEngine;

namespace GameEnhancementCards
{
    [BepInPlugin("com.gec.rounds", "GameEnhancementCards", "1.0.0")]
    public class GECPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Gambler>(card => CardController.LoadCard(card.GetComponent<CustomCard>(), card.cardName, false));
    }

    /// <summary>Each pick loads a Gamble card, one only the mod hands out (a manipulation card).</summary>
    public class Gambler : CustomCard
    {
        protected override string GetTitle() => "Gambler";
        public override string GetModName() => "GEC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            BuildCard<Gamble>(card => CardController.LoadCard(card.GetComponent<CustomCard>(), card.cardName, true));
    }

    public class Gamble : CustomCard
    {
        protected override string GetTitle() => "Gamble";
        public override string GetModName() => "GEC";
    }
}

namespace GameEnhancementCards.Util
{
    public static class CardController
    {
        /// <summary>The categories that keep a card out of the players' picks.</summary>
        public static CardCategory[] NoPickCategories = { ScriptableObject.CreateInstance<CardCategory>() };
        public static readonly Dictionary<string, CardInfo> Loaded = new Dictionary<string, CardInfo>();

        /// <summary>Registers the card under its key (a second card with a key taken throws), then keeps a manipulation card out of the picks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadCard(CustomCard customCard, string key, bool manipulation)
        {
            Loaded.Add(key, customCard.cardInfo);
            if (manipulation)
                customCard.cardInfo.categories = (CardCategory[])NoPickCategories.Clone();
        }
    }
}
