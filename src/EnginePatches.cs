using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Overdrive
{
    /// <summary>
    /// Pure Unity-engine wrappers, each enabled by its own setting.
    /// </summary>
    internal static class EnginePatches
    {
        internal static readonly List<string> Active = new List<string>();

        internal static void Install()
        {
            if (CommandLine.On(Settings.FastBulletRaycasts))
                Plugin.Safe("FastBulletRaycasts", BulletRaycast.Install);
            if (CommandLine.On(Settings.CacheMapColliders))
                Plugin.Safe("CacheMapColliders", MapColliders.Install);
            if (CommandLine.On(Settings.MultithreadedPhysics))
                Plugin.Safe("MultithreadedPhysics", EnableMultithreadedPhysics);
        }

        private static void EnableMultithreadedPhysics()
        {
            // Machines with fewer than 4 logical processors are left unchanged.
            if (SystemInfo.processorCount < 4) return;
            PhysicsJobOptions2D options = Physics2D.jobOptions;
            // Already enabled elsewhere, so it is not added to Active; Active lists only changes
            // made here.
            if (options.useMultithreading) return;
            // consistency sorting keeps contact generation deterministic across
            // worker counts
            options.useMultithreading = true;
            options.useConsistencySorting = true;
            // jobOptions is a struct copy, so the modified options have to be assigned back to
            // take effect.
            Physics2D.jobOptions = options;
            Active.Add("MultithreadedPhysics");
        }

        /// <summary>Whether another mod already rewrote this method with IL. A transpiler
        /// owned by one of our own patches is still fine to layer on - only a
        /// foreign transpiler is a reason to step back.</summary>
        internal static bool HasForeignTranspiler(MethodBase method)
        {
            Patches info = Harmony.GetPatchInfo(method);
            // A method with no Harmony patches has no foreign transpiler.
            if (info == null) return false;
            foreach (HarmonyLib.Patch patch in info.Transpilers)
                if (!patch.owner.StartsWith(Plugin.ModId)) return true;
            return false;
        }
    }
}
