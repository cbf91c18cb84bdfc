/*
 * Install puts a prefix on Optionshandler.ApplyOptions. When this component is attached, it also
 * waits in Update until Optionshandler.instance exists and two real-time seconds have passed since
 * Start. It then calls Apply once and disables itself. Apply does nothing in batch mode or in the
 * game's own mode. Otherwise it calls Screen.SetResolution only when the current mode or size
 * differs from the target, and any exception is logged as a warning.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    // Display mode chosen in the settings:
    //
    //   Game's choice: ApplyOptions applies the saved pick untouched
    //   Borderless:    fullscreen window at the desktop's native size
    //   Exclusive:     exclusive fullscreen on the current dropdown pick
    //   Windowed:      windowed on the current dropdown pick
    //
    // Besides the ApplyOptions hook, the mode is applied once shortly after
    // startup, when the options handler exists.
    internal class DisplayModeApplier : MonoBehaviour
    {
        private float startedAt;
        private bool appliedOnce;

        internal static void Install()
        {
            var hook = AccessTools.Method(typeof(Optionshandler), "ApplyOptions");
            if (hook != null)
            {
                Plugin.Harmony.Patch(hook,
                    prefix: new HarmonyMethod(typeof(DisplayModeApplier),
                        nameof(InsteadOfGameApply)));
            }
        }

        // Outside the game's own mode this replaces ApplyOptions: the display
        // is set by Apply, while VSync and the volumes are applied as the game
        // does.
        private static bool InsteadOfGameApply()
        {
            // In batch mode the game's ApplyOptions is still replaced, but only VSync and volumes
            // are applied, not the display.
            bool headless = Application.isBatchMode;
            if (!headless && Settings.Display.Value == DisplayMode.GameDefault)
            {
                return true;
            }
            if (!headless)
            {
                Apply();
            }
            // The vSync flag maps to a vSyncCount of 1 or 0.
            QualitySettings.vSyncCount = Optionshandler.vSync ? 1 : 0;
            // If the volume manager does not exist yet, volumes are not applied on this call.
            if (SoundImplementation.SoundVolumeManager.Instance != null)
            {
                SoundImplementation.SoundVolumeManager.Instance.SetAudioMixerVolumes(
                    Optionshandler.vol_Master,
                    Optionshandler.vol_Music,
                    Optionshandler.vol_Sfx);
            }
            // Skipping the game's ApplyOptions keeps its own resolution call from overriding what
            // Apply just set.
            return false;
        }

        private void Start()
        {
            // realtimeSinceStartup is unscaled time, so the two-second delay is not affected by
            // Time.timeScale.
            startedAt = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            if (appliedOnce)
            {
                return;
            }
            // Example: if Start ran at 5.0 s, Apply runs on the first frame at or after 7.0 s in
            // which the options handler exists.
            if (Optionshandler.instance == null
                || Time.realtimeSinceStartup - startedAt < 2f)
            {
                return;
            }
            // The flag, together with disabling the component so Unity stops calling Update, makes
            // this startup apply happen once.
            appliedOnce = true;
            Apply();
            enabled = false;
        }

        internal static void Apply()
        {
            if (Application.isBatchMode)
            {
                return;
            }
            DisplayMode mode = Settings.Display.Value;
            if (mode == DisplayMode.GameDefault)
            {
                return;
            }
            try
            {
                switch (mode)
                {
                    case DisplayMode.Borderless:
                        // systemWidth and systemHeight give the monitor's native size, not the
                        // current window size.
                        int width = Display.main.systemWidth;
                        int height = Display.main.systemHeight;
                        // If the display reports a size of zero or less, the display is left
                        // unchanged.
                        if (width <= 0 || height <= 0)
                        {
                            return;
                        }
                        // SetResolution is only called when the mode or size differs, so repeated
                        // ApplyOptions calls do not cause another mode switch or another log line.
                        if (Screen.fullScreenMode != FullScreenMode.FullScreenWindow
                            || Screen.width != width
                            || Screen.height != height)
                        {
                            Screen.SetResolution(width, height, FullScreenMode.FullScreenWindow);
                            Plugin.Log.LogInfo("Display: borderless fullscreen at native "
                                + width.ToString() + "x" + height.ToString());
                        }
                        break;
                    case DisplayMode.Exclusive:
                        // A change of mode or of the dropdown size triggers SetResolution.
                        if (Screen.fullScreenMode != FullScreenMode.ExclusiveFullScreen
                            || Screen.width != Optionshandler.resolution.width
                            || Screen.height != Optionshandler.resolution.height)
                        {
                            Screen.SetResolution(
                                Optionshandler.resolution.width,
                                Optionshandler.resolution.height,
                                FullScreenMode.ExclusiveFullScreen);
                        }
                        break;
                    case DisplayMode.Windowed:
                        // This is the same check as the exclusive case, but against Windowed at
                        // the dropdown size.
                        if (Screen.fullScreenMode != FullScreenMode.Windowed
                            || Screen.width != Optionshandler.resolution.width
                            || Screen.height != Optionshandler.resolution.height)
                        {
                            Screen.SetResolution(
                                Optionshandler.resolution.width,
                                Optionshandler.resolution.height,
                                FullScreenMode.Windowed);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, and the display stays as it was before the call.
                Plugin.Log.LogWarning("Display mode could not be applied: " + e.Message);
            }
        }
    }
}
