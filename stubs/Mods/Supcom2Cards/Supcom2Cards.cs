// Stand-in for the Supcom2Cards card mod: Megalith, an aura that burns the other players near its holder on every physics step.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace Supcom2Cards
{
    [BepInPlugin("com.supcom2cards.rounds", "Supcom2Cards", "1.0.0")]
    public class Supcom2 : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Megalith>();
    }

    public class Megalith : CustomCard
    {
        protected override string GetTitle() => "Megalith";
        public override string GetModName() => "Supcom2";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.MegalithEffect>();
    }
}

namespace Supcom2Cards.MonoBehaviours
{
    /// <summary>Each physics step, every other living player in range takes its share of the damage through the networked call.</summary>
    public class MegalithEffect : MonoBehaviour
    {
        public float range = 6f, damagePerSecond = 15f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            Player self = GetComponent<Player>();
            foreach (Player p in PlayerManager.instance.players)
                if (p != self && !p.data.dead && Vector2.Distance(p.transform.position, transform.position) < range)
                    p.data.healthHandler.CallTakeDamage(Vector2.up * damagePerSecond * Time.fixedDeltaTime, p.transform.position, gameObject, self, true);
        }
    }
}
