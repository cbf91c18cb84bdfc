// Stand-in for the JARL armor mod: armor per player, its Tab stat lines, its card rule and its two cards.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using JARL.Armor;
using ModdingUtils.Utils;
using Tabholic;
using Tabholic.Utils;
using UnboundLib.Cards;
using UnityEngine;

namespace JARL
{
    [BepInPlugin("jarl.rounds", "JARL", "1.0.0")]
    public class JarlPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("jarl.rounds").Patch(AccessTools.Method(typeof(Cards), nameof(Cards.PlayerIsAllowedCard)),
                postfix: new HarmonyMethod(typeof(Patches.PlayerIsAllowedCard), nameof(Patches.PlayerIsAllowedCard.Postfix)));
            TabinfoInterface.RegisterArmorTabinfoInterface();
        }

        private void Start()
        {
            CustomCard.BuildCard<ArmorPlate>();
            CustomCard.BuildCard<ArmorPiercing>();
        }
    }

    public static class TabinfoInterface
    {
        /// <summary>The Tab screen's armor line: shown while the player has armor, as current/max.</summary>
        public static void RegisterArmorTabinfoInterface() => TabholicPlugin.RegisterCategory("Armor").Stats.Add(new StatWrapper("Armor",
            p => ArmorFramework.ArmorHandlers[p].ActiveArmors.Count > 0,
            p => ArmorFramework.ArmorHandlers[p].ActiveArmors.Sum(a => a.CurrentArmorValue) + "/" + ArmorFramework.ArmorHandlers[p].ActiveArmors.Sum(a => a.MaxArmorValue)));
    }

    public class ArmorPlate : CustomCard
    {
        protected override string GetTitle() => "Armor Plate";
        protected override string GetDescription() => "+50 armor";
        public override string GetModName() => "JARL";

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            ArmorHandler handler = player.GetComponent<ArmorHandler>() ?? player.gameObject.AddComponent<ArmorHandler>();
            ArmorFramework.ArmorHandlers[player] = handler;
            handler.Armors.Add(new ArmorBase { MaxArmorValue = 50f, CurrentArmorValue = 50f });
        }
    }

    /// <summary>Only drawn while another player has armor.</summary>
    public class ArmorPiercing : CustomCard
    {
        protected override string GetTitle() => "Armor Piercing";
        protected override string GetDescription() => "+25% damage";
        public override string GetModName() => "JARL";

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            cardInfo.categories = new[] { Patches.PlayerIsAllowedCard.DrawWhenPlayerHaveArmorCategory };
            gun.damage = 1.25f;
        }
    }
}

namespace JARL.Armor
{
    public static class ArmorFramework
    {
        public static Dictionary<Player, ArmorHandler> ArmorHandlers = new Dictionary<Player, ArmorHandler>();
    }

    public class ArmorBase
    {
        public float MaxArmorValue, CurrentArmorValue;
    }

    public class ArmorHandler : MonoBehaviour
    {
        public List<ArmorBase> Armors = new List<ArmorBase>();
        public List<ArmorBase> ActiveArmors => Armors.Where(a => a.CurrentArmorValue > 0f).ToList();
    }
}

namespace JARL.Patches
{
    public class PlayerIsAllowedCard
    {
        public static CardCategory DrawWhenPlayerHaveArmorCategory = ScriptableObject.CreateInstance<CardCategory>();

        /// <summary>A card of the armor-draw category is allowed only while another player has active armor.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Player player, CardInfo card, ref bool __result, Cards __instance)
        {
            if (__result && card.categories.Contains(DrawWhenPlayerHaveArmorCategory))
                __result = PlayerManager.instance.players.Any(p => p != player && ArmorFramework.ArmorHandlers[p].ActiveArmors.Count > 0);
        }
    }
}
