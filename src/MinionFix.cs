using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
	/// <summary>
	/// Patches around the ModdingUtils AIMinion handler: rebuilds the PlayerManager list
	/// with or without minions, hands out minion IDs that are not already in use, keeps
	/// minion stats and cards off real players, and disables minions left active outside
	/// a battle.
	/// </summary>
	internal static class MinionFix
	{
		private static MethodInfo getAdditionalData;
		private static FieldInfo isAIMinionField;
		private static FieldInfo isEnabledField;
		private static FieldInfo minionsField;
		private static FieldInfo simulatedField;
		internal static bool Installed => isAIMinionField != null;

		// Additional data per character, read through ModdingUtils' getter found by reflection,
		// so this compiles without a reference to its types. Any failure yields null.
		private static object Data(Player p)
		{
			try
			{
				return p != null && p.data != null ? getAdditionalData.Invoke(null, new object[] { p.data }) : null;
			}
			catch
			{
				return null;
			}
		}

		private static bool Enabled(Player p)
		{
			object data = Data(p);
			if (data == null || isEnabledField == null)
			{
				// Missing data or a missing field counts as enabled.
				return true;
			}
			try
			{
				return (bool)isEnabledField.GetValue(data);
			}
			catch
			{
				return true;
			}
		}

		private static List<Player> MinionsOf(Player p)
		{
			object data = Data(p);
			if (data == null || minionsField == null)
			{
				return null;
			}
			return minionsField.GetValue(data) as List<Player>;
		}

		// Both handler coroutines are replaced by a rebuild of PlayerManager's list.
		private static bool AddAIsPrefix(ref IEnumerator __result)
		{
			__result = RebuildPlayers(true);
			// Returning false skips the original, and the caller runs the rebuild as its
			// coroutine.
			return false;
		}

		private static bool RemoveAIsPrefix(ref IEnumerator __result)
		{
			__result = RebuildPlayers(false);
			return false;
		}

		private static IEnumerator RebuildPlayers(bool withMinions)
		{
			if (PlayerManager.instance == null)
			{
				yield break;
			}
			List<Player> next = new List<Player>();
			foreach (Player p in PlayerManager.instance.players)
			{
				// Minions are dropped here and come back only through their owners' lists.
				// Contains also drops duplicate entries.
				if (p == null || IsMinion(p) || next.Contains(p))
				{
					continue;
				}
				next.Add(p);
			}
			if (withMinions)
			{
				// Only enabled minions of the remaining players are added back.
				foreach (Player human in new List<Player>(next))
				{
					List<Player> minions = MinionsOf(human);
					if (minions == null)
					{
						continue;
					}
					foreach (Player m in minions)
					{
						if (m != null && !next.Contains(m) && Enabled(m))
						{
							next.Add(m);
						}
					}
				}
			}
			// Sorting by playerID makes the order independent of the order in which players were
			// added.
			next.Sort((Player a, Player b) => a.playerID.CompareTo(b.playerID));
			PlayerManager.instance.players = next;
			yield break;
		}

		// A minion that is active but not in PlayerManager's list on two consecutive sweeps
		// is moved away and deactivated.
		internal static void SweepOrphans(Dictionary<Player, int> strikes)
		{
			if (!Installed || PlayerManager.instance == null)
			{
				return;
			}
			if (strikes.Count > 0)
			{
				List<Player> gone = new List<Player>();
				foreach (Player key in strikes.Keys)
				{
					// A destroyed Player compares equal to null through Unity's overloaded ==.
					// Such keys are collected first, because removing them while enumerating Keys
					// would throw.
					if (key == null)
					{
						gone.Add(key);
					}
				}
				foreach (Player p in gone)
				{
					strikes.Remove(p);
				}
			}
			foreach (Player p in UnityEngine.Object.FindObjectsOfType<Player>())
			{
				if (p == null || !p.gameObject.activeSelf || !IsMinion(p))
				{
					continue;
				}
				if (PlayerManager.instance.players.Contains(p))
				{
					strikes.Remove(p);
					continue;
				}
				int seen;
				// A missing entry leaves seen at 0, so the first sweep counts 1 and the second
				// reaches 2.
				strikes.TryGetValue(p, out seen);
				strikes[p] = ++seen;
				// A minion missing from the list on only one sweep is left alone.
				if (seen < 2)
				{
					continue;
				}
				// The entry is cleared before the risky steps, so a failure does not leave a stale
				// count behind.
				strikes.Remove(p);
				try
				{
					p.data.isPlaying = false;
					if (simulatedField != null && p.data.playerVel != null)
					{
						simulatedField.SetValue(p.data.playerVel, false);
					}
					p.transform.position = Vector3.up * 200f;
					p.gameObject.SetActive(false);
					Plugin.Log.LogWarning("Disabled leftover minion " + p.playerID + " that was still active outside a battle");
				}
				catch (Exception e)
				{
					Plugin.Log.LogDebug("Minion sweep: " + e.Message);
				}
			}
		}

		// Each patch looks its target up first and is skipped individually when it is missing.
		internal static void Install()
		{
			if (!Settings.FixMinionIds.Value)
			{
				return;
			}
			Type handler = AccessTools.TypeByName("ModdingUtils.AIMinion.AIMinionHandler");
			Type charData = AccessTools.TypeByName("ModdingUtils.AIMinion.Extensions.CharacterDataExtension");
			if (handler == null || charData == null)
			{
				return;
			}
			getAdditionalData = AccessTools.Method(charData, "GetAdditionalData", new Type[] { typeof(CharacterData) });
			if (getAdditionalData == null)
			{
				return;
			}
			// Installed depends on this field, so returning here keeps SweepOrphans inactive.
			isAIMinionField = AccessTools.Field(getAdditionalData.ReturnType, "isAIMinion");
			if (isAIMinionField == null)
			{
				return;
			}
			Type additional = getAdditionalData.ReturnType;
			isEnabledField = AccessTools.Field(additional, "isEnabled");
			minionsField = AccessTools.Field(additional, "minions");
			simulatedField = AccessTools.Field(typeof(PlayerVelocity), "simulated");
			// The rebuild needs both fields, so the add and remove patches are skipped unless both
			// resolve.
			if (isEnabledField != null && minionsField != null)
			{
				MethodInfo add = AccessTools.Method(handler, "AddAIsToPlayerManager");
				MethodInfo remove = AccessTools.Method(handler, "RemoveAIsFromPlayerManager");
				if (add != null)
				{
					Plugin.Harmony.Patch(add, prefix: new HarmonyMethod(typeof(MinionFix), nameof(AddAIsPrefix)));
				}
				if (remove != null)
				{
					Plugin.Harmony.Patch(remove, prefix: new HarmonyMethod(typeof(MinionFix), nameof(RemoveAIsPrefix)));
				}
			}
			MethodInfo nextId = AccessTools.Method(handler, "GetNextMinionID");
			if (nextId != null)
			{
				Plugin.Harmony.Patch(nextId, postfix: new HarmonyMethod(typeof(MinionFix), nameof(UnusedId)));
			}
			// First priority puts this prefix before other prefixes on these methods.
			HarmonyMethod only = new HarmonyMethod(typeof(MinionFix), nameof(OnlyMinions)) { priority = Priority.First };
			foreach (string name in new string[] { "ApplyStatsWhenReady", "HostAddCardsToAIWhenReady" })
			{
				MethodInfo m = AccessTools.Method(handler, name);
				if (m != null)
				{
					Plugin.Harmony.Patch(m, prefix: only);
				}
			}
			ModPatches.Active.Add("MinionFix");
		}

		internal static bool IsMinion(Player p)
		{
			try
			{
				object data = getAdditionalData.Invoke(null, new object[] { p.data });
				return data != null && (bool)isAIMinionField.GetValue(data);
			}
			catch
			{
				// Any failure counts as not a minion, so the player stays in the rebuilt list.
				return false;
			}
		}

		// IDs recently handed out to minions, each held for a limited time.
		private static readonly Dictionary<int, float> reserved = new Dictionary<int, float>();

		private static bool Taken(int id)
		{
			float until;
			if (reserved.TryGetValue(id, out until))
			{
				if (Time.realtimeSinceStartup < until)
				{
					return true;
				}
				// Expired reservations are removed only here, when their ID is checked again.
				reserved.Remove(id);
			}
			if (PlayerAssigner.instance != null && PlayerAssigner.instance.players != null)
			{
				foreach (CharacterData c in PlayerAssigner.instance.players)
				{
					if (c != null && c.player != null && c.player.playerID == id)
					{
						return true;
					}
				}
			}
			return false;
		}

		// Moves the computed minion ID past any ID that is reserved or held by a player.
		private static void UnusedId(ref int __result)
		{
			int wanted = __result;
			int guard = 0;
			// The guard allows at most 64 steps, so the result is at most wanted + 64 and can
			// still be taken. For example, with 5 and 6 in use, 5 becomes 7.
			while (Taken(__result) && guard++ < 64)
			{
				__result = __result + 1;
			}
			// A 20-second reservation in real time keeps two quick calls from getting the same ID
			// before the first minion shows up in PlayerAssigner.
			reserved[__result] = Time.realtimeSinceStartup + 20f;
			if (__result != wanted)
			{
				Plugin.Log.LogInfo("Minion ID " + wanted + " was already in use; using " + __result + " instead");
			}
		}

		// Skips the original when the matching player in PlayerManager's list is not a minion.
		private static bool OnlyMinions(int minionID, int actorID, ref IEnumerator __result)
		{
			Player recipient = null;
			if (PlayerManager.instance != null)
			{
				foreach (Player p in PlayerManager.instance.players)
				{
					// Both the ID and the controlling actor must match.
					if (p != null && p.playerID == minionID && p.data != null && p.data.view != null && p.data.view.ControllerActorNr == actorID)
					{
						recipient = p;
						break;
					}
				}
			}
			// If no player matches, the original still runs. It is skipped only for a matched
			// non-minion.
			if (recipient == null || IsMinion(recipient))
			{
				return true;
			}
			Plugin.Log.LogWarning("Blocked minion stats/cards from being applied to real player " + minionID + " (actor " + actorID + ")");
			__result = Nothing();
			return false;
		}

		private static IEnumerator Nothing()
		{
			yield break;
		}
	}
}
