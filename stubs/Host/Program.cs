// Stand-in for the game's executable: loads the game and its plugins as the game and BepInEx do, then runs Unity's player loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 3600;
            string root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            var keys = new Dictionary<int, List<KeyCode>>();
            var clicks = new Dictionary<int, List<string>>();
            for (int i = 0; i < args.Length - 1; i++)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[++i]); break;
                    case "--root": root = Path.GetFullPath(args[++i]); break;
                    case "--keys": Schedule(args[++i], keys, k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)); break;
                    case "--click": Schedule(args[++i], clicks, s => s); break;
                }
            }
            Directory.CreateDirectory(root);
            using var playerLog = new StreamWriter(Path.Combine(root, "Player.log")) { AutoFlush = true };
            Debug.PlayerLog = playerLog;

            // The game's and the plugins' assemblies, loaded up front as the game and the chainloader do.
            string dir = AppContext.BaseDirectory;
            var skip = new[] { "System", "Microsoft", "0Harmony", "Mono", "xunit", "testhost", "Rounds", "Newtonsoft" };
            Assembly[] assemblies = Directory.GetFiles(dir, "*.dll")
                .Where(f => !skip.Any(s => Path.GetFileName(f).StartsWith(s, StringComparison.OrdinalIgnoreCase)))
                .Select(f => Assembly.Load(AssemblyName.GetAssemblyName(f))).ToArray();

            MainScene.Load();
            Chainloader.Start(root, assemblies);
            // The real game runs until it quits, but this loop also stops after the --frames
            // count, which is 3600 when the argument is not given.
            for (int frame = 1; frame <= frames && Application.QuitCode == null; frame++)
            {
                if (keys.TryGetValue(frame, out var pressed))
                    Input.Press(pressed.ToArray());
                PlayerLoop.Frame();
                if (clicks.TryGetValue(frame, out var labels))
                    foreach (string label in labels)
                        UI.Click(label);
            }
            PlayerLoop.Quit();
            if (GUI.LastDrawn.Length > 0)
                Console.WriteLine("[GUI] " + string.Join(" | ", GUI.LastDrawn).Replace("\n", " / "));
            return Application.QuitCode ?? 0;
        }

        // "F8@120,LeftControl+F9@300": each item is one or more names pressed (or clicked) at a frame.
        private static void Schedule<T>(string spec, Dictionary<int, List<T>> at, Func<string, T> parse)
        {
            foreach (string item in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int sep = item.LastIndexOf('@');
                int frame = int.Parse(item.Substring(sep + 1));
                if (!at.TryGetValue(frame, out var list))
                    at[frame] = list = new List<T>();
                foreach (string name in typeof(T) == typeof(string) ? new[] { item.Substring(0, sep) } : item.Substring(0, sep).Split('+'))
                    list.Add(parse(name));
            }
        }
    }
}
