using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BaseCamp
{
    public partial class BaseCampPlugin : BaseUnityPlugin
    {
        //==========================================================================
        //  Things I keep next to the tent - and the tent travelling with you
        //==========================================================================

        // Moves an item back onto its own rigidbody when the two have drifted apart
        // by half a metre or more; true when it was moved.
        private static bool BackToItsBody(ShipItem it)
        {
            try
            {
                if (it == null) return false;
                ItemRigidbody body = it.GetItemRigidbody();
                if (body == null) return false;
                Vector3 bodyPos = body.transform.position;
                Vector3 itemPos = it.transform.position;
                // The squared distance is compared, so 0.25 is a tolerance of 0.5 m.
                if ((bodyPos - itemPos).sqrMagnitude < 0.25f) return false;
                it.transform.position = bodyPos;
                return true;
            }
            catch (Exception) { return false; }
        }

        // True when the item is in one of the player's inventory slots or held in hand.
        private static bool WithYou(ShipItem it)
        {
            try
            {
                // A slot of 0 or more means a pocket. The private "held" field is set while in
                // hand. Any failure reads as not carried.
                return it != null && (it.GetCurrentInventorySlot() >= 0 || Traverse.Create(it).Field("held").GetValue() != null);
            }
            catch (Exception) { return false; }
        }

        // Things counted as kept in the tent but carried by the player (or inside a
        // crate the player carries) stop belonging to the tent and go into the world.
        private void LetGoCarried(int index, string what)
        {
            Transform world = (FloatingOriginManager.instance != null) ? FloatingOriginManager.instance.transform : null;
            // Without the floating-origin root there is nowhere to put freed things, so nothing is
            // freed.
            if (world == null) return;
            int freed = 0;
            Dictionary<int, SaveablePrefab> crates = null;
            // Walks a copy, so the loop does not rely on the game's list staying unchanged while
            // parent ids are reset.
            foreach (SaveablePrefab p in new List<SaveablePrefab>(SaveLoadManager.instance.GetCurrentPrefabs()))
            {
                if (p == null || p.GetParentObject() != index) continue;
                ShipItem item = p.GetComponent<ShipItem>();
                if (WithYou(item) || InCarriedCrate(p, ref crates))
                {
                    p.SetParentObject(-1);
                    // Keeps the world position while changing parent, so the thing does not jump.
                    item.transform.SetParent(world, true);
                    freed++;
                }
            }
            if (freed > 0)
            {
                Logger.LogInfo("Base Camp: " + freed + " thing(s) in your hands or pockets let go from " + what + " (you went away with them) - they are yours to carry, no longer counted as kept there.");
            }
        }

        // Things inside a crate that has left the tent are given the crate's parent.
        private int CrateThingsFollow(int index, string what)
        {
            if (SaveLoadManager.instance == null) return 0;
            Transform world = (FloatingOriginManager.instance != null) ? FloatingOriginManager.instance.transform : null;
            Dictionary<int, SaveablePrefab> crates = null;
            int moved = 0;
            foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                // Only things counted as this house's that sit in a crate are looked at. The crate
                // list is built at the first such thing.
                if (p == null || p.currentCrateId == 0 || p.GetParentObject() != index) continue;
                if (crates == null) crates = CratesNow();
                SaveablePrefab crate = CrateOf(p, crates);
                if (crate == null) continue;
                int crateParent = crate.GetParentObject();
                // Crates still in this house, or with a parent below -1, leave their things as
                // they are.
                if (crateParent == index || crateParent < -1) continue;
                p.SetParentObject(crateParent < 0 ? -1 : crateParent);
                // Only a positive parent reuses the crate's transform parent. Otherwise the
                // floating-origin root is used, and when that is missing the transform stays put
                // while the parent id still changes.
                Transform to = (crateParent > 0 && crate.transform.parent != null) ? crate.transform.parent : world;
                if (to != null) p.transform.SetParent(to, true);
                moved++;
            }
            if (moved > 0)
            {
                Logger.LogInfo("Base Camp: " + moved + " thing(s) inside a crate taken out of " + what + " now go with their crate (" + (moved == 1 ? "it was" : "they were") + " still counted as the tent's - the game lets only a thing in your hands leave a house).");
            }
            return moved;
        }

        // Every crate in the scene, by its instance id.
        private static Dictionary<int, SaveablePrefab> CratesNow()
        {
            Dictionary<int, SaveablePrefab> crates = new Dictionary<int, SaveablePrefab>();
            foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                // The first prefab seen with a given id wins. Id 0 is skipped, since a crate id of
                // 0 means "in no crate".
                if (p != null && p.instanceId != 0 && !crates.ContainsKey(p.instanceId) && p.GetComponent<CrateInventory>() != null)
                {
                    crates[p.instanceId] = p;
                }
            }
            return crates;
        }

        // The crate a thing sits in, or null.
        private static SaveablePrefab CrateOf(SaveablePrefab p, Dictionary<int, SaveablePrefab> crates)
        {
            SaveablePrefab crate;
            // A crate whose own crate id points at itself is not treated as its own container.
            if (p == null || p.currentCrateId == 0 || crates == null || !crates.TryGetValue(p.currentCrateId, out crate) || crate == p)
            {
                return null;
            }
            return crate;
        }

        // True when the thing sits in a crate the player is carrying.
        private static bool InCarriedCrate(SaveablePrefab p, ref Dictionary<int, SaveablePrefab> crates)
        {
            if (p == null || p.currentCrateId == 0) return false;
            if (crates == null) crates = CratesNow();
            SaveablePrefab crate = CrateOf(p, crates);
            return crate != null && WithYou(crate.GetComponent<ShipItem>());
        }

        // The island a house stands on, or null.
        private static Transform HouseIsland(Transform house)
        {
            IslandHorizon horizon = (house != null) ? house.GetComponentInParent<IslandHorizon>() : null;
            return (horizon != null) ? horizon.transform : null;
        }

        // How far the island still has to rise to its resting height, measured at the house.
        private static float HouseLift(Transform house, Transform island)
        {
            if (house == null || island == null) return 0f;
            IslandHorizon horizon = island.GetComponent<IslandHorizon>();
            if (horizon == null) return 0f;
            float restHeight = island.localPosition.y;
            try
            {
                FieldInfo fi = AccessTools.Field(typeof(IslandHorizon), "initialHeight");
                // When initialHeight cannot be read, the current height is used, which gives a
                // lift of 0 for a house on the island.
                if (fi != null) restHeight = (float)fi.GetValue(horizon);
            }
            catch (Exception) { }
            Vector3 rest = island.localPosition;
            rest.y = restHeight;
            // With the island's parent at world y 0, initialHeight 5 and the island now at local y
            // -15, the lift is 20.
            float restY = (island.parent != null) ? island.parent.TransformPoint(rest).y : rest.y;
            // A house not under the island is measured from its own height instead of the
            // island's.
            if (!house.IsChildOf(island)) return restY - house.position.y;
            return restY - island.position.y;
        }

        // Spawns the things cached for a boat's local items and marks them loaded.
        //  • `li`   - the boat's local items;
        //  • `what` - a name for this boat's log lines.
        private void PutBack(BoatLocalItems li, string what)
        {
            List<SavePrefabData> sets = li.GetCachedItems();
            // Counted before spawning, for the log line.
            int kept = (sets != null) ? sets.Count : 0;
            MethodInfo restock = AccessTools.Method(typeof(BoatLocalItems), "SpawnCachedItems");
            if (restock == null)
            {
                throw new Exception("BoatLocalItems.SpawnCachedItems not found - things kept in " + what + " stay in the save");
            }
            // Pushes transform changes into the physics scene before items are spawned into it.
            try { Physics.SyncTransforms(); } catch (Exception) { }
            restock.Invoke(li, null);
            // Reached only when the spawn call returned without throwing.
            li.SetItemsLoaded(true);
            if (kept > 0)
            {
                Logger.LogInfo("Base Camp: " + kept + " thing(s) kept in " + what + " put back where they were left.");
            }
        }

        /// <summary>The game's own save container: the current save, or one of its SAVE BACKUPS (1 = the most recent backup).</summary>
        internal static SaveContainer ReadSaveFile(int backupIndex)
        {
            // Index 0 reads the current save, and any other index reads that backup of the current
            // slot. Returns null when there is no file. Deserialization errors reach the caller.
            string path = backupIndex != 0 ? SaveSlots.GetBackupPath(SaveSlots.currentSlot, backupIndex) : SaveSlots.GetCurrentSavePath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using (FileStream f = File.OpenRead(path))
                return (SaveContainer)new BinaryFormatter().Deserialize(f);
        }

        // A field of any access, read by name; null when it is missing.
        private static T StoveField<T>(object o, string field) where T : class
        {
            if (o == null) return null;
            // A private field of a base class is missed. A value of another type also gives null.
            FieldInfo fi = o.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            return (fi != null) ? (fi.GetValue(o) as T) : null;
        }

        //==========================================================================
        //  A CARRIED STOVE's bits - what burns
        //==========================================================================

        /// <summary>
        /// A copy of a stove's particle object, made inside a switched-off holder so
        /// nothing on it wakes up: the child system named <paramref name="dropName"/> is
        /// dropped, every component but transforms and particle systems is stripped
        /// (scripts first), and the copy is put under <paramref name="parent"/>.
        /// </summary>
        private static GameObject StoveParticlesCopy(GameObject src, Transform parent, string dropName)
        {
            GameObject holder = new GameObject("stove particles (being copied, switched off)");
            // Instantiating under an inactive holder keeps the copy's Awake and OnEnable from
            // running before its scripts are stripped.
            holder.SetActive(false);
            GameObject copy;
            try
            {
                copy = UnityEngine.Object.Instantiate(src, holder.transform, false);
                if (dropName != null)
                {
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // The copy's root system is never dropped, even if its name matches.
                        if (ps != null && ps.gameObject != copy && ps.name == dropName)
                        {
                            UnityEngine.Object.DestroyImmediate(ps.gameObject);
                        }
                    }
                }
                // Several passes, as one component may be required by another.
                for (int pass = 0; pass < 3; pass++)
                {
                    foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null || c is Transform || c is ParticleSystem || c is ParticleSystemRenderer) continue;
                        // The first pass removes only scripts. The later passes remove everything
                        // else. A component that another one still requires throws when destroyed;
                        // that is caught, and the component goes in a later pass once its
                        // dependent is gone.
                        if (pass != 0 || c is MonoBehaviour)
                        {
                            try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception) { }
                        }
                    }
                }
                // Local values are kept, so the caller sets the pose in the parent's frame.
                copy.transform.SetParent(parent, false);
            }
            finally
            {
                // Runs even when copying fails, so a half-made copy still under the holder goes
                // with it. A finished copy has already been moved to the parent and survives.
                UnityEngine.Object.DestroyImmediate(holder);
            }
            return copy;
        }

        /// <summary>
        /// A stove fuel prefab off the game's prefab directory: one named firewood when
        /// there is one, else the first stove fuel found.
        /// </summary>
        private static GameObject StoveFirewood()
        {
            GameObject[] dir = (PrefabsDirectory.instance != null) ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return null;
            GameObject any = null;
            foreach (GameObject p in dir)
            {
                if (p == null || p.GetComponent<StoveFuel>() == null) continue;
                // The first fuel with "firewood" in its name wins at once. Otherwise the first
                // fuel seen is returned.
                if (p.name.IndexOf("firewood", StringComparison.OrdinalIgnoreCase) >= 0) return p;
                if (any == null) any = p;
            }
            return any;   // some stove fuel, if none of them is named firewood
        }

        /// <summary>
        /// Build a carried stove's own "burning" gear (see CampStoveBurn), all of it
        /// switched off at first: the flames are a copy of the template's fire particles
        /// (without its smoke); the inside light is copied off the fuel box's light and the
        /// door glow off the template's glow light (warm defaults when there are none);
        /// the coals are the template's coal/glow meshes combined per material; the logs
        /// are a pile of a real firewood prefab's mesh on the fuel box.
        /// </summary>
        private CampStoveBurn CampStoveBurnLook(Transform stove, GameObject tpl, Matrix4x4 inv, Bounds body, bool always, List<string> said)
        {
            CampStoveBurn cb = stove.gameObject.AddComponent<CampStoveBurn>();
            cb.always = always;
            // ---------- the flames: the stove's own instance, copied ----------
            StoveFuelTrigger fireTrig = tpl.GetComponentInChildren<StoveFuelTrigger>(true);
            // Conversion of a template transform into the stove's frame:
            Func<Transform, Matrix4x4> toStove = t => inv * t.localToWorldMatrix;
            Action<Transform, Matrix4x4> at = (t, m) =>
            {
                t.localPosition = (Vector3)m.GetColumn(3);
                t.localRotation = m.rotation;
                // lossyScale of a matrix with shear only approximates its scale.
                t.localScale = m.lossyScale;
            };
            ParticleSystem fireSrc = (fireTrig != null) ? StoveField<ParticleSystem>(fireTrig, "fireParticles") : null;
            ParticleSystem smokeSrc = (fireTrig != null) ? StoveField<ParticleSystem>(fireTrig, "smokeParticles") : null;
            if (fireSrc != null)
            {
                GameObject flames = StoveParticlesCopy(fireSrc.gameObject, stove,
                    (smokeSrc != null && smokeSrc != fireSrc) ? smokeSrc.name : null);
                flames.name = "flames (the stove's own)";
                at(flames.transform, toStove(fireSrc.transform));
                // Made active here so the flames run on their own. loop and playOnAwake keep them
                // going after later toggling.
                flames.SetActive(true);
                ParticleSystem fire = flames.GetComponent<ParticleSystem>();
                if (fire != null)
                {
                    ParticleSystem.MainModule m = fire.main;
                    m.loop = true;
                    m.playOnAwake = true;
                    cb.fire = fire;
                    // An emission rate of 0.01 or less counts as none and falls back to 15 a
                    // second. The radius is held at 0.01 or more.
                    cb.fireMaxEm = (fireSrc.emission.rateOverTime.constant > 0.01f) ? fireSrc.emission.rateOverTime.constant : 15f;
                    cb.fireMaxRad = Mathf.Max(0.01f, fireSrc.shape.radius);
                    // Child systems that are some system's sub-emitter are left out of
                    // the kids; every other child system besides the fire goes in.
                    HashSet<ParticleSystem> subs = new HashSet<ParticleSystem>();
                    foreach (ParticleSystem ps in flames.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.SubEmittersModule so = ps.subEmitters;
                        if (!so.enabled) continue;
                        for (int i = 0; i < so.subEmittersCount; i++)
                        {
                            ParticleSystem s = so.GetSubEmitterSystem(i);
                            if (s != null) subs.Add(s);
                        }
                    }
                    foreach (ParticleSystem ps in flames.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (ps != fire && !subs.Contains(ps)) cb.kids.Add(ps);
                    }
                    // Clears the copy and its children, so it starts with no particles left from
                    // the template.
                    fire.Clear(true);
                    said.Add("its own flames (" + cb.fireMaxEm.ToString("F0") + " a second at full)");
                }
                else UnityEngine.Object.Destroy(flames);
            }
            else said.Add("NO flames (the stove's fuel box has none)");
            // ---------- the light inside and the door glow ----------
            Light fireLight = (fireTrig != null) ? StoveField<Light>(fireTrig, "light") : null;
            Light glowLight = null;
            foreach (Light l in tpl.GetComponentsInChildren<Light>(true))
            {
                if (l != null && l != fireLight && l.name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0) { glowLight = l; break; }
            }
            GameObject light = new GameObject("firelight (inside)");
            light.transform.SetParent(stove, false);
            Light inLight = light.AddComponent<Light>();
            inLight.type = LightType.Point;
            inLight.shadows = LightShadows.None;
            if (fireLight != null)
            {
                at(light.transform, toStove(fireLight.transform));
                // Scale is reset, as the template light's scale has no use here.
                light.transform.localScale = Vector3.one;
                inLight.color = fireLight.color;
                inLight.range = fireLight.range;
                inLight.cullingMask = fireLight.cullingMask;
                inLight.renderMode = fireLight.renderMode;
                cb.insideFull = (fireLight.intensity > 0.01f) ? fireLight.intensity : 1.5f;
            }
            else
            {
                light.transform.localPosition = new Vector3(body.center.x, body.min.y + body.size.y * 0.35f, body.center.z);
                inLight.color = new Color(1f, 0.58f, 0.26f);
                inLight.range = 0.8f;
                cb.insideFull = 1.5f;
            }
            inLight.intensity = cb.insideFull;
            // Both lights are built switched off, at their full intensity.
            inLight.enabled = false;
            cb.inside = inLight;
            GameObject glowGo = new GameObject("firelight (door glow)");
            glowGo.transform.SetParent(stove, false);
            Light door = glowGo.AddComponent<Light>();
            door.type = LightType.Point;
            if (glowLight != null)
            {
                at(glowGo.transform, toStove(glowLight.transform));
                glowGo.transform.localScale = Vector3.one;
                door.color = glowLight.color;
                door.range = glowLight.range;
                door.shadows = glowLight.shadows;
                door.cullingMask = glowLight.cullingMask;
                cb.glowFull = (glowLight.intensity > 0.01f) ? glowLight.intensity : 0.9f;
            }
            else
            {
                // The door glow falls back to 42% up the body and 0.3 m beyond its lowest z side.
                glowGo.transform.localPosition = new Vector3(body.center.x, body.min.y + body.size.y * 0.42f, body.min.z - 0.3f);
                door.color = new Color(1f, 0.58f, 0.26f);
                door.range = 5f;
                door.shadows = LightShadows.Hard;
                cb.glowFull = 0.9f;
            }
            door.intensity = cb.glowFull;
            door.enabled = false;
            cb.glow = door;
            said.Add("its inside light and door glow (" + door.range.ToString("F0") + " m, " + door.shadows.ToString() + " shadow)");
            // ---------- the coals: the prefab's own glow meshes, one per material, built off ----------
            Dictionary<Material, List<CombineInstance>> glows = new Dictionary<Material, List<CombineInstance>>();
            foreach (MeshRenderer r in tpl.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                string nm = r.gameObject.name.ToLowerInvariant();
                if (nm.Contains("coal") || nm.Contains("glow"))
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null || r.sharedMaterial == null) continue;
                    List<CombineInstance> cis;
                    if (!glows.TryGetValue(r.sharedMaterial, out cis)) glows[r.sharedMaterial] = cis = new List<CombineInstance>();
                    cis.Add(new CombineInstance { mesh = mf.sharedMesh, transform = toStove(r.transform) });
                }
            }
            List<Renderer> coalRend = new List<Renderer>();
            int coalParts = 0;
            foreach (KeyValuePair<Material, List<CombineInstance>> g in glows)
            {
                Mesh cm = new Mesh();
                cm.name = "camp stove coals";
                // 32-bit indices let merged meshes pass 65,535 vertices.
                cm.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                cm.CombineMeshes(g.Value.ToArray(), true, true);
                cm.RecalculateBounds();
                // Meshes made at runtime are not freed with their GameObjects, so each one is
                // recorded here.
                _campOwn.Add(cm);
                GameObject cg = new GameObject("coals");
                cg.transform.SetParent(stove, false);
                cg.AddComponent<MeshFilter>().sharedMesh = cm;
                MeshRenderer cr = cg.AddComponent<MeshRenderer>();
                cr.sharedMaterial = g.Key;
                cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Coals are built switched off and cast no shadows.
                cr.enabled = false;
                coalRend.Add(cr);
                coalParts += g.Value.Count;
            }
            cb.coals = coalRend.ToArray();
            if (coalParts > 0) said.Add(coalParts + " coal(s) glowing");
            // ---------- the logs: a real firewood prefab's own mesh, as a pile ----------
            GameObject fw = StoveFirewood();
            MeshFilter fwMf = (fw != null) ? (fw.GetComponent<MeshFilter>() ?? fw.GetComponentInChildren<MeshFilter>(true)) : null;
            {
                // Logs need the fuel trigger's parent for placement. Without it, or without a
                // firewood mesh, no logs are built and cb.logs is left as it was.
                if (fireTrig != null && fireTrig.transform.parent != null && fwMf != null && fwMf.sharedMesh != null)
                {
                    MeshRenderer fwR = fwMf.GetComponent<MeshRenderer>();
                    // The mesh filter's pose within the firewood prefab, so a mesh on a child
                    // object keeps its offset from the prefab root.
                    Matrix4x4 fwPre = fw.transform.worldToLocalMatrix * fwMf.transform.localToWorldMatrix;
                    Matrix4x4 parentToStove = toStove(fireTrig.transform.parent);
                    // Templates with a CabinStoveItem get three full-size logs laid 0.115 apart,
                    // slightly yawed. Others get three logs at 0.7 scale turned 90 degrees, 0.065
                    // apart.
                    bool cabin = (tpl.GetComponent("CabinStoveItem") != null);
                    (Vector3 off, Vector3 eul, float sc)[] logs = cabin
                        ? new[] { (Vector3.zero, Vector3.zero, 1f), (new Vector3(0.02f, 0f, -0.115f), new Vector3(0f, 10f, 0f), 1f), (new Vector3(-0.02f, 0f, 0.115f), new Vector3(0f, -8f, 0f), 1f) }
                        : new[] { (Vector3.zero, new Vector3(0, 90f, 0), 0.7f), (new Vector3(-0.065f, 0f, 0f), new Vector3(0, 90f, 0), 0.7f), (new Vector3(0.065f, 0f, 0f), new Vector3(0, 90f, 0), 0.7f) };
                    GameObject[] pile = new GameObject[logs.Length];
                    for (int i = 0; i < logs.Length; i++)
                    {
                        // Each log sits at the fuel trigger's local position plus its offset, in
                        // the frame of the trigger's parent, carried into the stove's frame by
                        // parentToStove.
                        Matrix4x4 lm = parentToStove * Matrix4x4.TRS(fireTrig.transform.localPosition + logs[i].off,
                            Quaternion.Euler(logs[i].eul), Vector3.one * logs[i].sc) * fwPre;
                        GameObject lg = new GameObject("log " + (i + 1));
                        lg.transform.SetParent(stove, false);
                        at(lg.transform, lm);
                        lg.AddComponent<MeshFilter>().sharedMesh = fwMf.sharedMesh;
                        MeshRenderer lr = lg.AddComponent<MeshRenderer>();
                        if (fwR != null) lr.sharedMaterials = fwR.sharedMaterials;
                        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        lg.SetActive(false);
                        pile[i] = lg;
                    }
                    cb.logs = pile;
                    said.Add("the game's firewood in the box");
                }
            }
            return cb;
        }
    }
}
