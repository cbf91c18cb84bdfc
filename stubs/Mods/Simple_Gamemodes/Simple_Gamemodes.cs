// Stand-in for the Simple Gamemodes mod: its Timed Deathmatch mode, which shows each player's kill count.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UnboundLib.GameModes;
using UnityEngine;

namespace Simple_Gamemodes
{
    /// <summary>
    /// Awake registers two modes and a game-start hook that adds a kill counter to each player,
    /// only in Timed Deathmatch and only once per player. A counter's Start subscribes to player
    /// deaths and counts the kills its player makes on others. Its text canvas is built lazily on
    /// the first score update.
    /// </summary>
    [BepInPlugin("com.simplegamemodes.rounds", "Simple Gamemodes", "1.0.0")]
    public class Simple_Gamemodes : BaseUnityPlugin
    {
        private void Awake()
        {
            GameModeManager.AddHandler("Timed Deathmatch", new TimedDeathmatchHandler());
            Main.StockBattle_Lives = Config.Bind("Stock Battle", "Lives", 3);
            Main.StockBattle_Timed = Config.Bind("Stock Battle", "Timed", 60);
            GameModeManager.AddHandler("Stock Battle", new Gamemodes.StockBattleHandler());
            GameModeManager.AddHook(GameModeHooks.HookGameStart, AddKillCounters);
        }

        private static IEnumerator AddKillCounters(IGameModeHandler handler)
        {
            if (handler is TimedDeathmatchHandler)
                foreach (Player player in PlayerManager.instance.players)
                    if (player.GetComponent<Monos.Timed_Kills>() == null)
                        player.gameObject.AddComponent<Monos.Timed_Kills>();
            yield break;
        }
    }

    /// <summary>The game's rounds, with a kill counter over every player.</summary>
    public class TimedDeathmatchHandler : ArmsRaceHandler, IGameModeHandler
    {
        string IGameModeHandler.Name => "Timed Deathmatch";
    }
}

namespace Simple_Gamemodes.Monos
{
    /// <summary>Counts its player's kills; the counter is its own screen canvas, with no parent.</summary>
    public class Timed_Kills : MonoBehaviour
    {
        public Player player;
        public int kills;
        private GameObject _kills;

        public GameObject Kills
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_kills == null)
                {
                    _kills = new GameObject("Kills", typeof(RectTransform));
                    _kills.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                    var text = new GameObject("Text", typeof(RectTransform));
                    text.transform.SetParent(_kills.transform, false);
                    text.AddComponent<TextMeshProUGUI>();
                }
                return _kills;
            }
        }

        private void Start()
        {
            player = GetComponent<Player>();
            PlayerManager.instance.PlayerDiedAction += (dead, killer) =>
            {
                if (killer == player && dead != player)
                {
                    kills++;
                    UpdateScore();
                }
            };
            UpdateScore();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateScore() => Kills.GetComponentInChildren<TextMeshProUGUI>().text = kills.ToString();
    }
}
