// Stand-in for the TabInfo mod's stats tab: a frame per team with a frame per player as they join, and each player's card bar.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TabInfo.Utils
{
    /// <summary>Adds a frame for each player who joined, in the frame of their team, and drops the frames of teams with no player left.</summary>
    public class TabFrame : MonoBehaviour
    {
        public List<TeamFrame> teamFrames = new List<TeamFrame>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            foreach (Player player in PlayerManager.instance.players)
                if (player != null && !teamFrames.Any(t => t.playerFrames.Any(f => f.player == player)))
                    TeamOf(player.teamID).AddPlayer(player);
            foreach (TeamFrame frame in teamFrames)
                if (frame.playerFrames.Count == 0)
                {
                    teamFrames.Remove(frame);
                    Destroy(frame.gameObject);
                }
        }

        private TeamFrame TeamOf(int teamID)
        {
            TeamFrame team = teamFrames.FirstOrDefault(t => t.teamID == teamID);
            if (team == null)
            {
                team = new GameObject("Team " + teamID).AddComponent<TeamFrame>();
                team.teamID = teamID;
                team.transform.SetParent(transform, false);
                teamFrames.Add(team);
            }
            return team;
        }
    }

    /// <summary>Drops the frames of players that are gone.</summary>
    public class TeamFrame : MonoBehaviour
    {
        public int teamID;
        public List<PlayerFrame> playerFrames = new List<PlayerFrame>();

        /// <summary>A frame for the player, with the bar of its cards.</summary>
        public void AddPlayer(Player player)
        {
            var frame = new GameObject("Player " + player.playerID).AddComponent<PlayerFrame>();
            frame.transform.SetParent(transform, false);
            frame.player = player;
            frame.gameObject.AddComponent<PlayerCardBar>().playerFrame = frame;
            playerFrames.Add(frame);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            foreach (PlayerFrame frame in playerFrames)
                if (frame.player == null)
                {
                    playerFrames.Remove(frame);
                    Destroy(frame.gameObject);
                }
        }
    }

    public class PlayerFrame : MonoBehaviour
    {
        public Player player;
    }

    public class CardBarButton : MonoBehaviour
    {
        public CardInfo card;
    }

    /// <summary>One button per card the player holds, keyed by the card's index.</summary>
    public class PlayerCardBar : MonoBehaviour
    {
        public PlayerFrame playerFrame;
        public Dictionary<int, CardBarButton> cardButtons = new Dictionary<int, CardBarButton>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            List<CardInfo> cards = playerFrame.player.data.currentCards;
            for (int i = 0; i < cards.Count; i++)
            {
                if (!cardButtons.TryGetValue(i, out CardBarButton button))
                {
                    button = new GameObject("CardButton " + i).AddComponent<CardBarButton>();
                    button.transform.SetParent(transform, false);
                    cardButtons[i] = button;
                }
                button.card = cards[i];
            }
        }
    }
}
