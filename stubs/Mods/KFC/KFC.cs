// Stand-in for the KFC card mod: Koala's Wrath, a drain on its holder's health while not blocking.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace KFC
{
    [BepInPlugin("com.kfc.rounds", "KFC", "1.0.0")]
    public class KFCPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<KoalasWrath>();
    }

    public class KoalasWrath : CustomCard
    {
        protected override string GetTitle() => "Koala's Wrath";
        public override string GetModName() => "KFC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviors.KoalasDeath>().player = player;
    }
}

namespace KFC.MonoBehaviors
{
    /// <summary>While its player plays and does not block, 15 % of the max health per second is dealt to it, each frame, from every client.</summary>
    public class KoalasDeath : MonoBehaviour
    {
        public Player player;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            CharacterData data = player.data;
            if (data.dead || !data.isPlaying || data.block.IsBlocking())
                return;
            data.healthHandler.CallTakeDamage(Vector2.up * data.maxHealth * 0.15f * TimeHandler.deltaTime, player.transform.position, null, null, true);
        }
    }
}
