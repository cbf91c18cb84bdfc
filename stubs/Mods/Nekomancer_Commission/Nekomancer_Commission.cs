// Stand-in for the Nekomancer_Commission card mod: Maths Block (a block shows a line and heals) and Tomboy (bullets knock the hit player back).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Nekomancer_Commission
{
    /// <summary>
    /// Awake sets the static instance and the bundle, which MathsBlock's block handler later reads
    /// to clone the inactive line object under the player, show it and destroy it after one second.
    /// Awake also hooks the hit prefix before Start builds the two cards, and that prefix always
    /// returns true, so the game's own hit still runs after any knockback.
    /// </summary>
    [BepInPlugin("com.nekomancer.commission", "Nekomancer_Commission", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class Main : BaseUnityPlugin
    {
        public static Main instance;
        public Bundle Assets { get; private set; }

        private void Awake()
        {
            instance = this;
            Assets = new Bundle();
            new Harmony("com.nekomancer.commission").Patch(AccessTools.Method(typeof(ProjectileHit), "Hit"),
                prefix: new HarmonyMethod(typeof(Cards.Tomboy.ProjectileHitPatchHit), nameof(Cards.Tomboy.ProjectileHitPatchHit.Prefix)));
        }

        private void Start()
        {
            CustomCard.BuildCard<Cards.MathsBlockCard>();
            CustomCard.BuildCard<Cards.Tomboy>();
        }
    }

    /// <summary>The mod's asset bundle: its prefabs by name.</summary>
    public class Bundle
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public Bundle()
        {
            var line = new GameObject("Line_Render");
            line.SetActive(false);
            assets[line.name] = line;
        }

        public Object LoadAsset(string name, Type type) => assets.TryGetValue(name, out Object asset) && type.IsInstanceOfType(asset) ? asset : null;
    }
}

namespace Nekomancer_Commission.Cards
{
    public class MathsBlockCard : CustomCard
    {
        protected override string GetTitle() => "Maths Block";
        public override string GetModName() => "Nekomancer";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MathsBlock>();
    }

    public class MathsBlock : MonoBehaviour
    {
        public Player player;

        private void Start()
        {
            player = GetComponent<Player>();
            player.data.block.BlockAction += OnBlock;
        }

        /// <summary>Draws the line for a second and heals a tenth of the player's health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            GameObject line = Instantiate((GameObject)Main.instance.Assets.LoadAsset("Line_Render", typeof(GameObject)), player.transform);
            line.SetActive(true);
            Destroy(line, 1f);
            player.data.healthHandler.Heal(player.data.maxHealth / 10f);
        }
    }

    public class Tomboy : CustomCard
    {
        protected override string GetTitle() => "Tomboy";
        public override string GetModName() => "Nekomancer";

        public class ProjectileHitPatchHit
        {
            /// <summary>A Tomboy's bullet knocks the player it hits back.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool Prefix(ProjectileHit __instance, HitInfo hit)
            {
                HealthHandler target = hit.transform != null ? hit.transform.GetComponent<HealthHandler>() : null;
                if (target != null && __instance.ownPlayer != null && __instance.ownPlayer.data.currentCards.Any(c => c.cardName == "Tomboy"))
                    target.CallTakeForce((Vector2)__instance.transform.forward * 2000f, ForceMode2D.Impulse, false, false, 0f);
                return true;
            }
        }
    }
}
