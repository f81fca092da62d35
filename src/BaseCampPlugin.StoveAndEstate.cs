using System;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using AlsatraShared;

namespace BaseCamp
{
/// <summary>Base Camp v0.1.4: the tent for sale at Fort Aestrin.</summary>
public partial class BaseCampPlugin
{
    // ---------- the stove the tent keeps ----------
    /// <summary>
    /// A working copy of the game's stove on the tent's hearth. It has a dormant ShipItemStove,
    /// which is switched off until something wakes it, with the template's cooking efficiency
    /// (1 where it is zero or below). It gets one cook place where the template has its own, and a sizzle that
    /// copies the template's audio. It is ruled by a CampTentStove and has an invisible click
    /// target over its body. Returns a line for the info entry.
    /// </summary>
    private string CampTentStoveWork(Transform stove, GameObject tpl, Matrix4x4 inv, Bounds body, CampStoveBurn burn)
    {
        var words = new List<string>();
        var tplFire = tpl.GetComponent<ShipItemStove>();          // the template's stove part
        var tplCook = tpl.GetComponentInChildren<StoveCookTrigger>(true);   // its cook place
        // The stove's work, built dormant: its object stays off until it is woken.
        GameObject work = new GameObject("the stove's cooking (the game's own, never woken)"); work.SetActive(false);
        work.transform.SetParent(stove, false);
        // Kinematic with collisions off, a disabled trigger and a hidden renderer: the stove body
        // never pushes, catches or shows anything while it is only a holder.
        var fireRb = work.AddComponent<Rigidbody>(); fireRb.isKinematic = true; fireRb.detectCollisions = false;
        var fireTrig = work.AddComponent<BoxCollider>(); fireTrig.isTrigger = true; fireTrig.enabled = false;
        work.AddComponent<MeshFilter>(); work.AddComponent<MeshRenderer>().enabled = false;
        var fire = work.AddComponent<ShipItemStove>();
        // Bailing here leaves the stove with no cook place, sizzle, ruling part or click box.
        if (fire == null) return "WARNING: the stove cannot cook (the game's stove part could not be made)";
        try
        {
            // the template's cooking efficiency
            var fCookEff = typeof(ShipItemStove).GetField("cookEfficiency", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (fCookEff != null && tplFire != null) fCookEff.SetValue(fire, fCookEff.GetValue(tplFire));
            if (fCookEff != null && fCookEff.FieldType == typeof(float) && (float)fCookEff.GetValue(fire) <= 0f)
                fCookEff.SetValue(fire, 1f);                      // 1 where it was zero or below
            // This renames the work object, since a component's name is its GameObject's. A
            // reflection failure above skips it, because it shares the try.
            fire.name = "Base Camp tent stove";
        }
        catch (Exception) { }
        // the cook place: where the template has its own, else on top of the body
        GameObject place = new GameObject("cook place"); place.transform.SetParent(stove, false);
        if (tplCook != null)
        {
            // inv maps template space into the stove's local space, so m takes the template's cook
            // place into the stove's frame. Column 3 is its position and m.rotation its turn.
            Matrix4x4 m = inv * tplCook.transform.localToWorldMatrix;
            place.transform.localPosition = m.GetColumn(3);
            place.transform.localRotation = m.rotation;
        }
        else place.transform.localPosition = new Vector3(body.center.x, body.max.y + 0.02f, body.center.z);
        // Layer 2 keeps this trigger out of default raycasts, so it does not block the look at the
        // click box.
        place.layer = 2;   // Ignore Raycast
        BoxCollider tCol = tplCook ? tplCook.GetComponent<BoxCollider>() : null, bCol = place.AddComponent<BoxCollider>();
        bCol.isTrigger = true;
        if (tCol != null)
        {
            // The size is scaled by the cook place's lossy scale over the template root's, giving
            // it in template-root units. For example, 0.5 over 2 makes a 1 m box 0.25 m. The
            // 0.0001 floor keeps a zero scale from dividing by zero. The centre is copied
            // unscaled.
            Vector3 lb = tplCook.transform.lossyScale, st = tpl.transform.lossyScale;
            bCol.center = tCol.center;
            bCol.size = Vector3.Scale(tCol.size, new Vector3(lb.x / Mathf.Max(0.0001f, st.x), lb.y / Mathf.Max(0.0001f, st.y), lb.z / Mathf.Max(0.0001f, st.z)));
        }
        else { bCol.center = Vector3.zero; bCol.size = new Vector3(0.25f, 0.12f, 0.25f); }
        var trig = place.AddComponent<StoveCookTrigger>(); trig.stove = fire; trig.smoking = false;
        // This trigger is the stove's only slot.
        fire.slots = new StoveCookTrigger[] { trig };             // its cook places
        words.Add("one cook place (the game's own cooking" + (tplFire != null ? ", the stove's share" : "") + ")");
        // its sizzle: the template's clip and settings, silent and off until cooking
        AudioSource tplSfx = tplFire != null ? StoveField<AudioSource>(tplFire, "audio") : null, sfx = null;
        if (tplSfx != null && tplSfx.clip != null)
        {
            GameObject a = new GameObject("sizzle"); a.transform.SetParent(stove, false);
            a.transform.localPosition = place.transform.localPosition;
            sfx = a.AddComponent<AudioSource>();
            sfx.clip = tplSfx.clip;
            sfx.outputAudioMixerGroup = tplSfx.outputAudioMixerGroup;
            sfx.loop = true; sfx.playOnAwake = false;
            sfx.spatialBlend = tplSfx.spatialBlend;
            sfx.rolloffMode = tplSfx.rolloffMode; sfx.minDistance = tplSfx.minDistance; sfx.maxDistance = tplSfx.maxDistance;
            sfx.dopplerLevel = tplSfx.dopplerLevel; sfx.spread = tplSfx.spread; sfx.priority = tplSfx.priority;
            // The custom rolloff curve is copied only in Custom mode. If that fails, the source
            // keeps its default curve.
            if (tplSfx.rolloffMode == AudioRolloffMode.Custom)
                try { sfx.SetCustomCurve(AudioSourceCurveType.CustomRolloff, tplSfx.GetCustomCurve(AudioSourceCurveType.CustomRolloff)); } catch (Exception) { }
            sfx.volume = 0f; sfx.enabled = false;
            words.Add("its sizzle");
        }
        // the part that rules it
        var comp = stove.gameObject.AddComponent<CampTentStove>();
        comp.burn = burn; comp.cook = fire; comp.slot = trig; comp.sizzle = sfx;
        // Nothing ever makes this stove unusable.
        comp.usable = () => true;
        // its click: an invisible box over the body
        GameObject go = new GameObject("stove (click)"); go.layer = WorldButtonLayer();
        go.transform.SetParent(stove, false);
        // The box is centred 5 mm above the body's centre.
        go.transform.localPosition = body.center + new Vector3(0f, 0.005f, 0f);
        go.AddComponent<MeshFilter>().sharedMesh = TowerFireplace.NoOutline();
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = TowerFireplace.UnseenMat();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
        var col = go.AddComponent<BoxCollider>(); col.isTrigger = true;
        // The click box is 2 cm past the body on each side in x and z and, with its 5 mm lift,
        // 2 cm above and 1 cm below.
        col.size = body.size + new Vector3(0.04f, 0.03f, 0.04f);
        // The description is taken once, here, from LookText(null). It is not refreshed by this
        // code.
        var btn = go.AddComponent<CampTentStoveButton>(); btn.stove = comp; btn.description = comp.LookText(null); btn.lookText = "";
        words.Add("fed with firewood clicked on it (3 logs, one burning at a time, 3 game hours each; kept with the save)");
        return string.Join(", ", words.ToArray());
    }
    // ---------- the tent: a house bought at a marker ----------
    /// <summary>
    /// Config for the tent. It is for sale at Fort Aestrin (on or off), at a price in Aestrin
    /// Crowns, under a save-table number for its entry, and the sale spot can be moved.
    /// Changing any of the sale settings makes the sale be set up again.
    /// </summary>
    private void BindTent(string section)
    {
        _ctForSale = Config.Bind(section, "For sale at Fort Aestrin", true,
            "The tent, packed in its sea chest, is for sale at Fort Aestrin by the map and instrument stall - sold as the game sells any item (look at it: pick up, or buy with the use key), until it is bought. Off: not offered (a tent already bought is kept).");
        _ctPrice = Config.Bind(section, "Tent price in Aestrin Crowns", DefaultCrowns,
            new ConfigDescription("What the map and instrument seller at Fort Aestrin asks for the chest, in Aestrin Crowns at the coin's starting rate (Mara: 1000). As with every item, the price shown moves a little with the coin's rate and your reputation's discount there.",
                new AcceptableValueRange<int>(1, 1000000)));
        _ctNumberCfg = AlsatraShared.SaveBlock.Fresh(Config, section, "Tent save number", 1255,
            "Base Camp wall tent");
        _fsNudgeE = Config.Bind(section, "Sale spot nudge east", 0f, new ConfigDescription(
            "Moves the chest for sale at Fort Aestrin this many metres east (minus: west), if it stands in the way. Takes effect the next time the Fort is near.",
            new AcceptableValueRange<float>(-10f, 10f)));
        _fsNudgeN = Config.Bind(section, "Sale spot nudge north", 0f, new ConfigDescription(
            "Moves the chest for sale at Fort Aestrin this many metres north (minus: south).",
            new AcceptableValueRange<float>(-10f, 10f)));
        // This fires for every setting in the file. Only price, sale on/off and the two nudges
        // reset the sale. A new save number is not among them.
        Config.SettingChanged += (s, e) => { if (e.ChangedSetting == _ctPrice || e.ChangedSetting == _ctForSale || e.ChangedSetting == _fsNudgeE || e.ChangedSetting == _fsNudgeN) FortSaleForget(); };
    }
    /// <summary>
    /// The tent's save entry under shiftingWorld. A SaveableObject carries the tent's number,
    /// next to the houseboat's purchase and item-keeping parts and a disabled volume. It is made
    /// once. A number that is out of range, reserved or taken turns the tent off for this game.
    /// </summary>
    internal void EnsureTentEstate()
    {
        // Once the entry exists or _ctEstDead is set, later calls do nothing, so a refused number
        // stays refused until restart.
        if (_ctEstGo != null || _ctEstDead || _ctNumberCfg == null || SaveLoadManager.instance == null ||
            FloatingOriginManager.instance == null) return;
        Transform world = Refs.shiftingWorld;
        if (world == null) return;
        SaveableObject[] table = SaveLoadManager.instance.GetCurrentObjects();
        int n = _ctNumberCfg.Value;
        // n must be a real index into the table, and 0 is refused as well. With 1300 places, 1255
        // fits and 1300 does not.
        if (table == null || n <= 0 || n >= table.Length)
        {
            Logger.LogWarning("Base Camp: the save table has " + (table == null ? 0 : table.Length) +
                " places; the tent's number " + n + " is outside it - it cannot be saved.");
            _ctEstDead = true; return;
        }
        // Numbers 241 to 246 are refused even when their places are empty.
        if (n >= 241 && n <= 246)
        {
            Logger.LogWarning("Base Camp: the tent's save number " + n + " is one of 241 to 246 - the tent is NOT for sale. Choose another in F1 and restart.");
            _ctEstDead = true; return;
        }
        if (table[n] != null)
        {
            Logger.LogWarning("Base Camp: the tent's save number " + n + " is already held by '" + table[n].name +
                "' - the tent is NOT for sale. Choose another number in F1 (1200 to 1399) and restart.");
            _ctEstDead = true; return;
        }
        GameObject go = null;
        try
        {
            go = new GameObject("Base Camp wall tent (save entry)");
            // Kept off while its parts are added and set up (number, price, house flag, UI). Their
            // Awake and OnEnable run only at SetActive(true) below, with every field already in
            // place.
            go.SetActive(false);
            go.transform.SetParent(world, false);
            go.transform.localPosition = Vector3.zero; go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Unity throws on a tag that is not defined. The entry is still made, without it.
            try { go.tag = "House"; }
            catch (Exception e) { Logger.LogWarning("Base Camp: the 'House' tag - " + e.Message + " (things left in the tent will not be kept)."); }
            var save = go.AddComponent<SaveableObject>(); save.sceneIndex = n; save.dontLoadPosition = true;
            // The purchase, as the houseboat's (price 0, its UI hidden).
            PurchasableBoat pb = go.AddComponent<PurchasableBoat>();
            pb.price = 0; pb.isHouse = true;
            GameObject ui = new GameObject("tent sale (hidden)"); ui.transform.SetParent(go.transform, false);
            ui.SetActive(false);
            // The UI object is off before it is registered, so the purchase has a UI that is never
            // shown.
            pb.RegisterUI(ui);
            // The keeping, as the houseboat's.
            BoatLocalItems li = go.AddComponent<BoatLocalItems>();
            li.debugDisableAutoCache = true;
            li.houseParentIsland = -1;
            // Its volume: a box over the tent, disabled.
            BoxCollider vol = go.AddComponent<BoxCollider>(); vol.isTrigger = true;
            // A 2.8 m box centred 1.45 m up spans 0.05 m to 2.85 m. At 4.1 by 4.8 m it stands 0.1
            // m inside the 4.3 by 5 m tent on every side.
            vol.center = new Vector3(0f, 1.45f, 0f);
            vol.size = new Vector3(4.1000004f, 2.8f, 4.8f);
            vol.enabled = false;
            go.layer = 2;   // Ignore Raycast
            go.SetActive(true);
            _ctEstGo = go; _ctPb = pb; _ctLi = li; _ctEstUi = ui; _ctVol = vol;
            TentPlaceEntry();
            // This only reports whether table[n] now holds this entry. It does not change
            // anything.
            Logger.LogInfo("Base Camp: the wall tent holds save number " + n + " (bought with its chest, " + _ctPrice.Value +
                " Aestrin Crowns)" + (table[n] == save ? "." : " - but the table shows '" + (table[n] == null ? "nothing" : table[n].name) + "' there."));
        }
        catch (Exception e)
        {
            _ctEstDead = true;
            // Detached first because Destroy takes effect only at the end of the frame. The entry
            // leaves the world at once.
            if (go != null) { go.transform.SetParent(null, false); UnityEngine.Object.Destroy(go); }
            Logger.LogWarning("Base Camp: making the tent's save entry - " + e.Message +
                " - it is not for sale this game.\n" + e.StackTrace);
        }
    }
    /// <summary>Once a second: the things kept in the tent are put away when it is down or far off,
    /// and put back when you are near and it stands.</summary>
    private void TentItemsTick()
    {
        if (_ctLi == null || _ctEstGo == null || _ctNumberCfg == null || Time.time < _ctItemTick) return;
        // At most one pass per second of game time.
        _ctItemTick = Time.time + 1f;
        Camera cam = Camera.main;
        if (cam == null) return;
        // Putting away comes first and needs no standing check. A missing tent or a camera beyond
        // PutAwayBeyond always wins.
        if (_ctTent == null || FlatDistance(cam.transform.position, _ctEstGo.transform.position) > PutAwayBeyond)
        { PutAway(_ctLi, _ctNumberCfg.Value, "your wall tent", _ctTent == null ? "the tent is not standing" : "you went away"); return; }
        // With nothing cached there is nothing to put back, and the chest's things are handled
        // instead.
        if (!_ctLi.HasLocalItems() || _ctLi.GetCachedItems().Count == 0) { CrateThingsFollow(_ctNumberCfg.Value, "your wall tent"); return; }
        // Put back only within PutBackWithin, with the tent standing, and at least 1 s after
        // BuildTent. Between the two distances, nothing is moved.
        if (FlatDistance(cam.transform.position, _ctEstGo.transform.position) > PutBackWithin || !TentStands() || Time.time - _ctBuiltAt < 1f) return;
        // After a failure _ctLi is null, so the first check stops this tick for the rest of the
        // session.
        try { PutBack(_ctLi, "your wall tent"); } catch (Exception e) { Logger.LogWarning("Base Camp: putting back the things kept in the tent - " + e.Message); _ctLi = null; }
    }
    // ---------- the tent as it is ----------
    // A wall tent 4.3 m wide (2.15 m each side of the ridge) and 5 m long, its floor the ground,
    // its door at +Z. It has a canvas roof with a fly over both walls, poles and a ridge, guy ropes
    // and stakes, two door flaps that roll up, a cot and a stove on a hearth stone, wall colliders
    // and an indoors box.
    private string BuildTent(Transform F)
    {
        // every point below: (x, y, z) with y the height above the ground
        float half = 2.15f;       // half the width, across x
        float halfLong = 2.5f;    // half the length, along z
        // 1.5 m of fall over the 2.15 m half width, about 0.70 m per metre.
        float slope = 1.5f / half;   // the roof's fall per metre out from the ridge
        // The fly runs TentFly past the wall, so its edge is TentFly × slope below the wall top.
        float eave = TentWall - TentFly * slope;   // the height of the fly's edge
        var cv = new CampMb(1.5f);
        // Each panel is drawn facing both ways, so the canvas shows from inside and out.
        Action<Vector3[], Vector3, Vector3> fold = (p, nrm, up) => { cv.Poly(p, nrm, up, Vector3.up); cv.Poly(p, -nrm, up, Vector3.up); };
        foreach (float side in new[] { -1f, 1f })
        {
            // The roof runs 0.15 m past each gable.
            Vector3 lo = V(side * (half + TentFly), eave, -halfLong - 0.15f), lo2 = V(side * (half + TentFly), eave, halfLong + 0.15f);
            Vector3 ridge = V(0, TentRidge, halfLong + 0.15f), ridge2 = V(0, TentRidge, -halfLong - 0.15f);
            Vector3 nrm = Vector3.Cross(ridge2 - lo, lo2 - lo); nrm = nrm.normalized;
            // The normal is turned upward whatever the side, so both roof halves face the sky.
            if (nrm.y < 0) nrm = -nrm;
            cv.Poly(new[] { lo, lo2, ridge, ridge2 }, nrm, Vector3.forward, (ridge2 - lo).normalized);
            cv.Poly(new[] { lo, lo2, ridge, ridge2 }, -nrm, Vector3.forward, (ridge2 - lo).normalized);
            fold(new[] { V(side * half, 0.02f, -halfLong), V(side * half, 0.02f, halfLong), V(side * half, TentWall, halfLong), V(side * half, TentWall, -halfLong) }, V(side, 0, 0), Vector3.forward);
        }
        fold(new[] { V(-half, 0.02f, -halfLong), V(half, 0.02f, -halfLong), V(half, TentWall, -halfLong), V(0, TentRidge, -halfLong), V(-half, TentWall, -halfLong) }, Vector3.back, Vector3.right);
        // This is the roof's height at x = ±TentDoorHalf, measured down the slope from the ridge.
        // The front panels meet the roof there.
        float gable2 = TentWall + (half - TentDoorHalf) * slope;   // the doorway's edge reaches the roof
        foreach (float side in new[] { -1f, 1f })
            fold(new[] { V(side * half, 0.02f, halfLong), V(side * TentDoorHalf, 0.02f, halfLong), V(side * TentDoorHalf, gable2, halfLong), V(side * half, TentWall, halfLong) }, Vector3.forward, Vector3.right);
        fold(new[] { V(-TentDoorHalf, TentDoorTop, halfLong), V(TentDoorHalf, TentDoorTop, halfLong), V(TentDoorHalf, gable2, halfLong), V(0, TentRidge, halfLong), V(-TentDoorHalf, gable2, halfLong) }, Vector3.forward, Vector3.right);
        cv.Make(F, "canvas", _cCanvas);
        // Poles: the ridge pole, and two uprights under it.
        CampMb wood = OakMb();
        wood.Log(V(0, 2.7f, -halfLong - 0.1f), V(0, 2.7f, halfLong + 0.1f), 0.04f, 8, null);
        foreach (float z in new[] { -halfLong + 0.25f, halfLong - 0.35f }) wood.Log(V(0, 0, z), V(0, 2.7f, z), 0.04f, 8, null);
        // its guy ropes: three along each side, from the fly's edge to a stake
        CampMb lines = new CampMb(0.5f);
        CampMb stakes = OakMb();
        foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { -halfLong + 0.4f, 0f, halfLong - 0.4f })
            {
                // Each rope runs from the fly's edge to a point 1.35 m out from the wall centre
                // line and 0.15 m up.
                Vector3 eaveAt = V(side * (half + TentFly), eave, z), peg = V(side * (half + 1.35f), 0.15f, z);
                lines.Log(eaveAt, peg, 0.008f, 4, null);
                // the stake, knocked into the ground
                stakes.Timber(V(peg.x - 0.025f, -0.25f, peg.z - 0.025f), V(peg.x + 0.025f, 0.22f, peg.z + 0.025f));
            }
        wood.Make(F, "poles", _cOak);
        lines.Make(F, "guy ropes", _cRope);
        stakes.Make(F, "stakes", _cOak);
        // the 2 door flaps: a mesh of their own each that rolls up, with ties round the roll
        int flapped = 0;
        int layer = WorldButtonLayer();
        foreach (float side in new[] { -1f, 1f })
        {
            CampFlapRoll r;
            try
            {
                var fRoot = new GameObject("tent flap (" + (side < 0 ? "west" : "east") + ")").transform;
                fRoot.SetParent(F, false);
                fRoot.localPosition = V(side * TentDoorHalf, TentDoorTop, halfLong + (side < 0 ? 0.022f : 0.014f));
                float wS = 0.58f, lenS = 1.9200001f;
                Mesh msh = new Mesh { name = "base camp tent flap" }; msh.MarkDynamic(); _campOwn.Add(msh);
                var fGo = new GameObject("tent flap");
                fGo.transform.SetParent(fRoot, false);
                fGo.layer = layer;
                fGo.AddComponent<MeshFilter>().sharedMesh = msh;
                fGo.AddComponent<MeshRenderer>().sharedMaterial = _cCanvas;
                var col = fGo.AddComponent<BoxCollider>();
                // across is negative side times the width, so each flap's width runs from its door
                // post toward the doorway's middle.
                r = fGo.AddComponent<CampFlapRoll>(); r.group = CtFlaps; r.across = -side * wS; r.length = lenS;
                r.mesh = msh; r.box = col; r.Shape(0f);
                // the ties: two wraps round the roll
                CampMb ties = new CampMb(0.5f);
                float rr = CampFlapRoll.RollRadius(lenS), rise = -0.03f;
                foreach (float along in new[] { 0.22f, 0.78f })
                {
                    float near = -side * wS * along;
                    ties.Log(V(near - 0.012f, rise, rr), V(near + 0.012f, rise, rr), rr + 0.006f, 12, null);
                }
                {
                    GameObject lash = ties.Make(fGo.transform, "flap ties", _cRope);
                    // The ties start hidden. The flap holds them in r.ties.
                    if (lash != null) { lash.SetActive(false); r.ties = lash; }
                }
                var lf = fGo.AddComponent<TowerLeaf>();
                // A flap without a TowerLeaf keeps its mesh but is not registered or counted.
                if (lf == null) continue;
                lf.group = CtFlaps; lf.description = "tent flap";
                TowerLeaf.AddPiece(lf);
                TowerLeaf.Register(CtFlaps, fRoot, Quaternion.identity, false);
                flapped++;
            }
            catch (Exception e) { Logger.LogWarning("Base Camp: a tent flap - " + e.Message); }
        }
        // the cot: four legs, two side rails and the canvas between them, and its bed
        CampMb cot = OakMb();
        CampMb bedding = new CampMb(0.8f);
        int beds = 0;
        // The cot spans x 1.3 to 2.0 m, 0.15 m from the east wall, and z from -2.15 to -0.25 m.
        float x0 = half - 0.85f, x1 = x0 + 0.7f, zBack = -halfLong + 0.35f, zFront = zBack + 1.9f;
        foreach (float x in new[] { x0, x1 - 0.05f })
            foreach (float z in new[] { zBack, zFront - 0.05f }) cot.Timber(V(x, 0, z), V(x + 0.05f, 0.42f, z + 0.05f));
        cot.Timber(V(x0, 0.38f, zBack), V(x0 + 0.05f, 0.44f, zFront));
        cot.Timber(V(x1 - 0.05f, 0.38f, zBack), V(x1, 0.44f, zFront));
        bedding.Box(V(x0 + 0.05f, 0.4f, zBack + 0.02f), V(x1 - 0.05f, 0.43f, zFront - 0.02f));
        // The bed is counted with no check on this call's result.
        CampBedAt(F, "cot (bed)", V(x0, 0.2f, zBack), V(x1, 0.44f, zFront), V(0f, 0.14f, -0.65f), 0f);
        beds++;
        cot.Make(F, "cot", _cOak);
        bedding.Make(F, "cot canvas", _cCanvas);
        // the stove, on a hearth stone by the back wall, facing the door
        string stoveLine;
        try
        {
            // The stove stands 5 cm up, on top of the 5 cm hearth, at x -0.55 and z -1.88.
            Vector3 sc = V(-0.55f, 0.05f, -halfLong + 0.62f);
            CampMb hearth = new CampMb(1.2f); float s = 0.3f;
            hearth.Box(V(sc.x - s, 0, sc.z - 0.38f), V(sc.x + s, 0.05f, sc.z + 0.38f));
            hearth.Make(F, "hearth stone", _cStone);
            // At the stove's x of -0.55, this gives TentRidge minus about 0.38 m.
            stoveLine = CampStoveLook(F, "the tent's stove", 32701, sc, 180f, p => TentRidge - slope * Mathf.Abs(p.x), false, true);   // the roof's height over each point
        }
        catch (Exception e) { stoveLine = "WARNING: no stove - " + e.Message; }
        // the walls' colliders (the doorway open)
        foreach (float side in new[] { -1f, 1f })
        {
            CampCol(F, "tent wall", V(side * half - 0.04f, 0f, -halfLong), V(side * half + 0.04f, TentWall, halfLong));
            // Each front collider runs from the wall to the door post. Between ±TentDoorHalf
            // nothing blocks, including the panel above the door.
            CampCol(F, "tent front", V(side * half, 0f, halfLong - 0.04f), V(side * TentDoorHalf, TentWall, halfLong + 0.04f));
        }
        CampCol(F, "tent back", V(-half, 0f, -halfLong - 0.04f), V(half, TentWall, -halfLong + 0.04f));
        // The indoors box stands 10 cm inside the walls, from 5 cm to 1.85 m up.
        CampIndoors(F, V(-half + 0.1f, 0.05f, -halfLong + 0.1f), V(half - 0.1f, 1.85f, halfLong - 0.1f));
        _ctTent = F;
        // TentItemsTick waits a second after this before putting things back.
        _ctBuiltAt = Time.time;
        return "a wall tent " + TentW.ToString("F1") + " x " + TentD.ToString("F1") + " m (" + flapped + " canvas flaps that roll up, 1 cot - " +
            beds + " bed; " + stoveLine + ")";
    }
    // ---------- the tent's place ----------
    /// <summary>True while the tent is pitched on an island.</summary>
    private bool TentAway { get { return _ctMode == 'i'; } }
    /// <summary>True while the tent is packed in its chest.</summary>
    private bool TentPacked { get { return _ctMode == 'p'; } }
    /// <summary>True while the tent is yours (bought).</summary>
    private bool TentOwned { get { return _ctPb != null && _ctPb.isPurchased(); } }

    /// <summary>Where the tent is, as the save records it: "" (not yours yet), "packed" (in its
    /// chest), or "isl;ISLAND;X;Y;Z;YAW" (pitched on that island, at its local position and yaw).</summary>
    private string TentPlaceText()
    {
        // "R" writes a float that parses back to the same value.
        Func<float, string> r = v => v.ToString("R", CultureInfo.InvariantCulture);
        switch (_ctMode)
        {
            // Invariant culture keeps a decimal comma from mixing with the ';' separators.
            case 'i': return "isl;" + _ctIsl.ToString(CultureInfo.InvariantCulture) + ";" + r(_ctAt.x) + ";" + r(_ctAt.y) + ";" + r(_ctAt.z) + ";" + r(_ctYaw);
            case 'p': return "packed";
            default: return "";
        }
    }

    /// <summary>Reads the save's record (never throws). A record it cannot read is taken as
    /// packed, and false is returned.</summary>
    private bool TentPlaceRead(string s)
    {
        Func<string, float> f = t => float.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
        try
        {
            // No record means not owned, mode 'n', and that counts as read.
            if (string.IsNullOrEmpty(s)) { _ctMode = 'n'; return true; }
            string[] a = s.Split(';');
            if (a[0] == "packed") { _ctMode = 'p'; return true; }
            // Fields past the sixth are ignored.
            if (a[0] == "isl" && a.Length >= 6)
            { _ctMode = 'i'; _ctIsl = int.Parse(a[1], CultureInfo.InvariantCulture); _ctAt = new Vector3(f(a[2]), f(a[3]), f(a[4])); _ctYaw = f(a[5]); return true; }
        }
        catch (Exception) { }
        // Mode is reset to packed, but a record that failed partway may have left _ctIsl or _ctAt
        // changed.
        _ctMode = 'p';
        return false;
    }

    /// <summary>Puts the place's record into the save's mod data (removed when empty).</summary>
    private void TentPlaceWrite()
    {
        try
        {
            if (GameState.modData == null) return;
            string now = TentPlaceText();
            // Not owned writes nothing, and an old key is removed.
            if (now.Length == 0) GameState.modData.Remove(TentPlaceKey); else GameState.modData[TentPlaceKey] = now;
        }
        catch (Exception) { }
    }
    private string TentPlaceWords()
    {
        switch (_ctMode)
        {
            case 'i': return "pitched on island " + _ctIsl + (Refs.islands != null && _ctIsl >= 0 && _ctIsl < Refs.islands.Length && Refs.islands[_ctIsl] != null ? " (" + Refs.islands[_ctIsl].name + ")" : "") + " at " + _ctAt.ToString("F1");
            case 'p': return "packed in its chest";
            default: return "not yours yet (for sale at Fort Aestrin)";
        }
    }

    /// <summary>Reads a save's place, logs it when it changed, and moves the save entry there.</summary>
    internal void TentPlaceFromSave(Dictionary<string, string> notes, string from)
    {
        // Null notes or a missing key reads as not owned.
        string record = null; if (notes != null) notes.TryGetValue(TentPlaceKey, out record);
        // A snapshot is taken before reading, so only a real change is logged.
        char modeBefore = _ctMode; string textBefore = TentPlaceText();
        if (!TentPlaceRead(record)) Logger.LogWarning("Base Camp: the tent's place in " + from + " could not be read ('" + record + "') - taken as packed in its chest.");
        if (_ctMode != modeBefore || TentPlaceText() != textBefore) Logger.LogInfo("Base Camp: your wall tent (from " + from + ") - " + TentPlaceWords() + ".");
        TentPlaceEntry();
    }

    /// <summary>Places the save entry: on its island when pitched (undoing the island's scale),
    /// else under the shifting world.</summary>
    internal void TentPlaceEntry()
    {
        if (_ctEstGo == null || FloatingOriginManager.instance == null) return;
        Transform world = Refs.shiftingWorld;
        if (world == null) return;
        Transform tr = _ctEstGo.transform;
        if (_ctMode == 'i')
        {
            Transform isl = TentIsland();
            // If the island is not found, the entry stays where it was.
            if (isl == null) return;
            if (tr.parent != isl) tr.SetParent(isl, false);
            tr.localPosition = _ctAt;
            tr.localRotation = Quaternion.Euler(0f, _ctYaw, 0f);
            Vector3 s = isl.lossyScale;   // undo the island's own scale
            // This is the inverse of the island's scale per axis. A scale of 2 gives 0.5, so the
            // tent stays 1:1 in the world. An axis near zero is left at 1.
            tr.localScale = new Vector3(Mathf.Abs(s.x) > 0.0001f ? 1f / s.x : 1f, Mathf.Abs(s.y) > 0.0001f ? 1f / s.y : 1f, Mathf.Abs(s.z) > 0.0001f ? 1f / s.z : 1f);
            if (_ctVol != null) _ctVol.center = new Vector3(0, 1.45f, 0);
        }
        else
        {
            // worldPositionStays keeps the entry's world spot when it leaves the island.
            if (tr.parent != world) tr.SetParent(world, true);
            tr.localScale = Vector3.one;
        }
    }

    /// <summary>The island the tent is pitched on (null if none). Never throws.</summary>
    private Transform TentIsland()
    {
        try { if (Refs.islands != null && _ctIsl >= 0 && _ctIsl < Refs.islands.Length) return Refs.islands[_ctIsl]; } catch (Exception) { }
        return null;
    }
}
}
