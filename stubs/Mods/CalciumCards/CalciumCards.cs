// Stand-in for the CalciumCards card mod: its "Calcium" card (more health for each copy) and a game-start hook that returns no routine.
using System.Collections.Generic;
using BepInEx;
using UnboundLib.Cards;
using UnboundLib.GameModes;

namespace CalciumCards
{
    [BepInPlugin("calciumcards.rounds", "CalciumCards", "1.0.0")]
    public class CalciumCards : BaseUnityPlugin
    {
        /// <summary>Copies of Calcium each player took this game.</summary>
        internal static readonly Dictionary<int, int> copies = new Dictionary<int, int>();

        private void Start()
        {
            CustomCard.BuildCard<Calcium>();
            GameModeManager.AddHook(GameModeHooks.HookGameStart, gm =>
            {
                copies.Clear();
                return null;
            });
        }
    }

    public class Calcium : CustomCard
    {
        protected override string GetTitle() => "Calcium";
        protected override string GetDescription() => "+20 HP for each copy you have";
        public override string GetModName() => "Calcium";

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            CalciumCards.copies[player.playerID] = CalciumCards.copies.GetValueOrDefault(player.playerID) + 1;
            data.maxHealth += 20f * CalciumCards.copies[player.playerID];
            data.health = data.maxHealth;
        }
    }
}
