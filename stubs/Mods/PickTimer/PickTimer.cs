// Stand-in for the PickTimer mod: when a player picks, a countdown runs and a random card is picked for them when it ends; its options page switches it.
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using TMPro;
using UIManager;
using UIManager.UI.Layouts;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils.UI;
using UnityEngine;

namespace PickTimer
{
    [BepInPlugin("com.picktimer.rounds", "PickTimer", "1.0.0")]
    [BepInDependency("com.willis.rounds.unbound")]
    public class PickTimer : BaseUnityPlugin
    {
        public static bool PickTimerEnabled = true;
        public static int PickTimerTime = 15;
        public static TextMeshProUGUI Countdown;

        private void Awake()
        {
            Countdown = new GameObject("PickTimer", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            GameModeManager.AddHook(GameModeHooks.HookPlayerPickStart, PickStart);
            Unbound.RegisterMenu("Pick Timer", null, BuildMenu, null, false);
        }

        /// <summary>The options page: a layout panel holding the timer's switch, the page sized to the panel's content and its focus kept on the switch.</summary>
        private static void BuildMenu(GameObject page)
        {
            var panel = new GameObject("Panel", typeof(RectTransform)).AddComponent<UILayoutPanel>();
            panel.transform.SetParent(page.transform, false);
            page.AddComponent<SetSizeParentOnContent>().UILayoutPanel = panel;
            page.AddComponent<UIFocusHandler>().firstSelected = MenuHandler.CreateToggle(PickTimerEnabled, "Pick timer", panel.gameObject, on => PickTimerEnabled = on);
        }

        private static IEnumerator PickStart(IGameModeHandler gm)
        {
            if (PickTimerEnabled)
                Unbound.Instance.StartCoroutine(Util.PickTimerController.StartPickTimer(CardChoice.instance));
            yield break;
        }
    }
}

namespace PickTimer.Util
{
    public static class PickTimerController
    {
        public static Coroutine TimerCr;

        /// <summary>Shows the seconds left.</summary>
        public static IEnumerator Timer(float time)
        {
            for (; time > 0f; time -= 1f)
            {
                global::PickTimer.PickTimer.Countdown.text = time.ToString();
                yield return new WaitForSecondsRealtime(1f);
            }
            global::PickTimer.PickTimer.Countdown.text = "";
        }

        /// <summary>Starts the countdown, then picks a random offered card.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator StartPickTimer(CardChoice instance)
        {
            TimerCr = Unbound.Instance.StartCoroutine(Timer(global::PickTimer.PickTimer.PickTimerTime));
            yield return new WaitForSecondsRealtime(global::PickTimer.PickTimer.PickTimerTime);
            if (instance.pickrID != -1 && instance.spawnedCards.Count > 0)
                instance.Pick(instance.spawnedCards[Random.Range(0, instance.spawnedCards.Count)]);
            instance.pickrID = -1;
        }
    }
}
