using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Overdrive.Tests
{
    /// <summary>
    /// The game booted once inside the test process, as the host boots it: the scene, the chainloader with every
    /// plugin, then frames until the deferred fixes are installed. Harmony patches and statics live for the process.
    /// </summary>
    public static class InGame
    {
        private static bool booted;
        public static string Root { get; private set; }

        public static void Boot()
        {
            if (booted)
                return;
            booted = true;
            Root = HostRun.NewRoot();
            string dir = AppContext.BaseDirectory;
            var names = new[] { "Assembly-CSharp", "BepInEx", "UnboundLib", "Overdrive" };
            Assembly[] assemblies = Directory.GetFiles(dir, "*.dll").Select(Path.GetFileNameWithoutExtension)
                .Where(n => names.Contains(n) || n.StartsWith("Mods") || n.StartsWith("BossSloth"))
                .Select(n => Assembly.Load(n)).ToArray();
            MainScene.Load();
            Chainloader.Start(Root, assemblies);
            RunUntil(() => Plugin.DeferredDone, 5000);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                PlayerLoop.Frame();
        }

        /// <summary>Runs frames until the condition holds; false if it never did within max frames.</summary>
        public static bool RunUntil(Func<bool> condition, int max)
        {
            for (int i = 0; i < max && !condition(); i++)
                PlayerLoop.Frame();
            return condition();
        }
    }
}
