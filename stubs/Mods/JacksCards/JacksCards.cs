// Stand-in for the JacksCards card mod: Magnetic Rounds (every attack pushes the physics bodies around it).
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace JacksCards
{
    [BepInPlugin("com.jacks.rounds.cards", "JacksCards", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class JacksCardsPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<Cards.MagneticRoundsCard>();
    }
}

namespace JacksCards.Cards
{
    public class MagneticRoundsCard : CustomCard
    {
        protected override string GetTitle() => "Magnetic Rounds";
        public override string GetModName() => "Jacks";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MagneticRoundsEffect>();
    }

    public class MagneticRoundsEffect : MonoBehaviour
    {
        public float magnetizeFactor = 1f;
        public float radius = 5f;
        public Player player { get; private set; }

        private void Awake() => player = GetComponentInParent<Player>();

        /// <summary>Every attack in the scene pushes each body within the radius, harder the nearer it is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            foreach (SpawnedAttack attack in FindObjectsOfType<SpawnedAttack>())
            {
                Vector2 point = attack.transform.position;
                foreach (Collider2D col in Physics2D.OverlapCircleAll(point, radius))
                {
                    Rigidbody2D body = col.gameObject.GetComponent<Rigidbody2D>();
                    if (body == null)
                        continue;
                    float dist = Vector2.Distance(point, body.position);
                    body.velocity -= (point - body.position).normalized * magnetizeFactor * ((radius - dist) / radius);
                }
            }
        }
    }
}
