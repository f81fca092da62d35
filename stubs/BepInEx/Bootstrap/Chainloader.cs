// Stand-in: the plug-in loader - a plain stand-in of the BepInEx 5 plug-in loader, not the real one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Finds the plug-ins in BepInEx/plugins and adds each, dependencies first, as a component of
    /// one manager object that lives across scenes.
    /// </summary>
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Sets the loader's folders under the game's folder (and makes them) and forgets any earlier start.</summary>
        public static void Initialize(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            PluginInfos.Clear();
            ManagerObject = null;
            Log.LogMessage("Chainloader ready");
        }

        public static void Start()
        {
            if (Paths.PluginPath == null) throw new InvalidOperationException("Chainloader.Initialize was not called.");
            Log.LogMessage("Chainloader started");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            // every plug-in class found, by GUID
            var found = new Dictionary<string, (Type type, PluginInfo info)>();
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = TypesOf(LoadAssembly(path)); }
                catch (Exception e) { Log.LogWarning("Skipping " + Path.GetFileName(path) + " - " + e.Message); continue; }
                foreach (Type t in types)
                {
                    var meta = t == null || t.IsAbstract || !t.IsVisible || !t.IsSubclassOf(typeof(BaseUnityPlugin)) ? null : t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    if (found.ContainsKey(meta.GUID)) { Log.LogWarning("Skipping [" + meta.Name + " " + meta.Version + "]: another plug-in has the GUID " + meta.GUID); continue; }
                    found[meta.GUID] = (t, new PluginInfo { Metadata = meta, Dependencies = t.GetCustomAttributes<BepInDependency>().ToList() });
                }
            }
            Log.LogInfo(found.Count + " plugin" + (found.Count == 1 ? "" : "s") + " to load");

            // dependencies first: a depth-first walk over the plug-ins present (a cycle is cut where it closes)
            var order = new List<string>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.ContainsKey(guid) || !seen.Add(guid)) return;
                foreach (var d in found[guid].info.Dependencies) Visit(d.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            foreach (string guid in order)
            {
                var (type, info) = found[guid];
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError("Could not load [" + info + "]: it needs " + string.Join(", ", missing) + ", which is not loaded");
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>The assembly in that file; one of the same name the process already has or can resolve is used instead of a second copy.</summary>
        static Assembly LoadAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly had = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName);
            if (had != null) return had;
            try { return Assembly.Load(name); }
            catch (IOException) { return Assembly.LoadFrom(path); }
        }

        static Type[] TypesOf(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types; }
        }
    }
}
