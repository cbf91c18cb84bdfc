// Stand-in for the ZeroGBulletPatch mod: after each input update the aim is raised a little, so bullets arcing down reach the target.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZeroGBulletPatch
{
    [BepInPlugin("com.zerogbulletpatch.rounds", "ZeroGBulletPatch", "1.0.0")]
    public class ZeroGBulletPatchPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("com.zerogbulletpatch.rounds").Patch(AccessTools.Method(typeof(GeneralInput), "Update"),
            postfix: new HarmonyMethod(typeof(GeneralInputArcTrajectoryCompensationPatch), nameof(GeneralInputArcTrajectoryCompensationPatch.Postfix)));
    }

    public class GeneralInputArcTrajectoryCompensationPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(GeneralInput __instance)
        {
            Vector3 aim = __instance.aimDirection / __instance.aimDirection.magnitude;
            __instance.aimDirection = aim + Vector3.up * 0.1f * aim.x * aim.x;
        }
    }
}
