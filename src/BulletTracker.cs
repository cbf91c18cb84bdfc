/*
 * Records each projectile as its ProjectileHit.Start runs; Live drops destroyed ones at most once
 * per frame and returns the remaining count.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
	/// <summary>
	/// Counts live projectiles by hooking ProjectileHit.Start and pruning destroyed ones at most once per frame.
	/// </summary>
	internal static class BulletTracker
	{
		private static readonly List<ProjectileHit> live = new List<ProjectileHit>(1024);
		private static int lastPruneFrame = -1;
		internal static int TotalSpawned;

		internal static int Live
		{
			get
			{
				int f = Time.frameCount;
				if (f != lastPruneFrame)
				{
					lastPruneFrame = f;
					// Backward swap-with-last removal: the element moved into slot i came from a
					// later index, which was already checked.
					for (int i = live.Count - 1; i >= 0; i--)
					{
						if (live[i] == null)
						{
							int last = live.Count - 1;
							live[i] = live[last];
							live.RemoveAt(last);
						}
					}
				}
				return live.Count;
			}
		}

		internal static void Install()
		{
			var start = AccessTools.Method(typeof(ProjectileHit), "Start");
			Plugin.Harmony.Patch(start, postfix: new HarmonyMethod(typeof(BulletTracker), nameof(OnStart)));
		}

		private static void OnStart(ProjectileHit __instance)
		{
			live.Add(__instance);
			// Every 256th spawn reads Live, pruning the list even when nothing else reads it.
			if ((++TotalSpawned & 255) == 0)
			{
				_ = Live;
			}
		}
	}
}
