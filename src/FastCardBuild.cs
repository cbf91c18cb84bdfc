using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using System;
using System.Reflection;

namespace Overdrive
{
	/// <summary>
	/// When Unbound instantiates its template card from inside CustomCard.BuildCard, CardInfo.Awake is skipped on
	/// the unparented copy and an empty "CardBase (not built)" child is added in its place. Every other
	/// instantiation is left to the game unchanged.
	/// </summary>
	internal static class FastCardBuild
	{
		/// <summary>
		/// This is reset to null through Unity's == when the template is destroyed, and Template()
		/// then reads the field again.
		/// </summary>
		private static GameObject template;
		
		/// <summary>
		/// Only instantiations started from CustomCard.BuildCard are changed; depth tracks that path.
		/// </summary>
		private static int buildDepth;

		private static Type customCard;
		private static FieldInfo templateField;
		private static MethodInfo instantiate;
		private static MethodInfo cardAwake;

		/// <summary>For the report: cards whose Awake was skipped.</summary>
		internal static int Built;

		internal static void Install()
		{
			if (!Settings.FastCardBuild.Value)
			{
				return;
			}

			Type unbound = AccessTools.TypeByName("UnboundLib.Unbound");
			customCard = AccessTools.TypeByName("UnboundLib.Cards.CustomCard");
			templateField = unbound != null ? AccessTools.Field(unbound, "templateCard") : null;
			instantiate = AccessTools.Method(typeof(Object), nameof(Object.Instantiate), new[] { typeof(Object), typeof(Vector3), typeof(Quaternion) });
			cardAwake = AccessTools.Method(typeof(CardInfo), "Awake");

			// Nothing is patched unless all four members resolve.
			if (customCard == null || templateField == null || instantiate == null || cardAwake == null)
			{
				return;
			}

			Plugin.Harmony.Patch(
				instantiate,
				prefix: new HarmonyMethod(typeof(FastCardBuild), nameof(InstantiatePrefix)) { priority = Priority.First },
				finalizer: new HarmonyMethod(typeof(FastCardBuild), nameof(InstantiateDone)));

			Plugin.Harmony.Patch(cardAwake, prefix: new HarmonyMethod(typeof(FastCardBuild), nameof(AwakePrefix)) { priority = Priority.First });

			StartupPatches.Active.Add(nameof(FastCardBuild));
		}

		internal static void Uninstall()
		{
			try
			{
				if (instantiate != null)
				{
					Plugin.Harmony.Unpatch(instantiate, AccessTools.Method(typeof(FastCardBuild), nameof(InstantiatePrefix)));
					Plugin.Harmony.Unpatch(instantiate, AccessTools.Method(typeof(FastCardBuild), nameof(InstantiateDone)));
				}
				if (cardAwake != null)
				{
					Plugin.Harmony.Unpatch(cardAwake, AccessTools.Method(typeof(FastCardBuild), nameof(AwakePrefix)));
				}
			}
			catch (Exception e) { Plugin.Log.LogDebug($"FastCardBuild unpatch: {e.Message}"); }

			// The depth is reset so an interrupted build can't leave later Awake calls skipped.
			buildDepth = 0;
		}

		private static GameObject Template()
		{
			if (template == null)
			{
				Component c = templateField.GetValue(null) as Component;
				template = c != null ? c.gameObject : null;
			}
			return template;
		}

		/// <summary>Marks an instantiation of Unbound's template card that comes from CustomCard.BuildCard.</summary>
		private static void InstantiatePrefix(Object original, out bool __state)
		{
			__state = false;

			// The reference comparison comes first and is cheap. The stack walk below runs only
			// for the template itself.
			if (original == null || !ReferenceEquals(original, Template()))
			{
				return;
			}
			if (!CalledFromBuildCard())
			{
				return;
			}

			__state = true;
			// This is a depth rather than a flag, so nested builds unwind correctly.
			buildDepth++;
		}

		/// <summary>A finalizer, so the depth is restored even when the instantiation throws.</summary>
		private static Exception InstantiateDone(Exception __exception, bool __state)
		{
			if (__state)
			{
				buildDepth--;
			}
			// Returning the exception unchanged rethrows it. Only the depth bookkeeping is added.
			return __exception;
		}

		/// <summary>
		/// Only calls from inside CustomCard.BuildCard; Unbound clones cards elsewhere too, and those still build
		/// the full hierarchy.
		/// </summary>
		private static bool CalledFromBuildCard()
		{
			// Skips this method and InstantiatePrefix. Only the next four frames are searched, so
			// BuildCard has to be close to the Instantiate call.
			StackTrace st = new StackTrace(2, false);
			int n = st.FrameCount;
			for (int i = 0; i < n && i < 4; i++)
			{
				MethodBase m = st.GetFrame(i).GetMethod();
				if (m == null)
				{
					continue;
				}
				Type t = m.DeclaringType;
				// Walks outward through declaring types, so methods of types nested inside
				// CustomCard also match.
				while (t != null && t != customCard)
				{
					t = t.DeclaringType;
				}
				if (t == customCard && m.Name.IndexOf("BuildCard", StringComparison.Ordinal) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>Skips CardInfo.Awake on the unparented copy and leaves a placeholder child instead.</summary>
		private static bool AwakePrefix(CardInfo __instance)
		{
			// Awake is skipped only during a BuildCard instantiation and only on the root copy,
			// which has no parent. Child CardInfos run as usual.
			if (buildDepth <= 0 || __instance == null || __instance.transform.parent != null)
			{
				return true;
			}

			GameObject host = new GameObject("CardBase (not built)");
			host.transform.SetParent(__instance.transform, false);
			host.transform.SetAsFirstSibling();
			Built++;
			// Returning false skips the original CardInfo.Awake.
			return false;
		}
	}
}
