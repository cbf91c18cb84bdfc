// Stand-in for the DrawNCards mod: it lays the pick's card slots out across the screen through its screen-to-world helpers.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DrawNCards
{
    [BepInPlugin("pykess.rounds.plugins.drawncards", "DrawNCards", "1.0.0")]
    public class DrawNCards : BaseUnityPlugin
    {
        private void Awake() => new Harmony("pykess.rounds.plugins.drawncards").Patch(AccessTools.Method(typeof(CardChoice), nameof(CardChoice.StartPick)),
            prefix: new HarmonyMethod(typeof(DrawNCards), nameof(LayOut)));

        /// <summary>Spreads the card slots evenly over the screen's width, at mid height.</summary>
        private static void LayOut()
        {
            Transform[] slots = CardChoice.instance.children;
            for (int i = 0; i < slots.Length; i++)
                slots[i].position = new Vector3((i + 0.5f) / slots.Length, 0.5f, 0f).WorldPoint();
        }
    }

    public static class WorldToScreenExtensions
    {
        /// <summary>A point given as fractions of the screen (0 to 1) to the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 WorldPoint(this Vector3 screenFraction) =>
            MainCam.instance.cam.ScreenToWorldPoint(new Vector3(screenFraction.x * Screen.width, screenFraction.y * Screen.height, screenFraction.z));

        /// <summary>A world point to fractions of the screen.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 ScreenPoint(this Vector3 worldPoint)
        {
            Vector3 p = MainCam.instance.cam.WorldToScreenPoint(worldPoint);
            return new Vector3(p.x / Screen.width, p.y / Screen.height, 0f);
        }
    }
}
