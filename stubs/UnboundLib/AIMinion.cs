// Stand-in for ModdingUtils' AI minions: bot players owned by a player, added to the player list for each battle and taken out after.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ModdingUtils.AIMinion.Extensions;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace ModdingUtils.AIMinion.Extensions
{
    public class CharacterDataAdditionalData
    {
        public bool isAIMinion;
        public bool isEnabled = true;
        public Player spawner;
        public List<Player> minions = new List<Player>();
    }

    public static class CharacterDataExtension
    {
        private static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> table = new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();

        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData characterData) => table.GetOrCreateValue(characterData);
    }
}

namespace ModdingUtils.AIMinion
{
    public class AIMinionHandler
    {
        private static bool hooked;

        /// <summary>Spawns a bot minion for the spawner, on its team, with the next minion ID; the first one hooks the handler into the game mode.</summary>
        public static Player SpawnAI(Player spawner)
        {
            if (!hooked)
            {
                hooked = true;
                GameModeManager.AddHook(GameModeHooks.HookBattleStart, handler => AddAIsToPlayerManager());
                GameModeManager.AddHook(GameModeHooks.HookPointEnd, handler => RemoveAIsFromPlayerManager());
            }
            int id = GetNextMinionID();
            GameObject go = PhotonNetwork.Instantiate(PlayerAssigner.instance.playerPrefab.name, spawner.transform.position, Quaternion.identity);
            go.SetActive(true);
            go.name = "Minion " + id;
            Player minion = go.GetComponent<Player>();
            minion.playerID = id;
            minion.teamID = spawner.teamID;
            go.AddComponent<PlayerAI>();
            minion.data.GetAdditionalData().isAIMinion = true;
            minion.data.GetAdditionalData().spawner = spawner;
            spawner.data.GetAdditionalData().minions.Add(minion);
            spawner.StartCoroutine(ApplyStatsWhenReady(id, minion.data.view.ControllerActorNr));
            return minion;
        }

        /// <summary>The next minion's ID: one past the players now in the list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNextMinionID() => PlayerManager.instance.players.Count;

        /// <summary>Adds every enabled minion of the players to the player list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator AddAIsToPlayerManager()
        {
            foreach (Player player in PlayerManager.instance.players.ToArray())
                foreach (Player minion in player.data.GetAdditionalData().minions)
                    if (minion != null && minion.data.GetAdditionalData().isEnabled)
                        PlayerManager.instance.players.Add(minion);
            yield break;
        }

        /// <summary>Takes the minions out of the player list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator RemoveAIsFromPlayerManager()
        {
            PlayerManager.instance.players.RemoveAll(p => p.data.GetAdditionalData().isAIMinion);
            yield break;
        }

        /// <summary>Waits for the player with the minion's ID and actor, then gives it a minion's stats: half the health, smaller.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator ApplyStatsWhenReady(int minionID, int actorID)
        {
            Player minion;
            while ((minion = PlayerManager.instance.players.Concat(Object.FindObjectsOfType<Player>())
                .FirstOrDefault(p => p != null && p.playerID == minionID && p.data.view.ControllerActorNr == actorID)) == null)
                yield return null;
            minion.data.maxHealth *= 0.5f;
            minion.data.health = minion.data.maxHealth;
            minion.data.stats.sizeMultiplier *= 0.75f;
        }
    }
}
