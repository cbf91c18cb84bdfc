using System.IO;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
	/// <summary>
	/// Caches asset bundles loaded from a stream as LZ4 files, keyed by the SHA-1 of their bytes. On a hit the
	/// cached file is loaded instead of decompressing the original again; on a miss the bytes are written out
	/// and recompressed in the background once Unity has loaded the bundle.
	/// </summary>
	internal static class BundleCache
	{
		private static string dir;
		internal static int Hits;
		internal static int Stored;

		internal static void Install()
		{
			if (!Settings.BundleCache.Value)
			{
				return;
			}

			dir = Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "cache"), "overdrive-bundles");
			Directory.CreateDirectory(dir);

			System.Reflection.MethodInfo m = AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromStream), new[] { typeof(Stream) });
			if (m == null)
			{
				return;
			}

			Plugin.Harmony.Patch(m,
				prefix: new HarmonyMethod(typeof(BundleCache), nameof(Prefix)) { priority = Priority.First },
				postfix: new HarmonyMethod(typeof(BundleCache), nameof(Postfix)));
			StartupPatches.Active.Add(nameof(BundleCache));
		}

		private static bool Prefix(Stream stream, ref AssetBundle __result, out string __state)
		{
			__state = null;
			try
			{
				// The stream has to be seekable so it can be read whole and then rewound for the
				// original load.
				if (stream == null || !stream.CanSeek || !stream.CanRead)
				{
					return true;
				}

				long at = stream.Position;
				// Reads from the current position to the end. A length too large for an array
				// throws and is caught below, so the game's own load runs.
				byte[] bytes = new byte[stream.Length - at];
				int got = 0;
				while (got < bytes.Length)
				{
					int n = stream.Read(bytes, got, bytes.Length - got);
					if (n <= 0)
					{
						break;
					}
					got += n;
				}
				// The stream is rewound before any early return, so the original LoadFromStream
				// sees it exactly as passed in.
				stream.Position = at;
				// A short read skips caching and leaves the load to the game.
				if (got != bytes.Length)
				{
					return true;
				}

				string hash;
				using (SHA1 sha = SHA1.Create())
				{
					// The key is 40 uppercase hex characters with no dashes.
					hash = System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
				}

				// A cached .lz4 is loaded instead; one that fails to load is deleted.
				string cached = Path.Combine(dir, hash + ".lz4");
				if (File.Exists(cached))
				{
					AssetBundle bundle = AssetBundle.LoadFromFile(cached);
					if (bundle != null)
					{
						__result = bundle;
						Hits++;
						return false;
					}
					// After a failed load the cache is rebuilt from this stream below.
					try { File.Delete(cached); } catch { }
				}

				// No cache yet: keep the original bytes for the recompression in Postfix.
				string src = Path.Combine(dir, hash + ".src");
				// An existing .src is reused rather than overwritten.
				if (!File.Exists(src))
				{
					File.WriteAllBytes(src, bytes);
				}
				// __state is set only when a .src exists, so Postfix recompresses only on a miss.
				__state = hash;
			}
			catch (System.Exception e) { Plugin.Log.LogDebug($"bundle cache: {e.Message}"); }
			return true;
		}

		// Recompresses the saved .src to .lz4 through a temporary file, then removes the .src.
		private static void Postfix(AssetBundle __result, string __state)
		{
			// Nothing is stored when the original load failed.
			if (__state == null || __result == null)
			{
				return;
			}
			try
			{
				string src = Path.Combine(dir, __state + ".src");
				string dst = Path.Combine(dir, __state + ".lz4");
				// Writing to .tmp means a half-written file is never seen as a .lz4 by Prefix.
				var op = AssetBundle.RecompressAssetBundleAsync(src, dst + ".tmp",
					BuildCompression.LZ4Runtime, 0, ThreadPriority.Low);
				op.completed += _ =>
				{
					try
					{
						if (op.success && File.Exists(dst + ".tmp"))
						{
							// File.Move in .NET Framework throws when the target exists, so the
							// target is deleted first.
							if (File.Exists(dst))
							{
								File.Delete(dst);
							}
							File.Move(dst + ".tmp", dst);
							Stored++;
						}
						else if (File.Exists(dst + ".tmp"))
						{
							File.Delete(dst + ".tmp");
						}
						// The .src is removed whether or not recompression succeeded.
						File.Delete(src);
					}
					catch { }
				};
			}
			catch (System.Exception e) { Plugin.Log.LogDebug($"bundle cache store: {e.Message}"); }
		}
	}
}
