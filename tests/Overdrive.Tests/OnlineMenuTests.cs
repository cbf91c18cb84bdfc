/*
 * Drives the options page, online play and the display mode through real menu clicks in separate
 * host runs, then checks what those runs leave behind: the config file, the network log, and the
 * Active and GUI output lines. WithConfig prepares a fresh root with a config file before the host
 * starts, so the host reads it at launch. The display test then boots the game in-process and
 * applies options directly. It finishes by switching back to borderless so later tests start from
 * that mode.
 */
using System.IO;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Overdrive.Tests
{
    /// <summary>The options page, online play and the display mode, reached through the menus as a player does.</summary>
    public class OnlineMenuTests
    {
        private static HostRun WithConfig(string cfg, params string[] args)
        {
            // Each run gets its own root, so config files written by one test never reach another.
            string root = HostRun.NewRoot();
            Directory.CreateDirectory(Path.Combine(root, "config"));
            File.WriteAllText(Path.Combine(root, "config", "overdrive.rounds.performance.cfg"), cfg);
            return HostRun.StartIn(root, args);
        }

        [Fact]
        public void OptionsPageTogglesWriteTheirEntries()
        {
            // Each click is a label followed by '@' and a frame number. The clicks open the
            // Overdrive page and toggle three options, and the checks below show the values each
            // toggle writes.
            HostRun run = HostRun.Start("--frames", "1000", "--click",
                "OPTIONS@900,MODS@901,Overdrive@902,Fast bullet hit detection@903,No garbage-collector hitches during battles@904,Borderless fullscreen at native resolution@905");
            string cfg = run.Read("config", "overdrive.rounds.performance.cfg");
            Assert.Contains("FastBulletRaycasts = false", cfg);
            Assert.Contains("GarbageCollection = Vanilla", cfg);
            Assert.Contains("DisplayMode = GameDefault", cfg);
        }

        [Fact]
        public void OnlineRoomIsLoggedInTheChosenRegionUntilLeft()
        {
            // The config sets the region to us. The room is joined at frame 900 and left at frame
            // 2950, before the run ends at 3000 frames.
            HostRun run = WithConfig("[10. Online]\nRegion = us\n", "--frames", "3000", "--click", "ONLINE@900,LEAVE ONLINE@2950");
            string log = run.Read("Overdrive", "network.log");
            Assert.Contains("joined online room", log);
            Assert.Contains("in region us with 1 players, I am host", log);
            Assert.Contains("rpc out", log);
            Assert.Contains("left online play", log);
            Assert.Contains("Region:us", run.Line("Active:"));
            // Without a config file the region is eu. Pressing F8 after joining makes the GUI line
            // report it.
            Assert.Contains("online: eu ping", HostRun.Start("--frames", "1000", "--keys", "F8@950", "--click", "ONLINE@900").Line("[GUI]"));
        }

        [Fact]
        public void BorderlessIsAppliedAndKeptWhenTheGameAppliesItsOptions()
        {
            HostRun run = HostRun.Start("--frames", "1000", "--click", "OPTIONS@900,APPLY@901");
            // Pressing APPLY in the game's options must not undo the borderless mode set at native
            // resolution.
            Assert.Contains("Display: borderless fullscreen at native 2560x1440", run.Output);
            InGame.Boot();
            Assert.Equal(2560, Screen.width);
            Settings.Display.Value = DisplayMode.Windowed;
            // Once Windowed is chosen, the game's own ApplyOptions must keep that mode and the
            // resolution picked in the options.
            Optionshandler.instance.ApplyOptions();
            Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            Assert.Equal(Optionshandler.resolution.width, Screen.width);
            // Another size picked in the options is applied in the mode already set.
            Resolution picked = Optionshandler.resolution;
            Optionshandler.resolution = new Resolution { width = 1280, height = 720 };
            Optionshandler.instance.ApplyOptions();
            Assert.Equal(1280, Screen.width);
            Settings.Display.Value = DisplayMode.Exclusive;
            Optionshandler.instance.ApplyOptions();
            Optionshandler.resolution = picked;
            // Restoring the earlier resolution under Exclusive applies both that mode and that
            // width.
            Optionshandler.instance.ApplyOptions();
            Assert.Equal(FullScreenMode.ExclusiveFullScreen, Screen.fullScreenMode);
            Assert.Equal(picked.width, Screen.width);
            Settings.Display.Value = DisplayMode.Borderless;
            // Borderless is set back and applied, so later tests start in it.
            DisplayModeApplier.Apply();
        }

        [Fact]
        public void SendRateFollowsTheSetting()
        {
            InGame.Boot();
            // Two hundred frames give the setting time to take effect before
            // PhotonNetwork.SendRate is compared with it.
            InGame.Frames(200);
            Assert.Equal(Settings.NetSendRate.Value, PhotonNetwork.SendRate);
        }
    }
}
