// Stand-in for the CR card mod: fire and ice cards whose effects follow their player and stop being usable once it is gone.
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace CR
{
    [BepInPlugin("com.cr.rounds.cards", "CR", "1.0.0")]
    public class CR : BaseUnityPlugin
    {
        private void Start()
        {
            CustomCard.BuildCard<Cards.Fireball>();
            CustomCard.BuildCard<Cards.IceTrail>();
        }
    }
}

namespace CR.Cards
{
    /// <summary>Fireball: a burning fireball (and a holy fire) circles the player.</summary>
    public class Fireball : CustomCard
    {
        protected override string GetTitle() => "Fireball";
        public override string GetModName() => "CR";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            new GameObject("Fireball").AddComponent<MonoBehaviors.FireballMono>().player = player;
            new GameObject("HolyFire").AddComponent<MonoBehaviors.HolyFireMono>().player = player;
        }
    }

    /// <summary>Ice Trail: the player leaves a trail of ice.</summary>
    public class IceTrail : CustomCard
    {
        protected override string GetTitle() => "Ice Trail";
        public override string GetModName() => "CR";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviors.IceTrailMono>().trail = new GameObject("IceTrail");
    }
}

namespace CR.MonoBehaviors
{
    /// <summary>Circles its player once the start-up delay is over; it reads the player every frame, gone or not.</summary>
    public class FireballMono : MonoBehaviour
    {
        public Player player;
        public float startTime, updateDelay = 0.5f;

        private void Awake() => startTime = Time.time;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Time.time < startTime + updateDelay)
                return;
            transform.position = player.transform.position + Quaternion.Euler(0f, 0f, Time.time * 180f) * Vector3.right * 3f;
        }
    }

    /// <summary>Heals its player a little every frame once the start-up delay is over.</summary>
    public class HolyFireMono : MonoBehaviour
    {
        public Player player;
        public float startTime, updateDelay = 0.5f;

        private void Awake() => startTime = Time.time;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (Time.time < startTime + updateDelay)
                return;
            transform.position = player.transform.position;
            player.data.healthHandler.Heal(Time.deltaTime);
        }
    }

    /// <summary>Moves its trail to the player every frame.</summary>
    public class IceTrailMono : MonoBehaviour
    {
        public GameObject trail;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => trail.transform.position = transform.position;
    }
}
