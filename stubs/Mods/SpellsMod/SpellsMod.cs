// Stand-in for the SpellsMod card mod: the Lightning card, which moves its player to the aimed spot on block unless something is there.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace SpellsMod
{
    [BepInPlugin("com.spellsmod.rounds", "SpellsMod", "1.0.0")]
    public class SpellsMod : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Cards.Lightning>();
    }
}

namespace SpellsMod.Cards
{
    public class Lightning : CustomCard
    {
        protected override string GetTitle() => "Lightning";
        public override string GetModName() => "Spells";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<LightninglMono>();
    }

    public class LightninglMono : MonoBehaviour
    {
        public Player player;
        public float range = 10f;

        private void Start()
        {
            player = GetComponent<Player>();
            player.data.block.BlockAction += OnBlock;
        }

        /// <summary>Strikes to the spot the player aims at, range units away, if no collider is there.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            Vector2 spot = player.transform.position + player.data.input.aimDirection.normalized * range;
            if (Physics2D.OverlapPointAll(spot, LayerMask.GetMask("Default", "Map")).Length > 0)
                return;
            player.transform.position = spot;
        }
    }
}
