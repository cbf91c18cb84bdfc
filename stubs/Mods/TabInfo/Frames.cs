// Stand-in for the TabInfo mod's stats tab: team frames, player frames and each player's card bar.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TabInfo.Utils
{
    /// <summary>Drops the frames of teams with no player left.</summary>
    public class TabFrame : MonoBehaviour
    {
        public List<TeamFrame> teamFrames = new List<TeamFrame>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            foreach (TeamFrame frame in teamFrames)
                if (frame.playerFrames.Count == 0)
                {
                    teamFrames.Remove(frame);
                    Destroy(frame.gameObject);
                }
        }
    }

    /// <summary>Drops the frames of players that are gone.</summary>
    public class TeamFrame : MonoBehaviour
    {
        public List<PlayerFrame> playerFrames = new List<PlayerFrame>();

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
