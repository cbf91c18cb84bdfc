// Stand-in for the SimulationChamber mod: bullets replayed from a recording, with a replay handler set on every bullet after each card a player gets.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnboundLib.Cards;
using UnityEngine;

namespace SimulationChamber
{
    [BepInPlugin("com.simulationchamber.rounds", "SimulationChamber", "1.0.0")]
    public class SimulationChamber : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.simulationchamber.rounds").Patch(AccessTools.Method(typeof(ApplyCardStats), nameof(ApplyCardStats.Pick)),
            postfix: new HarmonyMethod(typeof(Patches.CheckBulletsAfterGettingCards), nameof(Patches.CheckBulletsAfterGettingCards.Postfix)));

        private void Start() => CustomCard.BuildCard<Simulation>();
    }

    public class Simulation : CustomCard
    {
        protected override string GetTitle() => "Simulation";
        public override string GetModName() => "SimulationChamber";
    }

    /// <summary>Where a bullet restarts from when it is reset.</summary>
    public class ReplayOnReset : MonoBehaviour
    {
        public Vector3 start;
    }
}

namespace SimulationChamber.Patches
{
    public class CheckBulletsAfterGettingCards
    {
        public static void Postfix(ApplyCardStats __instance) => SetOnReset(__instance);

        /// <summary>Sets the replay handler on every bullet initializer in memory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetOnReset(ApplyCardStats card)
        {
            foreach (ProjectileInit init in Resources.FindObjectsOfTypeAll<ProjectileInit>())
                if (init.GetComponent<ReplayOnReset>() == null)
                    init.gameObject.AddComponent<ReplayOnReset>().start = init.transform.position;
        }
    }
}
