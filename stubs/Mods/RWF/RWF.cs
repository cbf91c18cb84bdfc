// Stand-in for the RoundsWithFriends mod: its Deathmatch game mode, its re-skin after a player id is assigned and the name badges over players.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace RWF
{
    /// <summary>
    /// Awake registers the Deathmatch handler and a game-start hook that adds one badge for each
    /// player who lacks one. The handler's StartGame reuses or creates a GM_Deathmatch, which puts
    /// each player on a team matching their id and then starts GM_ArmsRace. The id postfix returns
    /// early when the player has no SetPlayerSpriteLayer child.
    /// </summary>
    [BepInPlugin("rwf.rounds", "RoundsWithFriends", "2.0.0")]
    public class RWFMod : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("rwf.rounds").Patch(AccessTools.Method(typeof(Player), nameof(Player.AssignPlayerID)),
                postfix: new HarmonyMethod(typeof(Patches.Player_Patch_AssignPlayerID), nameof(Patches.Player_Patch_AssignPlayerID.Postfix)));
            GameModeManager.AddHandler("Deathmatch", new GameModes.DeathmatchHandler());
            GameModeManager.AddHook(GameModeHooks.HookGameStart, AddBadges);
        }

        private static IEnumerator AddBadges(IGameModeHandler gm)
        {
            foreach (Player player in PlayerManager.instance.players)
                if (!Object.FindObjectsOfType<UI.FollowPlayer>().Any(b => b.player == player))
                    new GameObject("PlayerName").AddComponent<UI.FollowPlayer>().player = player;
            yield break;
        }
    }
}

namespace RWF.GameModes
{
    /// <summary>Every player for themselves, played through the game's rounds.</summary>
    public class GM_Deathmatch : MonoBehaviour
    {
        public void StartGame()
        {
            foreach (Player player in PlayerManager.instance.players)
                player.teamID = player.playerID;
            if (GM_ArmsRace.instance == null)
                gameObject.AddComponent<GM_ArmsRace>();
            GM_ArmsRace.instance.StartGame();
        }
    }

    public class DeathmatchHandler : IGameModeHandler
    {
        public string Name => "Deathmatch";
        public bool AllowTeams => false;
        public void StartGame() => (Object.FindObjectOfType<GM_Deathmatch>() ?? new GameObject("GM_Deathmatch").AddComponent<GM_Deathmatch>()).StartGame();
    }
}

namespace RWF.Patches
{
    public class Player_Patch_AssignPlayerID
    {
        /// <summary>Puts the body masks and the held weapon's sprites on the sorting layer of the player's (new) id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Player __instance)
        {
            SetPlayerSpriteLayer sprite = __instance.GetComponentInChildren<SetPlayerSpriteLayer>(true);
            if (sprite == null)
                return;
            int layer = SortingLayer.NameToID("Player" + (__instance.playerID + 1));
            foreach (SpriteMask mask in sprite.GetComponent<PlayerSkinHandler>().GetComponentsInChildren<SpriteMask>(true))
                mask.frontSortingLayerID = mask.backSortingLayerID = layer;
            foreach (SpriteRenderer renderer in sprite.GetComponentInParent<Holding>().holdable.GetComponentsInChildren<SpriteRenderer>(true))
                renderer.sortingLayerID = layer;
        }
    }
}

namespace RWF.UI
{
    /// <summary>A badge kept above a player.</summary>
    public class FollowPlayer : MonoBehaviour
    {
        public Player player;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() => transform.position = player.transform.position + Vector3.up * 3f;
    }
}
