/*
 * Runs a command-line-enabled integration test of the first card draft in an offline match and
 * writes a plain-text status report. Start checks the flag, prepares the report file and hooks
 * Unity's log, then drives Run through Guarded so that any exception ends the test as failed. Run
 * waits for the main scene and a stable card registry, joins an offline Photon room, selects a
 * game mode, creates two local players, starts the game and issues real picks on each offered hand
 * until both players hold cards and a battle is ongoing. Finish records the outcome once, rewrites
 * the report and can quit with an exit code. Update and OnLog can also end the run, on a
 * 600-second deadline or on a draft-related logged exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Overdrive
{
    /// <summary>
    /// Optional, opt-in runtime harness for `-overdrive-draft-test`.  It uses
    /// UnboundLib's SetGameMode, StartGame and the CardChoice Pick path; it performs
    /// no direct draft generation or card assignment. Tests 1.2.1
    /// normal Deathmatch & Arms Race draft.
    /// </summary>
    internal sealed class DraftSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Built in Start from the sanitized tag; Progress appends to this file and Finish
        /// overwrites it.
        /// </summary>
        private string reportPath;
        /// <summary>
        /// In-memory copy of every progress line. Finish overwrites the file, so it writes this
        /// after the summary header to keep the full history.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// Distinct pickrID values seen while offers were inspected. Success needs two, one per
        /// created player.
        /// </summary>
        private readonly HashSet<int> observedPickers = new HashSet<int>();
        /// <summary>
        /// Deduplicated error keys, capped at 40 by OnLog. It is cleared just before StartGame, so
        /// errors that already appeared during startup are reported again if they recur in the
        /// match.
        /// </summary>
        private readonly HashSet<string> errors = new HashSet<string>();
        /// <summary>
        /// Absolute realtimeSinceStartup value 600 seconds after Start. Update compares against it
        /// every frame.
        /// </summary>
        private float deadline;
        /// <summary>
        /// finished makes Finish run once and stops Guarded and OnLog. matchStarted keeps
        /// draft-stack errors from being fatal until the match has been started.
        /// </summary>
        private bool finished, matchStarted;
        /// <summary>
        /// Readable stage name set by Run and by each hook marker. It appears in deadline and
        /// failure messages and in the final report.
        /// </summary>
        private string phase = "startup";
        /// <summary>
        /// Number of Pick calls issued, written to the report as picks_sent.
        /// </summary>
        private int picksSent;
        /// <summary>
        /// Reflection handle to CardChoice's private spawnedCards field, read to see the live
        /// offers. Run throws before starting the match if it is null.
        /// </summary>
        private readonly FieldInfo spawnedField = AccessTools.Field(typeof(CardChoice), "spawnedCards");

        /// <summary>
        /// True when the flag appears anywhere on the command line, compared case-insensitively.
        /// </summary>
        internal static bool Requested()
        {
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (string.Equals(a, "-overdrive-draft-test", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the argument that follows the first matching name. The loop stops one short of
        /// the end, so a name in last position has no value and yields the fallback. Example:
        /// "-overdrive-draft-tag run1" returns "run1".
        /// </summary>
        private static string Option(string name, string fallback)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return fallback;
        }

        /// <summary>
        /// A separate flag. When it is present, Finish quits with exit code 0 for ok and 1 for any
        /// other status.
        /// </summary>
        private static bool QuitRequested()
        {
            foreach (string a in System.Environment.GetCommandLineArgs())
                if (string.Equals(a, "-overdrive-draft-quit", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private void Start()
        {
            // Disabling the component also stops Update, so no deadline applies when the test was
            // not requested.
            if (!Requested()) { enabled = false; return; }
            Directory.CreateDirectory(Plugin.DataDir);
            string tag = Option("-overdrive-draft-tag", "test");
            // Each invalid file-name character becomes an underscore, so "a/b" gives the file
            // draft-a_b.txt.
            foreach (char c in Path.GetInvalidFileNameChars()) tag = tag.Replace(c, '_');
            reportPath = Path.Combine(Plugin.DataDir, "draft-" + tag + ".txt");
            // A 600-second budget in real time, unaffected by Time.timeScale.
            deadline = Time.realtimeSinceStartup + 600f;
            // Truncates any earlier report, so a reader sees status=running until Finish rewrites
            // the file.
            File.WriteAllText(reportPath, "status=running\n");
            // Subscribed before the coroutine starts, so errors logged while waiting for startup
            // are also recorded. Finish and OnDestroy remove it.
            Application.logMessageReceived += OnLog;
            AudioListener.volume = 0f;
            Progress("offline draft integration test; Overdrive " + Plugin.Version);
            // Guarded turns an exception from Run into a failed Finish instead of letting it
            // escape to Unity's coroutine runner.
            StartCoroutine(Guarded(Run()));
        }

        private void Update()
        {
            // phase names the stage the run was stuck in when time ran out.
            if (!finished && Requested() && Time.realtimeSinceStartup > deadline)
                Finish("failed", "deadline exceeded during " + phase);
        }

        private void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
        }

        private void OnLog(string message, string stack, LogType type)
        {
            // Only Error and Exception entries count, and nothing is handled after Finish.
            if (finished || (type != LogType.Error && type != LogType.Exception)) return;
            // Only the first stack line goes into the key, so repeats of the same message from the
            // same site collapse into one entry.
            string first = string.IsNullOrEmpty(stack) ? "" : stack.Split('\n')[0];
            string item = message + " @ " + first;
            // Add returns false for duplicates, so each distinct error is reported once and at
            // most 40 are kept.
            if (errors.Count < 40 && errors.Add(item)) Progress("observed error: " + item);
            // Fail only on errors from Overdrive's own pick/map path or
            // known draft coroutine names. Other mods' unrelated startup errors
            // remain visible in the report without hiding a real regression.
            if (matchStarted && IsFatalDraftStack(stack))
                Finish("failed", "draft coroutine exception during " + phase + ": " + item);
        }

        /// <summary>
        /// Does ordinal substring matches against fixed markers. Any hit makes the error fatal, and
        /// both nested-type spellings of the ReplaceCards iterator are covered.
        /// </summary>
        private static bool IsFatalDraftStack(string stack)
        {
            if (string.IsNullOrEmpty(stack)) return false;
            foreach (string marker in new[] { "Overdrive.ModFixesG3.RelativeRarityPrefix",
                "PickPhaseImprovements.PatchReplaceCards", "CardChoice.ReplaceCards",
                "CardChoice+<ReplaceCards>", "CardChoice/<ReplaceCards>", "MapManager.GetRandomMap" })
                if (stack.IndexOf(marker, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private void Progress(string message)
        {
            // Invariant culture keeps a dot as the decimal separator in every locale, giving
            // prefixes such as "[12.3s] ".
            string line = "[" + Time.realtimeSinceStartup.ToString("F1", CultureInfo.InvariantCulture) + "s] " + message;
            report.AppendLine(line);
            Plugin.Log.LogInfo("[draft-test] " + message);
            // File errors are swallowed so that reporting never throws into the test. The line is
            // still kept in the in-memory report.
            try { File.AppendAllText(reportPath, line + System.Environment.NewLine); } catch { }
        }

        /// <summary>
        /// Advances the inner iterator by hand so that exceptions from MoveNext can be caught. C#
        /// does not allow yield return inside a try that has a catch, so only MoveNext and the
        /// Current read sit in the try.
        /// </summary>
        private IEnumerator Guarded(IEnumerator inner)
        {
            // Checking finished on every step stops the coroutine once any path has called Finish.
            while (!finished)
            {
                bool hasNext;
                object current;
                try
                {
                    hasNext = inner.MoveNext();
                    current = hasNext ? inner.Current : null;
                }
                catch (Exception e)
                {
                    Finish("failed", e.ToString());
                    yield break;
                }
                if (!hasNext) yield break;
                // Nested iterators run under another Guarded coroutine and are awaited, so their
                // exceptions are caught too. Other values, such as null or WaitForSecondsRealtime,
                // pass through to Unity unchanged.
                IEnumerator nested = current as IEnumerator;
                if (nested != null) yield return StartCoroutine(Guarded(nested));
                else yield return current;
            }
        }

        private IEnumerator Run()
        {
            // Polls every frame until the Main scene is active and both singletons exist.
            while (SceneManager.GetActiveScene().name != "Main" ||
                   MainMenuHandler.instance == null || CardChoice.instance == null)
                yield return null;
            // Refuses to continue in a connected online session, because the steps below force
            // offline mode and create players.
            if (!PhotonNetwork.OfflineMode)
                if (PhotonNetwork.InRoom || PhotonNetwork.IsConnected) throw new InvalidOperationException("refusing draft test in a connected/online session");

            // The registry counts as stable only after more than 8 real seconds with an unchanged
            // card count.
            float stableSince = Time.realtimeSinceStartup;
            int previous = -1;
            while (true)
            {
                int count = CardManager.cards.Count;
                // A frame longer than 0.5 s also restarts the window, so a hitch is not counted as
                // quiet time.
                if (count != previous || Time.unscaledDeltaTime > 0.5f)
                {
                    previous = count;
                    stableSince = Time.realtimeSinceStartup;
                }
                // Startup loading must also be done, and deferred work too when runtime mode is
                // on. Example: with the count unchanged from 10.0 s and loading done, the loop
                // exits at about 18.1 s.
                if (!StartupPatches.Loading && (Plugin.RuntimeOn ? Plugin.DeferredDone : true) &&
                    Time.realtimeSinceStartup - stableSince > 8f) break;
                yield return null;
            }
            Progress("registry stable: " + previous + " registered, " + CardChoice.instance.cards.Length + " in draft pool");
            if (CardChoice.instance.cards.Length == 0) throw new InvalidOperationException("draft pool is empty");
            MapSnapshot("stable startup");

            // Test a genuine local match lifetime: offline Photon room, player
            // objects, option-selected normal game mode, and the same game hooks
            // used by the menu flow.
            phase = "offline room";
            MapSnapshot("before offline room");
            // In Photon offline mode, JoinRandomRoom creates a local room without a server.
            if (!PhotonNetwork.OfflineMode) PhotonNetwork.OfflineMode = true;
            if (!PhotonNetwork.InRoom) PhotonNetwork.JoinRandomRoom();
            // Waits up to 20 real seconds for the room, then verifies that offline mode and the
            // room both hold.
            float roomDeadline = Time.realtimeSinceStartup + 20f;
            while (!PhotonNetwork.InRoom && Time.realtimeSinceStartup < roomDeadline) yield return null;
            if (!PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
                throw new InvalidOperationException("offline room was not created");
            MapSnapshot("after offline room");
            // Deathmatch is used when RWF provides it, Arms Race otherwise; the
            // harness can be overridden explicitly if needed.
            string defaultMode = AccessTools.TypeByName("RWF.GameModes.GM_Deathmatch") != null ? "Deathmatch" : "Arms race";
            string mode = Option("-overdrive-draft-mode", defaultMode);
            // The mode string is a handler key. An unknown key fails before the main menu is
            // closed.
            if (!GameModeManager.Handlers.ContainsKey(mode))
                throw new InvalidOperationException("game-mode handler is not registered: " + mode);
            MainMenuHandler.instance.Close();
            GameModeManager.SetGameMode(mode);
            // One frame lets SetGameMode take effect before CurrentHandler is read.
            yield return null;
            if (GameModeManager.CurrentHandler == null)
                throw new InvalidOperationException("game-mode handler unavailable: " + mode);
            Progress("selected normal game mode: " + GameModeManager.CurrentHandlerID);
            MapSnapshot("after game-mode selection");
            // Each stage gets a begin marker at int.MaxValue priority and an end marker at
            // int.MinValue. Both update phase, so a stall reports the last hook reached.
            foreach (string stage in new[] { "GameStart", "PickStart", "PlayerPickStart", "PlayerPickEnd", "PickEnd", "BattleStart" })
            {
                string captured = stage;
                GameModeManager.AddHook(captured, h => HookMarker(captured + " begin"), int.MaxValue);
                GameModeManager.AddHook(captured, h => HookMarker(captured + " end"), int.MinValue);
            }

            // Local slot creation is controlled by the harness, but the
            // slot object graph and PlayerAssigner path are the production one.
            phase = "creating players";
            // An empty list makes the two created players the only ones, which keeps the count
            // checks below exact.
            if (PlayerManager.instance.players.Count != 0)
                throw new InvalidOperationException("test requires an empty local player list");
            // Ensures there are at least two player slots without lowering a larger limit.
            PlayerAssigner.instance.maxPlayers = Math.Max(2, PlayerAssigner.instance.maxPlayers);
            for (int i = 0; i < 2; i++)
            {
                // Each creation is awaited by watching the player count rise by exactly one within
                // 15 seconds.
                int before = PlayerManager.instance.players.Count;
                PlayerAssigner.instance.StartCoroutine(PlayerAssigner.instance.CreatePlayer(null, false));
                float joinDeadline = Time.realtimeSinceStartup + 15f;
                while (PlayerManager.instance.players.Count == before && Time.realtimeSinceStartup < joinDeadline) yield return null;
                if (PlayerManager.instance.players.Count != before + 1)
                    throw new InvalidOperationException("could not create test player " + i);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // A snapshot of the player references, used by the success check inside the match
            // loop.
            Player[] players = PlayerManager.instance.players.ToArray();
            Progress("created " + players.Length + " local players; starting first match normally");
            MapSnapshot("after player creation");
            
            if (spawnedField == null) throw new MissingFieldException("CardChoice.spawnedCards");
            phase = "normal match start";
            // Clearing the set lets startup errors that recur during the match be reported again.
            // matchStarted then makes draft-stack errors fatal.
            errors.Clear();
            matchStarted = true;
            GameModeManager.CurrentHandler.StartGame();
            // The match has 100 real seconds. The first pick can happen no earlier than 1 second
            // after StartGame.
            float matchDeadline = Time.realtimeSinceStartup + 100f;
            float nextPickAt = Time.realtimeSinceStartup + 1f;
            while (Time.realtimeSinceStartup < matchDeadline)
            {
                if (!PhotonNetwork.OfflineMode) throw new InvalidOperationException("offline-mode invariant lost");
                CardChoice choice = CardChoice.instance;
                IList offers = spawnedField.GetValue(choice) as IList;
                // Acts only while CardChoice is picking with live offers and after the cooldown
                // set by the previous pick.
                if (choice.IsPicking && offers != null && offers.Count > 0 && Time.realtimeSinceStartup >= nextPickAt)
                {
                    // Let CardChoice's own generation/spawn coroutines finish;
                    // then inspect the live offers and queue a *real* pick.
                    yield return new WaitForSecondsRealtime(0.5f);
                    // The offers are read again after the wait because they may have changed. If
                    // none are left, the loop moves on to the next frame.
                    offers = spawnedField.GetValue(choice) as IList;
                    if (offers == null || offers.Count == 0) { yield return null; continue; }
                    // The picker is captured before Pick is called, so the log and observedPickers
                    // refer to the hand that was inspected.
                    int pickerSnapshot = choice.pickrID;
                    GameObject cardObject = null;
                    // Counts active CardVisuals, non-empty titles and enabled renderers across the
                    // offers. The first non-null GameObject becomes the card to pick.
                    int active = 0, titled = 0, renderers = 0;
                    foreach (object value in offers)
                    {
                        GameObject go = value as GameObject;
                        if (go == null) continue;
                        if (cardObject == null) cardObject = go;
                        CardVisuals visual = go.GetComponentInChildren<CardVisuals>(true);
                        if (visual != null && visual.gameObject.activeInHierarchy) active++;
                        CardInfoDisplayer info = go.GetComponentInChildren<CardInfoDisplayer>(true);
                        if (info != null && info.nameText != null && !string.IsNullOrEmpty(info.nameText.text)) titled++;
                        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                            if (r.enabled && r.gameObject.activeInHierarchy) renderers++;
                    }
                    Progress("picker " + pickerSnapshot + ": offers=" + offers.Count + ", active CardVisuals=" + active + ", populated titles=" + titled + ", active renderers=" + renderers);
                    // Every offer needs an active CardVisuals and a title, while renderers are
                    // only reported. Example: offers=5, active=5, titled=4 throws.
                    if (cardObject == null || active != offers.Count || titled != offers.Count)
                        throw new InvalidOperationException("draft contains missing/inactive card visuals or empty titles");
                    observedPickers.Add(pickerSnapshot);
                    Progress("selecting actual offer: " + cardObject.GetComponent<CardInfo>().cardName);
                    choice.Pick(cardObject, false);
                    picksSent++;
                    // A 2-second gap before the next pick gives this pick time to be applied.
                    nextPickAt = Time.realtimeSinceStartup + 2f;
                }
                // Success needs both snapshot players to be non-null and hold at least one card,
                // two distinct observed pickers, and battleOngoing.
                bool allHaveCards = players.Length == 2;
                foreach (Player player in players) allHaveCards &= player != null && player.data.currentCards.Count > 0;
                if (allHaveCards && observedPickers.Count == 2 && GameManager.instance.battleOngoing)
                {
                    Progress("both players received drafted cards; normal match reached battleOngoing");
                    Finish("ok", "offline first-draft generation, visuals, selections and transition completed");
                    yield break;
                }
                yield return null;
            }
            // Reached only after 100 seconds without success. Guarded turns it into a failed
            // Finish, and offers shows -1 when the field value is not a list.
            throw new TimeoutException("normal first draft stalled; last phase=" + phase + "; IsPicking=" + CardChoice.instance.IsPicking + "; picker=" + CardChoice.instance.pickrID + "; offers=" + ((spawnedField.GetValue(CardChoice.instance) as IList)?.Count ?? -1));
        }

        /// <summary>
        /// Hook body: it records phase and a progress line, adds a map snapshot for GameStart
        /// markers, and completes at once.
        /// </summary>
        private IEnumerator HookMarker(string marker)
        {
            phase = marker;
            Progress("hook " + marker);
            if (marker.StartsWith("GameStart", StringComparison.Ordinal)) MapSnapshot(marker);
            yield break;
        }
        /// <summary>
        /// Logs MapManager's level count plus counts of LevelManager statics found by reflection. A
        /// missing type or field prints null, and any exception is logged instead of thrown.
        /// </summary>
        private void MapSnapshot(string when)
        {
            try
            {
                MapManager manager = MapManager.instance;
                Type levelManager = AccessTools.TypeByName("UnboundLib.Utils.LevelManager");
                string pool = "";
                foreach (string fieldName in new[] { "levels", "activeLevels", "inactiveLevels", "defaultLevels" })
                {
                    FieldInfo field = levelManager != null ? AccessTools.Field(levelManager, fieldName) : null;
                    object value = field != null ? field.GetValue(null) : null;
                    ICollection collection = value as ICollection;
                    // Uses ICollection.Count when available and otherwise a public Count property,
                    // which covers generic collections that do not implement ICollection.
                    PropertyInfo countProperty = value != null ? value.GetType().GetProperty("Count") : null;
                    object count = collection != null ? (object)collection.Count :
                        countProperty != null ? countProperty.GetValue(value, null) : null;
                    pool += ", " + fieldName + "=" + (count != null ? count.ToString() : "null");
                }
                Progress("map snapshot " + when + ": MapManager.levels=" + (manager != null && manager.levels != null ? manager.levels.Length.ToString() : "null") + pool + ", offline=" + PhotonNetwork.OfflineMode + ", inRoom=" + PhotonNetwork.InRoom + ", master=" + PhotonNetwork.IsMasterClient);
            }
            catch (Exception e) { Progress("map snapshot failed: " + e.GetType().Name + ": " + e.Message); }
        }

        private void Finish(string status, string reason)
        {
            // Guards against multiple callers (Update, OnLog, Guarded and the success path), so
            // only the first outcome is recorded.
            if (finished) return;
            finished = true;
            // Unsubscribing stops later errors from reaching OnLog.
            Application.logMessageReceived -= OnLog;
            Progress("DONE " + status + ": " + reason);
            // Writes the summary header followed by the full in-memory report, which already
            // includes the DONE line. Write failures are ignored.
            try { File.WriteAllText(reportPath, "status=" + status + "\nphase=" + phase + "\npicks_sent=" + picksSent + "\nobserved_pickers=" + observedPickers.Count + "\n" + report); }
            catch { }
            if (QuitRequested()) Application.Quit(status == "ok" ? 0 : 1);
        }
    }
}
