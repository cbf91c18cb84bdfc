using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Overdrive
{
	/// <summary>
	/// Measures the wall time between consecutive Update calls, keeps the most recent frames in a ring and,
	/// while capturing, every frame together with garbage collections, heap size, exceptions and live bullets.
	/// It also drives the exception firewall and the HUD once per frame.
	/// </summary>
	internal class FrameStats : MonoBehaviour
	{
		internal static FrameStats Instance;

		/// <summary>A fixed ring, because the whole point is to see the seconds BEFORE a hitch.</summary>
		private const int RingSize = 1024; // ~17 s at 60 fps, so the spike itself is inside it

		private readonly float[] ring = new float[RingSize];
		private int ringPos;
		private int ringCount;
		private long lastTicks;

		/// <summary>
		/// Capacity is preallocated for 65,536 frames, about 18 minutes at 60 fps.
		/// </summary>
		private readonly List<float> capture = new List<float>(1 << 16);
		private bool capturing;
		private int gcAtStart;
		private long heapAtStart;
		private int excAtStart;
		private long bulletSamples;
		private long bulletSum;
		private int bulletPeak;

		/// <summary>
		/// Logged exceptions plus those the exception firewall swallowed. A capture reports the difference from
		/// its start.
		/// </summary>
		internal static int ExceptionCount;

		private void Awake()
		{
			Instance = this;
			// The first Update then measures from Awake rather than from zero.
			lastTicks = Stopwatch.GetTimestamp();
			Plugin.Safe(nameof(BulletTracker), BulletTracker.Install);

			Application.logMessageReceived += CountExceptions;
		}

		/// <summary>Counts exceptions, not other log messages.</summary>
		private static void CountExceptions(string condition, string stackTrace, LogType type)
		{
			if (type == LogType.Exception)
			{
				ExceptionCount++;
			}
		}

		private void Update()
		{
			// The firewall's queued wraps and sweeps run here once per frame.
			ExceptionFirewall.Tick();
			if (Hud.Instance != null)
			{
				Hud.Instance.Poll();
			}

			long now = Stopwatch.GetTimestamp();
			// If the tick difference equals Stopwatch.Frequency / 60, the result is 16.67 ms.
			float ms = (float)((now - lastTicks) * 1000.0 / Stopwatch.Frequency);
			lastTicks = now;

			ring[ringPos] = ms;
			// Overwrites the oldest entry once 1024 frames have been stored.
			ringPos = (ringPos + 1) % RingSize;
			if (ringCount < RingSize)
			{
				ringCount++;
			}

			if (capturing)
			{
				capture.Add(ms);
				int live = BulletTracker.Live;
				bulletSum += live;
				bulletSamples++;
				if (live > bulletPeak)
				{
					bulletPeak = live;
				}
			}
		}

		internal void BeginCapture()
		{
			capture.Clear();
			capturing = true;
			// Generation 0 counts also rise with every generation 1 or 2 collection.
			gcAtStart = System.GC.CollectionCount(0);
			// false means no collection is forced, so measuring does not change the heap.
			heapAtStart = System.GC.GetTotalMemory(false);
			excAtStart = ExceptionCount;
			bulletSamples = bulletSum = 0;
			bulletPeak = 0;
		}

		internal FrameSummary EndCapture()
		{
			capturing = false;
			FrameSummary s = Summarize(capture);
			s.GcCollections = System.GC.CollectionCount(0) - gcAtStart;
			s.HeapStartBytes = heapAtStart;
			s.HeapEndBytes = System.GC.GetTotalMemory(false);
			s.Exceptions = ExceptionCount - excAtStart;
			s.PeakBullets = bulletPeak;
			s.AvgBullets = bulletSamples > 0 ? (double)bulletSum / bulletSamples : 0;
			return s;
		}

		/// <summary>The last N frames, for reporting state rather than a comparable number.</summary>
		internal FrameSummary Recent(int frames)
		{
			List<float> tail = new List<float>(frames);
			int n = System.Math.Min(frames, ringCount);
			for (int i = 0; i < n; i++)
			{
				// Reads newest first. With ringPos 0 the first index is 1023. Order does not
				// matter, because Summarize sorts.
				int idx = (ringPos - 1 - i + RingSize) % RingSize;
				tail.Add(ring[idx]);
			}
			return Summarize(tail);
		}

		internal static FrameSummary Summarize(List<float> frames)
		{
			FrameSummary s = new FrameSummary { Frames = frames.Count };
			if (frames.Count == 0)
			{
				return s;
			}

			float[] sorted = frames.ToArray();
			System.Array.Sort(sorted);

			double sum = 0;
			for (int i = 0; i < sorted.Length; i++)
			{
				float ms = sorted[i];
				sum += ms;
				// The thresholds correspond to about 165, 60 and 30 fps.
				if (ms > 6.0606f) s.Over6Ms++;
				if (ms > 16.667f) s.Over16Ms++;
				if (ms > 33.333f) s.Over33Ms++;
			}

			s.Seconds = sum / 1000.0;
			// AvgFps comes from the mean frame time, so it equals frames divided by seconds.
			s.AvgMs = sum / sorted.Length;
			s.P50Ms = Pct(sorted, 0.50);
			s.P95Ms = Pct(sorted, 0.95);
			s.P99Ms = Pct(sorted, 0.99);
			s.P999Ms = Pct(sorted, 0.999);
			s.MaxMs = sorted[sorted.Length - 1];
			s.AvgFps = 1000.0 / s.AvgMs;

			// "1% low" = average FPS across the slowest 1% of frames -- the standard definition.
			s.Low1Fps = 1000.0 / AvgOfWorst(sorted, 0.01);
			s.Low01Fps = 1000.0 / AvgOfWorst(sorted, 0.001);
			return s;
		}

		private static double Pct(float[] sorted, double p)
		{
			// Nearest rank. For 200 frames, p95 gives index 189, the 190th smallest, and p99.9
			// gives the maximum.
			int i = (int)System.Math.Ceiling(p * sorted.Length) - 1;
			if (i < 0) i = 0;
			if (i >= sorted.Length) i = sorted.Length - 1;
			return sorted[i];
		}

		private static double AvgOfWorst(float[] sorted, double fraction)
		{
			// Math.Round rounds half to even, so 250 frames at 1% give 2 frames, not 3. At least
			// one frame is always used.
			int n = System.Math.Max(1, (int)System.Math.Round(sorted.Length * fraction));
			double sum = 0;
			for (int i = sorted.Length - n; i < sorted.Length; i++)
			{
				sum += sorted[i];
			}
			return sum / n;
		}
	}
}
