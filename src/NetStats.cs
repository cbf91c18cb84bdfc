/*
 * Harmony postfixes on PhotonNetwork's RPC overloads and on Unbound's NetworkingManager RPC
 * methods count each outgoing RPC by name into one static table, skipping offline mode. The
 * NetStats component's Update re-applies the configured send rate every three seconds. When
 * network logging is on, it also notes joining or leaving an online room, samples ping and the
 * outgoing queue once a second into HudLine, and every 30 seconds writes a summary to the plugin
 * log and network.log. StartWindow resets the counters and snapshots Photon's running totals, so
 * each summary reports the change within its window. RegionChoice replaces the best-region connect
 * with a direct connect to a configured region.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Counts outgoing RPCs by method name so a slow round can be traced to the mod that is
    /// sending them. RPCs are counted in PhotonNetwork's RPC methods and in Unbound's
    /// NetworkingManager.
    /// </summary>
    internal class NetStats : MonoBehaviour
    {
        internal static NetStats Instance;
        /// <summary>
        /// Cleared whenever logging is off or no online room is joined, and otherwise rebuilt once
        /// a second.
        /// </summary>
        internal static string HudLine = "";
        /// <summary>
        /// Static so the static Harmony postfixes can reach it. Keys are RPC method names, or
        /// "Type.Method" for Unbound calls, and the table is cleared at every window start.
        /// </summary>
        private static readonly Dictionary<string, int> rpcOut = new Dictionary<string, int>(128);
        private static int rpcTotal;
        /// <summary>
        /// Frame count at window start, used to ask FrameStats for exactly the frames that fall
        /// inside the window.
        /// </summary>
        private static int windowStartFrame;
        /// <summary>
        /// One ping sample per second of the current window, sorted only in a copy when the window
        /// is logged.
        /// </summary>
        private readonly List<int> pings = new List<int>(64);
        private float windowStart;
        private float nextSample;
        private float nextLog;
        private float nextApply;
        private string logPath;
        private int resentAtStart;
        private int maxQueueOut;
        private long bytesOutAtStart;
        private long bytesInAtStart;
        private bool wasInRoom;

        /// <summary>
        /// Must run before any counting can happen. If the Unbound type is not loaded, TypeByName
        /// returns null and only Photon's calls are counted.
        /// </summary>
        internal static void Install()
        {
            var postfix = new HarmonyMethod(typeof(NetStats), nameof(CountRpc));
            foreach (var method in typeof(PhotonNetwork).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.Name != "RPC") continue;
                var parameters = method.GetParameters();
                // Requiring PhotonView then string as the first two parameters lets the postfix
                // bind __1 to the method name on every overload it patches.
                if (parameters.Length < 2 || parameters[0].ParameterType != typeof(PhotonView) || parameters[1].ParameterType != typeof(string)) continue;
                Plugin.Harmony.Patch(method, postfix: postfix);
            }
            var manager = AccessTools.TypeByName("UnboundLib.Networking.NetworkingManager");
            if (manager != null)
            {
                var unboundPostfix = new HarmonyMethod(typeof(NetStats), nameof(CountUnboundRpc));
                foreach (var method in manager.GetMethods(BindingFlags.Static | BindingFlags.Public))
                {
                    if (!method.Name.StartsWith("RPC")) continue;
                    var parameters = method.GetParameters();
                    // Exactly five parameters starting with Type then string, so that
                    // CountUnboundRpc's __0 and __1 bind to the target type and the method name.
                    if (parameters.Length != 5 || parameters[0].ParameterType != typeof(Type) || parameters[1].ParameterType != typeof(string)) continue;
                    Plugin.Harmony.Patch(method, postfix: unboundPostfix);
                }
            }
        }

        /// <summary>
        /// __1 is Harmony's binding by position to the second argument, which is the RPC name. A
        /// null name is counted under "?".
        /// </summary>
        private static void CountRpc(string __1)
        {
            if (PhotonNetwork.OfflineMode) return;
            Bump(__1 ?? "?");
        }

        private static void CountUnboundRpc(Type __0, string __1)
        {
            if (PhotonNetwork.OfflineMode) return;
            // For example, a call with type Foo and name "Bar" is counted as "Foo.Bar", and with a
            // null type it is counted as just "Bar".
            Bump((__0 != null ? __0.Name + "." : "") + (__1 ?? "?"));
        }

        private static void Bump(string key)
        {
            // A missing key leaves n at 0, so the first call for a name stores 1.
            rpcOut.TryGetValue(key, out var n);
            rpcOut[key] = n + 1;
            rpcTotal++;
        }

        private void Awake()
        {
            Instance = this;
            Directory.CreateDirectory(Plugin.DataDir);
            logPath = Path.Combine(Plugin.DataDir, "network.log");
        }

        private void Update()
        {
            var now = Time.unscaledTime;
            // This runs every three seconds even when network logging is switched off.
            if (now > nextApply)
            {
                nextApply = now + 3f;
                ApplySettings();
            }
            if (!Settings.NetLogging.Value) { HudLine = ""; return; }
            bool inRoom = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
            // A change in either direction starts a new window before the message is written, so
            // counts from before a join or leave never reach a summary.
            if (inRoom != wasInRoom)
            {
                wasInRoom = inRoom;
                StartWindow(now);
                Write(inRoom
                    ? "joined online room '" + SafeRoom() + "' in region " + PhotonNetwork.CloudRegion + " with " + PhotonNetwork.CurrentRoom.PlayerCount + " players, I am " + (PhotonNetwork.IsMasterClient ? "host" : "client")
                    : "left online play");
            }
            if (!inRoom) { HudLine = ""; return; }
            if (now > nextSample)
            {
                nextSample = now + 1f;
                var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
                pings.Add(PhotonNetwork.GetPing());
                int queued = peer.QueuedOutgoingCommands;
                if (queued > maxQueueOut) maxQueueOut = queued;
                // Clamping to one second keeps early rates from inflating: 10 RPCs after 0.4 s
                // show as 10/s, not 25/s.
                float seconds = Mathf.Max(1f, now - windowStart);
                // The resent figure is the change since the window started, not Photon's running
                // total.
                HudLine = string.Format(CultureInfo.InvariantCulture, "online: {0} ping {1} ms (±{2})  rpc out {3:F0}/s  resent {4}  queue {5}",
                    PhotonNetwork.CloudRegion, PhotonNetwork.GetPing(), peer.RoundTripTimeVariance,
                    rpcTotal / seconds, peer.ResentReliableCommands - resentAtStart, queued);
            }
            // When 30 seconds have passed, the summary is written and a fresh window begins.
            if (now > nextLog) { LogWindow(now); StartWindow(now); }
        }

        private static string SafeRoom()
        {
            // Any exception, such as reading a room that is null, yields "?" so the join message
            // is still written.
            try { return PhotonNetwork.CurrentRoom.Name; }
            catch { return "?"; }
        }

        private void StartWindow(float now)
        {
            windowStart = now;
            nextLog = now + 30f;
            windowStartFrame = Time.frameCount;
            rpcOut.Clear();
            rpcTotal = 0;
            pings.Clear();
            maxQueueOut = 0;
            // If reading the peer throws, the failure is ignored and the snapshot fields keep
            // their earlier values.
            try
            {
                var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
                peer.TrafficStatsEnabled = true;
                resentAtStart = peer.ResentReliableCommands;
                bytesOutAtStart = peer.TrafficStatsOutgoing != null ? peer.TrafficStatsOutgoing.TotalPacketBytes : 0;
                bytesInAtStart = peer.TrafficStatsIncoming != null ? peer.TrafficStatsIncoming.TotalPacketBytes : 0;
            }
            catch { }
        }

        private void LogWindow(float now)
        {
            // With no ping sample yet, nothing is written, but the caller still starts a new
            // window.
            if (pings.Count == 0) return;
            float seconds = Mathf.Max(1f, now - windowStart);
            var samples = pings.ToArray();
            Array.Sort(samples);
            // Length/2 after sorting picks the upper middle value for an even count: with 30
            // samples it takes index 15.
            int median = samples[samples.Length / 2];
            int worst = samples[samples.Length - 1];
            var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
            long bytesOut = peer.TrafficStatsOutgoing != null ? peer.TrafficStatsOutgoing.TotalPacketBytes - bytesOutAtStart : 0;
            long bytesIn = peer.TrafficStatsIncoming != null ? peer.TrafficStatsIncoming.TotalPacketBytes - bytesInAtStart : 0;
            // At least one frame is requested. Without FrameStats, the default value of the result
            // type is used for the fps figures.
            var hitch = FrameStats.Instance != null ? FrameStats.Instance.Recent(Math.Max(1, Time.frameCount - windowStartFrame)) : default;
            var sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "region {0} | players {1} | {2} | ping median {3} ms, worst {4} ms, variance {5} | resent packets {6} | max outgoing queue {7} | up {8:F1} KB/s, down {9:F1} KB/s | fps {10:F0} (1% low {11:F0}) | rpc out {12:F1}/s",
                PhotonNetwork.CloudRegion, PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 0,
                PhotonNetwork.IsMasterClient ? "host" : "client", median, worst, peer.RoundTripTimeVariance,
                peer.ResentReliableCommands - resentAtStart, maxQueueOut,
                bytesOut / 1024.0 / seconds, bytesIn / 1024.0 / seconds, hitch.AvgFps, hitch.Low1Fps, rpcTotal / seconds);
            if (rpcOut.Count > 0)
            {
                var list = new List<KeyValuePair<string, int>>(rpcOut);
                // Sorts by descending count, so the next loop lists the six busiest RPC names.
                list.Sort((a, b) => b.Value.CompareTo(a.Value));
                sb.Append(" [");
                for (int i = 0; i < Math.Min(6, list.Count); i++)
                {
                    if (i > 0) sb.Append(", ");
                    // Each name is shown as a per-second rate: 300 calls over 30 s prints
                    // "10.0/s".
                    sb.Append(list[i].Key).Append(' ').Append((list[i].Value / seconds).ToString("F1", CultureInfo.InvariantCulture)).Append("/s");
                }
                sb.Append(']');
            }
            Write(sb.ToString());
        }

        private void Write(string line)
        {
            // Only the file copy carries the clock time. The BepInEx log line gets the "[net]"
            // prefix instead.
            var stamped = DateTime.Now.ToString("HH:mm:ss") + "  " + line;
            Plugin.Log.LogInfo("[net] " + line);
            // File errors are swallowed so that a locked or missing log file cannot throw out of
            // Update.
            try { File.AppendAllText(logPath, stamped + Environment.NewLine); }
            catch { }
        }

        private static void ApplySettings()
        {
            if (!Plugin.RuntimeOn) return;
            int rate = Settings.NetSendRate.Value;
            // A rate of zero or less leaves Photon's rate untouched, and nothing is written when
            // the rate already matches.
            if (rate > 0 && PhotonNetwork.SendRate != rate)
            {
                // The serialization rate is lowered first so it never exceeds the send rate. With
                // rate 20, a serialization rate of 30 becomes 20, while 10 stays at 10.
                if (PhotonNetwork.SerializationRate > rate) PhotonNetwork.SerializationRate = rate;
                PhotonNetwork.SendRate = rate;
            }
        }
    }

    /// <summary>Connects to the configured region instead of pinging all of them.</summary>
    internal static class RegionChoice
    {
        internal static void Install()
        {
            // An empty or "auto" region installs no patch, so Photon picks the region by pinging
            // as usual.
            var region = (Settings.NetRegion.Value ?? "").Trim().ToLowerInvariant();
            if (region.Length == 0 || region == "auto") return;
            var method = AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.ConnectToBestCloudServer));
            if (method == null) return;
            Plugin.Harmony.Patch(method, prefix: new HarmonyMethod(typeof(RegionChoice), nameof(UseFixedRegion)));
            ModPatches.Active.Add("Region:" + region);
        }

        /// <summary>
        /// The setting is read again on each call, so a later change to empty or "auto" lets the
        /// original method run. Returning false skips the original and reports ConnectToRegion's
        /// result instead.
        /// </summary>
        private static bool UseFixedRegion(ref bool __result)
        {
            var region = (Settings.NetRegion.Value ?? "").Trim().ToLowerInvariant();
            if (region.Length == 0 || region == "auto") return true;
            __result = PhotonNetwork.ConnectToRegion(region);
            return false;
        }
    }
}
