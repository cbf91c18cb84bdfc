// Stand-in for the DeckCustomization mod: its card draw, each card weighted from its rarity, theme, mod and own setting, with themes switched on or off by name.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib.Utils;

namespace DeckCustomization
{
    [BepInPlugin("pykess.rounds.plugins.deckcustomization", "DeckCustomization", "1.0.0")]
    [BepInDependency("pykess.rounds.plugins.moddingutils")]
    public class DeckCustomizationPlugin : BaseUnityPlugin
    {
        private static ConfigFile config;

        private void Awake()
        {
            config = Config;
            new Harmony("pykess.rounds.plugins.deckcustomization").Patch(AccessTools.Method(typeof(CardChoice), "DrawCard"),
                prefix: new HarmonyMethod(typeof(DeckCustomizationPlugin), nameof(WeightedDraw)));
        }

        /// <summary>Draws from the offer with each card's relative rarity as its weight; a card whose theme is switched off in the Themes section weighs nothing.</summary>
        private static bool WeightedDraw(CardInfo[] offer, ref CardInfo __result)
        {
            float[] weights = offer.Select(c => config.Bind("Themes", RarityUtils.GetThemeAsString(c.colorTheme), true).Value ? RarityUtils.GetRelativeRarity(c) : 0f).ToArray();
            float roll = UnityEngine.Random.Range(0f, weights.Sum());
            __result = offer[offer.Length - 1];
            for (int i = 0; i < offer.Length; i++)
                if ((roll -= weights[i]) < 0f)
                {
                    __result = offer[i];
                    break;
                }
            return false;
        }
    }

    public static class RarityUtils
    {
        private static readonly Dictionary<CardInfo.Rarity, float> rarities = new Dictionary<CardInfo.Rarity, float>
        {
            { CardInfo.Rarity.Common, 1f }, { CardInfo.Rarity.Uncommon, 0.4f }, { CardInfo.Rarity.Rare, 0.1f }
        };
        // The themes the game had when the mod was written.
        private static readonly Dictionary<CardThemeColor.CardThemeColorType, float> themes = new Dictionary<CardThemeColor.CardThemeColorType, float>
        {
            { CardThemeColor.CardThemeColorType.DestructiveRed, 1f }, { CardThemeColor.CardThemeColorType.FirepowerYellow, 1f },
            { CardThemeColor.CardThemeColorType.DefensiveBlue, 1f }, { CardThemeColor.CardThemeColorType.TechWhite, 1f },
            { CardThemeColor.CardThemeColorType.EvilPurple, 1f }, { CardThemeColor.CardThemeColorType.PoisonGreen, 1f },
            { CardThemeColor.CardThemeColorType.NatureBrown, 1f }
        };
        private static readonly Dictionary<string, float> mods = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> cards = new Dictionary<string, float>();

        /// <summary>The card's mod is found by looking through every registered card.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetRelativeRarity(CardInfo card)
        {
            string category = null;
            foreach (Card c in CardManager.cards.Values)
                if (c.cardInfo == card)
                    category = c.category;
            return GetRelativeRarity(card.rarity) * GetRelativeRarity(card.colorTheme) * GetRelativeRarity(category) * GetCardRarityModifier(card);
        }

        public static float GetRelativeRarity(CardInfo.Rarity rarity) => rarities[rarity];
        public static float GetRelativeRarity(CardThemeColor.CardThemeColorType theme) => themes[theme];
        public static float GetRelativeRarity(string modName) => modName != null && mods.TryGetValue(modName, out float weight) ? weight : 1f;
        public static float GetCardRarityModifier(CardInfo card) => cards.TryGetValue(card.cardName, out float weight) ? weight : 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetThemeAsString(CardThemeColor.CardThemeColorType theme) => new Dictionary<CardThemeColor.CardThemeColorType, string>
        {
            { CardThemeColor.CardThemeColorType.DestructiveRed, "Destructive Red" }, { CardThemeColor.CardThemeColorType.FirepowerYellow, "Firepower Yellow" },
            { CardThemeColor.CardThemeColorType.DefensiveBlue, "Defensive Blue" }, { CardThemeColor.CardThemeColorType.TechWhite, "Tech White" },
            { CardThemeColor.CardThemeColorType.EvilPurple, "Evil Purple" }, { CardThemeColor.CardThemeColorType.PoisonGreen, "Poison Green" },
            { CardThemeColor.CardThemeColorType.NatureBrown, "Nature Brown" }
        }[theme];
    }
}
