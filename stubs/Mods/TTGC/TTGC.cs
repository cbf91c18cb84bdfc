// Stand-in for the TTGC card mod: the Floating Ninja card, a see-through minion meant only to block, its gun emptied.
using System.Runtime.CompilerServices;
using BepInEx;
using ModdingUtils.AIMinion;
using UnboundLib.Cards;
using UnityEngine;

namespace TTGC
{
    [BepInPlugin("com.ttgc.rounds.cards", "TTGC", "1.0.0")]
    public class TTGC : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Cards.FloatingNinjaCard>();
    }
}

namespace TTGC.Cards
{
    public class FloatingNinjaCard : CustomCard
    {
        protected override string GetTitle() => "Floating Ninja";
        public override string GetModName() => "TTGC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            AIMinionHandler.SpawnAI(player).gameObject.AddComponent<TransparentEffect>();

        /// <summary>Makes the ninja see-through and empties its gun, so that it does not shoot.</summary>
        public class TransparentEffect : MonoBehaviour
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void OnEnable()
            {
                foreach (SpriteRenderer body in GetComponentsInChildren<SpriteRenderer>())
                    body.color = new Color(1f, 1f, 1f, 0.25f);
                GunAmmo ammo = GetComponentInChildren<GunAmmo>();
                if (ammo != null)
                    ammo.maxAmmo = ammo.currentAmmo = 0;
            }
        }
    }
}
