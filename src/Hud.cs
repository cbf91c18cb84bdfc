/*
 * Draws a small statistics overlay in the top-left corner and watches the HUD and benchmark keys.
 * Poll is not a Unity message, so it runs only when something calls it. It toggles visibility,
 * starts a benchmark from the main menu, and enables or disables the component. When the component
 * is disabled, OnGUI stops running, so it costs nothing while hidden. Flash re-enables the overlay
 * for ten seconds to show a message. OnGUI rebuilds the text at most four times a second.
 */
using System;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace Overdrive
{
    class Hud : MonoBehaviour
    {
        internal static Hud Instance;

        static string flash;
        static float flashUntil;

        float nextRefresh;
        string text = "";
        GUIStyle style;
        Texture2D background;
        bool show;

        void Awake()
        {
            Instance = this;
            show = Settings.HudEnabled.Value;
            // A hidden HUD starts disabled, so no OnGUI calls happen until it is shown or flashed.
            enabled = show;
        }

        internal static void Flash(string message)
        {
            flash = message;
            flashUntil = Time.unscaledTime + 10f;
            if (Instance != null) Instance.enabled = true;
        }

        internal void Poll()
        {
            if (Settings.HudKey.Value.IsDown())
            {
                show = !show;
                Settings.HudEnabled.Value = show;
            }
            // This picks up changes made to the setting from outside, such as a config editor.
            if (show != Settings.HudEnabled.Value) show = Settings.HudEnabled.Value;

            // A benchmark starts only on the main menu, outside an online room or in offline mode,
            // with no game playing and none already running.
            if (!Benchmark.Running && Settings.BenchKey.Value.IsDown() &&
                MainMenuHandler.instance != null &&
                (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) &&
                (GameManager.instance == null || !GameManager.instance.isPlaying))
            {
                var bench = gameObject.AddComponent<Benchmark>();
                bench.Spec = new BenchSpec { Seeds = new[] { 1, 2, 3 }, Tag = "manual", Quit = false };
                Flash("Overdrive benchmark started - hands off for about two minutes...");
            }

            // The component stays enabled while the HUD is shown or a flash is still within its
            // ten seconds.
            var want = show || Time.unscaledTime < flashUntil;
            if (enabled != want) enabled = want;
        }

        void OnGUI()
        {
            // Layout and input events are skipped, so the label is built and drawn once per
            // repaint.
            if (Event.current.type != EventType.Repaint) return;
            // The style is built on first use, because GUI.skin can only be read inside OnGUI.
            if (style == null)
            {
                background = new Texture2D(1, 1);
                background.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
                background.Apply();
                style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.Max(13, Screen.height / 80),
                    richText = false,
                };
                style.normal.textColor = Color.white;
                style.normal.background = background;
                style.padding = new RectOffset(8, 8, 6, 6);
            }

            if (Time.unscaledTime > nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.25f;
                text = Build();
            }

            var size = style.CalcSize(new GUIContent(text));
            GUI.Label(new Rect(10, 10, size.x, size.y), text, style);
        }

        string Build()
        {
            // Invariant culture keeps the decimal point the same whatever the system locale.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new StringBuilder(256);

            if (Time.unscaledTime < flashUntil && flash != null) sb.AppendLine(flash);

            // A flash alone still shows when the HUD is hidden; the statistics need both the HUD
            // and a FrameStats instance.
            if (show && FrameStats.Instance != null)
            {
                var now = FrameStats.Instance.Recent(120);
                var tail = FrameStats.Instance.Recent(1000);
                sb.AppendFormat(
                    ci, "Overdrive {0}   {1:F0} fps   1% low {2:F0}   worst {3:F1} ms\n",
                    Plugin.Version, now.AvgFps, tail.Low1Fps, tail.MaxMs);
                sb.AppendFormat(
                    ci, "bullets {0}   GC {1} ({2})   heap {3:F0} MB\n",
                    BulletTracker.Live, GC.CollectionCount(0),
                    GcGovernor.StateText, GC.GetTotalMemory(false) / 1048576.0);
                sb.AppendFormat(
                    ci, "log lines suppressed {0}   exceptions caught {1} in {2} methods",
                    LogGuard.TotalSuppressed, ExceptionFirewall.TotalSwallowed,
                    ExceptionFirewall.WrappedCount);

                if (!string.IsNullOrEmpty(NetStats.HudLine)) sb.Append('\n').Append(NetStats.HudLine);
            }

            // TrimEnd drops the newline that AppendLine leaves after a flash shown without
            // statistics.
            return sb.ToString().TrimEnd();
        }
    }
}
