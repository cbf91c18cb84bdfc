// Stand-in for the OPCardsMod card mod: Speed (a block doubles movement speed for 3 s), ticked every frame, and Adrenaline and Untouched (the game's temporary stats: after dealing damage, at full health).
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace OPCardsMod
{
    [BepInPlugin("com.opcards.rounds", "OPCardsMod", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class OPCardsPlugin : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<SpeedCard>();
            CustomCard.BuildCard<AdrenalineCard>();
            CustomCard.BuildCard<UntouchedCard>();
        }
    }

    public class SpeedCard : CustomCard
    {
        protected override string GetTitle() => "Speed";
        public override string GetModName() => "OPCards";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.SpeedEffect>();
    }

    /// <summary>Its stats hold for a while after the holder deals damage: the game's stats object, put under the player as the game's cards put theirs.</summary>
    public class AdrenalineCard : CustomCard
    {
        protected override string GetTitle() => "Adrenaline";
        public override string GetModName() => "OPCards";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            new GameObject("A_Adrenaline", typeof(StatsAfterDealingDamage)).transform.SetParent(player.transform, false);
    }

    /// <summary>Its stats hold while the holder's health is full, on the game's stats object under the player.</summary>
    public class UntouchedCard : CustomCard
    {
        protected override string GetTitle() => "Untouched";
        public override string GetModName() => "OPCards";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            new GameObject("A_Untouched", typeof(StatsWhenFullHP)).transform.SetParent(player.transform, false);
    }
}

namespace OPCardsMod.MonoBehaviours
{
    public class SpeedEffect : MonoBehaviour
    {
        public float duration;
        public bool modifiersActive { get; private set; }

        private void Start() => GetComponent<Block>().BlockAction += t => duration = 3f;

        private void Update() => OnUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            duration -= Time.deltaTime;
            CharacterStatModifiers stats = GetComponent<CharacterStatModifiers>();
            if (duration > 0f && !modifiersActive)
            {
                stats.movementSpeed *= 2f;
                modifiersActive = true;
            }
            else if (duration <= 0f && modifiersActive)
            {
                stats.movementSpeed /= 2f;
                modifiersActive = false;
            }
        }
    }
}
