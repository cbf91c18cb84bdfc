// Stand-in for the WillsWackyManagers mod: its curse manager and the Wild Shots curse (some shots fly backwards).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnboundLib.Cards;
using UnityEngine;
using WillsWackyManagers.MonoBehaviours;
using WillsWackyManagers.Utils;

namespace WillsWackyManagers
{
    [BepInPlugin("com.willuwontu.rounds.managers", "Will's Wacky Managers", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class WackyManagersPlugin : BaseUnityPlugin
    {
        internal static GameObject backwards;

        private void Awake()
        {
            gameObject.AddComponent<CurseManager>();
            backwards = new GameObject("A_WildShot", typeof(BackwardsShot));
            DontDestroyOnLoad(backwards);
            CustomCard.BuildCard<WildShotsCard>(card => CurseManager.instance.RegisterCurse(card));
        }
    }

    public class WildShotsCard : CustomCard
    {
        protected override string GetTitle() => "Wild Shots";
        public override string GetModName() => "Curse";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<WildShots_Mono>().bulletMono = WackyManagersPlugin.backwards;
    }
}

namespace WillsWackyManagers.Utils
{
    public class CurseManager : MonoBehaviour
    {
        public static CurseManager instance;
        private List<CardInfo> curses = new List<CardInfo>();
        private Dictionary<Player, bool> canDrawCurses = new Dictionary<Player, bool>();
        public bool CursePick { get; set; }

        private void Awake() => instance = this;

        public void RegisterCurse(CardInfo card) => curses.Add(card);

        public void PlayerCanDrawCurses(Player player, bool canDraw = true) => canDrawCurses[player] = canDraw;

        /// <summary>Whether the player may be offered the card: a curse only while the player can draw curses. Logs every check.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanDrawCursesCondition(Player player, CardInfo card)
        {
            Debug.Log("[WWM][Curse Manager] Checking if player " + (player ? player.playerID : -1) + " can draw " + (card ? card.cardName : "no card"));
            if (!card || !curses.Contains(card) || !player || CursePick)
                return true;
            return canDrawCurses.TryGetValue(player, out bool can) && can;
        }
    }
}

namespace WillsWackyManagers.MonoBehaviours
{
    /// <summary>Each shot of its owner has backwardsChance % to fly backwards, rolled on each client by itself.</summary>
    public class WildShots_Mono : MonoBehaviour
    {
        public GameObject bulletMono;
        public int backwardsChance = 25;
        private Gun gun;

        private void Start()
        {
            gun = GetComponentInParent<Player>().data.weaponHandler.gun;
            gun.ShootPojectileAction += OnShootProjectileAction;
        }

        private void OnDestroy()
        {
            if (gun != null)
                gun.ShootPojectileAction -= OnShootProjectileAction;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnShootProjectileAction(GameObject obj)
        {
            if (Random.Range(0, 100) < backwardsChance)
                Instantiate(bulletMono, obj.transform.position, obj.transform.rotation, obj.transform);
        }
    }

    /// <summary>Turns the bullet it sits on around.</summary>
    public class BackwardsShot : MonoBehaviour
    {
        private void Start()
        {
            MoveTransform move = GetComponentInParent<MoveTransform>();
            if (move != null)
                move.velocity = -move.velocity;
        }
    }
}
