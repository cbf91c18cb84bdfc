// Stand-in for the RoundsWithBots mod: its map scanner, a grid of the walkable spots that the bots path over.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RoundsWithBots
{
    /// <summary>
    /// The scanner object survives scene loads and refills its node list on every physics step,
    /// casting one ray down every 5 units from x -40 to 40 and placing each node one unit above the
    /// ground it hits. The bot postfix steers horizontally toward the closest node, and it gets a
    /// zero direction when there are no nodes.
    /// </summary>
    [BepInPlugin("com.rounds.withbots", "RoundsWithBots", "1.0.0")]
    public class RoundsWithBots : BaseUnityPlugin
    {
        private static Pathfinding.Scanning.MapScanner scanner;

        private void Awake()
        {
            var go = new GameObject("MapScanner");
            DontDestroyOnLoad(go);
            scanner = go.AddComponent<Pathfinding.Scanning.MapScanner>();
            new Harmony("com.rounds.withbots").Patch(AccessTools.Method(typeof(PlayerAI), "Update"), postfix: new HarmonyMethod(typeof(RoundsWithBots), nameof(WalkToPathNode)));
        }

        /// <summary>A bot in battle walks toward the path node closest to it.</summary>
        private static void WalkToPathNode(PlayerAI __instance)
        {
            CharacterData data = __instance.GetComponent<CharacterData>();
            if (!GameManager.instance.battleOngoing || data.dead || scanner == null)
                return;
            Vector2 node = scanner.GetClosestPathNode(__instance.transform.position);
            data.input.direction = new Vector3(Mathf.Clamp(node.x - __instance.transform.position.x, -1f, 1f), 0f, 0f);
            __instance.GetComponent<PlayerMovement>().Move(data.input.direction);
        }
    }
}

namespace RoundsWithBots.Pathfinding.Scanning
{
    /// <summary>Rescans the map on every physics tick: a node on the ground below every 5 units across.</summary>
    public class MapScanner : MonoBehaviour
    {
        public List<Vector2> nodes = new List<Vector2>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate() => ScanMap();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScanMap()
        {
            nodes.Clear();
            for (float x = -40f; x <= 40f; x += 5f)
            {
                RaycastHit2D ground = Physics2D.Raycast(new Vector2(x, 40f), Vector2.down, 80f, LayerMask.GetMask("Map"));
                if (ground.collider != null)
                    nodes.Add(ground.point + Vector2.up);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector2 GetClosestPathNode(Vector2 position)
        {
            Vector2 best = position;
            float bestDistance = float.PositiveInfinity;
            foreach (Vector2 node in nodes)
                if (Vector2.Distance(node, position) < bestDistance)
                {
                    best = node;
                    bestDistance = Vector2.Distance(node, position);
                }
            return best;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Vector2> GetVaildNodeInRange(Vector2 position, float range) => nodes.FindAll(n => Vector2.Distance(n, position) <= range);
    }
}
