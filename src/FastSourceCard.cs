using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
	/// <summary>
	/// Answers CardChoice.GetSourceCard from an index of the first card with each name, rebuilt or extended
	/// when the card array changes. Anything the index cannot answer goes to the game's own method.
	/// </summary>
	internal static class FastSourceCard
	{
		internal static void Install()
		{
			MethodInfo src = AccessTools.Method(typeof(CardChoice), "GetSourceCard", new[] { typeof(CardInfo) });
			if (src == null)
			{
				return;
			}
			// Priority.Last places this prefix after the other prefixes on GetSourceCard.
			Plugin.Harmony.Patch(src, prefix: new HarmonyMethod(typeof(FastSourceCard).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last });

			StartupPatches.Active.Add(nameof(FastSourceCard));
		}

		/// <summary>
		/// Each name maps to its lowest index, and later duplicates are ignored.
		/// </summary>
		private static readonly Dictionary<string, int> first = new Dictionary<string, int>();
		private static CardInfo[] indexed;
		private static int indexedLength;

		private static bool Prefix(CardChoice __instance, CardInfo info, ref CardInfo __result)
		{
			CardInfo[] cards = __instance.cards;
			if (cards == null || info == null)
			{
				return true;
			}

			// The index is rebuilt when the array object is replaced or its length changes.
			if (!ReferenceEquals(cards, indexed) || cards.Length != indexedLength)
			{
				// Three samples rather than first+last: appending keeps first and last, an in-place reorder keeps the length.
				// Only an array that still starts like the indexed one is extended; anything else is indexed afresh.
				int from = 0;
				if (indexed != null && indexedLength > 0 && cards.Length >= indexedLength
					&& ReferenceEquals(cards[0], indexed[0]) && ReferenceEquals(cards[indexedLength - 1], indexed[indexedLength - 1])
					&& ReferenceEquals(cards[indexedLength / 2], indexed[indexedLength / 2]))
				{
					from = indexedLength;
				}
				else
				{
					// The old index can't be trusted, so it is cleared and rebuilt from 0.
					first.Clear();
				}

				for (int i = from; i < cards.Length; i++)
				{
					CardInfo c = cards[i];
					// `is null` skips only empty slots. Destroyed cards are still indexed and are
					// rejected at lookup by Unity's != null.
					if (c is null)
					{
						continue;
					}
					string name = c.cardName;
					if (name != null && !first.ContainsKey(name))
					{
						first[name] = i;
					}
				}
				indexed = cards;
				indexedLength = cards.Length;
			}

			string sought = info.cardName;
			// The name is checked again, because an in-place swap at the same length is not
			// noticed above. Any mismatch falls through to the game's method.
			if (sought != null && first.TryGetValue(sought, out int j) && j < cards.Length && cards[j] != null && cards[j].cardName == sought)
			{
				__result = cards[j];
				return false;
			}

			return true;
		}
	}
}
