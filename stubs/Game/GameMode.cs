// Stand-in for the game's Arms Race mode: pick phase, battle, points and rounds on map after map.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;
    /// <summary>Runs the hooks of a stage; UnboundLib sets it to run its game-mode hooks (key: "GameStart", "PickStart", ...).</summary>
    public static Func<string, IEnumerator> RunHooks = key => Enumerable.Empty<object>().GetEnumerator();
    public int pointsToWinRound = 2, roundsToWinGame = 5;
    public Dictionary<int, int> points = new Dictionary<int, int>(), rounds = new Dictionary<int, int>();
    public Action<int> GameOverAction;

    private void Awake() => instance = this;

    public void StartGame()
    {
        StopAllCoroutines();
        StartCoroutine(DoGame());
    }

    private IEnumerator DoGame()
    {
        GameManager.instance.isPlaying = true;
        points.Clear();
        rounds.Clear();
        yield return RunHooks("GameStart");
        PlayerManager.instance.ResetCharacters();
        MapManager.instance.LoadNextLevel();
        yield return new WaitWhile(() => MapTransition.isTransitioning);
        List<Player> pickers = PlayerManager.instance.players.ToList();
        while (true)
        {
            yield return DoPicks(pickers);
            yield return RunHooks("RoundStart");
            int roundWinner = -1;
            while (roundWinner < 0)
            {
                int pointWinner = -1;
                yield return DoBattle(w => pointWinner = w);
                points[pointWinner] = points.TryGetValue(pointWinner, out int p) ? p + 1 : 1;
                yield return RunHooks("PointEnd");
                if (points[pointWinner] >= pointsToWinRound)
                    roundWinner = pointWinner;
                MapManager.instance.LoadNextLevel();
                yield return new WaitWhile(() => MapTransition.isTransitioning);
            }
            points.Clear();
            rounds[roundWinner] = rounds.TryGetValue(roundWinner, out int r) ? r + 1 : 1;
            yield return RunHooks("RoundEnd");
            if (rounds[roundWinner] >= roundsToWinGame)
            {
                yield return RunHooks("GameEnd");
                GameManager.instance.isPlaying = false;
                GameOverAction?.Invoke(roundWinner);
                yield break;
            }
            pickers = PlayerManager.instance.players.Where(pl => pl.teamID != roundWinner).ToList();
        }
    }

    private IEnumerator DoPicks(List<Player> pickers)
    {
        yield return RunHooks("PickStart");
        foreach (Player player in pickers)
        {
            yield return RunHooks("PlayerPickStart");
            CardChoice.instance.StartPick(1, player.playerID);
            yield return new WaitWhile(() => CardChoice.instance.IsPicking);
            yield return RunHooks("PlayerPickEnd");
        }
        yield return RunHooks("PickEnd");
    }

    private IEnumerator DoBattle(Action<int> winner)
    {
        List<Player> players = PlayerManager.instance.players;
        for (int i = 0; i < players.Count; i++)
        {
            players[i].data.healthHandler.Revive();
            // Players stand at fixed spots here, alternating sides and moving inward: player 0 at
            // -20, player 1 at 18, player 2 at -16 and player 3 at 14. The game places them at the
            // spawn points of the loaded map.
            players[i].transform.position = new Vector3(i % 2 == 0 ? -20f + i * 2f : 20f - i * 2f, 0f, 0f);
            players[i].data.isPlaying = true;
        }
        yield return RunHooks("BattleStart");
        yield return RunHooks("PointStart");
        GameManager.instance.battleOngoing = true;
        yield return new WaitUntil(() => players.Select(p => p.teamID).Distinct().Count(t => players.Any(p => p.teamID == t && !p.data.dead)) <= 1);
        GameManager.instance.battleOngoing = false;
        foreach (Player p in players)
            p.data.isPlaying = false;
        Player alive = players.FirstOrDefault(p => !p.data.dead);
        winner(alive != null ? alive.teamID : 0);
    }
}
