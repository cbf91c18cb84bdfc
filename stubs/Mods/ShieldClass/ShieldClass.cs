// Stand-in for the Shield Hero class mod: Frost Shield (a block calls a blizzard that chills nearby enemies and a fireball that explodes at once).
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace ShieldClassNamespace
{
    /// <summary>
    /// Each block spawns one object that carries both effects. The fireball explodes on Start and
    /// then removes only its own component, while the storm's timer starts at zero, so it chills on
    /// its first Update and every half second after that. Both effects skip their owner and any
    /// collider without a HealthHandler, so a player with several colliders in reach is hit once
    /// per collider.
    /// </summary>
    [BepInPlugin("com.shieldclass.rounds", "ShieldHero", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class ShieldClassPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<FrostShieldCard>();
    }

    public class FrostShieldCard : CustomCard
    {
        protected override string GetTitle() => "Frost Shield";
        public override string GetModName() => "ShieldHero";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            block.BlockAction += t =>
            {
                var attack = new GameObject("BlizzardStorm", typeof(SpawnedAttack), typeof(RemoveAfterSeconds));
                attack.transform.position = player.transform.position;
                attack.GetComponent<SpawnedAttack>().spawner = player;
                attack.AddComponent<MonoBehaviours.BlizzardStorm_Mono>().owner = player;
                attack.AddComponent<MonoBehaviours.FireballExplosion_Mono>().owner = player;
            };
    }
}

namespace ShieldClassNamespace.MonoBehaviours
{
    public class BlizzardStorm_Mono : MonoBehaviour
    {
        public Player owner;
        public float radius = 6f;
        private float next;

        private void Update()
        {
            if ((next -= Time.deltaTime) > 0f)
                return;
            next = 0.5f;
            Chill();
        }

        /// <summary>Every enemy in the storm takes a little damage and is pushed down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Chill()
        {
            foreach (Collider2D col in Physics2D.OverlapCircleAll(transform.position, radius))
            {
                HealthHandler target = col.GetComponentInParent<HealthHandler>();
                if (target == null || target.player == owner)
                    continue;
                target.CallTakeDamage(Vector2.up * 5f, transform.position, gameObject, owner, true);
                target.CallTakeForce(Vector2.down * 500f, ForceMode2D.Impulse, false, false, 0f);
            }
        }
    }

    public class FireballExplosion_Mono : MonoBehaviour
    {
        public Player owner;
        public float radius = 4f;

        private void Start() => Explode();

        /// <summary>Every enemy in reach takes the blast and is thrown away from it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Explode()
        {
            foreach (Collider2D col in Physics2D.OverlapCircleAll(transform.position, radius))
            {
                HealthHandler target = col.GetComponentInParent<HealthHandler>();
                if (target == null || target.player == owner)
                    continue;
                target.CallTakeDamage(Vector2.up * 25f, transform.position, gameObject, owner, true);
                target.CallTakeForce(((Vector2)(target.transform.position - transform.position)).normalized * 2000f, ForceMode2D.Impulse, false, false, 0f);
            }
            Destroy(this);
        }
    }
}
