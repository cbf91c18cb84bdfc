// Stand-in for the infinityStones card mod: the Infinity Stone card, its gauntlet on the holder and the death timer its snap puts on enemies.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace infinityStones
{
    [BepInPlugin("com.infinitystones.rounds", "infinityStones", "1.0.0")]
    public class InfinityStonesPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Cards.InfinityStone>();
    }

    /// <summary>Counts down, then kills its player.</summary>
    public class InfinityDeathTimer : MonoBehaviour
    {
        public Player player;
        public float timeLeft = 5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            timeLeft -= TimeHandler.deltaTime;
            if (timeLeft > 0f)
                return;
            player.data.healthHandler.CallTakeDamage(Vector2.up * player.data.maxHealth * 10f, player.transform.position, null, null, true);
            Destroy(this);
        }
    }
}

namespace infinityStones.Cards
{
    /// <summary>The holder's first block snaps: every enemy dies five seconds later.</summary>
    public class InfinityStone : CustomCard
    {
        protected override string GetTitle() => "Infinity Stone";
        public override string GetModName() => "Infinity";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<GauntletVisualEffect>();

        public class GauntletVisualEffect : MonoBehaviour
        {
            private bool snapped;

            /// <summary>Arms the snap, then shows the gauntlet art on the hand (which a player without it lacks).</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void Start()
            {
                Player holder = GetComponentInParent<Player>();
                holder.data.block.BlockAction += trigger =>
                {
                    if (snapped)
                        return;
                    snapped = true;
                    foreach (Player p in PlayerManager.instance.players)
                        if (p.teamID != holder.teamID)
                            p.gameObject.AddComponent<InfinityDeathTimer>().player = p;
                };
                transform.Find("Gauntlet").gameObject.SetActive(true);
            }
        }
    }
}
