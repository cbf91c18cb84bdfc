/*
 * Tests that run the host process for the draft self-test and read the reports it writes under
 * Overdrive in its root, plus one in-process test of GcGovernor through a real offline bot match.
 * Draft is lazy, so both draft-report tests share one host run with tag m, which writes
 * draft-m.txt and draft.log. The failure test uses its own root so it can edit that root's card
 * config between two runs. The in-process test always ends through EndMatch, which returns the
 * game to the menu for later tests in the same process.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.Scripting;
using Xunit;

namespace Overdrive.Tests
{
    public class MatchTests
    {
        /// <summary>
        /// Lazy&lt;T&gt;'s default mode runs the factory once; whichever test first reads Value
        /// starts the host, and the other test reuses the same result.
        /// </summary>
        private static readonly Lazy<HostRun> Draft = new Lazy<HostRun>(() =>
            HostRun.Start("-overdrive-draft-test", "-overdrive-draft-quit", "-overdrive-draft-tag", "m", "-overdrive-draft-mode", "Arms race"));

        [Fact]
        public void DraftSelfTestPlaysAnOfflineMatchUpToTheBattle()
        {
            Assert.Equal(0, Draft.Value.ExitCode);
            string report = Draft.Value.Read("Overdrive", "draft-m.txt");
            Assert.StartsWith("status=ok\n", report);
            Assert.Contains("observed_pickers=2", report);
            Assert.Contains("selected normal game mode: Arms race", report);
            // The report's last line must be the DONE line; TrimEnd first drops trailing newlines
            // so Last is not an empty string.
            Assert.Contains("] DONE ok: offline first-draft", report.TrimEnd().Split('\n').Last());
        }

        [Fact]
        public void DraftTraceLogsThePickCallsAndHooksWithSnapshots()
        {
            string log = Draft.Value.Read("Overdrive", "draft.log");
            // Each entry is matched as a substring, so trace lines that carry extra snapshot data
            // after these words still pass.
            foreach (string line in new[] { "[Draft] installed offline=False", "StartPick entered requestedPicks=1 requestedPicker=0",
                "DoPick created requestedPicks=1 requestedPicker=1 pickerType=Player", "CardChoice.ReplaceCards created", "CardChoice.DoPick completed",
                "hook PickStart Overdrive.DraftSelfTest", "PickStart hooks entered", "PickEnd completed", "IsPicking=True", "players=[id=0 team=0 view=" })
                Assert.Contains(line, log);
        }

        [Fact]
        public void DraftSelfTestFailsWithItsPhase()
        {
            string root = HostRun.NewRoot();
            // An unknown mode name fails in the offline room phase with exit code 1; with no tag
            // given, the report is draft-test.txt rather than draft-&lt;tag&gt;.txt.
            HostRun run = HostRun.StartIn(root, "-overdrive-draft-test", "-overdrive-draft-quit", "-overdrive-draft-mode", "Nope");
            Assert.Equal(1, run.ExitCode);
            Assert.StartsWith("status=failed\nphase=offline room\n", run.Read("Overdrive", "draft-test.txt"));
            Assert.Contains("game-mode handler is not registered: Nope", run.Read("Overdrive", "draft-test.txt"));

            // No card to offer: every card switched off in UnboundLib's card settings.
            string cards = Path.Combine(root, "config", "com.willis.rounds.unbound.cards.cfg");
            // Reads the config that the first run wrote into this same root. Replacing every "=
            // true" with "= false" makes the second run stop earlier, at startup, with an empty
            // draft pool.
            File.WriteAllText(cards, File.ReadAllText(cards).Replace("= true", "= false"));
            run = HostRun.StartIn(root, "-overdrive-draft-test", "-overdrive-draft-quit");
            Assert.Equal(1, run.ExitCode);
            Assert.StartsWith("status=failed\nphase=startup\n", run.Read("Overdrive", "draft-test.txt"));
            Assert.Contains("draft pool is empty", run.Read("Overdrive", "draft-test.txt"));
        }

        [Fact]
        public void GcDeferredDuringBotBattleAndHandedBackAtPointEnd()
        {
            InGame.Boot();
            try
            {
                // In Photon's offline mode, JoinRandomRoom creates a local room without contacting
                // a server.
                PhotonNetwork.OfflineMode = true;
                PhotonNetwork.JoinRandomRoom();
                GameModeManager.SetGameMode("Arms race");
                for (int i = 0; i < 2; i++)
                    PlayerAssigner.instance.StartCoroutine(PlayerAssigner.instance.CreatePlayer(null, true));
                Assert.True(InGame.RunUntil(() => PlayerManager.instance.players.Count == 2, 100));
                GameModeManager.CurrentHandler.StartGame();
                Assert.True(InGame.RunUntil(() => GameManager.instance.battleOngoing, 3000));
                InGame.Frames(1);
                // One frame after the battle starts, the governor has switched Unity's collector
                // to Disabled and reports "deferred".
                Assert.Equal(GarbageCollector.Mode.Disabled, GarbageCollector.GCMode);
                Assert.Equal("deferred", GcGovernor.StateText);

                // The bots fight the point out; the collector is handed back with a collection.
                GcGovernor.LastCollectMs = -1;
                Assert.True(InGame.RunUntil(() => !GameManager.instance.battleOngoing, 6000));
                InGame.Frames(1);
                Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
                Assert.Equal("normal", GcGovernor.StateText);
                Assert.True(GcGovernor.LastCollectMs >= 0);

                // Vanilla in the middle of the next point gives the collector back at once.
                Assert.True(InGame.RunUntil(() => GarbageCollector.GCMode == GarbageCollector.Mode.Disabled, 3000));
                Settings.Gc.Value = GcMode.Vanilla;
                InGame.Frames(1);
                Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
                Assert.Equal("vanilla", GcGovernor.StateText);

                // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is
                // above 0; 130 frames give the setting time to reach Application.targetFrameRate.
                QualitySettings.vSyncCount = 0;
                Settings.TargetFrameRate.Value = 75;
                InGame.Frames(130);
                Assert.Equal(75, Application.targetFrameRate);
            }
            finally
            {
                // Settings are put back whether or not an assertion failed, before the match is
                // torn down.
                Settings.Gc.Value = GcMode.DeferDuringBattle;
                Settings.TargetFrameRate.Value = 0;
                EndMatch();
            }
        }

        /// <summary>Stops the match and removes its players and room, so later in-process tests start from the menu.</summary>
        private static void EndMatch()
        {
            // The game mode's coroutines are stopped first, so it cannot advance the match while
            // players are being removed.
            GM_ArmsRace.instance.StopAllCoroutines();
            GameManager.instance.isPlaying = GameManager.instance.battleOngoing = false;
            if (CardChoice.instance.IsPicking)
                CardChoice.instance.Pick(null, true);
            foreach (Player p in PlayerManager.instance.players)
                UnityEngine.Object.Destroy(p.gameObject);
            // Destroy only takes effect at frame end, so both player lists are cleared by hand;
            // the two frames at the end let the destroys and the room leave complete.
            PlayerManager.instance.players.Clear();
            PlayerAssigner.instance.players.Clear();
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.OfflineMode = false;
            InGame.Frames(2);
        }
    }
}
