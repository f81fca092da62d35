/*
 * Shows where the portable tent would be pitched and builds the tent's chest item. While the
 * bought chest is in hand, a see-through ghost of the tent marks the chosen place. TentGhostHeld
 * records the held item and the frame it was seen. TentGhostTick treats any hold older than one
 * frame as let go, ends a started placement when the item, load epoch, boat or swimming state
 * changes, reruns the site search every TgEvery seconds through TentGhostFrom, and eases the ghost
 * with TentGhostMove. Harmony patches installed by PatchTentPackage grow the prefab directory,
 * then put a chest cloned from a plain game item into slot TentPackageNumber and fill the game's
 * lists again. Another patch relabels the hold hint while the site is green.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Rendering;

namespace BaseCamp
{
    public partial class BaseCampPlugin
    {
        // ---- choosing the tent's place: the ghost shown while the chest is held ----

        private void TentPlaceStart(ShipItem si)
        {
            // why keeps the first reason that blocks placement, and the checks run in this order
            // so only one message shows; for example, an unowned chest carried aboard a boat
            // reports "Buy the chest first."
            string why = null;
            if (TentAway)
            {
                why = "Your tent is pitched already.";
            }
            else if (_ctEstGo == null || _ctNumberCfg == null)
            {
                why = "The tent cannot be pitched (see the log).";
            }
            else if (!TentOwned)
            {
                why = "Buy the chest first.";
            }
            else if (GameState.currentBoat != null)
            {
                why = "Not aboard a boat - pitch it on land.";
            }
            else if (PlayerSwimming.swimming)
            {
                why = "Not in the water.";
            }
            if (why != null)
            {
                TentNote(why);
                return;
            }
            // Remembering the item and the load epoch lets TentGhostTick end placement once the
            // player lets go or a new load begins; zeroing _tgNext forces a site search on the
            // very next tick.
            _tgPlaceFor = si;
            _tgPlaceEpoch = TowerFireplace.LoadEpoch;
            _tgNext = 0f;
        }

        /// <summary>
        /// Clears placement and the green flag first, then hides the ghost, swallowing any
        /// exception the hide throws.
        /// </summary>
        private void TentPlaceEnd()
        {
            _tgPlaceFor = null;
            _tgGreen = false;
            try
            {
                TentGhostShow(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// TentGhostTick trusts this record only on the frame it was made and the one after, so it
        /// has to be refreshed every frame while the item stays in hand.
        /// </summary>
        internal static void TentGhostHeld(ShipItem si)
        {
            _tgHeld = si;
            _tgHeldFrame = Time.frameCount;
        }

        private void TentGhostTick()
        {
            // The hold counts only if it was recorded this frame or the last, the item still has a
            // holder, and it has been bought (sold is true); a record from frame 100 checked at
            // frame 102 gives null.
            ShipItem held = _tgHeld != null && Time.frameCount - _tgHeldFrame <= 1 && _tgHeld.held != null && _tgHeld.sold ? _tgHeld : null;
            // When the hand changes, the previous item's look text is blanked so a placing message
            // doesn't stay on a dropped item.
            if (_tgLast != null && _tgLast != held)
            {
                try
                {
                    _tgLast.lookText = "";
                }
                catch (Exception)
                {
                }
            }
            _tgLast = held;
            if (!ReferenceEquals(_tgPlaceFor, null))
            {
                // An active placement ends when the hand empties or holds another item, when a
                // load bumps the epoch, or when the player boards a boat or starts swimming.
                if (held == null || !ReferenceEquals(_tgPlaceFor, held) || _tgPlaceEpoch != TowerFireplace.LoadEpoch || GameState.currentBoat != null || PlayerSwimming.swimming)
                {
                    TentPlaceEnd();
                }
            }
            if (held == null)
            {
                _tgGreen = false;
                TentGhostShow(false);
                return;
            }
            // In any of these game states the ghost hides and the look text is blanked, but a
            // started placement is kept.
            if (!GameState.playing || GameState.currentlyLoading || GameState.recovering || GameState.waitingForShift || GameState.sleeping || GameState.inBed != null || GameState.inCursorMenu)
            {
                held.lookText = "";
                _tgGreen = false;
                TentGhostShow(false);
                return;
            }
            // Outside placing mode the ghost stays hidden and the look text gives the first
            // blocking reason, or TgChooseWords when nothing blocks.
            if (!TentPlacing(held))
            {
                _tgGreen = false;
                TentGhostShow(false);
                if (TentAway)
                {
                    held.lookText = "Your tent is pitched already.";
                    return;
                }
                // The ownership test here applies only when _ctPb is set.
                if (_ctPb != null && !TentOwned)
                {
                    held.lookText = "Buy the chest first.";
                    return;
                }
                if (_ctEstGo == null || _ctNumberCfg == null)
                {
                    held.lookText = "The tent cannot be pitched (see the log).";
                    return;
                }
                held.lookText = TgChooseWords;
                return;
            }
            // The site search runs at most once per TgEvery seconds, while the ghost is eased
            // every frame; the blocking checks are repeated because they can change during
            // placement.
            if (Time.time >= _tgNext)
            {
                _tgNext = Time.time + TgEvery;
                if (TentAway)
                {
                    held.lookText = "Your tent is pitched already.";
                    _tgGreen = false;
                    _tgHave = false;
                }
                else if (_ctPb != null && !TentOwned)
                {
                    held.lookText = "Buy the chest first.";
                    _tgGreen = false;
                    _tgHave = false;
                }
                else if (_ctEstGo == null || _ctNumberCfg == null)
                {
                    held.lookText = "The tent cannot be pitched (see the log).";
                    _tgGreen = false;
                    _tgHave = false;
                }
                else
                {
                    // The returned TentSite has a null why when the place is good.
                    TentGhostFrom(TentFindSite(), held);
                }
            }
            TentGhostMove();
        }

        /// <summary>
        /// Turns one site result into the look text, a target colour and a target pose. The pose is
        /// stored relative to the ghost's parent, so a moving parent doesn't leave the ghost behind
        /// between searches.
        /// </summary>
        private void TentGhostFrom(TentSite s, ShipItem si)
        {
            bool ok = s.why == null;
            if (si != null)
            {
                si.lookText = ok ? TgOkWords : s.why;
            }
            _tgGreen = ok;
            _tgWant = ok ? TgGreen : TgRed;
            // _tgHave follows placed: a placed site that fails its checks shows red, and when no
            // spot was found nothing shows.
            _tgHave = s.placed;
            if (!s.placed)
            {
                return;
            }
            // The ghost is made lazily on the first placed result; if making it fails, _tgGo stays
            // null and nothing is shown.
            if (_tgGo == null)
            {
                TentGhostMake();
            }
            if (_tgGo == null)
            {
                _tgHave = false;
                return;
            }
            Transform parent = _tgGo.transform.parent;
            // The ghost sits at the site's middle in x and z but at the site's floor height.
            Vector3 spot = new Vector3(s.mid.x, s.floor, s.mid.z);
            _tgLocal = parent != null ? parent.InverseTransformPoint(spot) : spot;
            _tgLocalRot = parent != null ? Quaternion.Inverse(parent.rotation) * s.turn : s.turn;
        }

        /// <summary>
        /// Works out the world pose again from the stored local one each frame and eases toward it.
        /// </summary>
        private void TentGhostMove()
        {
            if (_tgGo == null)
            {
                return;
            }
            if (!_tgHave)
            {
                TentGhostShow(false);
                return;
            }
            Transform tr = _tgGo.transform;
            Transform parent = tr.parent;
            Vector3 pos = parent != null ? parent.TransformPoint(_tgLocal) : _tgLocal;
            Quaternion rot = parent != null ? parent.rotation * _tgLocalRot : _tgLocalRot;
            // A newly shown ghost snaps to its target pose and colour, so it never slides in from
            // an old spot.
            if (!_tgGo.activeSelf)
            {
                tr.position = pos;
                tr.rotation = rot;
                _tgCol = _tgWant;
                _tgGo.SetActive(true);
            }
            else
            {
                // The easing doesn't depend on frame rate: at 60 fps, follow = 1 - e^(-0.2) ≈ 0.18
                // of the remaining gap per frame, and at 30 fps it is about 0.33, the same speed
                // over time.
                float follow = 1f - Mathf.Exp(-12f * Time.deltaTime);
                tr.position = Vector3.Lerp(tr.position, pos, follow);
                tr.rotation = Quaternion.Slerp(tr.rotation, rot, follow);
                // The colour eases a little slower, at rate 10 against 12 for the pose.
                _tgCol = Color.Lerp(_tgCol, _tgWant, 1f - Mathf.Exp(-10f * Time.deltaTime));
            }
            // The local scale divides out the parent's world scale, so the ghost keeps its built
            // size in metres; an axis with |scale| ≤ 0.0001 is left at 1 rather than dividing by
            // it.
            Vector3 scale = parent != null ? parent.lossyScale : Vector3.one;
            tr.localScale = new Vector3(Mathf.Abs(scale.x) > 0.0001f ? 1f / scale.x : 1f, Mathf.Abs(scale.y) > 0.0001f ? 1f / scale.y : 1f, Mathf.Abs(scale.z) > 0.0001f ? 1f / scale.z : 1f);
            if (_tgMat != null)
            {
                _tgMat.SetColor("_Color", _tgCol);
            }
        }

        /// <summary>
        /// Hiding also clears _tgHave, so TentGhostMove won't show the ghost again until a new
        /// placed site arrives; SetActive is called only when the state actually changes.
        /// </summary>
        private void TentGhostShow(bool on)
        {
            if (!on)
            {
                _tgHave = false;
            }
            if (_tgGo != null && _tgGo.activeSelf != on)
            {
                _tgGo.SetActive(on);
            }
        }

        /// <summary>
        /// Builds the ghost as one vertex-coloured mesh in tent-local metres: x runs across, z
        /// along and y up, with the origin at the middle of the floor.
        /// </summary>
        private void TentGhostMake()
        {
            float halfWidth = 2.15f;
            float halfLength = 2.5f;
            // The floor pad reaches 0.3 m past the walls on every side, 4.9 by 5.6 m in all.
            float padX = halfWidth + 0.3f;
            float padZ = halfLength + 0.3f;
            float slope = 1.5f / halfWidth;
            // The fly hangs TentFly beyond each wall, and its eave drops below the wall top by
            // TentFly times a slope of 1.5 over halfWidth, about 0.70 per metre.
            float eave = TentWall - TentFly * slope;
            List<Vector3> verts = new List<Vector3>();
            List<Color32> cols = new List<Color32>();
            List<int> tris = new List<int>();
            // poly adds a convex outline as a triangle fan from its first point, so n points give
            // n - 2 triangles; shade and alpha become the grey and opacity of every vertex colour,
            // e.g. shade 0.95 gives grey 242.
            Action<Vector3[], float, float> poly = (pts, shade, alpha) =>
            {
                int first = verts.Count;
                byte grey = (byte)Mathf.RoundToInt(255f * shade);
                byte see = (byte)Mathf.RoundToInt(255f * alpha);
                foreach (Vector3 pt in pts)
                {
                    verts.Add(pt);
                    cols.Add(new Color32(grey, grey, grey, see));
                }
                for (int q = 1; q + 1 < pts.Length; q++)
                {
                    tris.Add(first);
                    tris.Add(first + q);
                    tris.Add(first + q + 1);
                }
            };
            Func<float, float, float, Vector3> at = (x, y, z) => new Vector3(x, y, z);
            // strip draws a segment as a quad of the given width. Flat lays the quad level across
            // the segment; otherwise it stands in the segment's vertical plane. A vertical segment
            // has no horizontal cross and falls back to world right.
            Action<Vector3, Vector3, float, bool, float, float> strip = (from, to, width, flat, shade, alpha) =>
            {
                Vector3 along = to - from;
                Vector3 across = flat ? Vector3.Cross(Vector3.up, along).normalized : Vector3.Cross(along, Vector3.Cross(Vector3.up, along)).normalized;
                if (across.sqrMagnitude < 1e-06f)
                {
                    across = Vector3.right;
                }
                across *= width * 0.5f;
                poly(new Vector3[] { from - across, to - across, to + across, from + across }, shade, alpha);
            };

            // the floor it will take, and its outline
            poly(new Vector3[] { at(-padX, 0.04f, -padZ), at(-padX, 0.04f, padZ), at(padX, 0.04f, padZ), at(padX, 0.04f, -padZ) }, 0.95f, 0.55f);
            // The outline sits 5 mm above the pad so the two don't fight for the same depth.
            Vector3[] corners = new Vector3[] { at(-padX, 0.044999998f, -padZ), at(-padX, 0.044999998f, padZ), at(padX, 0.044999998f, padZ), at(padX, 0.044999998f, -padZ) };
            for (int s = 0; s < 4; s++)
            {
                // (s + 1) % 4 closes the loop from the last corner back to the first.
                strip(corners[s], corners[(s + 1) % 4], 0.08f, true, 0.7f, 1f);
            }

            // the side walls and the fly
            foreach (float side in new float[] { -1f, 1f })
            {
                // Each side gets a wall from pad height up to TentWall, and a fly panel from its
                // eave up to the ridge that runs 0.15 m past the walls at each end.
                poly(new Vector3[] { at(side * halfWidth, 0.04f, -halfLength), at(side * halfWidth, 0.04f, halfLength), at(side * halfWidth, TentWall, halfLength), at(side * halfWidth, TentWall, -halfLength) }, 0.86f, 0.75f);
                poly(new Vector3[] { at(side * (halfWidth + TentFly), eave, -halfLength - 0.15f), at(side * (halfWidth + TentFly), eave, halfLength + 0.15f), at(0f, TentRidge, halfLength + 0.15f), at(0f, TentRidge, -halfLength - 0.15f) }, 1f, 0.9f);
            }

            // the end walls
            foreach (float endZ in new float[] { -halfLength, halfLength })
            {
                // Each end wall is a pentagon with its peak at the ridge; the +z end is drawn more
                // see-through (alpha 0.6 against 0.75).
                poly(new Vector3[] { at(-halfWidth, 0.04f, endZ), at(halfWidth, 0.04f, endZ), at(halfWidth, TentWall, endZ), at(0f, TentRidge, endZ), at(-halfWidth, TentWall, endZ) }, 0.8f, endZ > 0f ? 0.6f : 0.75f);
            }

            // the guy ropes and their pegs
            foreach (float ropeSide in new float[] { -1f, 1f })
            {
                // There are three ropes per side, 0.4 m in from each end and one in the middle,
                // which with their pegs makes twelve strips in all.
                foreach (float ropeZ in new float[] { -halfLength + 0.4f, 0f, halfLength - 0.4f })
                {
                    Vector3 eaveAt = at(ropeSide * (halfWidth + TentFly), eave, ropeZ);
                    // Pegs stand 1.35 m out from the walls, beyond the edge of the floor pad.
                    Vector3 peg = at(ropeSide * (halfWidth + 1.35f), 0.15f, ropeZ);
                    strip(eaveAt, peg, 0.03f, false, 0.7f, 1f);
                    // Each peg is a flat 0.16 m square just above the outline.
                    strip(at(peg.x, 0.049999997f, ropeZ - 0.08f), at(peg.x, 0.049999997f, ropeZ + 0.08f), 0.16f, true, 0.7f, 1f);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "base camp tent placing ghost";
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The material is made once and reused by any later ghost.
            if (_tgMat == null)
            {
                // UI/Default draws vertex colour times _Color with transparency; setting
                // unity_GUIZTestMode to LessEqual makes it depth-test like world geometry, so
                // terrain and walls in front hide the ghost.
                Shader ui = Shader.Find("UI/Default");
                if (ui != null)
                {
                    _tgMat = new Material(ui);
                    _tgMat.name = "base camp tent placing ghost";
                    _tgMat.SetInt("unity_GUIZTestMode", (int)CompareFunction.LessEqual);
                }
                else
                {
                    _tgMat = Glass();
                    _tgMat.name = "base camp tent placing ghost";
                    if (_tgMat.HasProperty("_Glossiness"))
                    {
                        _tgMat.SetFloat("_Glossiness", 0.1f);
                    }
                }
                _tgMat.SetColor("_Color", TgGreen);
            }
            GameObject go = new GameObject("Base Camp tent placing ghost (looks only, never saved)");
            // Parenting under the shifting world keeps the ghost in the same frame as the land;
            // passing false keeps the new object's identity local pose.
            if (Refs.shiftingWorld != null)
            {
                go.transform.SetParent(Refs.shiftingWorld, false);
            }
            // Layer 2 is Unity's Ignore Raycast layer, so raycasts that skip that layer pass
            // through the ghost.
            go.layer = 2;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _tgMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // The ghost starts inactive; TentGhostMove shows it with its first pose.
            go.SetActive(false);
            _tgGo = go;
        }

        /// <summary>
        /// Harmony postfix on LookUI.ShowHoldText. The triple-underscore parameters are LookUI's
        /// fields of those names, and ___showingIcon is passed by ref so the change sticks. The
        /// icon and the "pitch tent" label appear only while the site is green, controls text is on
        /// and the item carries TentPackageMark.
        /// </summary>
        private static void AfterHoldText(PickupableItem item, TextMesh ___controlsText, TextMesh ___textRIcon, ref bool ___showingIcon)
        {
            try
            {
                if (!_tgGreen || item == null || !Settings.controlsTextEnabled || ___controlsText == null || ___textRIcon == null || item.GetComponent<TentPackageMark>() == null)
                {
                    return;
                }
                ___textRIcon.gameObject.SetActive(true);
                ___showingIcon = true;
                ___controlsText.text = "pitch tent";
            }
            catch (Exception)
            {
            }
        }

        // ---- the packed tent: its chest in the game's item list ----

        internal static GameObject TentTemplate()
        {
            // With no directory yet, the template is returned as is; otherwise it is returned only
            // when its slot really holds it.
            PrefabsDirectory dir = PrefabsDirectory.instance;
            if (dir == null || dir.directory == null)
            {
                return _tentTpl;
            }
            // An emptied slot is refilled with the template, along with its shipItems entry; a
            // slot taken by another object is left alone, and null is returned below.
            if (_tentTpl != null && dir.directory.Length > TentPackageNumber && dir.directory[TentPackageNumber] == null)
            {
                dir.directory[TentPackageNumber] = _tentTpl;
                if (dir.shipItems != null && dir.shipItems.Length > TentPackageNumber)
                {
                    dir.shipItems[TentPackageNumber] = _tentTpl.GetComponent<ShipItem>();
                }
            }
            if (_tentTpl == null || dir.directory.Length <= TentPackageNumber || dir.directory[TentPackageNumber] != _tentTpl)
            {
                return null;
            }
            return _tentTpl;
        }

        /// <summary>
        /// Installs the chest patches and returns a line for the log. If either required method is
        /// missing, nothing is patched; the hold-text patch is optional.
        /// </summary>
        internal static string PatchTentPackage(Harmony h)
        {
            MethodInfo populate = AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems");
            MethodInfo altUse = AccessTools.Method(typeof(ShipItem), "OnAltActivate", Type.EmptyTypes);
            if (populate == null || altUse == null)
            {
                return "NO portable tent (the game's PrefabsDirectory.PopulateShipItems or ShipItem.OnAltActivate not found)";
            }
            h.Patch(populate, new HarmonyMethod(typeof(BaseCampPlugin), "BeforeItemList"), new HarmonyMethod(typeof(BaseCampPlugin), "AfterItemList"));
            h.Patch(altUse, new HarmonyMethod(typeof(BaseCampPlugin), "BeforeItemUse"), new HarmonyMethod(typeof(BaseCampPlugin), "AfterItemUse"));
            MethodInfo holdText = AccessTools.Method(typeof(LookUI), "ShowHoldText", new Type[] { typeof(PickupableItem) });
            if (holdText != null)
            {
                h.Patch(holdText, null, new HarmonyMethod(typeof(BaseCampPlugin), "AfterHoldText"));
            }
            return "the portable tent: its chest (the packed tent) at save number " + TentPackageNumber + " (put into the game's item list as it is filled), pitched with the game's use button; its placing ghost in placement mode (the use key with it in your hand, 0.1.3)" + (holdText != null ? " (with the game's use-button sign where it can be pitched)" : " (NO use-button sign: the game's LookUI.ShowHoldText not found)");
        }

        /// <summary>
        /// Prefix: grows the directory so index TentPackageNumber exists before the game fills its
        /// lists; a 200-long array becomes TentPackageNumber + 1 long, with nulls in between.
        /// </summary>
        private static void BeforeItemList(PrefabsDirectory __instance)
        {
            try
            {
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= TentPackageNumber)
                {
                    Array.Resize(ref __instance.directory, TentPackageNumber + 1);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Postfix: puts the chest in its slot and runs PopulateShipItems again, so the game's
        /// lists built from the directory include it.
        /// </summary>
        private static void AfterItemList(PrefabsDirectory __instance)
        {
            // _tentRepop is true during that second run, so this postfix returns at once instead
            // of recursing.
            if (_tentRepop || __instance == null || __instance.directory == null)
            {
                return;
            }
            try
            {
                // The template is made at most once, because _tentTplTried stays set even when
                // making it fails.
                if (_tentTpl == null && !_tentTplTried)
                {
                    _tentTplTried = true;
                    _tentTpl = TentMakeTemplate(__instance);
                }
                if (_tentTpl == null)
                {
                    return;
                }
                if (__instance.directory.Length <= TentPackageNumber)
                {
                    Array.Resize(ref __instance.directory, TentPackageNumber + 1);
                }
                GameObject there = __instance.directory[TentPackageNumber];
                // Another object in the slot wins: the chest is not inserted, and the tent can't
                // be bought or packed.
                if (there != null && there != _tentTpl)
                {
                    if (Log != null)
                    {
                        Log.LogError("Base Camp: save number " + TentPackageNumber + " is already held by '" + there.name + "' (another mod) - the tent's chest is NOT in the game; the tent cannot be bought or packed (Base Camp's chest number is 32755).");
                    }
                    return;
                }
                // The chest is already in place, so no refill is needed.
                if (there == _tentTpl)
                {
                    return;
                }
                __instance.directory[TentPackageNumber] = _tentTpl;
                _tentRepop = true;
                // The finally resets the flag even if the second fill throws.
                try
                {
                    AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null);
                }
                finally
                {
                    _tentRepop = false;
                }
                if (Log != null)
                {
                    Log.LogInfo("Base Camp: the tent's chest (the packed tent) is in the game's item list at " + TentPackageNumber + ".");
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogError("Base Camp: the tent's chest - " + ex);
                }
            }
        }

        // an item whose class adds nothing of its own to the use, pick-up, drop and look handling
        private static bool TentPlainKind(Type t)
        {
            // Each listed method is looked up by exact signature among public methods. The kind is
            // plain only if every one of them is absent or declared by one of these three base
            // classes, so any override in a subclass rules it out.
            HashSet<Type> baseKinds = new HashSet<Type> { typeof(ShipItem), typeof(PickupableItem), typeof(GoPointerButton) };
            Func<string, Type[], bool> plain = (name, args) =>
            {
                MethodInfo mi = t.GetMethod(name, args);
                return mi == null || baseKinds.Contains(mi.DeclaringType);
            };
            return plain("OnAltActivate", Type.EmptyTypes)
                && plain("OnAltActivate", new Type[] { typeof(GoPointer) })
                && plain("OnActivate", Type.EmptyTypes)
                && plain("OnActivate", new Type[] { typeof(GoPointer) })
                && plain("OnItemClick", new Type[] { typeof(PickupableItem) })
                && plain("OnPickup", Type.EmptyTypes)
                && plain("OnDrop", Type.EmptyTypes)
                && plain("UpdateLookText", Type.EmptyTypes)
                && plain("ExtraLateUpdate", Type.EmptyTypes)
                && plain("AllowOnItemClick", new Type[] { typeof(GoPointerButton) })
                && plain("OnLoad", Type.EmptyTypes);
        }

        /// <summary>
        /// Clones the best plain game item under an inactive holder and reshapes it into the chest,
        /// keeping only its ShipItem and SaveablePrefab; returns null when no item qualifies.
        /// </summary>
        private static GameObject TentMakeTemplate(PrefabsDirectory dir)
        {
            GameObject source = null;
            int sourceIndex = -1;
            int bestScore = int.MaxValue;
            string[] softWords = new string[] { "rope", "sail", "canvas", "cloth", "blanket", "bedroll", "hammock", "tarp" };
            // Index 0 is skipped, and the scan stops below 32000.
            for (int idx = 1; idx < dir.directory.Length && idx < 32000; idx++)
            {
                GameObject cand = dir.directory[idx];
                if (cand == null)
                {
                    continue;
                }
                ShipItem candItem = cand.GetComponent<ShipItem>();
                if (candItem == null || cand.GetComponent<SaveablePrefab>() == null)
                {
                    continue;
                }
                Type kind = candItem.GetType();
                // Items with goods, food, fuel, a light or hanging, or with no mesh, are skipped,
                // so the clone carries none of those behaviours.
                if (!TentPlainKind(kind) || cand.GetComponent<Good>() != null || cand.GetComponent<CookableFood>() != null || cand.GetComponent<StoveFuel>() != null || cand.GetComponent<FoodState>() != null || cand.GetComponentInChildren<Light>(true) != null || cand.GetComponent<HangableItem>() != null || cand.GetComponentInChildren<MeshFilter>(true) == null)
                {
                    continue;
                }
                // Lower scores win: 0 for a bare ShipItem, 10 for a subclass, plus 5 when the name
                // has no soft word. A bare ShipItem named "rope coil" scores 0, one named "bucket"
                // scores 5, and a subclass named "sail bag" scores 10. Ties keep the earliest
                // index, since only a strictly lower score replaces the pick.
                int score = kind == typeof(ShipItem) ? 0 : 10;
                string lower = cand.name.ToLowerInvariant();
                bool soft = false;
                foreach (string word in softWords)
                {
                    if (lower.Contains(word))
                    {
                        soft = true;
                    }
                }
                if (!soft)
                {
                    score += 5;
                }
                if (score < bestScore)
                {
                    bestScore = score;
                    source = cand;
                    sourceIndex = idx;
                }
            }
            if (source == null)
            {
                if (Log != null)
                {
                    Log.LogError("Base Camp: no plain carried item of the game's to make the tent's chest from - the tent cannot be packed.");
                }
                return null;
            }
            // The holder is inactive and survives scene loads, so the clone under it is never
            // active in the hierarchy and its scripts don't wake while it serves as a template.
            if (_tentHold == null)
            {
                GameObject hold = new GameObject("Base Camp chest pattern (switched off)");
                Object.DontDestroyOnLoad(hold);
                hold.SetActive(false);
                _tentHold = hold.transform;
            }
            GameObject go = Object.Instantiate(source, _tentHold, false);
            go.name = "Base Camp chest";
            // CampMb.Own is null while the chest mesh is built and is restored afterwards, even if
            // building throws.
            List<Object> ownWas = CampMb.Own;
            CampMb.Own = null;
            Mesh mesh;
            Bounds bounds;
            try
            {
                mesh = TentChestMesh(out bounds);
            }
            finally
            {
                CampMb.Own = ownWas;
            }
            Shader standard = Shader.Find("Standard");
            // Each material uses the Standard shader with its own texture, the given gloss and no
            // metal.
            Func<string, Texture2D, float, Material> makeMat = (name, tex, gloss) =>
            {
                Material mat = new Material(standard);
                mat.name = "base camp chest " + name;
                mat.mainTexture = tex;
                if (mat.HasProperty("_Glossiness"))
                {
                    mat.SetFloat("_Glossiness", gloss);
                }
                if (mat.HasProperty("_Metallic"))
                {
                    mat.SetFloat("_Metallic", 0f);
                }
                return mat;
            };
            Material wood = makeMat("wood", TentChestPine(128, 7311, 0f), 0.12f);
            Material plinth = makeMat("plinth", TentChestPine(128, 7313, 1f), 0.08f);
            Material iron = makeMat("iron", TentChestIron(64, 7321), 0.18f);
            Material worn = makeMat("worn edges", TentChestWorn(64, 7331), 0.06f);
            // One solid box collider sized to the mesh bounds replaces every other collider.
            BoxCollider box = go.GetComponent<BoxCollider>() ?? go.AddComponent<BoxCollider>();
            box.center = bounds.center;
            box.size = bounds.size;
            box.isTrigger = false;
            foreach (Collider col in go.GetComponents<Collider>())
            {
                if (col != box)
                {
                    Object.DestroyImmediate(col);
                }
            }
            // Children are listed first and destroyed afterwards, because destroying them while
            // walking the transform would change it mid-loop.
            List<GameObject> children = new List<GameObject>();
            foreach (Transform child in go.transform)
            {
                children.Add(child.gameObject);
            }
            foreach (GameObject child in children)
            {
                Object.DestroyImmediate(child);
            }
            LODGroup lod = go.GetComponent<LODGroup>();
            if (lod != null)
            {
                Object.DestroyImmediate(lod);
            }
            // DestroyImmediate removes the components now, before the template is handed back.
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb != null && !(mb is ShipItem) && !(mb is SaveablePrefab))
                {
                    Object.DestroyImmediate(mb);
                }
            }
            (go.GetComponent<MeshFilter>() ?? go.AddComponent<MeshFilter>()).sharedMesh = mesh;
            MeshRenderer mr = go.GetComponent<MeshRenderer>() ?? go.AddComponent<MeshRenderer>();
            // Renderer material slot i draws submesh i, so this order assigns wood, plinth, iron
            // and worn edges to the mesh's parts.
            mr.sharedMaterials = new Material[] { wood, plinth, iron, worn };
            mr.enabled = true;
            go.transform.localScale = Vector3.one;
            ShipItem item = go.GetComponent<ShipItem>();
            item.name = ItemName;
            item.mass = 20f;
            item.big = true;
            item.value = ChestValue(DefaultCrowns);
            // The chest starts unbought; TentGhostTick needs sold to be true before any ghost
            // shows.
            item.sold = false;
            item.description = "Base Camp - Wall Tent - your wall tent, its cot and its stove packed in this chest\nhold it and press the use key to choose a place for the tent";
            // prefabIndex ties saved copies to TentPackageNumber, the slot that AfterItemList
            // fills.
            go.GetComponent<SaveablePrefab>().prefabIndex = TentPackageNumber;
            // TentPackageMark is the component AfterHoldText looks for.
            go.AddComponent<TentPackageMark>();
            if (Log != null)
            {
                Log.LogInfo("Base Camp: the tent's chest (the packed tent) made from the game's item " + sourceIndex + " '" + source.name + "' (" + source.GetComponent<ShipItem>().GetType().Name + "), dressed as a worn stained-pine sea chest 'Base Camp - Wall Tent' " + bounds.size.x.ToString("F2") + " x " + bounds.size.z.ToString("F2") + " x " + bounds.size.y.ToString("F2") + " m, 20 kg.");
            }
            return go;
        }
    }
}
