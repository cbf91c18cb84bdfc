using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnboundLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Overdrive
{
	/// <summary>
	/// Counts exceptions per throwing method, from Unity's log and from exceptions handed to <see cref="Observe"/>.
	/// When a Unity message method of a MonoBehaviour outside this assembly throws <b>threshold</b> times within
	/// <see cref="WindowMs"/>, a Harmony finalizer is wrapped around it so its exceptions are dropped where they are
	/// thrown instead of flooding the log.
	///
	/// <para>For the per-frame methods in <see cref="Throttled"/>, a prefix also skips calls on an instance that
	/// keeps throwing, backing off exponentially up to <b>maxSkip</b> frames. One clean call clears the back-off.
	/// The game's own methods are only caught, never throttled.</para>
	/// </summary>
	internal static class ExceptionFirewall
	{
		/// <summary>Only methods Unity itself dispatches to, so none of our own call loops are touched.</summary>
		private static readonly HashSet<string> EntryPoints = new HashSet<string>
		{
			"Update", "FixedUpdate", "LateUpdate", "OnGUI", "OnRenderObject", "OnWillRenderObject",
			"OnTriggerStay2D", "OnCollisionStay2D", "OnTriggerEnter2D", "OnTriggerExit2D",
			"OnCollisionEnter2D", "OnCollisionExit2D", "OnParticleCollision",
		};

		/// <summary>The subset that is called every frame and so can be backed off.</summary>
		private static readonly HashSet<string> Throttled = new HashSet<string> { "Update", "FixedUpdate", "LateUpdate", "OnGUI" };

		/// <summary>Exceptions have to reach the threshold within this window before a method is wrapped.</summary>
		private const int WindowMs = 10000;

		private class Counter
		{
			/// <summary>
			/// WindowStart is an Environment.TickCount value in milliseconds. Once Done is set, the
			/// frame has been queued for wrapping and is never counted again.
			/// </summary>
			internal int WindowStart;
			internal int Count;
			internal bool Done;
			internal string LastMessage;
		}

		/// <summary>Swallowed exceptions per component type, for the summary.</summary>
		private static readonly Dictionary<Type, int> swallowedByType = new Dictionary<Type, int>();

		/// <summary>
		/// Keyed by the text of the outermost frame, for example "Namespace.Type.Update", so every
		/// call path that ends in the same method shares one counter.
		/// </summary>
		private static readonly Dictionary<string, Counter> counters = new Dictionary<string, Counter>(64);
		private static readonly List<KeyValuePair<string, Counter>> pending = new List<KeyValuePair<string, Counter>>();
		private static readonly HashSet<MethodBase> wrapped = new HashSet<MethodBase>();
		internal static int WrappedCount => wrapped.Count;

		/// <summary>
		/// Per component, while the firewall is throttling one. Keyed by reference rather than by
		/// <c>UnityEngine.Object.==</c>, so a destroyed component is still its own entry. Entries of destroyed
		/// objects are swept every few seconds (<see cref="purge"/>).
		/// </summary>
		private static readonly Dictionary<object, Streak> streaks = new Dictionary<object, Streak>(new ByReference());
		private static readonly List<object> purge = new List<object>();

		private class Streak
		{
			internal int Throws;
			/// <summary>
			/// Calls on this instance are skipped while Time.frameCount is below this value.
			/// </summary>
			internal int SkipUntilFrame;
		}

		/// <summary>Reference identity, rather than <c>UnityEngine.Object.==</c>.</summary>
		private sealed class ByReference : IEqualityComparer<object>
		{
			bool IEqualityComparer<object>.Equals(object a, object b) => ReferenceEquals(a, b);
			int IEqualityComparer<object>.GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
		}

		/// <summary>Exceptions within the window before a method is wrapped.</summary>
		private static int threshold = 15;

		/// <summary>
		/// Longest interval, in frames, between real calls of a wrapped <c>Update</c>/<c>FixedUpdate</c>/<c>LateUpdate</c>/
		/// <c>OnGUI</c> whose component keeps throwing. Zero switches the back-off off.
		/// </summary>
		private static int maxSkip = 30;

		private static float nextSummary;
		private static float nextPurge;
		internal static long TotalSwallowed;
		internal static long TotalSkipped;

		internal static void Install()
		{
			if (!CommandLine.On(Settings.FirewallEnabled))
			{
				return;
			}

			threshold = Settings.FirewallThreshold.Value;
			maxSkip = Settings.FirewallBackoff.Value;
			Application.logMessageReceived += OnLog;
			// Observe ignores everything until this is set, even when Install returned early.
			installed = true;
		}

		private static bool installed;

		/// <summary>
		/// Counts an exception that was caught elsewhere and so never reaches Unity's log, keyed on the outermost
		/// frame of its managed stack trace.
		/// </summary>
		internal static void Observe(Exception e)
		{
			if (e == null || !installed)
			{
				return;
			}

			string st = e.StackTrace;
			if (string.IsNullOrEmpty(st))
			{
				return;
			}

			Callsite k = FromStackTrace(st, true);
			if (k.FrameEnd < 0)
			{
				return;
			}

			// Log text is counted with the exception's type name prepended, for example
			// "NullReferenceException: message".
			Count(st.Substring(k.FrameStart, k.FrameEnd - k.FrameStart), e.GetType().Name + ": " + e.Message);
		}

		/// <summary>Where the method name of the last frame starts and ends.</summary>
		private struct Callsite
		{
			internal int FrameEnd;
			internal int FrameStart;
		}

		/// <summary>
		/// The method name of the last, outermost frame. A managed stack trace indents its frames and starts them
		/// with <c>at </c>; Unity's log stack trace does neither.
		/// </summary>
		private static Callsite FromStackTrace(string st, bool managed)
		{
			// Trailing newlines and spaces are trimmed first, so the last line found is a real
			// frame and not an empty one.
			int end = st.Length;
			while (end > 0 && (st[end - 1] == '\n' || st[end - 1] == '\r' || st[end - 1] == ' '))
			{
				end--;
			}
			if (end <= 0)
			{
				return new Callsite { FrameEnd = -1 };
			}
			// This is the start of the last line, or 0 when the trace has only one line.
			int frameStart = st.LastIndexOf('\n', end - 1) + 1;
			if (managed)
			{
				while (frameStart < end && st[frameStart] == ' ')
				{
					frameStart++;
				}
				// The "at " prefix is stripped only from a managed frame. A frame shorter than
				// four characters keeps its text and is then rejected by the parenthesis check.
				if (end - frameStart > 3 && st[frameStart] == 'a' && st[frameStart + 1] == 't' && st[frameStart + 2] == ' ')
				{
					frameStart += 3;
				}
			}
			// A missing '(' gives -1, and a '(' at the very start leaves an empty name. Both fail
			// the check below.
			int paren = st.IndexOf('(', frameStart, end - frameStart);
			if (paren <= frameStart)
			{
				return new Callsite { FrameEnd = -1 };
			}

			int stop = paren;
			// Spaces before the parenthesis are dropped, so "Foo.Bar.Update ()" yields
			// "Foo.Bar.Update".
			while (stop > frameStart && st[stop - 1] == ' ')
			{
				stop--;
			}
			return new Callsite { FrameEnd = stop, FrameStart = frameStart };
		}

		private static void OnLog(string condition, string stackTrace, LogType type)
		{
			if (type != LogType.Exception || string.IsNullOrEmpty(stackTrace))
			{
				return;
			}

			Callsite k = FromStackTrace(stackTrace, false);
			if (k.FrameEnd < 0)
			{
				return;
			}

			Count(stackTrace.Substring(k.FrameStart, k.FrameEnd - k.FrameStart), condition);
		}

		private static void Count(string frame, string condition)
		{
			if (!counters.TryGetValue(frame, out Counter c))
			{
				// The table is bounded by dropping every counter past 2048. That also forgets Done
				// flags, so the `wrapped` set in Wrap has to stop a second patch.
				if (counters.Count > 2048)
				{
					counters.Clear();
				}

				c = new Counter { WindowStart = Environment.TickCount };
				counters[frame] = c;
			}

			if (c.Done)
			{
				return;
			}

			// Subtracting two int tick counts stays correct when Environment.TickCount wraps, as
			// long as the code runs unchecked.
			int now = Environment.TickCount;
			if (now - c.WindowStart > WindowMs)
			{
				c.WindowStart = now;
				c.Count = 0;
			}

			c.Count++;
			// Done is set at the moment of queueing, so a flood adds one pending entry rather than
			// one per exception.
			if (c.Count >= threshold)
			{
				c.Done = true;
				c.LastMessage = condition;
				pending.Add(new KeyValuePair<string, Counter>(frame, c));
			}
		}

		/// <summary>Applies queued wraps on the main thread, between frames rather than inside a flood.</summary>
		internal static void Tick()
		{
			// Tick runs from FrameStats.Update, so Harmony patches are applied there and never
			// from inside the log callback.
			if (pending.Count > 0)
			{
				for (int i = 0; i < pending.Count; i++)
				{
					string frame = pending[i].Key;
					string msg = pending[i].Value.LastMessage;

					// Each wrap goes through its own Plugin.Safe call, and frame and msg are
					// per-iteration locals captured by the lambda.
					Plugin.Safe("Firewall " + frame, () => Wrap(frame, msg));
				}
				pending.Clear();
			}

			// Streaks of destroyed components are swept every few seconds.
			if (streaks.Count > 0 && Time.unscaledTime > nextPurge)
			{
				// Streaks are swept at most once every 4 seconds of unscaled time, so the sweep
				// also runs while the game is paused.
				nextPurge = Time.unscaledTime + 4;
				purge.Clear();
				foreach (KeyValuePair<object, Streak> kv in streaks)
				{
					// Unity's overloaded == is true for a destroyed object. The dictionary
					// compares by reference, so this is the only place destroyed components are
					// found.
					if (kv.Key == null || (kv.Key is UnityEngine.Object u && u == null))
					{
						purge.Add(kv.Key);
					}
				}
				for (int i = 0; i < purge.Count; i++)
				{
					streaks.Remove(purge[i]);
				}
				purge.Clear();
			}

			if (TotalSwallowed > 0 && Time.unscaledTime > nextSummary)
			{
				// A summary is logged at most every 120 seconds, and only once something has been
				// swallowed.
				nextSummary = Time.unscaledTime + 120;
				Plugin.Log.LogInfo(Summary());
			}
		}

		internal static string Summary()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("Exception firewall: ").Append(TotalSwallowed).Append(" exceptions caught quietly, ")
				.Append(TotalSkipped).Append(" doomed calls not attempted");
			// Up to six component types with their swallowed counts.
			int rank = 0;
			// These are the first six types in the dictionary's enumeration order, not the six
			// highest counts.
			foreach (var kv in swallowedByType)
			{
				// The post-increment leaves rank at 7 on break, which is still > 0, so the closing
				// parenthesis is always added after any entry.
				if (rank++ >= 6)
				{
					break;
				}
				sb.Append(rank == 1 ? " (" : ", ").Append(kv.Key.Name).Append(": ").Append(kv.Value);
			}
			if (rank > 0)
			{
				sb.Append(")");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Resolves the named method on its declaring type and wraps it. If the type or method cannot be found,
		/// wrapping is skipped, so no risk is added to code that is already broken.
		/// </summary>
		private static void Wrap(string frame, string message)
		{
			// The last dot splits the type from the method: "A.B.Update" gives type "A.B" and
			// method "Update".
			int dot = frame.LastIndexOf('.');
			if (dot <= 0)
			{
				return;
			}

			string typeName = frame.Substring(0, dot);
			string methodName = frame.Substring(dot + 1);

			if (!EntryPoints.Contains(methodName))
			{
				return;
			}

			if (typeName.IndexOf('[') >= 0 || typeName.IndexOf('`') >= 0)
			{
				return; // nested or generic classes: resolving these by name is a guess, and a wrong guess is a wrapped nothing
			}

			Type t = null;
			// The first loaded assembly that defines the name wins.
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				t = a.GetType(typeName, false);
				if (t != null)
				{
					break;
				}
			}
			if (t == null || !typeof(MonoBehaviour).IsAssignableFrom(t))
			{
				return;
			}

			// Never our own assembly: wrapping our code would make us quietly hide our own bugs, which is the
			// opposite of what an exception firewall is for.
			if (t.Assembly == typeof(ExceptionFirewall).Assembly)
			{
				return;
			}

			// The method declared on the type itself, not one inherited from a base.
			MethodInfo m = null;
			foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				// Only the first matching overload is taken.
				if (mi.Name == methodName && mi.ReturnType == typeof(void) && !mi.IsAbstract && !mi.IsGenericMethod
					&& mi.GetMethodBody() != null) // extern/internal-call implementations exist as MethodInfo but cannot be patched
				{
					m = mi;
					break;
				}
			}
			// This also guards against wrapping twice after counters were cleared.
			if (m == null || wrapped.Contains(m))
			{
				return;
			}

			// Methods of the game itself are only caught, never backed off.
			bool gameOwn = t.Assembly == typeof(RayCastTrail).Assembly;

			// Empty parameter lists only.
			bool throttle = maxSkip > 0 && !gameOwn
				&& Throttled.Contains(methodName) && m.GetParameters().Length == 0;

			if (throttle)
			{
				// Gate hands __state to the finalizer, so a skipped call, which throws nothing, is
				// not taken as a clean run that ends the streak.
				Plugin.Harmony.Patch(m, prefix: new HarmonyMethod(typeof(ExceptionFirewall), nameof(Gate)) { priority = Priority.First },
					finalizer: new HarmonyMethod(typeof(ExceptionFirewall), nameof(SwallowAndBackOff)));
			}
			else
			{
				Plugin.Harmony.Patch(m, finalizer: new HarmonyMethod(typeof(ExceptionFirewall), nameof(Swallow)));
			}
			wrapped.Add(m);

			// Only the first line of the message is logged.
			string line = message ?? "";
			int nl = line.IndexOf('\n');
			if (nl > 0)
			{
				line = line.Substring(0, nl);
			}
			Plugin.Log.LogWarning(frame + "() threw " + threshold + "+ exceptions within 10 seconds (" + line +
				"). Overdrive now catches them at the source so they no longer flood the log" + (throttle
					? ", and retries a component that keeps failing only every few frames." : "."));
		}

		private static void Count(object instance)
		{
			// Swallowed exceptions never reach Unity's log, so they are added to the frame
			// statistics here.
			TotalSwallowed++;
			FrameStats.ExceptionCount++;
			// A null instance, as in a static method, is counted under object.
			Type key = instance != null ? instance.GetType() : typeof(object);
			swallowedByType.TryGetValue(key, out int n);
			swallowedByType[key] = n + 1;
		}

		/// <summary>Finalizer that counts and drops the exception.</summary>
		private static Exception Swallow(Exception __exception, object __instance)
		{
			if (__exception != null)
			{
				Count(__instance);
			}
			// A Harmony finalizer that returns null suppresses the exception.
			return null;
		}

		private static bool Gate(object __instance, out bool __state)
		{
			__state = false;
			// This fast path costs nothing when no component is being throttled.
			if (streaks.Count == 0)
			{
				return true;
			}
			if (__instance != null && streaks.TryGetValue(__instance, out Streak s) && UnityEngine.Time.frameCount < s.SkipUntilFrame)
			{
				// This marks the call as skipped rather than run.
				__state = true;
				TotalSkipped++;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Drops the exception and, from the third throw in a row, skips the instance's next calls for an
		/// exponentially growing number of frames, capped at <b>maxSkip</b>.
		/// </summary>
		private static Exception SwallowAndBackOff(Exception __exception, object __instance, bool __state)
		{
			if (__exception == null)
			{
				// A clean call that really ran ends the streak.
				if (!__state && streaks.Count > 0 && __instance != null)
				{
					streaks.Remove(__instance);
				}
				return null;
			}

			Count(__instance);

			if (__instance != null)
			{
				if (!streaks.TryGetValue(__instance, out Streak s))
				{
					s = new Streak();
					streaks[__instance] = s;
				}
				s.Throws++;
				// With maxSkip 30, throws 1 to 2 skip nothing and throws 3, 4, 5, 6, 7, 8 skip 1,
				// 2, 4, 8, 16, 30 frames. The shift is capped at 10, so it can't overflow.
				int skip = s.Throws < 3 ? 0 : Math.Min(1 << Math.Min(s.Throws - 3, 10), maxSkip);
				// The +1 makes skip the number of whole frames passed over. Even with skip 0,
				// later calls in the same frame are skipped, for example repeated OnGUI or
				// FixedUpdate calls.
				s.SkipUntilFrame = UnityEngine.Time.frameCount + skip + 1;
			}

			return null;
		}
	}
}
