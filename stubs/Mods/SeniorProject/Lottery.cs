// Stand-in for the SeniorProject card mod's Lottery (a ticket drawn on the clock that kills) and Green (the holder turns green on every client).
using System;
using System.Runtime.CompilerServices;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;

namespace SeniorProject
{
    public class Lottery : CustomCard
    {
        protected override string GetTitle() => "Lottery";
        public override string GetModName() => "SeniorProject";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.LotteryPointAndCard>();
    }

    public class Green : CustomCard
    {
        protected override string GetTitle() => "Green";
        public override string GetModName() => "SeniorProject";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            player.gameObject.AddComponent<MonoBehaviours.GreenPlayer>();
    }
}

namespace SeniorProject.MonoBehaviours
{
    /// <summary>
    /// The holder's ticket is drawn on the clock: a winning ticket ("R", due at endElse) kills the others, one time in ten everyone;
    /// a losing one (due at endKs) kills the holder.
    /// </summary>
    public class LotteryPointAndCard : MonoBehaviour
    {
        public Player player;
        public int start, enableR;
        public DateTime endKs, endElse;
        public double secondsLeft;

        private void Start()
        {
            player = GetComponent<Player>();
            start = 1;
            enableR = UnityEngine.Random.Range(0, 2);
            endElse = DateTime.Now.AddSeconds(5);
            endKs = DateTime.Now.AddSeconds(10);
        }

        /// <summary>Every frame each client sends the countdown to all, and draws once a ticket is due.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            NetworkingManager.RPC(typeof(LotteryPointAndCard), nameof(RPCA_Countdown), player.playerID, (endKs - DateTime.Now).TotalSeconds);
            if (start != 1)
                return;
            if (enableR == 1 && DateTime.Now > endElse)
            {
                start = 0;
                if (UnityEngine.Random.Range(0, 10) == 0)
                    killAll();
                else
                    killAbs();
            }
            else if (DateTime.Now > endKs)
            {
                start = 0;
                killSelf();
            }
        }

        private static void RPCA_Countdown(int playerID, double seconds)
        {
            LotteryPointAndCard lottery = PlayerManager.instance.GetPlayerWithID(playerID)?.GetComponent<LotteryPointAndCard>();
            if (lottery != null)
                lottery.secondsLeft = seconds;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void killSelf() => Kill(player);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void killAbs()
        {
            foreach (Player p in PlayerManager.instance.players.ToArray())
                if (p != player)
                    Kill(p);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void killAll()
        {
            foreach (Player p in PlayerManager.instance.players.ToArray())
                Kill(p);
        }

        private void Kill(Player p) => p.data.healthHandler.CallTakeDamage(Vector2.up * p.data.maxHealth * 10f, p.transform.position, gameObject, player, true);
    }

    /// <summary>Every frame the holder's client tells every client to paint the holder (by its owner) green.</summary>
    public class GreenPlayer : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (GetComponent<Player>().data.view.IsMine)
                NetworkingManager.RPC(typeof(GreenPlayer), nameof(RPCA_Green), GetComponent<Player>().data.view.OwnerActorNr);
        }

        private static void RPCA_Green(int actorNr)
        {
            Player p = PlayerManager.instance.players.Find(x => x.data.view.OwnerActorNr == actorNr);
            if (p != null)
                p.gameObject.AddComponent<GreenEffect>();
        }
    }

    /// <summary>The green look of a player.</summary>
    public class GreenEffect : MonoBehaviour
    {
        public Color color = Color.green;
    }
}
