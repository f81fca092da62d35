using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace AlsatraShared
{
    /// <summary>
    /// A block of numbers in the game's save table, 1200 to 1399, for houses the game does not
    /// have: the table is made long enough for them, and their entries are saved and loaded with
    /// the game's own.
    /// </summary>
    internal static class SaveBlock
    {
        internal const int First = 1200, Last = 1399;
        private static readonly Dictionary<int, string> _owners = new Dictionary<int, string>();

        /// <summary>The setting that holds an owner's number in the block.</summary>
        internal static ConfigEntry<int> Fresh(ConfigFile config, string section, string key, int defaultValue, string owner)
        {
            ConfigEntry<int> e = config.Bind(section, key, defaultValue, "The number of the " + owner + "'s entry in the game's save table ("
                + First + " to " + Last + " are kept for such entries). Change it only when another mod holds it: a save made under one number does not find it under another.");
            _owners[e.Value] = owner;
            return e;
        }

        /// <summary>Grows the game's save table so that every number of the block is a real index.
        /// Cheap when it is long enough already, so it can run every frame.</summary>
        internal static void EnsureTable()
        {
            SaveLoadManager m = SaveLoadManager.instance;
            SaveableObject[] table = m != null ? m.GetCurrentObjects() : null;
            if (table == null || table.Length > Last) return;
            Array.Resize(ref table, Last + 1);
            Traverse.Create(m).Field("currentObjects").SetValue(table);
        }

        /// <summary>Saves and loads the block's entries with the game's own.</summary>
        internal static void Install(Harmony h, ManualLogSource log, string key)
        {
            var save = AccessTools.Method(typeof(SaveLoadManager), "SaveObjects");
            var load = AccessTools.Method(typeof(SaveLoadManager), "LoadObjects");
            if (save == null || load == null)
            {
                log.LogWarning(key + ": the save block NOT fitted (the game's SaveLoadManager.SaveObjects or LoadObjects not found) - entries " + First + " to " + Last + " are not kept in the save.");
                return;
            }
            h.Patch(save, postfix: new HarmonyMethod(typeof(SaveBlock), nameof(AfterSaveObjects)));
            h.Patch(load, postfix: new HarmonyMethod(typeof(SaveBlock), nameof(AfterLoadObjects)));
            List<string> who = new List<string>();
            foreach (KeyValuePair<int, string> o in _owners) who.Add(o.Key + " " + o.Value);
            log.LogInfo(key + ": the save block fitted - save numbers " + First + " to " + Last + " saved and loaded with the game's own (" + string.Join(", ", who.ToArray()) + ").");
        }

        private static void AfterSaveObjects(SaveLoadManager __instance, SaveContainer container)
        {
            SaveableObject[] table = __instance.GetCurrentObjects();
            for (int i = First; i <= Last && i < table.Length; i++)
            {
                if (table[i] != null) container.savedObjects.Add(table[i].GetData());
            }
        }

        private static void AfterLoadObjects(SaveLoadManager __instance, SaveContainer container)
        {
            EnsureTable();
            SaveableObject[] table = __instance.GetCurrentObjects();
            foreach (SaveObjectData d in container.savedObjects)
            {
                if (d != null && d.sceneIndex >= First && d.sceneIndex <= Last && table[d.sceneIndex] != null) table[d.sceneIndex].LoadData(d);
            }
        }
    }
}
