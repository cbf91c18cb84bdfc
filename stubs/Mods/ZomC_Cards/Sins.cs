// Stand-in for the ZomC_Cards card mod's Double Vision, Wrath and Lust: a second shot from a copy of the gun, a burning aura, charming bullets.
using System.Runtime.CompilerServices;
using UnboundLib.Cards;
using UnityEngine;

namespace ZomC_Cards
{
    public class DoubleVisionCard : CustomCard
    {
        protected override string GetTitle() => "Double Vision";
        public override string GetModName() => "ZomC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet =>
            {
                var vision = new GameObject("DoubleVi");
                vision.transform.SetParent(bullet.transform, false);
                vision.AddComponent<MonoBehaviours.DoubleViEffect>();
            };
    }

    public class WrathCard : CustomCard
    {
        protected override string GetTitle() => "Wrath";
        public override string GetModName() => "ZomC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.FireMono>();
    }

    public class LustCard : CustomCard
    {
        protected override string GetTitle() => "Lust";
        public override string GetModName() => "ZomC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            gun.ShootPojectileAction += bullet => bullet.AddComponent<MonoBehaviours.LustMono>();
    }
}

namespace ZomC_Cards.MonoBehaviours
{
    /// <summary>The bullet is seen twice: a copy of the holder's gun fires it again, blurred to a random bigger size, and the holder's gun keeps the blur.</summary>
    public class DoubleViEffect : MonoBehaviour
    {
        private System.Random random = new System.Random();
        public Gun gun, newGun;
        public float blur;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            gun = transform.parent.GetComponent<ProjectileHit>().ownPlayer.GetComponent<Holding>().holdable.GetComponent<Gun>();
            blur = (float)random.NextDouble();
            gun.projectileSize += blur;
            newGun = gun.gameObject.AddComponent<Gun>();
            newGun.projectile = gun.projectile;
            newGun.projectileSize = gun.projectileSize;
            newGun.Attack(0f, true, 1f, 1f, false);
        }
    }

    /// <summary>Wrath: every frame, on every client, the other players near the holder burn.</summary>
    public class FireMono : MonoBehaviour
    {
        public float radius = 3f, damagePerSecond = 20f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Player self = GetComponent<Player>();
            foreach (Player p in PlayerManager.instance.players)
                if (p != self && !p.data.dead && Vector2.Distance(p.transform.position, transform.position) < radius)
                    p.data.healthHandler.CallTakeDamage(Vector2.up * damagePerSecond * TimeHandler.deltaTime, p.transform.position, gameObject, self, true);
        }
    }

    /// <summary>Lust: the bullet pulls the other players near it every frame; a player it hits is not hurt but charmed (silenced) half the time.</summary>
    public class LustMono : RayHitEffect
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            Player owner = GetComponent<ProjectileHit>().ownPlayer;
            foreach (Player p in PlayerManager.instance.players)
            {
                Vector2 pull = transform.position - p.transform.position;
                if (p != owner && pull.magnitude < 5f)
                    p.data.healthHandler.CallTakeForce(pull.normalized * 10f, ForceMode2D.Impulse, false, false, 0f);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override HasToReturn DoHitEffect(HitInfo hit)
        {
            SilenceHandler silence = hit.transform != null ? hit.transform.GetComponent<SilenceHandler>() : null;
            if (silence != null && Random.Range(0, 100) <= 50)
                silence.RPCA_AddSilence(2f);
            return HasToReturn.hasToReturnNow;
        }
    }
}
