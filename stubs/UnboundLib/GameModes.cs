// Stand-in for UnboundLib's game modes: handlers by id, the current one, and hooks run at each stage of a game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnboundLib.GameModes
{
    /// <summary>
    /// Keeps game mode handlers by id, with the current one looked up from the stored id, and a
    /// hook list per stage name. Once GameModeManager is first used, its static constructor points
    /// GM_ArmsRace.RunHooks at TriggerHook, so each stage the game runs steps through that stage's
    /// hooks in descending priority. Each hook is wrapped so that a throw while creating or
    /// stepping it is logged and ends only that hook.
    /// </summary>
    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart", HookGameEnd = "GameEnd", HookPickStart = "PickStart", HookPickEnd = "PickEnd",
            HookPlayerPickStart = "PlayerPickStart", HookPlayerPickEnd = "PlayerPickEnd", HookBattleStart = "BattleStart",
            HookPointStart = "PointStart", HookPointEnd = "PointEnd", HookRoundStart = "RoundStart", HookRoundEnd = "RoundEnd";
    }

    public interface IGameModeHandler
    {
        string Name { get; }
        bool AllowTeams { get; }
        void StartGame();
    }

    /// <summary>The game's Arms Race behind Unbound's handler interface.</summary>
    public class ArmsRaceHandler : IGameModeHandler
    {
        public string Name => "Arms race";
        public bool AllowTeams => false;
        public void StartGame()
        {
            if (GM_ArmsRace.instance == null)
                new GameObject("GameModes").AddComponent<GM_ArmsRace>();
            GM_ArmsRace.instance.StartGame();
        }
    }

    public class GameModeHook
    {
        public Func<IGameModeHandler, IEnumerator> Action;
        public int Priority;
    }

    public static class GameModeManager
    {
        private sealed class HookWrapper
        {
            public GameModeHook Hook { get; set; }
        }

        private static readonly Dictionary<string, List<GameModeHook>> hooks = new Dictionary<string, List<GameModeHook>>();
        public static Dictionary<string, IGameModeHandler> Handlers = new Dictionary<string, IGameModeHandler> { { "Arms race", new ArmsRaceHandler() } };
        public static string CurrentHandlerID { get; private set; }
        public static IGameModeHandler CurrentHandler => CurrentHandlerID != null && Handlers.TryGetValue(CurrentHandlerID, out var h) ? h : null;

        static GameModeManager()
        {
            GM_ArmsRace.RunHooks = TriggerHook;
        }

        public static void SetGameMode(string id)
        {
            if (id != null && !Handlers.ContainsKey(id))
                throw new ArgumentException("No such game mode handler: " + id);
            CurrentHandlerID = id;
        }

        public static void AddHandler<T>(string id, T handler) where T : IGameModeHandler => Handlers[id] = handler;

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action, int priority = 0)
        {
            if (!hooks.TryGetValue(key, out var list))
                hooks[key] = list = new List<GameModeHook>();
            list.Add(new GameModeHook { Action = action, Priority = priority });
        }

        public static void RemoveHook(string key, Func<IGameModeHandler, IEnumerator> action) => hooks.GetValueOrDefault(key)?.RemoveAll(h => h.Action == action);

        /// <summary>Runs every hook of a stage, highest priority first; a failing hook is logged and the rest go on.</summary>
        public static IEnumerator TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out var list))
                yield break;
            foreach (GameModeHook hook in list.OrderByDescending(h => h.Priority).ToArray())
                yield return ErrorTolerantHook(key, new HookWrapper { Hook = hook });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IEnumerator ErrorTolerantHook(string key, HookWrapper wrapper)
        {
            IEnumerator routine;
            try
            {
                routine = wrapper.Hook.Action(CurrentHandler);
            }
            catch (Exception e)
            {
                Debug.LogError("Error in game mode hook " + key + ": " + e);
                yield break;
            }
            // A hook that returned null fails on its first step, as starting it as a coroutine would.
            while (true)
            {
                object current;
                try
                {
                    if (!routine.MoveNext())
                        break;
                    current = routine.Current;
                }
                catch (Exception e)
                {
                    Debug.LogError("Error in game mode hook " + key + ": " + e);
                    yield break;
                }
                yield return current;
            }
        }
    }
}
