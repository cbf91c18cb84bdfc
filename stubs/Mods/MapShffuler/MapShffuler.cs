// Stand-in for the MapShffuler mod: shuffles the map pool at the start of each game, from a hook that returns no routine.
using System.Linq;
using BepInEx;
using UnboundLib.GameModes;

namespace MapShffuler
{
    [BepInPlugin("mapshffuler.rounds", "MapShffuler", "1.0.0")]
    public class MapShffuler : BaseUnityPlugin
    {
        private void Start() => GameModeManager.AddHook(GameModeHooks.HookGameStart, gm =>
        {
            MapManager.instance.levels = MapManager.instance.levels.OrderBy(l => UnityEngine.Random.value).ToArray();
            return null;
        });
    }
}
