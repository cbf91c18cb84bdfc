// Stand-in for the CPCComplex card mod: its Sentry Gun card, a turret that turns towards the nearest enemy.
using System.Runtime.CompilerServices;
using BepInEx;
using CPCComplex.MonoBehaviours;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

namespace CPCComplex
{
    [BepInPlugin("com.cpc.complex", "CPCComplex", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class CPCComplexPlugin : BaseUnityPlugin
    {
        private void Awake() => CustomCard.BuildCard<SentryGunCard>();
    }

    public class SentryGunCard : CustomCard
    {
        protected override string GetTitle() => "Sentry Gun";
        public override string GetModName() => "CPC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            var sentry = new GameObject("SentryGun", typeof(PhotonView));
            sentry.transform.position = player.transform.position + Vector3.up * 2f;
            sentry.AddComponent<SentryGunMono>().owner = player;
        }
    }
}

namespace CPCComplex.MonoBehaviours
{
    public class SentryGunMono : MonoBehaviour
    {
        public Player owner;
        public GameObject test;
        private PhotonView view;

        private void Awake() => view = GetComponent<PhotonView>();

        /// <summary>Builds the barrel; a SyncDir that arrives before that finds none.</summary>
        private void Start()
        {
            test = new GameObject("Barrel");
            test.transform.SetParent(transform, false);
        }

        /// <summary>Turns towards the nearest enemy and sends the direction to every client, every frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            float angle = 0f, best = float.MaxValue;
            foreach (Player p in PlayerManager.instance.players)
            {
                Vector3 d = p.transform.position - transform.position;
                if (p != owner && d.magnitude < best)
                {
                    best = d.magnitude;
                    angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                }
            }
            view.RPC("SyncDir", RpcTarget.All, angle, transform.position);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncDir(float angle, Vector3 pos)
        {
            transform.position = pos;
            test.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        }
    }
}
