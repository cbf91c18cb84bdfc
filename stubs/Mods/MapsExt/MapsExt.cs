// Stand-in for the MapsExt mod: a selected card is scaled to the camera's zoom (maps of other sizes zoom the camera).
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace MapsExt
{
    [BepInPlugin("com.mapsext.rounds", "MapsExt", "1.0.0")]
    public class MapsExtMod : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.mapsext.rounds").Patch(AccessTools.Method(typeof(CardVisuals), nameof(CardVisuals.ChangeSelected)),
            postfix: new HarmonyMethod(typeof(CardVisuals_ChangeSelected_Patch), nameof(CardVisuals_ChangeSelected_Patch.Postfix)));
    }

    public class CardVisuals_ChangeSelected_Patch
    {
        /// <summary>A selected card grows by a quarter at the default zoom, more as the camera zooms out; a deselected one shrinks back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(ScaleShake ___shake, bool setSelected)
        {
            float grow = 1.25f * MainCam.instance.cam.orthographicSize / 20f;
            ___shake.transform.localScale *= setSelected ? grow : 1f / grow;
        }
    }
}
