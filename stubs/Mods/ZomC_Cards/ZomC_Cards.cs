// Stand-in for the ZomC_Cards card mod: Gluttony (each block consumes: the player heals).
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace ZomC_Cards
{
    [BepInPlugin("com.zomc.rounds.cards", "ZomC_Cards", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class ZomCPlugin : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<GluttonyCard>();
            CustomCard.BuildCard<DoubleVisionCard>();
            CustomCard.BuildCard<WrathCard>();
            CustomCard.BuildCard<LustCard>();
        }
    }

    public class GluttonyCard : CustomCard
    {
        protected override string GetTitle() => "Gluttony";
        public override string GetModName() => "ZomC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.ConsumeMono>();
    }
}

namespace ZomC_Cards.MonoBehaviours
{
    public class ConsumeMono : MonoBehaviour
    {
        public bool ready;
        public Player player;

        private void Start()
        {
            player = GetComponent<Player>();
            ready = true;
        }

        /// <summary>Subscribes the consume effect to the player's block, a new listener every frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (ready)
                player.data.block.BlockAction += OnBlock(player, player.data.block);
        }

        public Action<BlockTrigger.BlockTriggerType> OnBlock(Player player, Block block) => trigger => player.data.healthHandler.Heal(5f);
    }
}
