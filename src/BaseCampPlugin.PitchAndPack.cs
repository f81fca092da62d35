using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BaseCamp
{
    public partial class BaseCampPlugin : BaseUnityPlugin
    {
        void TentTick()
        {
            // A failing ghost is hidden, and only the first three faults are logged.
            try { TentGhostTick(); } catch (Exception e) { TentGhostShow(false); if (_notes++ < 3) Logger.LogWarning("Base Camp: the tent's placing ghost - " + e.Message); }
            // A new load: the tent comes down and its place is read from the save again.
            if (_ctEpoch != TowerFireplace.LoadEpoch && GameState.playing && !GameState.currentlyLoading)
            {
                // The epoch is taken first, so this runs once per load. The take-down puts nothing
                // away, because the things belong to the state before the load.
                _ctEpoch = TowerFireplace.LoadEpoch;
                TentTakeDown(false);
                TentPlaceFromSave(GameState.modData, "the save as the game read it");
            }
            if (_ctEstGo == null) return;   // not loaded
            // A bought tent with no place recorded yet counts as packed.
            if (_ctMode == 'n' && TentOwned && GameState.playing && !GameState.currentlyLoading)
            {
                // Mode 'i' is the only pitched mode. 'n' becomes 'p' and is written so the save
                // records it packed.
                _ctMode = 'p'; TentPlaceWrite();
            }
            if (_ctMode != 'i')
            {
                // the tent is not pitched: nothing built, not taken for someone's house
                if (_ctRoot != null) TentTakeDown(true);
                // The current house is cleared before the volume goes off, so the game is not left
                // pointing at a switched-off volume.
                if (_ctVol != null && _ctVol.enabled) { if (GameState.currentHouse == _ctVol) GameState.currentHouse = null; _ctVol.enabled = false; }
                TentItemsTick();
                return;
            }
            // pitched somewhere in the world: build when the player is near and on land
            string word = TentPlaceText();
            // _ctRootFor holds the place text from build time. A different text means the place
            // changed, so the old build comes down and its things are put away.
            if (_ctRoot != null && _ctRootFor != word) TentTakeDown(true);     // moved
            if (_ctRoot == null && Time.time >= _ctBuildTry)
            {
                // A build is tried at most once a second. After a throw, the next try waits 30 s.
                _ctBuildTry = Time.time + 1f;
                try { TentBuildIfNear(); }
                catch (Exception e) { Logger.LogWarning("Base Camp: building your wall tent - " + e.Message + "\n" + e.StackTrace); TentTakeDown(false); _ctBuildTry = Time.time + 30f; }
            }
            TentItemsTick();
        }

        /// <summary>can the tent be built? Pitched away, on a known island, and over land.</summary>
        bool TentStands()
        {
            Transform isl = TentIsland();
            if (!TentAway || isl == null || GameState.recovering || _ctEstGo == null) return false;
            // Counts as over land only while HouseLift stays within 5 cm of zero.
            return Mathf.Abs(HouseLift(_ctEstGo.transform, isl)) < 0.05f;   // over land
        }
        void TentBuildIfNear()
        {
            Camera cam = Camera.main;
            if (cam == null || _ctEstGo == null || !TentAway) return;
            if (TentIsland() == null) return;
            if (FlatDistance(cam.transform.position, _ctEstGo.transform.position) > 1500f) return;
            if (!TentStands()) return;
            TentBuildNow();
        }

        /// <summary>Build the tent at its pitch, with its pack roll, head room and poles.</summary>
        void TentBuildNow()
        {
            TentPaints();
            Transform isl = TentIsland();
            if (isl == null) return;
            var go = new GameObject("Base Camp wall tent (pitched)");
            go.transform.SetParent(isl, false);
            go.transform.localPosition = _ctAt;
            go.transform.localRotation = Quaternion.Euler(0f, _ctYaw, 0f);
            Vector3 ls = isl.lossyScale;
            // Dividing by the island's lossy scale cancels it, so the tent keeps its own size on
            // any island. An island scaled (2, 1, 0.5) gives the tent (0.5, 1, 2). An axis under
            // 1e-4 keeps 1 to avoid dividing by zero. The position _ctAt still scales with the
            // island.
            go.transform.localScale = new Vector3(Mathf.Abs(ls.x) > 1e-4f ? 1f / ls.x : 1f,
                Mathf.Abs(ls.y) > 1e-4f ? 1f / ls.y : 1f, Mathf.Abs(ls.z) > 1e-4f ? 1f / ls.z : 1f);
            _ctRoot = go;
            _ctRootFor = TentPlaceText();

            // Everything the build makes is registered in _campOwn, which TentTakeDown destroys.
            // The finally puts the owner back even when the build throws.
            var saveAs = CampMb.Own; CampMb.Own = _campOwn;
            string what;
            try
            {
                what = BuildTent(go.transform);
                TentPackRoll(_ctTent);
                TentHeadRoomAndPoles(_ctTent);
            }
            finally { CampMb.Own = saveAs; }
            TentPlaceEntry();
            if (_ctVol != null)
            {
                _ctVol.center = new Vector3(0f, 1.45f, 0f);      // under the ridge pole
                _ctVol.enabled = true;                           // the game's own isInside
            }
            Logger.LogInfo("Base Camp: your wall tent built " + TentPlaceWords() + " - " + what);
        }

        /// <summary>Take the tent down: its things are put away when
        /// <paramref name="putAway"/>, its house volume is switched off, and
        /// everything it built is destroyed.</summary>
        void TentTakeDown(bool putAway)
        {
            // Put-away faults are swallowed, so the take-down always goes on to switch off and
            // destroy.
            try { if (putAway && _ctEstGo != null && _ctNumberCfg != null && _ctTent != null)
                      PutAway(_ctLi, _ctNumberCfg.Value, "your wall tent", "the tent is taken down"); }
            catch (Exception) { }
            try { if (_ctVol != null) { if (GameState.currentHouse == _ctVol) GameState.currentHouse = null; _ctVol.enabled = false; } }
            catch (Exception) { }
            TowerLeaf.ClearGroups("tent.");
            foreach (var o in _campOwn)
            {
                if (o != null) UnityEngine.Object.Destroy(o);
            }
            _campOwn.Clear();
            // Switched off first: Destroy waits for the frame's end, and till then its colliders
            // would stop a ray cast this frame (the packed chest set down on them).
            if (_ctRoot != null) { _ctRoot.SetActive(false); UnityEngine.Object.Destroy(_ctRoot); }
            _ctRoot = null; _ctRootFor = ""; _ctTent = null;
        }

        /// <summary>The tent's materials (one set, shared by its build and its package).</summary>
        void TentPaints()
        {
            // The materials are made once; all five present means nothing to do.
            if (_cCanvas != null && _cOak != null && _cRope != null && _cStone != null && _cIron != null) return;
            // Anything registered into _campOwn while the materials are made goes to _ctPaintOwn
            // instead. TentTakeDown destroys _campOwn, so the shared materials outlive each
            // take-down.
            var saveAs = _campOwn; _campOwn = _ctPaintOwn;
            try
            {
                if (_sh == null)
                {
                    try
                    {
                        if (Refs.islands != null)
                            foreach (var isl in Refs.islands)
                                if (isl != null) { _sh = GameShaderOf(isl); if (_sh != null) break; }
                    }
                    catch (Exception) { }
                    // If no island gives a shader, Standard is used.
                    if (_sh == null) _sh = Shader.Find("Standard");
                }
                _cOak = CampMat("oak", CampTex(TentChestWood(128, 7101)), new Color(0.95f, 0.92f, 0.88f), 0.06f);
                _cIron = CampMat("iron", CampTex(CampMottled(64, new Color32(60, 60, 62, 255), 6f, 5, 9311, 0.02f)), Color.white, 0.25f);
                _cCanvas = CampMat("canvas", CampTex(CampCanvas(128, 7131)), Color.white, 0.02f);
                _cStone = CampMat("stone", CampTex(CampMottled(64, new Color32(140, 136, 128, 255), 10f, 6, 7141, 0.05f)), Color.white, 0.05f);
                _cRope = CampMat("rope", CampTex(CampMottled(32, new Color32(150, 128, 96, 255), 6f, 4, 9401, 0.02f)), Color.white, 0.02f);
            }
            finally { _campOwn = saveAs; }
        }

        /// <summary>The tent's pack roll: the rolled canvas, with a Pack button on it.</summary>
        void TentPackRoll(Transform F)
        {
            if (F == null) return;
            float hx = 2.15f, hz = 2.5f;
            // px = 2.15 - 0.85 + 0.35 = 1.65 and pz = -2.5 + 0.35 + 1.9 = -0.25, near the east
            // wall.
            float px = hx - (0.45f + 0.40f) + 0.35f;
            float pz = -hz + 0.35f + 1.9f;
            var roll = new GameObject("rolled canvas (pack the tent)");
            roll.transform.SetParent(F, false);
            roll.transform.localPosition = new Vector3(px, 0.078f, pz - 0.06f);
            roll.layer = WorldButtonLayer();
            var rb = new CampMb(0.6f);
            rb.Log(new Vector3(0f, 0f, -0.2f), new Vector3(0f, 0f, 0.2f), 0.075f, 12, null);
            var tb = new CampMb(0.5f);
            foreach (float tz in new float[] { -0.12f, 0.12f })
                tb.Log(new Vector3(0f, 0f, tz - 0.012f), new Vector3(0f, 0f, tz + 0.012f), 0.081f, 12, null);
            roll.AddComponent<MeshFilter>().sharedMesh = rb.Mesh("tent pack roll");
            roll.AddComponent<MeshRenderer>().sharedMaterial = _cCanvas;
            tb.Make(roll.transform, "its ties", _cRope);
            var rbtn = roll.AddComponent<BoxCollider>();
            // The trigger is slightly larger than the roll (0.15 across, 0.4 long), so it is easy
            // to hit.
            rbtn.size = new Vector3(0.16f, 0.16f, 0.42f); rbtn.isTrigger = true;
            var pb = roll.AddComponent<TentPackButton>();
            if (pb != null) pb.description = "Pack the tent into its chest\n(take your things out first; the stove must be cold)";
        }

        /// <summary>The two head-room air volumes (one either side of the pole axis) and the
        /// pole hook markers.</summary>
        void TentHeadRoomAndPoles(Transform F)
        {
            if (F == null) return;
            float hx = 2.15f, hz = 2.5f;
            // d = 0.88 × 2.15 / 1.5 ≈ 1.26. Each band spans x from about 1.46 to 2.19 from the
            // pole axis.
            float d = 0.88f / (1.5f / hx), margin = 0.2f;
            var heads = new List<Collider>();
            foreach (float hs in new float[] { -1f, 1f })
            {
                // Min and Max give the west band, with its negative x, a positive size.
                Vector3 lo = Vector3.Min(new Vector3(hs * (d + margin), 0.45f, -hz), new Vector3(hs * (hx + 0.04f), TentWall, hz));
                Vector3 hi = Vector3.Max(new Vector3(hs * (d + margin), 0.45f, -hz), new Vector3(hs * (hx + 0.04f), TentWall, hz));
                var band = new GameObject("head room (" + (hs < 0f ? "west" : "east") + " side - the player only, standing)");
                band.transform.SetParent(F, false);
                band.transform.localPosition = (lo + hi) * 0.5f;
                band.layer = 12;
                var bx = band.AddComponent<BoxCollider>();
                bx.size = hi - lo;
                heads.Add(bx);
            }
            var headRoom = F.gameObject.AddComponent<TentHeadRoom>();
            headRoom.hx = hx; headRoom.hz = hz; headRoom.standX = d; headRoom.bands = heads.ToArray();

            // ridge and upright poles
            CampCol(F, "ridge pole (a hook fixes to it)", new Vector3(-0.04f, 2.33f + 0.33f, -hz - 0.1f), new Vector3(0.04f, 2.33f + 0.41f, hz + 0.1f));
            // Uprights at z = -2.25 and 2.15.
            foreach (float q in new float[] { -hz + 0.25f, hz - 0.35f })
                CampCol(F, "upright pole (a hook fixes to it)", new Vector3(-0.04f, 1.15f, q - 0.04f), new Vector3(0.04f, 2.33f + 0.33f, q + 0.04f));
        }

        static void TentNote(string s)
        {
            try { if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(s); }
            catch (Exception) { }
        }

        /// <summary>Pack the tent: the pack roll's button.</summary>
        internal void TentPack()
        {
            try { if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound(); } catch (Exception) { }
            if (_ctPb == null || _ctLi == null || _ctNumberCfg == null || _ctRoot == null) { TentNote("This tent cannot be packed (see the log)."); return; }
            if (!_ctPb.isPurchased()) { TentNote("Buy the tent first."); return; }
            if (TentTemplate() == null) { TentNote("This tent cannot be packed (see the log)."); Logger.LogWarning("Base Camp: the tent cannot be packed - its chest (save number " + TentPackageNumber + ") is not in the game's item list."); return; }
            // Refused quietly, with no note.
            if (GameState.sleeping || GameState.inBed) return;               // not while sleeping in it
            var st = _ctRoot.GetComponentInChildren<CampTentStove>(true);
            if (st != null && st.Burning) { TentNote("Let the stove's fire burn out first."); return; }
            // Crated things are made to follow first, so the counts below see them where they are.
            CrateThingsFollow(_ctNumberCfg.Value, "your wall tent");
            int left = 0, with = 0;
            var crates = CratesNow();
            foreach (var sp in SaveLoadManager.instance.GetCurrentPrefabs())
            {
                if (sp == null) continue;
                if (sp.GetParentObject() != _ctNumberCfg.Value) continue;
                var cr = CrateOf(sp, crates);
                // A thing in a crate counts as with you only when the crate is; otherwise it is
                // not counted.
                if (cr != null) { if (WithYou(cr.GetComponent<ShipItem>())) with++; continue; }
                if (WithYou(sp.GetComponent<ShipItem>())) with++; else left++;
            }
            var rem = _ctLi.GetCachedItems();     // may be null
            if (rem != null) left += rem.Count;
            if (left > 0) { TentNote("Take your things out first.\n(" + left + " still in the tent)"); return; }
            // Carried things are let go before the house is taken down.
            if (with > 0) LetGoCarried(_ctNumberCfg.Value, "your wall tent");

            // where the pack comes to rest: a step in front of the player
            var cam = Camera.main;
            Vector3 at = cam != null ? cam.transform.position : _ctEstGo.transform.position;
            Vector3 lk = cam != null ? cam.transform.forward : Vector3.forward;
            lk.y = 0f;
            // Looking straight up or down leaves no flat direction, so north is used.
            if (lk.sqrMagnitude < 1e-4f) lk = Vector3.forward;
            lk.Normalize();
            // Read before the take-down and the write change it.
            string was = TentPlaceWords();
            // The tent is already known empty here, so nothing is put away.
            TentTakeDown(false);                  // the house off
            _ctMode = 'p'; TentPlaceWrite();
            // The chest is set 1.3 m ahead on the flat, turned sideways to the player's look.
            var pkg = TentSpawnPackage(at + lk * 1.3f, Quaternion.LookRotation(Vector3.Cross(lk, Vector3.up), Vector3.up));
            TentNote(pkg != null
                ? "Your tent is packed into its chest.\nHold it and press the use key to choose a place for it."
                : "Your tent is packed - but its chest could not be made (see the log).");
            Logger.LogInfo("Base Camp: your wall tent packed (it was " + was + ")"
                + (pkg != null ? " - its chest (item " + TentPackageNumber + ") set down at " + pkg.transform.position.ToString("F1") : " - WARNING: its chest could not be made")
                + "; its house " + _ctNumberCfg.Value + " kept, bought, empty.");
        }

        /// <summary>Set the chest down on the ground, and
        /// register it like any other saveable thing so the packed state persists.
        /// Any fault is caught and logged.</summary>
        GameObject TentSpawnPackage(Vector3 at, Quaternion rot)
        {
            var tpl = TentTemplate();
            if (tpl == null) return null;
            // rest the package where its raycast says the ground is
            RaycastHit gh;
            // The ground is sought from 1.5 m above down to 4.5 m below. On a miss the chest stays
            // at the given point.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out gh, 6f, ~0, QueryTriggerInteraction.Ignore))
                at = gh.point + Vector3.up * 0.395f;
            GameObject go = null;
            try
            {
                go = UnityEngine.Object.Instantiate(tpl, at, rot);
                go.name = tpl.name;                     // not "(Clone)"
                // sold marks the chest as bought; BeforeItemUse acts only on sold chests.
                go.GetComponent<ShipItem>().sold = true;
                var sp = go.GetComponent<SaveablePrefab>();
                if (sp != null) sp.RegisterToSave();    // joins this save's list
                return go;
            }
            catch (Exception e)
            {
                if (go != null)
                {
                    var item = go.GetComponent<ShipItem>();
                    try { if (item != null) item.DestroyItem(); else UnityEngine.Object.Destroy(go); }
                    catch (Exception) { UnityEngine.Object.Destroy(go); }
                }
                Logger.LogWarning("Base Camp: the tent's chest could not be made - " + e.Message);
                return null;
            }
        }

        /// <summary>Before an item's use key: notes whether it is a bought tent chest held
        /// in hand.</summary>
        static void BeforeItemUse(ShipItem __instance, out bool __state)
        {
            __state = false;
            try
            {
                // The state is read before the use runs, so only a chest already held and bought
                // at the press goes on to pitching.
                __state = __instance != null && __instance.sold && __instance.held != null
                    && __instance.GetComponent<TentPackageMark>() != null;
            }
            catch (Exception) { }
        }

        /// <summary>After the use key on a held tent chest: the first press starts the
        /// placing, the next one pitches the tent.</summary>
        static void AfterItemUse(ShipItem __instance, bool __state)
        {
            try
            {
                // Checked again, since the use itself may have dropped the chest.
                if (!__state || __instance == null || !__instance.sold || __instance.held == null) return;   // held
                if (Instance == null) return;
                if (!Instance.TentPlacing(__instance)) { Instance.TentPlaceStart(__instance); return; }       // not placing yet
                Instance.TentPitch(__instance);
            }
            catch (Exception e) { if (Instance != null) Instance.Logger.LogWarning("Base Camp: pitching the tent - " + e.Message + "\n" + e.StackTrace); }
        }

        /// <summary>What is on the ground under the crosshair, for pitching: mid (the
        /// tent's middle), turn (its heading) and the nearest island, or why not.</summary>
        TentSite TentFindSite()
        {
            // gLo starts above gHi, so gLo <= gHi holds only after a ground sample was taken; the
            // floor blend relies on this.
            var s = new TentSite { idx = -1, turn = Quaternion.identity, gLo = float.MaxValue, gHi = float.MinValue };
            if (GameState.currentBoat != null) { s.why = "Not aboard a boat - pitch it on land."; return s; }
            if (PlayerSwimming.swimming) { s.why = "Not in the water."; return s; }
            if (GameState.indoors) { s.why = "Not indoors - take it outside."; return s; }
            Camera cam = Camera.main;
            // An empty reason means the look missed. TentPitch stays silent for it, while null
            // means the spot is fine.
            if (cam == null) { s.why = ""; return s; }
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            RaycastHit dh = default(RaycastHit); bool have = false;
            // RaycastAll returns hits in no set order, so the nearest one is searched for. Items,
            // bodies and the player are passed over.
            foreach (var h in Physics.RaycastAll(ray, 9f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<ShipItem>() != null) continue;
                if (h.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
                if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                if (!have || h.distance < dh.distance) { dh = h; have = true; }
            }
            // The ray reaches 9 m, but the reach check below refuses anything over 8 m on the
            // flat.
            if (!have) { s.why = "Look at the ground where you want it (within 8 m)."; return s; }
            Transform isl = null; bool onDeck = false; int idx = -1;
            if (!onDeck && Refs.islands != null)
            {
                var hor = dh.collider.GetComponentInParent<IslandHorizon>();
                var scn = dh.collider.GetComponentInParent<IslandSceneryScene>();
                // The scenery's island index is used first. Failing that, the horizon is matched
                // to an island, whether it is that island, its child or its parent.
                if (scn != null && scn.parentIslandIndex >= 0 && scn.parentIslandIndex < Refs.islands.Length && Refs.islands[scn.parentIslandIndex] != null)
                    idx = scn.parentIslandIndex;
                else if (hor != null)
                    for (int i = 0; i < Refs.islands.Length; i++)
                        if (Refs.islands[i] != null
                            && (Refs.islands[i] == hor.transform || hor.transform.IsChildOf(Refs.islands[i]) || Refs.islands[i].IsChildOf(hor.transform)))
                        { idx = i; break; }
                if (idx >= 0) isl = Refs.islands[idx];
            }
            s.onDeck = onDeck; s.island = isl; s.idx = idx;
            // The pitch line, exactly where the ghost shows it.
            Vector3 from = cam.transform.position;
            // toward runs flat from the hit back to the player. LookRotation on it turns the door
            // to face the player.
            Vector3 toward = from - dh.point; toward.y = 0f;
            float reach = toward.magnitude;
            // When looking straight down at one's feet the flat offset vanishes, so the camera's
            // backward is used instead.
            if (toward.sqrMagnitude < 1e-4f) toward = -cam.transform.forward;
            toward.y = 0f;
            if (toward.sqrMagnitude < 1e-6f) toward = Vector3.forward;
            toward.Normalize();
            // The middle lies 1.9 m past the hit, away from the player.
            Vector3 m0 = dh.point - toward * 1.9f;
            Quaternion t0 = Quaternion.LookRotation(toward, Vector3.up);
            Vector3 d0 = from; d0.y = m0.y;
            // The middle is kept at least 3.2 m from the player on the flat. A hit 0.1 m away puts
            // it at 2.0 m, and it is pushed 1.2 m further.
            if (Vector3.Distance(d0, m0) < 3.2f) m0 -= toward * (3.2f - Vector3.Distance(d0, m0));
            // placed is set before the checks, so the ghost shows the spot even when a reason
            // refuses it.
            s.placed = true; s.mid = m0; s.turn = t0; s.floor = dh.point.y;
            if (!onDeck && isl == null) { s.why = "That is not an island's land."; return s; }
            if (reach > 8f) { s.why = "Too far - come closer."; return s; }
            s.why = TentPitchCheck(m0, t0, out s.gLo, out s.gHi);
            // The floor sits 40% of the way up the ground range. A range of 1.0 to 1.3 gives 1.12.
            if (s.gLo <= s.gHi) s.floor = Mathf.Lerp(s.gLo, s.gHi, 0.4f);
            return s;
        }

        /// <summary>
        /// The pitch itself: the tent stands where the player is looking, door to that
        /// side, on an island's land. Its place is written before it is built, and the
        /// chest is used up.
        /// </summary>
        internal void TentPitch(ShipItem pkg)
        {
            if (TentAway) { TentNote("Your tent is pitched already."); return; }
            if (_ctEstGo == null || _ctNumberCfg == null) { TentNote("The tent cannot be pitched (see the log)."); Logger.LogWarning("Base Camp: the tent cannot be pitched - its house entry is not there."); return; }
            if (!TentOwned) { TentNote("Buy the chest first."); return; }
            TentSite site = TentFindSite();
            try { TentGhostFrom(site, pkg); } catch (Exception) { }
            if (site.why != null) { if (site.why.Length > 0) TentNote(site.why); return; }  // missed, or a reason

            float gLo = site.gLo, gHi = site.gHi, floor = site.floor;
            Vector3 mid = site.mid;
            Quaternion turn = site.turn;
            Transform isl = site.island; int idx = site.idx;
            // Record first and WRITE BEFORE THE BUILD: should a build throw, the save
            // record and the save entry are already agreed.
            var pitchHere = new Vector3(mid.x, floor, mid.z);
            float wantYaw = turn.eulerAngles.y;
            Vector3 lp = isl.InverseTransformPoint(pitchHere);
            // The place is kept in the island's own space, with the yaw taken relative to the
            // island's yaw, so the pitch moves and turns with the island across saves.
            _ctMode = 'i'; _ctIsl = idx; _ctAt = lp; _ctYaw = wantYaw - isl.eulerAngles.y;
            TentPlaceWrite();
            TentPlaceEntry();

            try
            {
                // Dropped from the hand before the chest is destroyed.
                if (pkg.held != null) pkg.held.DropItem();
            }
            catch (Exception) { }
            try { pkg.DestroyItem(); }
            catch (Exception) { UnityEngine.Object.Destroy(pkg.gameObject); }
            TentPlaceEnd();      // the ghost away before the house builds over the same place
            // Zero lets the tick retry the build at once if this build fails.
            _ctBuildTry = 0f;
            TentTakeDown(false);             // no house is standing over there yet, so nothing is put away
            try
            {
                TentBuildNow();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Base Camp: building the pitched tent - " + e.Message + "\n" + e.StackTrace);
                TentTakeDown(false);
            }
            TentNote("Your tent is pitched.");
            Logger.LogInfo("Base Camp: your wall tent pitched - " + TentPlaceWords() + ", its door to compass " + wantYaw.ToString("F0")
                + " (its ground " + gLo.ToString("F2") + " to " + gHi.ToString("F2") + " m); its house " + _ctNumberCfg.Value + " there.");
        }

        /// <summary>
        /// What is wrong with pitching the tent at this spot and heading: null if all is
        /// well, else the only thing to know. Reads the ground under the plan, looks
        /// around it for water, and looks for anything in the way.
        /// </summary>
        string TentPitchCheck(Vector3 mid, Quaternion turn, out float gLo, out float gHi)
        {
            gLo = float.MaxValue; gHi = float.MinValue;
            float hx = 2.45f, hz = 2.8f;          // the plan plus 30 cm
            for (int ix = -1; ix <= 1; ix++)
                for (int iz = -1; iz <= 1; iz++)
                {
                    RaycastHit g;
                    // Nine samples: the corners, the edge middles and the centre of the padded
                    // plan, turned with the tent.
                    Vector3 q = mid + turn * new Vector3(ix * hx, 0f, iz * hz);
                    if (!TentGroundAt(q, out g)) return "Not enough land here for the tent.";
                    gLo = Mathf.Min(gLo, g.point.y); gHi = Mathf.Max(gHi, g.point.y);
                    // A normal y under 0.82 is a slope steeper than about 35 degrees.
                    if (g.normal.y < 0.82f) return "Too steep here.";
                }
            if (gHi - gLo > 0.45f) return "Too steep here - find level ground.";
            if (gLo < 0.5f) return "Too close to the water.";
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                RaycastHit g;
                // Eight points on an ellipse 1.5 m outside the padded plan, with radii 3.95 and
                // 4.3. Any miss, or ground under 0.3, refuses the spot.
                Vector3 q = mid + turn * new Vector3(Mathf.Cos(a) * (hx + 1.5f), 0f, Mathf.Sin(a) * (hz + 1.5f));
                if (!TentGroundAt(q, out g) || g.point.y < 0.3f) return "Too close to the water.";
            }
            // The box runs from gHi + 0.3 to gHi + 2.9, so ground bumps up to 30 cm above the
            // highest sample are not obstacles.
            Vector3 cc = new Vector3(mid.x, gHi + 0.3f + 1.3f, mid.z);
            Vector3 half = new Vector3(hx, 1.3f, hz);
            // Triggers are collected so that house volumes are found. The tent's own volume is
            // exempt.
            foreach (var ob in Physics.OverlapBox(cc, half, turn, ~0, QueryTriggerInteraction.Collide))
            {
                if (ob == null) continue;
                if (ob.isTrigger)
                {
                    if (ob.CompareTag("House") && (_ctVol == null || ob != _ctVol)) return "That is someone's house - pitch it in the open.";
                    continue;
                }
                if (ob.GetComponentInParent<ShipItem>() != null) continue;
                if (ob.GetComponentInParent<ItemRigidbody>() != null) continue;
                if (ob.GetComponentInParent<CharacterController>() != null) continue;
                if (ob is TerrainCollider) continue;      // the ground it stands on
                return "Something is in the way here (" + ob.gameObject.name + ").";
            }
            return null;
        }

        /// <summary>the ground under a spot from above, ignoring items and the player</summary>
        static bool TentGroundAt(Vector3 p, out RaycastHit ground)
        {
            ground = default(RaycastHit);
            bool have = false;
            // The cast starts 4 m above the spot and runs 16 m down, covering up to 12 m below it.
            foreach (var h in Physics.RaycastAll(new Ray(new Vector3(p.x, p.y + 4f, p.z), Vector3.down), 16f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<ShipItem>() != null) continue;
                if (h.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
                if (h.collider.GetComponentInParent<CharacterController>() != null) continue;
                if (!have || h.distance < ground.distance) { ground = h; have = true; }
            }
            return have;
        }

        /// <summary>is this the very chest the ghost is placing?</summary>
        bool TentPlacing(ShipItem si)
        {
            // A placing begun before the last load no longer counts.
            return si != null && _tgPlaceFor != null && object.ReferenceEquals(_tgPlaceFor, si)
                && _tgPlaceEpoch == TowerFireplace.LoadEpoch;
        }
    }
}
