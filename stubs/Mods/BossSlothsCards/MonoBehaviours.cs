// Stand-in for the BossSloth card mod's Get Camera and Explosion Map cards and their effects.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossSlothsCards
{
    public class Effect<T> : CustomCard where T : MonoBehaviour
    {
        protected override string GetTitle() => typeof(T).Name.Replace("_Mono", "");
        public override string GetModName() => "BSC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<T>();
    }
}

namespace BossSlothsCards.MonoBehaviours
{
    /// <summary>Blocking flashes a camera: the gun deals 45 % more damage for two seconds, then its damage before the flash again.</summary>
    public class GetCamera_Mono : MonoBehaviour
    {
        public float originDamage;
        public Gun _gun;
        public bool hasEnable;
        private float timer;

        private void Start()
        {
            Player player = GetComponentInParent<Player>();
            _gun = player.data.weaponHandler.gun;
            player.data.block.BlockAction += trigger =>
            {
                if (player.data.view.IsMine && !hasEnable)
                    player.data.view.RPC(nameof(RPCA_doCircleAnimation), RpcTarget.All, player.playerID, _gun.damage);
            };
        }

        /// <summary>The flash on every client: the boost goes on, and the damage to go back to is taken, after the boost.</summary>
        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPCA_doCircleAnimation(int playerID, float _origDamage)
        {
            _gun.damage += _origDamage * 0.45f;
            originDamage = _gun.damage;
            timer = 2f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (timer <= 0f)
                return;
            if (!hasEnable)
            {
                hasEnable = true;
                return;
            }
            timer -= TimeHandler.deltaTime;
            if (timer > 0f)
                return;
            _gun.damage = originDamage;
            hasEnable = false;
        }
    }

    /// <summary>Blocking blows up a random block of the map, on every client.</summary>
    public class ExplosionMap : MonoBehaviour
    {
        private void Start()
        {
            Player player = GetComponentInParent<Player>();
            player.data.block.BlockAction += trigger =>
            {
                if (player.data.view.IsMine && Blocks().Count > 0)
                    player.data.view.RPC(nameof(RPCA_ExplodeBlock), RpcTarget.All, Random.Range(0, Blocks().Count));
            };
        }

        /// <summary>The map's blocks: the visible sprites under the map scene's root but colour, line and grid overlays, in order.</summary>
        private static List<GameObject> Blocks() => SceneManager.GetSceneAt(1).GetRootGameObjects()[0].GetComponentsInChildren<SpriteRenderer>(false)
            .Select(s => s.gameObject).Where(g => !g.name.Contains("Color") && !g.name.Contains("Lines") && !g.name.Contains("Grid")).ToList();

        /// <summary>The block at the sender's index, in this client's list (which may be shorter).</summary>
        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPCA_ExplodeBlock(int index) => Blocks()[index].SetActive(false);
    }
}
