// Stand-in for a card-art mod: its WebCardArt component, which lays the card's art out to fill the card and rebuilds the layout every frame.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace WebCardArtMod
{
    [BepInPlugin("com.webcardart.rounds", "WebCardArt", "1.0.0")]
    public class WebCardArtPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<WebArtCard>();
    }

    public class WebArtCard : CustomCard
    {
        protected override string GetTitle() => "Web Art";
        public override string GetModName() => "WebCardArt";
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            var art = new GameObject("Art", typeof(RectTransform));
            art.transform.SetParent(cardInfo.transform, false);
            art.AddComponent<WebCardArt>();
        }
    }
}

public class WebCardArt : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var rect = (RectTransform)transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = Vector2.zero;
        LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
    }
}
