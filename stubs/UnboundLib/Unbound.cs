// Stand-in for UnboundLib: the Unbound plugin, its card registry, custom cards, menus, levels and networking helper.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using TMPro;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    [BepInPlugin("com.willis.rounds.unbound", "Rounds Unbound", "3.2.0")]
    public class Unbound : BaseUnityPlugin
    {
        public static Unbound Instance;
        public static CardInfo templateCard;
        internal static readonly List<(string name, UnityAction onClick, Action<GameObject> build, GameObject parent, bool showInPause)> Menus =
            new List<(string, UnityAction, Action<GameObject>, GameObject, bool)>();
        internal static readonly List<string> Credits = new List<string>();

        private void Awake()
        {
            Instance = this;
            // The template every custom card is cloned from: a card with its stats, held like a prefab under an
            // inactive object, so it never wakes itself while each clone wakes (CardInfo.Awake builds its visual).
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var template = new GameObject("___CARD_TEMPLATE___");
            template.transform.SetParent(prefabs.transform, false);
            templateCard = template.AddComponent<CardInfo>();
            template.AddComponent<ApplyCardStats>();
            template.AddComponent<Gun>();
            template.AddComponent<Block>();
            template.AddComponent<CharacterStatModifiers>();
            template.AddComponent<PhotonView>();
            DontDestroyOnLoad(template);
        }

        /// <summary>Adds MODS to the game's options: a page listing each registered menu (clicking one builds and opens its page) and the credits.</summary>
        private void Start()
        {
            var mods = new GameObject("Mods", typeof(RectTransform));
            mods.transform.SetParent(MainMenuHandler.instance.options.transform, false);
            mods.SetActive(false);
            MainMenuHandler.Button(MainMenuHandler.instance.options, "MODS", () =>
            {
                if (mods.transform.childCount == 0)
                    FillModsPage(mods);
                mods.SetActive(!mods.activeSelf);
            });
        }

        private static void FillModsPage(GameObject mods)
        {
            foreach (var menu in Menus)
            {
                var page = new GameObject(menu.name, typeof(RectTransform));
                page.transform.SetParent(mods.transform.parent, false);
                page.SetActive(false);
                var entry = menu;
                MainMenuHandler.Button(mods, menu.name, () =>
                {
                    entry.onClick?.Invoke();
                    if (page.transform.childCount == 0)
                        entry.build(page);
                    mods.SetActive(false);
                    page.SetActive(true);
                });
            }
            foreach (string line in Credits)
                MenuHandler.CreateText(line, mods, out _, 20, false);
        }

        /// <summary>A mod's entry in the mod options list: clicking it opens a page that build fills.</summary>
        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject parent, bool showInPauseMenu) =>
            Menus.Add((name, buttonAction, guiAction, parent, showInPauseMenu));

        /// <summary>
        /// This stub ignores linkTexts and linkURLs and keeps only one line of names per mod,
        /// whereas Unbound also builds the mod's credit links from them.
        /// </summary>
        public static void RegisterCredits(string modName, string[] credits, string[] linkTexts, string[] linkURLs) =>
            Credits.Add(modName + ": " + string.Join(", ", credits));
    }
}

namespace UnboundLib.Utils
{
    public class Card
    {
        public bool enabled;
        public string category;
        public CardInfo cardInfo;
        public ConfigEntry<bool> config;
        public Card(string category, ConfigEntry<bool> config, CardInfo cardInfo)
        {
            this.category = category;
            this.config = config;
            this.cardInfo = cardInfo;
            enabled = config.Value;
        }
    }

    /// <summary>Every registered card by object name; activeCards stays sorted by object name.</summary>
    public static class CardManager
    {
        public static Dictionary<string, Card> cards = new Dictionary<string, Card>();
        public static ObservableCollection<CardInfo> activeCards = NewActive(Enumerable.Empty<CardInfo>());
        public static List<CardInfo> inactiveCards = new List<CardInfo>();
        public static ConfigFile config;

        private static ObservableCollection<CardInfo> NewActive(IEnumerable<CardInfo> items)
        {
            var list = new ObservableCollection<CardInfo>(items);
            list.CollectionChanged += CardsChanged;
            return list;
        }

        /// <summary>Keeps the draft pool in step with the active cards.</summary>
        public static void CardsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (CardChoice.instance != null)
                CardChoice.instance.cards = activeCards.ToArray();
        }

        /// <summary>Registers a built card (a setting per card, saved at once), enabled unless its config says otherwise, and adds it to the card toggle menu.</summary>
        public static void AddCard(CardInfo cardInfo, string category)
        {
            config ??= new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "com.willis.rounds.unbound.cards.cfg"), true);
            var entry = config.Bind("Cards: " + category, cardInfo.cardName, true, "Enable " + cardInfo.cardName);
            cards[cardInfo.gameObject.name] = new Card(category, entry, cardInfo);
            inactiveCards.Add(cardInfo);
            if (entry.Value)
                EnableCard(cardInfo, false);
            ToggleCardsMenuHandler.AddCardToMenu(cardInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EnableCard(CardInfo cardInfo, bool saved = true)
        {
            if (!activeCards.Contains(cardInfo))
            {
                activeCards.Add(cardInfo);
                activeCards = NewActive(activeCards.OrderBy(c => c.gameObject.name));
                CardsChanged(null, null);
            }
            inactiveCards.Remove(cardInfo);
            if (cards.TryGetValue(cardInfo.gameObject.name, out Card card))
            {
                card.enabled = true;
                if (saved)
                    card.config.Value = true;
            }
        }

        public static CardInfo GetCardInfoWithName(string cardName) => cards.Values.FirstOrDefault(c => c.cardInfo.cardName == cardName)?.cardInfo;
    }

    public class LevelData
    {
        public string category;
        public LevelData(string category) { this.category = category; }
    }

    /// <summary>Map registry: every level by name with its category, the active ones, and a switch per category.</summary>
    public static class LevelManager
    {
        public static string[] defaultLevels = { "1", "2", "3", "4", "5" };
        public static Dictionary<string, LevelData> levels = defaultLevels.ToDictionary(l => l, l => new LevelData("Default"));
        public static List<string> activeLevels = new List<string>(defaultLevels);
        public static List<string> inactiveLevels = new List<string>();
        public static Dictionary<string, ConfigEntry<bool>> categoryBools = new Dictionary<string, ConfigEntry<bool>>();
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uiText, int fontSize = 60, bool forceUpper = true, Color? color = null)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            uiText = go.AddComponent<TextMeshProUGUI>();
            uiText.text = forceUpper ? text.ToUpper() : text;
            uiText.fontSize = fontSize;
            uiText.color = color ?? Color.white;
            return go;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction = null)
        {
            var go = new GameObject("Toggle", typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            var toggle = go.AddComponent<Toggle>();
            toggle.isOn = value;
            if (onValueChangedAction != null)
                toggle.onValueChanged.AddListener(onValueChangedAction);
            CreateText(text, go, out _, 30, false);
            return go;
        }
    }

    /// <summary>The card on/off menu: an entry per card with a preview of the card.</summary>
    public class ToggleCardsMenuHandler : MonoBehaviour
    {
        /// <summary>The menu, built hidden while the cards register; TOGGLE CARDS in the options shows it.</summary>
        public static GameObject cardMenu;

        internal static void AddCardToMenu(CardInfo cardInfo)
        {
            if (cardMenu == null)
            {
                cardMenu = new GameObject("ToggleCardsMenu", typeof(RectTransform));
                cardMenu.SetActive(false);
                MainMenuHandler.Button(MainMenuHandler.instance.options, "TOGGLE CARDS", () => cardMenu.SetActive(!cardMenu.activeSelf));
            }
            var entry = new GameObject(cardInfo.cardName, typeof(RectTransform));
            entry.transform.SetParent(cardMenu.transform, false);
            SetupCardVisuals(cardInfo, entry);
        }

        /// <summary>The card's preview (child 2: a live copy of the card with its face) under its darkening and its label.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupCardVisuals(CardInfo cardInfo, GameObject parent)
        {
            new GameObject("Darken", typeof(RectTransform)).transform.SetParent(parent.transform, false);
            MenuHandler.CreateText(cardInfo.cardName, parent, out _, 20, false);
            GameObject preview = Instantiate(cardInfo.gameObject, parent.transform);
            preview.name = "Preview";
            preview.AddComponent<CurveAnimation>().PlayIn();
        }
    }
}

namespace UnboundLib.Cards
{
    /// <summary>A mod's card: BuildCard clones Unbound's template, lets the card set itself up and registers it.</summary>
    public abstract class CustomCard : MonoBehaviour
    {
        public CardInfo cardInfo;
        public Gun gun;
        public ApplyCardStats cardStats;
        public CharacterStatModifiers statModifiers;
        public Block block;

        protected abstract string GetTitle();
        protected virtual string GetDescription() => "";
        protected virtual CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected virtual CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        public virtual string GetModName() => "Modded";
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block) { }
        public virtual void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }

        public static void BuildCard<T>() where T : CustomCard => BuildCard<T>(null);

        public static void BuildCard<T>(Action<CardInfo> callback) where T : CustomCard
        {
            GameObject go = Instantiate(Unbound.templateCard.gameObject, Vector3.up * 100f, Quaternion.identity);
            // The clone's CardInfo.Awake built a card visual; a registered card does without it.
            Destroy(go.transform.GetChild(0).gameObject);
            DontDestroyOnLoad(go);
            T card = go.AddComponent<T>();
            card.cardInfo = go.GetComponent<CardInfo>();
            card.gun = go.GetComponent<Gun>();
            card.cardStats = go.GetComponent<ApplyCardStats>();
            card.statModifiers = go.GetComponent<CharacterStatModifiers>();
            card.block = go.GetComponent<Block>();
            card.cardInfo.cardName = card.GetTitle();
            card.cardInfo.cardDestription = card.GetDescription();
            card.cardInfo.rarity = card.GetRarity();
            card.cardInfo.colorTheme = card.GetTheme();
            go.name = "__" + card.GetModName() + "__" + card.cardInfo.cardName;
            card.SetupCard(card.cardInfo, card.gun, card.cardStats, card.statModifiers, card.block);
            CardManager.AddCard(card.cardInfo, card.GetModName());
            callback?.Invoke(card.cardInfo);
        }
    }
}

namespace UnboundLib.Networking
{
    /// <summary>Unbound's RPC helper: calls a static [UnboundRPC] method of that type by name on every client (here: this one).</summary>
    public static class NetworkingManager
    {
        public static void RPC(Type targetType, string methodName, params object[] data) => RPC(targetType, methodName, RpcTarget.All, null, data);
        public static void RPC_Others(Type targetType, string methodName, params object[] data) => RPC(targetType, methodName, RpcTarget.Others, null, data);

        public static void RPC(Type targetType, string methodName, RpcTarget target, Photon.Realtime.Player player, params object[] data)
        {
            var method = targetType.GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // In this stub RPC_Others runs nothing, and RPC with RpcTarget.All calls the method
            // only on this client; Unbound, in an online room, sends the call through Photon to
            // the clients the target names.
            if (target != RpcTarget.Others)
                method?.Invoke(null, data);
        }
    }
}
