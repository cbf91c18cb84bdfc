// Stand-in for the CoolRoundsModLol mod: its Swap card, whose block swaps places with a random enemy.
using System;
using System.Collections.Generic;
using BepInEx;
using CoolRoundsModLol.RoundsEffects;
using UnboundLib.Cards;
using UnityEngine;

namespace CoolRoundsModLol
{
    [BepInPlugin("com.coolroundsmodlol.rounds", "CoolRoundsModLol", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class CoolRoundsPlugin : BaseUnityPlugin
    {
        private void Awake() => CustomCard.BuildCard<SwapCard>();
    }

    public class SwapCard : CustomCard
    {
        protected override string GetTitle() => "Swap";
        public override string GetModName() => "Cool";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<SwapEffect>();
    }
}

namespace CoolRoundsModLol.RoundsEffects
{
    public class SwapEffect : MonoBehaviour
    {
        private Block block;
        private Action<BlockTrigger.BlockTriggerType> action;

        private void Start()
        {
            block = GetComponent<Block>();
            action = GetDoBlockAction(GetComponent<Player>(), block);
            block.BlockAction += action;
        }

        private void OnDestroy()
        {
            if (block != null)
                block.BlockAction -= action;
        }

        /// <summary>On block, the player swaps places with an enemy picked by this client's own random roll.</summary>
        public Action<BlockTrigger.BlockTriggerType> GetDoBlockAction(Player player, Block block)
        {
            return trigger =>
            {
                var enemies = new List<Player>();
                foreach (Player p in PlayerManager.instance.players)
                    if (p != null && p.teamID != player.teamID)
                        enemies.Add(p);
                if (enemies.Count == 0)
                    return;
                Player other = enemies[UnityEngine.Random.Range(0, enemies.Count)];
                Vector3 here = player.transform.position;
                player.GetComponent<PlayerCollision>().IgnoreWallForFrames(2);
                other.GetComponent<PlayerCollision>().IgnoreWallForFrames(2);
                player.transform.position = other.transform.position;
                other.transform.position = here;
            };
        }
    }
}
