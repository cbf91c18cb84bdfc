// Stand-in for the ModdingUtils mod: its plugin, which redraws a drafted card that the picker may not take, and its card helpers that give cards to players and take them away.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnboundLib.Utils;
using UnityEngine;

namespace ModdingUtils
{
    [BepInPlugin("pykess.rounds.plugins.moddingutils", "Modding Utils", "0.4.8")]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    public class ModdingUtilsPlugin : BaseUnityPlugin
    {
        private static readonly MethodInfo drawCard = AccessTools.Method(typeof(CardChoice), "DrawCard");
        private static bool redrawing;

        private void Awake() => new Harmony("pykess.rounds.plugins.moddingutils").Patch(drawCard,
            postfix: new HarmonyMethod(typeof(ModdingUtilsPlugin), nameof(AllowedCardsOnly)));

        /// <summary>A drawn card that the picker may not take is drawn again, a hundred times at most.</summary>
        private static void AllowedCardsOnly(CardChoice __instance, CardInfo[] offer, ref CardInfo __result)
        {
            Player picker = __instance.pickerType == PickerType.Team ? PlayerManager.instance.GetPlayersInTeam(__instance.pickrID).FirstOrDefault()
                : PlayerManager.instance.GetPlayerWithID(__instance.pickrID);
            if (redrawing || picker == null)
                return;
            redrawing = true;
            try
            {
                for (int i = 0; i < 100 && !Utils.Cards.instance.PlayerIsAllowedCard(picker, __result); i++)
                    __result = (CardInfo)drawCard.Invoke(__instance, new object[] { offer });
            }
            finally
            {
                redrawing = false;
            }
        }
    }
}

namespace ModdingUtils.Utils
{
    public class Cards
    {
        public static readonly Cards instance = new Cards();
        public List<CardInfo> hiddenCards = new List<CardInfo>();

        /// <summary>The card whose object has that name, searched through every active, inactive and hidden card on each call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CardInfo GetCardWithObjectName(string name) =>
            CardManager.activeCards.Concat(CardManager.inactiveCards).Concat(hiddenCards).FirstOrDefault(c => c.gameObject.name == name);

        /// <summary>Gives the card to the player: it joins the player's cards, its stats apply and a mod card sets itself up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCardToPlayer(Player player, CardInfo card, bool reassign = false, bool addToCardBar = true)
        {
            ApplyCardStats stats = card.GetComponent<ApplyCardStats>();
            if (stats != null)
                stats.Pick(player.playerID, true, PickerType.Player);
            else
                player.data.currentCards.Add(card);
            Callback(card, player, false);
        }

        /// <summary>Takes every card from the player, each mod card undoing itself, and puts the stats back to a fresh player's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAllCardsFromPlayer(Player player, bool clearBar = true)
        {
            foreach (CardInfo card in player.data.currentCards.ToArray())
                Callback(card, player, true);
            player.data.currentCards.Clear();
            player.data.stats.ResetStats();
            player.data.weaponHandler.gun.ResetStats();
            player.data.maxHealth = 100f;
            player.data.health = Mathf.Min(player.data.health, player.data.maxHealth);
        }

        /// <summary>False for a card the player may not take: none, or a second copy of a card that allows one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PlayerIsAllowedCard(Player player, CardInfo card) =>
            card != null && (card.allowMultiple || !player.data.currentCards.Any(c => c.cardName == card.cardName));

        private static void Callback(CardInfo card, Player player, bool remove)
        {
            CustomCard custom = card.GetComponent<CustomCard>();
            if (custom == null)
                return;
            CharacterData d = player.data;
            Gun gun = d.weaponHandler.gun;
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>();
            if (remove)
                custom.OnRemoveCard(player, gun, ammo, d, d.healthHandler, player.GetComponent<Gravity>(), d.block, d.stats);
            else
                custom.OnAddCard(player, gun, ammo, d, d.healthHandler, player.GetComponent<Gravity>(), d.block, d.stats);
        }
    }
}
