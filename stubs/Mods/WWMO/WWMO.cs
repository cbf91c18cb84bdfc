// Stand-in for the WWMO card mod: Water Well (a block leaves a pool of water; a player in it swims up while jump is held).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;

namespace WWMO
{
    [BepInPlugin("com.wwmo.rounds", "WWMO", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class WWMOPlugin : BaseUnityPlugin
    {
        private void Start() => CustomCard.BuildCard<WaterWellCard>();
    }

    public class WaterWellCard : CustomCard
    {
        protected override string GetTitle() => "Water Well";
        public override string GetModName() => "WWMO";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            block.BlockAction += t =>
            {
                var water = new GameObject("Water", typeof(SpriteRenderer), typeof(MonoBehaviours.WaterMono), typeof(RemoveAfterSeconds));
                water.transform.position = player.transform.position;
                water.transform.localScale = new Vector3(6f, 3f, 1f);
            };
    }
}

namespace WWMO.MonoBehaviours
{
    public class WaterMono : MonoBehaviour
    {
        public RaycastHit2D[] hits;

        /// <summary>Linecasts across the pool, one every tenth of its height; each collider hit is in the water.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (GetComponent<Renderer>() == null)
                return;
            Vector2 size = transform.lossyScale;
            Vector2 corner = (Vector2)transform.position - size / 2f;
            var found = new List<RaycastHit2D>();
            for (int i = 0; i <= 10; i++)
                found.AddRange(Physics2D.RaycastAll(corner + Vector2.up * size.y * i / 10f, Vector2.right, size.x));
            hits = found.ToArray();
            foreach (RaycastHit2D hit in hits)
                HandleCollision(hit.collider);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCollision(Collider2D collision)
        {
            Player player = collision.GetComponentInParent<Player>();
            if (player == null)
                return;
            PlayerInWater_Mono inWater = player.GetComponent<PlayerInWater_Mono>() ?? player.gameObject.AddComponent<PlayerInWater_Mono>();
            inWater.player = player;
            inWater.hadWater[0] = inWater.hadWater[1] = true;
        }
    }

    /// <summary>Lasts two ticks after the player last touched water; jump held swims up.</summary>
    public class PlayerInWater_Mono : MonoBehaviour
    {
        public Player player;
        public bool[] hadWater = { true, true };

        private void FixedUpdate() => OnFixedUpdate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFixedUpdate()
        {
            if (!hadWater[0] && !hadWater[1])
                Destroy(this);
            else if (hadWater[0])
                hadWater[0] = false;
            else
                hadWater[1] = false;
            if (player.data.playerActions.Jump.IsPressed)
                player.data.jump.Jump(false, 1f);
        }
    }
}
