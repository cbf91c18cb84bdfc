// Stand-in for RoundsWithFriends' game mode base: team points and rounds, and the next round started on every client.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RWF.GameModes
{
    public abstract class RWFGameMode : MonoBehaviour
    {
        public Dictionary<int, int> teamPoints = new Dictionary<int, int>(), teamRounds = new Dictionary<int, int>();

        public abstract void StartBattle();

        /// <summary>Sent to every client: the winning teams take a point on the points they had, and the next battle starts a second later.</summary>
        public static void RPCA_NextRound(int[] winningTeamIDs, Dictionary<int, int> previousPoints, Dictionary<int, int> previousRounds)
        {
            RWFGameMode mode = FindObjectOfType<RWFGameMode>();
            foreach (int team in winningTeamIDs)
                mode.teamPoints[team] = previousPoints.GetValueOrDefault(team) + 1;
            mode.StartCoroutine(mode.NextBattle());
        }

        private IEnumerator NextBattle()
        {
            yield return new WaitForSeconds(1f);
            StartBattle();
        }
    }
}
