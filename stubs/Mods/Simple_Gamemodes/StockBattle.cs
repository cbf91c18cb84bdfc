// Stand-in for the Simple Gamemodes mod's Stock Battle: a few lives per player in each battle, optionally timed.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Photon.Pun;
using RWF.GameModes;
using TMPro;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace Simple_Gamemodes
{
    public static class Main
    {
        /// <summary>Lives per player in a battle; seconds a battle lasts (0: untimed).</summary>
        public static ConfigEntry<int> StockBattle_Lives, StockBattle_Timed;
    }
}

namespace Simple_Gamemodes.Gamemodes
{
    public class StockBattleHandler : IGameModeHandler
    {
        public string Name => "Stock Battle";
        public bool AllowTeams => true;
        public void StartGame() => new GameObject("GM_Stock_Battle").AddComponent<GM_Stock_Battle>().StartBattle();
    }

    /// <summary>
    /// A dead player respawns while it has lives left. The last team with lives left wins the round; when a timed battle runs out, the
    /// team with the most players alive wins, and a tie plays on until a death decides it.
    /// </summary>
    public class GM_Stock_Battle : RWFGameMode
    {
        public static GM_Stock_Battle instance;
        public float TimeLeftInRound;
        public bool inRound;
        public Dictionary<int, int> deathsThisBattle = new Dictionary<int, int>();
        private GameObject timer;

        public GameObject Timer => timer != null ? timer : timer = new GameObject("Timer", typeof(RectTransform), typeof(TextMeshProUGUI));

        private void Awake()
        {
            instance = this;
            PlayerManager.instance.PlayerDiedAction += PlayerDied;
        }

        private void OnDestroy() => PlayerManager.instance.PlayerDiedAction -= PlayerDied;

        private void PlayerDied(Player dead, Player killer)
        {
            if (!inRound)
                return;
            RPC_DoRespawn(dead.playerID);
            UpdateScores();
            CheckForWinner();
        }

        public override void StartBattle()
        {
            deathsThisBattle.Clear();
            foreach (Player p in PlayerManager.instance.players)
            {
                deathsThisBattle[p.playerID] = 0;
                p.data.healthHandler.Revive();
            }
            TimeLeftInRound = Main.StockBattle_Timed.Value;
            inRound = true;
            UpdateScores();
        }

        private bool Alive(Player p) => Main.StockBattle_Lives.Value - deathsThisBattle[p.playerID] > 0;

        /// <summary>Counts the death; the player comes back while it has lives left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_DoRespawn(int playerID)
        {
            deathsThisBattle[playerID]++;
            Player p = PlayerManager.instance.GetPlayerWithID(playerID);
            if (p != null && Alive(p))
                p.data.healthHandler.Revive();
        }

        /// <summary>Each player's lives left, on the timer's line.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateScores() =>
            Timer.GetComponent<TextMeshProUGUI>().text = string.Join(" ", PlayerManager.instance.players.Select(p => Main.StockBattle_Lives.Value - deathsThisBattle[p.playerID]));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckForWinner()
        {
            int[] teams = PlayerManager.instance.players.Where(Alive).Select(p => p.teamID).Distinct().ToArray();
            if (teams.Length == 1)
                EndRound(teams);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!inRound || Main.StockBattle_Timed.Value == 0)
                return;
            TimeLeftInRound -= Time.deltaTime;
            if (TimeLeftInRound > 0f)
                return;
            var alive = PlayerManager.instance.players.GroupBy(p => p.teamID).Select(t => (team: t.Key, count: t.Count(Alive))).ToArray();
            int most = alive.Max(t => t.count);
            if (alive.Count(t => t.count == most) == 1)
                EndRound(new[] { alive.First(t => t.count == most).team });
        }

        /// <summary>The master client starts the next round on every client.</summary>
        private void EndRound(int[] winners)
        {
            inRound = false;
            if (PhotonNetwork.IsMasterClient)
                NetworkingManager.RPC(typeof(RWFGameMode), nameof(RPCA_NextRound), winners, teamPoints, teamRounds);
        }
    }
}
