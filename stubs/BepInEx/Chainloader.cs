// Stand-in for BepInEx's chainloader (BepInEx.Bootstrap.Chainloader), which sets up logging and starts the plugins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static StreamWriter diskLog;

        /// <summary>Sets the paths and logs up, then creates every [BepInPlugin] type found, dependencies first.</summary>
        public static void Start(string rootDir, IEnumerable<Assembly> assemblies)
        {
            Paths.BepInExRootPath = Path.GetFullPath(rootDir);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            lock (Logger.Listeners)
            {
                if (diskLog != null) Logger.Listeners.Remove(diskLog);
                diskLog?.Dispose();
                if (!Logger.Listeners.Contains(Console.Out)) Logger.Listeners.Add(Console.Out);
                var stream = new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                diskLog = new StreamWriter(stream) { AutoFlush = true };
                Logger.Listeners.Add(diskLog);
            }
            Application.logMessageReceived -= OnUnityLog;
            Application.logMessageReceived += OnUnityLog;
            Logger.Log(LogLevel.Message, "Chainloader ready");
            Logger.Log(LogLevel.Message, "Chainloader started");

            var byGuid = new Dictionary<string, Type>();
            // Every type of every given assembly is considered, and the BepInProcess attribute is
            // never read. BepInEx instead skips a plugin whose listed process names do not include
            // the running game.
            foreach (Type type in assemblies.SelectMany(LoadableTypes))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
                if (!byGuid.TryAdd(meta.GUID, type))
                    Logger.Log(LogLevel.Warning, "Skipping [" + meta.Name + " " + meta.Version + "] because there are multiple plugins with GUID " + meta.GUID);
            }
            var order = new List<string>();
            var seen = new HashSet<string>();
            foreach (string guid in byGuid.Keys) Visit(guid, byGuid, seen, order);
            Logger.Log(LogLevel.Info, order.Count + " plugins to load");

            var loaded = new HashSet<string>();
            foreach (string guid in order)
            {
                Type type = byGuid[guid];
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Logger.Log(LogLevel.Error, "Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                Logger.Log(LogLevel.Info, "Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    // Each plugin gets a GameObject of its own, named after it. BepInEx instead
                    // adds every plugin component to one shared manager object.
                    var go = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(type);
                    loaded.Add(guid);
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, "Error loading [" + meta.Name + " " + meta.Version + "] : " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            Logger.Log(LogLevel.Message, "Chainloader startup complete");
        }

        private static void Visit(string guid, Dictionary<string, Type> byGuid, HashSet<string> seen, List<string> order)
        {
            if (!byGuid.TryGetValue(guid, out Type type) || !seen.Add(guid)) return;
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>()) Visit(dep.DependencyGUID, byGuid, seen, order);
            order.Add(guid);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
            if (level == LogLevel.Error && !string.IsNullOrEmpty(stackTrace)) condition += "\nStack trace:\n" + stackTrace.TrimEnd();
            Logger.Write(level, "Unity Log", condition);
        }
    }
}
