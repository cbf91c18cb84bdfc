// Stand-in for the GearUpCards card mod: bullet visual effects scaled to their bullet, found by its name every frame.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace GearUpCards
{
    [BepInPlugin("com.gearup.rounds.cards", "GearUpCards", "1.0.0")]
    public class GearUpCards : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<Cards.GlowingBullets>();
            CustomCard.BuildCard<Cards.SawCard>();
        }
    }
}

namespace GearUpCards.Cards
{
    /// <summary>Glowing Bullets: each bullet carries a glow.</summary>
    public class GlowingBullets : CustomCard
    {
        protected override string GetTitle() => "Glowing Bullets";
        public override string GetModName() => "GearUp";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet =>
            {
                var glow = new GameObject("Glow");
                glow.transform.SetParent(bullet.transform, false);
                glow.AddComponent<MonoBehaviours.Visuals.BulletVFXScale>();
            };
    }
}

namespace GearUpCards.MonoBehaviours.Visuals
{
    /// <summary>Keeps the effect at its bullet's size; the bullet is told apart by its name.</summary>
    public class BulletVFXScale : MonoBehaviour
    {
        public float scale = 2f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Transform bullet = transform.parent;
            if (bullet != null && bullet.name.StartsWith("Bullet"))
                transform.localScale = bullet.localScale * scale;
        }
    }
}
