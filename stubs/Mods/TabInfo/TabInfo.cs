// Stand-in for the TabInfo mod: its stats tab, kept up to date, and its listener that opens it while a local player holds Tab or their Block button.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace TabInfo
{
    [BepInPlugin("com.willuwontu.rounds.tabinfo", "TabInfo", "1.0.0")]
    public class TabInfo : BaseUnityPlugin
    {
        private void Awake()
        {
            var listener = new GameObject("TabListener");
            DontDestroyOnLoad(listener);
            listener.AddComponent<Utils.TabListener>();
            new GameObject("TabFrame").AddComponent<Utils.TabFrame>().transform.SetParent(listener.transform, false);
        }
    }
}

namespace TabInfo.Utils
{
    public class TabListener : MonoBehaviour
    {
        public bool showing;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            bool held = Input.GetKey(KeyCode.Tab);
            if (PlayerManager.instance != null)
                foreach (Player player in PlayerManager.instance.players)
                    held |= player.data.view.IsMine && player.data.playerActions.Block.IsPressed;
            showing = held;
        }
    }
}
