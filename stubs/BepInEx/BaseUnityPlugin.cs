// Stand-in: the plug-in base class - a plain stand-in of the BepInEx 5 plug-in loader, not the real one.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// The base of every plug-in. Made by the loader as a component of its manager object; the
    /// constructor takes the plug-in's [BepInPlugin] and makes its Info, Logger and Config.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
                throw new InvalidOperationException("The plug-in class " + GetType().FullName + " has no [BepInPlugin] attribute.");
            // The loader records the plug-in before it makes it.
            Info = Chainloader.PluginInfos[meta.GUID];
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}
