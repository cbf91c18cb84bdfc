/*
 * Harmony patches on CardChoice's pick methods and on GameModeManager's hook runner wrap the
 * coroutines they return in ObservedRoutine. Each wrapper records its label in the shared running
 * table and updates lastStage as it starts, completes, fails or is disposed. Extra game mode hooks
 * log the draft phases and set or clear draftActive. Update polls twice a second and warns once
 * per stretch in which a draft is active during play with no battle and no spawned cards for ten
 * seconds. Every message goes through Write, which appends a network and player snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace Overdrive;

/// <summary>
/// Observation only. Traces the card draft and warns when it shows no spawned cards for a while.
/// The wrappers remain transparent; exceptions are logged and passed on.
/// </summary>
internal sealed class DraftDiagnostics : MonoBehaviour
{
    /// <summary>
    /// Makes Install return early on repeat calls, so patches and hooks are added once per process.
    /// </summary>
    private static bool installed;
    /// <summary>
    /// Set by the phase hooks, StartPick and DoPick. Cleared at GameStart and PickEnd, and by
    /// Update when play stops or a battle starts.
    /// </summary>
    private static bool draftActive;
    private static string lastStage = "idle";
    /// <summary>
    /// Shared id counter across all wrappers, so the first wrapper gets id 1.
    /// </summary>
    private static int nextRoutine;
    /// <summary>
    /// Keyed by id rather than label, so two routines with the same label are both listed.
    /// </summary>
    private static readonly Dictionary<int, string> running = new();
    private float nextCheck;
    /// <summary>
    /// A value of -1 means no empty-draft stretch is currently being timed.
    /// </summary>
    private float emptySince = -1f;
    private bool emptyReported;

    /// <summary>
    /// Forwards MoveNext and Current to the inner enumerator and logs the first step and the end.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    private sealed class ObservedRoutine : IEnumerator, IDisposable
    {
        private readonly IEnumerator inner;
        private readonly string label;
        private readonly int id;
        private bool started, finished;
        private object current;

        internal ObservedRoutine(IEnumerator inner, string label)
        {
            this.inner = inner;
            this.label = label;
            // The id is taken at construction, but the routine enters running only on its first
            // MoveNext, so routines that are created and never stepped are not reported as
            // running.
            id = ++nextRoutine;
        }

        public object Current => current;

        public bool MoveNext()
        {
            if (!started)
            {
                started = true;
                running[id] = label;
                lastStage = label + " running";
                Write(lastStage, false);
            }
            try
            {
                bool more = inner.MoveNext();
                // Current is cleared once the inner routine ends, so the finished routine's last
                // value is not held.
                current = more ? inner.Current : null;
                // nested routines are wrapped as well so they are tracked under the outer label.
                if (current is IEnumerator nested and not ObservedRoutine)
                    current = new ObservedRoutine(nested, label + " -> " + nested.GetType().FullName);
                // Completion is logged on the step that returns false, before the caller sees the
                // end.
                if (!more)
                    Finish("completed");
                return more;
            }
            catch (Exception e)
            {
                // Finish runs before the rethrow, so a failing routine leaves running even if it
                // is never disposed.
                Finish("failed");
                Write("exception in " + label + ": " + e, true);
                throw;
            }
        }

        /// <summary>
        /// Only the inner enumerator is reset; started and finished keep their values.
        /// </summary>
        public void Reset() { inner.Reset(); }

        public void Dispose()
        {
            // The finally block records disposal even when the inner Dispose throws.
            try { if (inner is IDisposable disposable) disposable.Dispose(); }
            finally { Finish("disposed"); }
        }

        private void Finish(string state)
        {
            // Only the first of completed, failed or disposed is logged and removed from running.
            if (finished) return;
            finished = true;
            running.Remove(id);
            lastStage = label + " " + state;
            Write(lastStage, false);
        }
    }

    internal static void Install()
    {
        if (installed) return;
        installed = true;
        // StartPick gets a prefix and a postfix. DoPick and ReplaceCards get a postfix that wraps
        // the IEnumerator they return. All three get CallFailed as a finalizer.
        Patch(AccessTools.Method(typeof(CardChoice), "StartPick", new[] { typeof(int), typeof(int) }), nameof(StartPickBefore), nameof(StartPickAfter), nameof(CallFailed));
        Patch(AccessTools.Method(typeof(CardChoice), "DoPick", new[] { typeof(int), typeof(int), typeof(PickerType) }), nameof(DoPickBefore), nameof(RoutineCreated), nameof(CallFailed));
        Patch(AccessTools.Method(typeof(CardChoice), "ReplaceCards", new[] { typeof(GameObject), typeof(bool) }), nameof(ReplaceBefore), nameof(RoutineCreated), nameof(CallFailed));
        // When no loaded assembly has this type, its ReplaceCards is simply not patched.
        var pickPhase = AccessTools.TypeByName("PickPhaseImprovements.PatchReplaceCards");
        if (pickPhase != null)
            Patch(AccessTools.Method(pickPhase, "ReplaceCards", new[] { typeof(GameObject), typeof(bool) }), nameof(ReplaceBefore), nameof(RoutineCreated), nameof(CallFailed));
        // Only a postfix is used here, wrapping whichever hook coroutine ErrorTolerantHook
        // returns.
        Patch(AccessTools.Method(typeof(GameModeManager), "ErrorTolerantHook"), null, nameof(HookCreated), null);
        AddPhase("PickStart");
        AddPhase("PlayerPickStart");
        GameModeManager.AddHook("GameStart", GameStarted, int.MaxValue);
        GameModeManager.AddHook("PickEnd", PickEnded, int.MinValue);
        Write("installed", false);
    }

    /// <summary>
    /// A null target is skipped, and a patch failure is logged instead of thrown, so one missing
    /// method does not stop Install. A First prefix sees the call before other prefixes, and a Last
    /// postfix wraps the result after other postfixes have replaced it.
    /// </summary>
    private static void Patch(MethodInfo method, string? prefix, string? postfix, string? finalizer)
    {
        if (method == null) return;
        try
        {
            Plugin.Harmony.Patch(method,
                prefix == null ? null : new HarmonyMethod(typeof(DraftDiagnostics), prefix) { priority = Priority.First },
                postfix == null ? null : new HarmonyMethod(typeof(DraftDiagnostics), postfix) { priority = Priority.Last },
                null,
                finalizer == null ? null : new HarmonyMethod(typeof(DraftDiagnostics), finalizer));
        }
        catch (Exception e) { Write("could not observe " + MethodName(method) + ": " + e, true); }
    }

    /// <summary>
    /// Registers each phase twice, at the two extreme priorities, labelled entered and completed.
    /// </summary>
    private static void AddPhase(string phase)
    {
        GameModeManager.AddHook(phase, gm => Phase(phase, true), int.MaxValue);
        GameModeManager.AddHook(phase, gm => Phase(phase, false), int.MinValue);
    }

    private static IEnumerator GameStarted(IGameModeHandler gm)
    {
        // Clears draftActive, so a flag left over from an earlier game does not start the watch.
        draftActive = false;
        lastStage = "GameStart";
        Write("GameStart", false);
        yield break;
    }

    private static IEnumerator PickEnded(IGameModeHandler gm)
    {
        lastStage = "PickEnd completed";
        Write(lastStage, false);
        draftActive = false;
        yield break;
    }

    /// <summary>
    /// An iterator body runs only when the hook runner steps it, so the log line appears at that
    /// moment and not at registration.
    /// </summary>
    private static IEnumerator Phase(string phase, bool before)
    {
        draftActive = true;
        lastStage = phase + (before ? " hooks entered" : " hooks completed");
        Write(lastStage, false);
        yield break;
    }

    /// <summary>
    /// Harmony passes the first and second arguments of StartPick as __0 and __1.
    /// </summary>
    private static void StartPickBefore(CardChoice __instance, int __0, int __1)
    {
        draftActive = true;
        lastStage = "StartPick entered";
        Write("StartPick entered requestedPicks=" + __0 + " requestedPicker=" + __1, false);
    }

    private static void StartPickAfter()
    {
        lastStage = "StartPick returned";
        Write(lastStage, false);
    }

    private static void DoPickBefore(int __0, int __1, PickerType __2)
    {
        draftActive = true;
        Write("DoPick created requestedPicks=" + __0 + " requestedPicker=" + __1 + " pickerType=" + __2, false);
    }

    /// <summary>
    /// Logs the name of whichever ReplaceCards was called, whether the CardChoice one or the
    /// optional override.
    /// </summary>
    private static void ReplaceBefore(MethodBase __originalMethod)
    {
        lastStage = MethodName(__originalMethod) + " created";
        Write(lastStage, false);
    }

    private static void RoutineCreated(MethodBase __originalMethod, ref IEnumerator __result)
    {
        // A null result is left as it is, so callers get exactly what the original returned.
        if (__result != null) __result = new ObservedRoutine(__result, MethodName(__originalMethod));
    }

    /// <summary>
    /// Returning the exception unchanged makes Harmony rethrow it, so the call fails as it would
    /// unpatched.
    /// </summary>
    private static Exception? CallFailed(Exception? __exception, MethodBase __originalMethod)
    {
        if (__exception != null) Write("exception in " + MethodName(__originalMethod) + ": " + __exception, true);
        return __exception;
    }

    /// <summary>
    /// __0 is the hook name and __1 the hook object. The Hook property and its Action field are
    /// read by reflection to append the delegate's method name, giving labels such as "hook
    /// PickStart Namespace.Type.Method". Any reflection failure leaves just "hook PickStart".
    /// </summary>
    private static void HookCreated(string __0, object __1, ref IEnumerator __result)
    {
        if (__result == null || !DraftHook(__0)) return;
        string label = "hook " + __0;
        try
        {
            var hookProperty = AccessTools.Property(__1.GetType(), "Hook");
            object? hook = hookProperty?.GetValue(__1, null);
            var actionField = hook == null ? null : AccessTools.Field(hook.GetType(), "Action");
            if (actionField?.GetValue(hook) is Delegate action) label += " " + MethodName(action.Method);
        }
        catch { }
        __result = new ObservedRoutine(__result, label);
    }

    /// <summary>
    /// The comparison ignores case, so "PickStart" as registered matches "pickstart" here.
    /// </summary>
    private static bool DraftHook(string hook) =>
        string.Equals(hook, "gamestart", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hook, "pickstart", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hook, "playerpickstart", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hook, "playerpickend", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(hook, "pickend", StringComparison.OrdinalIgnoreCase);

    private void Update()
    {
        // Real time is used so the half-second throttle and the ten-second limit ignore time
        // scale.
        float now = Time.realtimeSinceStartup;
        if (now < nextCheck) return;
        nextCheck = now + 0.5f;
        try
        {
            CardChoice choice = CardChoice.instance;
            bool picking = choice != null && choice.IsPicking;
            bool playing = GameManager.instance != null && GameManager.instance.isPlaying;
            bool battle = GameManager.instance != null && GameManager.instance.battleOngoing;
            int spawned = choice != null && choice.spawnedCards != null ? choice.spawnedCards.Count : 0;
            // Timing runs only during play with no battle, no spawned cards, and draftActive or
            // IsPicking set. For example, if cards vanish at t=100, emptySince becomes 100, the
            // warning fires at the check near t=110, and any spawned card resets both fields.
            if (!((draftActive || picking) && playing) || battle || spawned > 0)
            {
                emptySince = -1f;
                emptyReported = false;
                // draftActive is cleared only when play stops or a battle starts, not when cards
                // appear.
                if (!playing || battle) draftActive = false;
                return;
            }
            if (emptySince < 0f) emptySince = now;
            if (!emptyReported && now - emptySince >= 10f)
            {
                emptyReported = true;
                Write("draft has no spawned cards for 10 s; lastStage=" + lastStage + "; running=" + RunningStages(), true);
            }
        }
        catch (Exception e)
        {
            // An error is reported once and then silenced, because emptyReported is cleared only
            // by a check that succeeds.
            if (!emptyReported) Write("status unavailable: " + e.Message, true);
            emptyReported = true;
        }
    }

    /// <summary>
    /// Joins running labels with " | " and returns "none" when the table is empty.
    /// </summary>
    private static string RunningStages()
    {
        var builder = new StringBuilder();
        foreach (var item in running)
        {
            if (builder.Length > 0) builder.Append(" | ");
            builder.Append(item.Value);
        }
        return builder.Length == 0 ? "none" : builder.ToString();
    }

    /// <summary>
    /// A value of -1 marks a missing actor or collection. The snapshot stops early at a null
    /// CardChoice or player list, and exceptions are folded into the text, so Write still logs its
    /// message.
    /// </summary>
    private static string Snapshot()
    {
        var builder = new StringBuilder();
        try
        {
            builder.Append(" offline=").Append(PhotonNetwork.OfflineMode)
                .Append(" localActor=").Append(PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1)
                .Append(" master=").Append(PhotonNetwork.IsMasterClient);
            CardChoice choice = CardChoice.instance;
            if (choice == null) return builder.Append(" CardChoice=null").ToString();
            builder.Append(" picker=").Append(choice.pickrID).Append(" type=").Append(choice.pickerType)
                .Append(" IsPicking=").Append(choice.IsPicking).Append(" isPlaying=").Append(choice.isPlaying)
                .Append(" picks=").Append(choice.picks).Append(" pool=").Append(choice.cards != null ? choice.cards.Length : -1)
                .Append(" spawned=").Append(choice.spawnedCards != null ? choice.spawnedCards.Count : -1)
                .Append(" slots=").Append(choice.children != null ? choice.children.Length : -1);
            PlayerManager manager = PlayerManager.instance;
            if (manager == null || manager.players == null) return builder.Append(" players=null").ToString();
            builder.Append(" players=[");
            for (int i = 0; i < manager.players.Count; i++)
            {
                Player player = manager.players[i];
                if (i > 0) builder.Append("; ");
                if (player == null) { builder.Append("null"); continue; }
                PhotonView view = player.data != null ? player.data.view : null;
                builder.Append("id=").Append(player.playerID).Append(" team=").Append(player.teamID);
                if (view == null) builder.Append(" view=null");
                else builder.Append(" view=").Append(view.ViewID).Append(" owner=")
                    .Append(view.OwnerActorNr).Append(" IsMine=").Append(view.IsMine);
            }
            builder.Append(']');
        }
        catch (Exception e) { builder.Append(" snapshotError=").Append(e.Message); }
        return builder.ToString();
    }

    /// <summary>
    /// Gives "?" for null and drops the type prefix when there is no declaring type.
    /// </summary>
    private static string MethodName(MethodBase? method) =>
        method == null ? "?" : (method.DeclaringType == null ? "" : method.DeclaringType.FullName + ".") + method.Name;

    private static void Write(string message, bool warning)
    {
        try
        {
            // The snapshot is taken when the message is written, so each line shows the state at
            // that moment.
            string line = "[Draft] " + message + Snapshot();
            if (Plugin.Log != null) { if (warning) Plugin.Log.LogWarning(line); else Plugin.Log.LogInfo(line); }
            if (!string.IsNullOrEmpty(Plugin.DataDir))
            {
                // The directory is created on every call, so deleting it while running does not
                // stop file logging.
                Directory.CreateDirectory(Plugin.DataDir);
                // The invariant culture keeps the millisecond timestamp format the same on every
                // locale.
                File.AppendAllText(Path.Combine(Plugin.DataDir, "draft.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            }
        }
        catch { }
    }
}
