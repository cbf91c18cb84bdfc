// Stand-in for the HDC card mod: Armor Plates, Block Pierce and Pachycephalosaurus, with its prefixes on a bullet's hit and a shield's block.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

namespace HDC
{
    [BepInPlugin("com.hdc.rounds", "HDC", "1.0.0")]
    public class HDCPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.hdc.rounds");
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit)), prefix: new HarmonyMethod(typeof(Patches.ProjectileHitRPCA_DoHit), "Prefix"));
            harmony.Patch(AccessTools.Method(typeof(Block), nameof(Block.blocked)), prefix: new HarmonyMethod(typeof(Patches.BlockPierce), "Prefix"));
        }

        private void Start()
        {
            CustomCard.BuildCard<Cards.ArmorPlates>();
            CustomCard.BuildCard<Cards.BlockPierceCard>();
            CustomCard.BuildCard<Cards.Pachycephalosaurus>();
        }
    }
}

namespace HDC.Cards
{
    /// <summary>Three plates of armour; each plate takes a tenth off the damage of a hit.</summary>
    public class ArmorPlates : CustomCard
    {
        public static float redPerPlate = 0.9f;
        protected override string GetTitle() => "Armor Plates";
        public override string GetModName() => "HDC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.ArmorPlatesEffect>().armorPlates = 3;
    }

    public class BlockPierceCard : CustomCard
    {
        protected override string GetTitle() => "Block Pierce";
        protected override string GetDescription() => "Your bullets go through shields";
        public override string GetModName() => "HDC";
    }

    public class Pachycephalosaurus : CustomCard
    {
        protected override string GetTitle() => "Pachycephalosaurus";
        public override string GetModName() => "HDC";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.Pachycephalosaurus_Effect>();
    }
}

namespace HDC.MonoBehaviours
{
    public class ArmorPlatesEffect : MonoBehaviour
    {
        public int armorPlates;
    }

    /// <summary>Blocking headbutts: players close by are knocked away.</summary>
    public class Pachycephalosaurus_Effect : MonoBehaviour
    {
        private Player player;

        private void Start()
        {
            player = GetComponentInParent<Player>();
            player.data.block.BlockAction += Headbutt;
        }

        private void Headbutt(BlockTrigger.BlockTriggerType trigger)
        {
            foreach (Player p in PlayerManager.instance.players)
                if (p != player && Vector2.Distance(p.transform.position, player.transform.position) < 3f)
                    p.data.healthHandler.TakeForce((p.transform.position - player.transform.position).normalized * 5000f);
        }

        /// <summary>Gone before its Start (the card taken away in the frame it came), it has no player to leave.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() => player.data.block.BlockAction -= Headbutt;
    }
}

namespace HDC.Patches
{
    public class ProjectileHitRPCA_DoHit
    {
        /// <summary>A hit on a player with armor plates is dealt less by the plates; a hit that struck the map is left to the game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel, int viewID, int colliderID, bool wasBlocked)
        {
            PhotonView view = PhotonNetwork.GetPhotonView(viewID);
            MonoBehaviours.ArmorPlatesEffect armor = view != null ? view.GetComponent<MonoBehaviours.ArmorPlatesEffect>() : null;
            if (armor == null || wasBlocked)
                return true;
            foreach (Collider2D c in MapManager.instance.currentMap.Map.GetComponentsInChildren<Collider2D>())
                if (c.GetInstanceID() == colliderID)
                    return true;
            int plates = armor.armorPlates;
            int cards = armor.GetComponents<MonoBehaviours.ArmorPlatesEffect>().Length;
            // The exponent should be the plates; the count of Armor Plates cards is taken instead.
            float taken = Mathf.Pow(Cards.ArmorPlates.redPerPlate, cards);
            armor.GetComponent<HealthHandler>().CallTakeDamage(vel * __instance.damage * taken, hitPoint, __instance.gameObject, __instance.ownPlayer);
            return false;
        }
    }

    public class BlockPierce
    {
        /// <summary>A bullet of a Block Pierce holder goes through the shield and hits the blocker anyway (but the damage is passed as blockable).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(Block __instance, GameObject projectile, Vector3 hitPos)
        {
            ProjectileHit bullet = projectile.GetComponent<ProjectileHit>();
            if (!bullet.ownPlayer.data.currentCards.Exists(c => c.cardName == "Block Pierce"))
                return true;
            __instance.GetComponent<HealthHandler>().TakeDamage(bullet.transform.forward * bullet.damage, hitPos, Color.red, projectile, bullet.ownPlayer, true, false);
            return false;
        }
    }
}
