// Stand-in for the Redo card mod: its Mutually Assured Destruction card, whose owner explodes on death.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using Redo.MonoBehaviours;
using UnboundLib.Cards;
using UnityEngine;

namespace Redo
{
    [BepInPlugin("com.redo.rounds", "Redo", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class RedoPlugin : BaseUnityPlugin
    {
        private void Awake() => CustomCard.BuildCard<MutuallyAssuredDestructionCard>();
    }

    public class MutuallyAssuredDestructionCard : CustomCard
    {
        protected override string GetTitle() => "Mutually Assured Destruction";
        public override string GetModName() => "Redo";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MutuallyAssuredDestructionEffect>();
    }
}

namespace Redo.MonoBehaviours
{
    public class MutuallyAssuredDestructionEffect : MonoBehaviour
    {
        public float radius = 8f, damage = 50f, fuse = 0.2f;
        private CharacterData data;
        private PhotonView view;
        private bool exploded;

        private void Awake()
        {
            data = GetComponent<CharacterData>();
            view = GetComponent<PhotonView>();
        }

        /// <summary>The owner asks every client to explode it once it is dead; until the explosion has gone off it asks again each frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!data.dead)
                exploded = false;
            else if (view.IsMine && !exploded)
                view.RPC("RPC_Explode", RpcTarget.All, data.player.playerID);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_Explode(int playerID) => StartCoroutine(Explode());

        /// <summary>After the fuse, damages every other player in range.</summary>
        private IEnumerator Explode()
        {
            yield return new WaitForSeconds(fuse);
            exploded = true;
            foreach (Player p in PlayerManager.instance.players)
                if (p != data.player && Vector3.Distance(p.transform.position, transform.position) < radius)
                    p.data.healthHandler.CallTakeDamage(Vector2.up * damage, transform.position, gameObject, data.player);
        }
    }
}
