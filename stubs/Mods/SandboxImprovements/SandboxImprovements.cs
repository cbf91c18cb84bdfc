// Stand-in for the SandboxImprovements mod: its UI asset bundle, its sandbox cards and the sandbox card spawn menu.
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using UnboundLib.Cards;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace SandboxImprovements
{
    [BepInPlugin("com.sandbox.improvements", "SandboxImprovements", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class SandboxPlugin : BaseUnityPlugin
    {
        public static AssetBundle ui;

        private void Start()
        {
            // The mod's UI bundle, shipped inside its assembly.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("CardSpawnMenu\nCardSpawnButton\n")))
                ui = AssetBundle.LoadFromStream(stream);
            new GameObject("CardSpawnMenu", typeof(RectTransform), typeof(Utilities.CardSpawnMenuHandler));
            StartCoroutine(RegisterCards());
        }

        /// <summary>One card a frame, each with its own setting, as the game loads.</summary>
        private IEnumerator RegisterCards()
        {
            foreach (System.Action<System.Action<CardInfo>> build in new System.Action<System.Action<CardInfo>>[]
                { CustomCard.BuildCard<Cards.Dummy>, CustomCard.BuildCard<Cards.FullAmmo>, CustomCard.BuildCard<Cards.Reset> })
            {
                yield return null;
                build(card => Config.Bind("Cards", card.cardName, true, "Offer " + card.cardName));
            }
        }
    }
}

namespace SandboxImprovements.Cards
{
    public class Dummy : CustomCard { protected override string GetTitle() => "Dummy"; public override string GetModName() => "Sandbox"; }
    public class FullAmmo : CustomCard { protected override string GetTitle() => "Full Ammo"; public override string GetModName() => "Sandbox"; }
    public class Reset : CustomCard { protected override string GetTitle() => "Reset"; public override string GetModName() => "Sandbox"; }
}

namespace SandboxImprovements.Utilities
{
    /// <summary>The sandbox's card spawn menu: an entry with a preview for every registered card, added as cards register, kept hidden until the sandbox opens it.</summary>
    public class CardSpawnMenuHandler : MonoBehaviour
    {
        public GameObject menu;

        private void Awake()
        {
            menu = new GameObject("Cards", typeof(RectTransform));
            menu.transform.SetParent(transform, false);
            menu.SetActive(false);
        }

        private void Update()
        {
            foreach (Card card in CardManager.cards.Values.Skip(menu.transform.childCount))
            {
                var entry = new GameObject(card.cardInfo.cardName, typeof(RectTransform));
                entry.transform.SetParent(menu.transform, false);
                SetupCardVisuals(card.cardInfo, entry);
            }
        }

        /// <summary>The entry's background, name and (child 2) a live copy of the card.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupCardVisuals(CardInfo cardInfo, GameObject parent)
        {
            new GameObject("Background", typeof(RectTransform)).transform.SetParent(parent.transform, false);
            MenuHandler.CreateText(cardInfo.cardName, parent, out _, 20, false);
            Instantiate(cardInfo.gameObject, parent.transform).AddComponent<CurveAnimation>().PlayIn();
        }
    }
}
