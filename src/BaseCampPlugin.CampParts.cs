/*
 * Builds the parts of a base camp: invisible box colliders, an indoor trigger volume, materials
 * and procedurally painted textures, plank beds, a copied stove with chimney, fire, crackle and
 * smoke, text labels, and the packing of a camp store's items into its cache. The painted textures
 * all take smooth value noise from CampBlotch and are uploaded by CampFinish. Materials, textures
 * and the smoke material are recorded in the shared _campOwn list. The stove is built by
 * CampStoveLook, which calls CampStoveFire, which in turn calls the burn-look and stove-work
 * builders; each one returns report text that is joined into one summary string.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BaseCamp
{
    public partial class BaseCampPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sorts the two corners so their order does not matter, then places an unrotated child at
        /// the box centre with a collider of the full extent; e.g. lo (1,0,2), hi (0,1,0) gives
        /// centre (0.5,0.5,1) and size (1,1,2).
        /// </summary>
        private static void CampCol(Transform parent, string name, Vector3 lo, Vector3 hi)
        {
            Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
            // A box thinner than 5 mm on any axis creates no object at all.
            if (b.x - a.x < 0.005f || b.y - a.y < 0.005f || b.z - a.z < 0.005f) return;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = ((a + b) * 0.5f);
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = (b - a);
        }

        // a box of shelter: the game's indoors sound, no rain falling in
        private static void CampIndoors(Transform parent, Vector3 lo, Vector3 hi)
        {
            // Unlike CampCol there is no thinness check here, so a flat box still gets a
            // zero-depth trigger.
            Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
            GameObject go = new GameObject("indoors (the game's indoor sound, no rain falling in)");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = ((a + b) * 0.5f);
            // Unity's built-in layer 2, so raycasts pass through this volume and do not hit it
            // instead of what lies behind.
            go.layer = 2; // the ignore-raycast layer
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = (b - a);
            // A trigger does not block movement, so the player can walk into the shelter volume.
            bc.isTrigger = true;
            go.AddComponent<TowerIndoors>();
        }

        /// <summary>
        /// Uses the plugin's _sh shader when set, otherwise Standard; gloss is set only where the
        /// shader has that property and metallic is forced to zero. The material is added to
        /// _campOwn before it is returned.
        /// </summary>
        private Material CampMat(string name, Texture tex, Color c, float gloss)
        {
            Material m = new Material(_sh ?? Shader.Find("Standard"));
            m.name = "base camp " + name;
            m.mainTexture = tex;
            m.color = c;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.0f);
            _campOwn.Add(m);
            return m;
        }

        /// <summary>
        /// Records the texture in _campOwn and passes it through, so a texture builder call can be
        /// wrapped inline.
        /// </summary>
        private Texture2D CampTex(Texture2D t) { _campOwn.Add(t); return t; }

        private static CampMb OakMb()
        {
            return new CampMb(0.50f, 2.0f, true);
        }
        // the procedural textures, painted as RGB
        private static byte CampB(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255); }
        /// <summary>
        /// Seeded value noise: a cells×cells grid of random values in [-1,1) is spread over a
        /// size×size map by bilinear blending with smoothstep weights, and the same seed always
        /// gives the same map. E.g. size 256, cells 4: pixel x=96 gives fx=1.5, x0=1 and weight
        /// 0.5.
        /// </summary>
        private static float[] CampBlotch(int size, int cells, int seed)
        {
            System.Random rnd = new System.Random(seed);
            float[] g = new float[cells * cells];
            for (int n = 0; n < g.Length; n++) g[n] = (float)rnd.NextDouble() * 2.0f - 1.0f;
            float[] o = new float[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float fx = (float)x * cells / size, fy = (float)y * cells / size;
                    int x0 = (int)fx, y0 = (int)fy;
                    float tx = fx - x0, ty = fy - y0;
                    // Smoothstep (3t²−2t³) flattens the slope at cell edges so no creases show
                    // between cells.
                    tx = tx * tx * (3.0f - 2.0f * tx);
                    ty = ty * ty * (3.0f - 2.0f * ty);
                    // The far neighbour wraps to cell 0, so the map tiles: at size 256, cells 4,
                    // x=255 blends cell 3 with cell 0.
                    int x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
                    o[y * size + x] = Mathf.Lerp(
                        Mathf.Lerp(g[y0 * cells + x0], g[y0 * cells + x1], tx),
                        Mathf.Lerp(g[y1 * cells + x0], g[y1 * cells + x1], tx), ty);
                }
            return o;
        }
        /// <summary>
        /// Uploads the pixels and sets repeat wrapping, trilinear filtering and 4× anisotropy.
        /// Apply(true, true) builds mipmaps and makes the texture unreadable, so its pixels cannot
        /// be read or changed after this returns.
        /// </summary>
        private static Texture2D CampFinish(Texture2D t, Color32[] px)
        {
            t.SetPixels32(px);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Must come after SetPixels32, or the GPU copy would not hold the painted pixels.
            t.Apply(true, true);
            return t;
        }

        // canvas, timber pale, stone-grey: soft two-scale mottle and speckle
        private static Texture2D CampMottled(int size, Color32 c, float amp, int cells, int seed, float specks)
        {
            // A second map with three times the cells and the next seed adds finer detail over the
            // broad mottle.
            float[] blot = CampBlotch(size, cells, seed), blot2 = CampBlotch(size, cells * 3, seed + 1);
            System.Random rnd = new System.Random(seed + 2);
            Color32[] px = new Color32[size * size];
            for (int i = 0; i < px.Length; i++)
            {
                // Weights 0.7 and 0.3 keep the mottle within ±amp, plus ±1.5 of per-pixel grain;
                // e.g. amp 10, blot 0.5, blot2 −0.2 gives 2.9 before grain.
                float v = (blot[i] * 0.7f + blot2[i] * 0.3f) * amp + ((float)rnd.NextDouble() - 0.5f) * 3.0f;
                // With specks above zero, each pixel darkens by 1.5·amp with that probability;
                // this takes an extra random draw, so the grain sequence differs from the no-speck
                // case.
                if (specks > 0 && rnd.NextDouble() < specks) v -= amp * 1.5f;
                // The shift is scaled 1, 0.9 and 0.8 across red, green and blue, and CampB rounds
                // and clamps each channel to 0–255.
                px[i] = new Color32(CampB(c.r + v), CampB(c.g + v * 0.9f), CampB(c.b + v * 0.8f), 255);
            }
            // RGB24 carries no alpha; the final true asks for a mip chain, which CampFinish fills.
            Texture2D t = new Texture2D(size, size, TextureFormat.RGB24, true);
            t.name = "base camp mottled";
            return CampFinish(t, px);
        }

        // the log end in plan: rings round a darkened heart, with the bark's edge
        private static Texture2D CampRings(int size, int seed)
        {
            float[] blot = CampBlotch(size, 6, seed);
            System.Random rnd = new System.Random(seed + 1);
            Color32[] px = new Color32[size * size];
            float half = size * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to −1..1 across the texture, so r is 0 at the
                    // middle and 1 at the edge midpoints, and noise wobbles r by up to ±0.025 to
                    // make the rings uneven.
                    float nx = (x + 0.5f - half) / half, ny = (y + 0.5f - half) / half;
                    float r = Mathf.Sqrt(nx * nx + ny * ny) + blot[y * size + x] * 0.025f;
                    // sin(r·58) repeats every 2π/58 ≈ 0.108 of radius, giving about nine rings to
                    // the edge. Each ring darkens by up to 8, grain adds ±2, and −14·r darkens
                    // steadily outward.
                    float v = -(Mathf.Sin(r * 58.0f) * 0.5f + 0.5f) * 8.0f + ((float)rnd.NextDouble() - 0.5f) * 4.0f - r * 14.0f;
                    // Beyond r 0.86, including the corners where r reaches about 1.41, the darker
                    // bark colour is used.
                    Color32 baseC = (r > 0.86f) ? new Color32(58, 47, 38, 255) : new Color32(124, 106, 86, 255);
                    if (r > 0.80f && r <= 0.86f) v -= 14f; // the bark's inner edge
                    px[y * size + x] = new Color32(CampB(baseC.r + v), CampB(baseC.g + v * 0.9f), CampB(baseC.b + v * 0.8f), 255);
                }
            Texture2D t = new Texture2D(size, size, TextureFormat.RGB24, true);
            t.name = "base camp log ends";
            CampFinish(t, px);
            // Set after CampFinish because CampFinish sets Repeat; clamping keeps the picture from
            // wrapping at its edges.
            t.wrapMode = TextureWrapMode.Clamp; // the rings are the end's own picture, not a tiled one
            return t;
        }

        // the tent's own canvas: weave between the warp and weft threads, and the seamed panels
        private static Texture2D CampCanvas(int size, int seed)
        {
            // Two noise maps: 5 cells for broad slack in the cloth and 16 cells for finer grain.
            float[] slack = CampBlotch(size, 5, seed), grain = CampBlotch(size, 16, seed + 1);
            System.Random rnd = new System.Random(seed + 2);
            Color32[] px = new Color32[size * size];
            Color32 c = new Color32(206, 196, 174, 255);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The ±1.5 checkerboard from (x+y) parity draws the weave, on top of ±10
                    // slack, ±4 grain and ±2 random noise.
                    float v = (slack[y * size + x] * 10f) + (grain[y * size + x] * 4f)
                              + ((x + y) % 2 == 0 ? 1.5f : -1.5f) + (((float)rnd.NextDouble() - 0.5f) * 4f);
                    // Columns 0, 1, 64, 65 and so on form a dark stripe two pixels wide; when size
                    // is a multiple of 64, the stripe at x=0 keeps the seam spacing even across
                    // tiles.
                    if (x % 64 == 0 || x % 64 == 1) v -= 9f; // a seam of the panels
                    px[y * size + x] = new Color32(CampB(c.r + v), CampB(c.g + v * 0.95f), CampB(c.b + v * 0.85f), 255);
                }
            Texture2D t = new Texture2D(size, size, TextureFormat.RGB24, true);
            t.name = "base camp canvas";
            return CampFinish(t, px);
        }

        // one of the tent's plank beds: the thing's BoxCollider, its sleep
        // position, the CampBed script that makes and lifts it, and the outline box the
        // world highlights
        private void CampBedAt(Transform F, string name, Vector3 lo, Vector3 hi, Vector3 sleepLocal, float yaw)
        {
            // Unlike CampCol the corners are not sorted: an axis where hi is below lo falls to the
            // 5 cm minimum size.
            Vector3 c = (lo + hi) * 0.5f, size = Vector3.Max(hi - lo, Vector3.one * 0.05f);
            GameObject go = new GameObject(name);
            go.transform.SetParent(F, false);
            go.transform.localPosition = c;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.layer = WorldButtonLayer(); // the button layer, so the world's ray (the outline box) finds it
            // The extent is given in F's axes, so it is rotated back by the yaw and made positive
            // to size the box in the bed's own frame; e.g. yaw 90 and (2,0.5,1) give (−1,0.5,2),
            // then (1,0.5,2).
            Vector3 s = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * size;
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            BoxCollider bx = go.AddComponent<BoxCollider>();
            bx.size = s;
            // As a child of the rotated bed, sleepLocal is read in the bed's frame, not in F's.
            GameObject sp = new GameObject("sleep pos");
            sp.transform.SetParent(go.transform, false);
            sp.transform.localPosition = sleepLocal;
            sp.transform.localRotation = Quaternion.identity;
            // The outline mesh matches the collider box exactly; its renderer is disabled so it is
            // not drawn normally.
            CampMb m = new CampMb(1f);
            m.Box(-s * 0.5f, s * 0.5f);
            go.AddComponent<MeshFilter>().sharedMesh = m.Mesh(name + " outline");
            go.AddComponent<MeshRenderer>().enabled = false;
            CampBed b = go.AddComponent<CampBed>();
            if (b != null)
            {
                b.sleepPos = sp.transform;
                b.description = name;
            }
        }

        // a real one of the game's own stove models (Better Stoves' when there, or the game's
        // Aestrin when not), as an ornament: its mesh copy, without its moving and hidden parts,
        // its chimney carried up through the roof, lit or not
        private string CampStoveLook(Transform F, string name, int want, Vector3 at, float yaw, Func<Vector3, float> roofAt, bool lit, bool working = false)
        {
            // The stove prefab is picked from the game's prefab directory by index; a missing
            // directory or an out-of-range index leaves pf null.
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            GameObject pf = dir != null && want >= 0 && want < dir.Length ? dir[want] : null;
            // a ShipItemStove, and Better Stoves loaded - otherwise the game's own stove
            string shown;
            // The copy is made only for a ShipItemStove while the Better Stoves plugin is loaded;
            // anything else falls back to the stock stove, and the report says so.
            if (pf != null && pf.GetComponent<ShipItemStove>() != null && Chainloader.PluginInfos.ContainsKey("com.alsatra.sailwind.betterstoves"))
                shown = "Better Stoves' '" + pf.name + "'";
            else { pf = TowerFireplace.StockStove(); shown = "the game's Aestrin stove (no Better Stoves)"; }
            // Nothing is created in this case; only the report text comes back.
            if (pf == null) return "no stove (none found in the game's list)";
            GameObject g = new GameObject(name);
            g.transform.SetParent(F, false);
            g.transform.localPosition = at;
            g.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // Composing this with each part's localToWorld gives the part's pose relative to the
            // prefab root, wherever the prefab itself stands.
            Matrix4x4 inv = pf.transform.worldToLocalMatrix;
            Bounds body = new Bounds();
            bool haveBody = false;
            int n = 0;
            Transform pipe = null;
            Bounds pipeB = new Bounds();
            foreach (MeshRenderer r in pf.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || !r.enabled) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                string nm = r.gameObject.name.ToLowerInvariant();
                bool moving = false;
                // Walks from the renderer up to the root, itself included: any inactive object or
                // cook or fuel trigger on the way marks the part as moving, and it is skipped.
                for (Transform w = r.transform; w != null && w != pf.transform; w = w.parent)
                    if (!w.gameObject.activeSelf || w.GetComponent<StoveCookTrigger>() != null || w.GetComponent<StoveFuelTrigger>() != null)
                    { moving = true; break; }
                if (moving || nm.Contains("coal") || nm.Contains("_col") || nm.Contains("cap")
                    || nm.Contains("rail") || nm.Contains("glow") || nm.Contains("smoke")) continue;
                Matrix4x4 m = inv * r.transform.localToWorldMatrix;
                GameObject ch = new GameObject(r.gameObject.name);
                ch.transform.SetParent(g.transform, false);
                // Column 3 of the matrix is the translation, and rotation and lossyScale are read
                // from the same matrix.
                ch.transform.localPosition = (Vector3)m.GetColumn(3);
                ch.transform.localRotation = m.rotation;
                ch.transform.localScale = m.lossyScale;
                ch.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                // The copy shares the prefab's mesh and materials instead of owning new ones.
                ch.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                n++;
                Bounds wb = mf.sharedMesh.bounds;
                Bounds pb = new Bounds();
                bool any = false;
                // Takes the eight corners of the mesh bounds from bits 1, 2 and 4 of i (e.g. i=5
                // gives max x, min y, max z), moves them into stove space and boxes them.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 cn = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? wb.min.x : wb.max.x, (i & 2) == 0 ? wb.min.y : wb.max.y, (i & 4) == 0 ? wb.min.z : wb.max.z));
                    if (!any) { pb = new Bounds(cn, Vector3.zero); any = true; } else pb.Encapsulate(cn);
                }
                // A part named pipe keeps its own box (the last such part wins); every other part
                // grows the body box.
                if (nm.Contains("pipe")) { pipe = ch.transform; pipeB = pb; }
                else if (!haveBody) { body = pb; haveBody = true; }
                else body.Encapsulate(pb);
            }
            // Destroy is deferred to the end of the frame; the report explains the empty copy.
            if (n == 0) { UnityEngine.Object.Destroy(g); return "no stove (" + shown + " had nothing to copy)"; }
            // Raises the stove so its body sits on the given floor; e.g. body.min.y −0.1 lifts it
            // by 0.1. Dips of 2 cm or less are left as they are.
            if (haveBody && body.min.y < -0.02f)
            {
                at += Vector3.up * (-body.min.y);
                g.transform.localPosition = at;
            }
            // the chimney, around the pipe's own line and from this stove's height to above
            // the roof - the pipe stretched, or a tube standing on it when the model has none
            Vector3 lp = pipe != null ? new Vector3(pipeB.center.x, pipeB.min.y, pipeB.center.z) : new Vector3(0.432f, 1.86f, 0.303f);
            // The radius is the smaller horizontal half-extent of the pipe, at least 4 cm.
            float r0 = pipe != null ? Mathf.Max(0.04f, Mathf.Min(pipeB.extents.x, pipeB.extents.z)) : 0.065f;
            // The foot is moved into F's space for roofAt; the roof height it returns is then
            // compared with at.y in that same space.
            Vector3 wp = g.transform.localRotation * lp + at;
            float roof = roofAt(wp);
            // The chimney top stands 0.6 m above the roof, and h is that height measured from the
            // stove's own origin.
            float topy = roof + 0.6f, h = topy - at.y;
            CampMb csm = new CampMb(0.5f);
            if (pipe != null && pipeB.size.y > 0.05f)
            {
                // Scales the pipe so its bottom stays put and its top reaches h; e.g. min 1.0,
                // size 0.5 and h 3.0 give sc 4, a pipe running 1.0 to 3.0. The 5 cm guard keeps
                // the division away from near-zero heights.
                float sc = (h - pipeB.min.y) / pipeB.size.y;
                Vector3 ps = pipe.localScale;
                pipe.localScale = new Vector3(ps.x, ps.y * sc, ps.z);
                pipe.localPosition = new Vector3(pipe.localPosition.x, pipeB.min.y + (pipe.localPosition.y - pipeB.min.y) * sc, pipe.localPosition.z);
            }
            else csm.Log(lp, new Vector3(lp.x, h, lp.z), r0, 12);
            // Two short tubes form the cap at the top: a wide 5 cm brim, then a narrower 6 cm
            // band.
            Vector3 brim = new Vector3(lp.x, h, lp.z);
            csm.Log(brim, brim + Vector3.up * 0.05f, r0 + 0.07f, 14);
            csm.Log(brim + Vector3.up * 0.05f, brim + Vector3.up * 0.11f, r0 + 0.02f, 12);
            // The collar ring starts 3 cm below the roof line and is 9 cm tall, so it hides where
            // the pipe meets the roof.
            Vector3 collar = new Vector3(lp.x, roof - at.y - 0.03f, lp.z);
            csm.Log(collar, collar + Vector3.up * 0.09f, r0 + 0.035f, 14);
            csm.Make(g.transform, "chimney (cap and collar)", _cIron);
            // The collider wraps only the body; the chimney has none.
            if (haveBody) CampCol(g.transform, "stove", body.min, body.max);
            string burns = "";
            // the stove's fire when it is lit, or when it has work to do
            if (lit || working)
                try { burns = ", " + CampStoveFire(g.transform, pf, inv, haveBody ? body : new Bounds(V(0f, 0.5f, 0f), V(0.6f, 0.9f, 0.5f)), brim + Vector3.up * 0.14f, lit, working); }
                catch (Exception e) { burns = ", WARNING: no fire - " + e.Message; }
            // topy − roof is always 0.6, so the report reads 0.6 m.
            return name + " - " + shown + " (" + n + " parts), its chimney " + (topy - roof).ToString("F1") + " m over the roof" + ((lit || working) ? burns : ", cold");
        }

        // the stove's own fire: its burn look, the model's crackle
        // copied (louder when it burns only with wood in it), a chimney
        // smoke carrying up the pipe, and - for a working stove - the stove's own work
        private string CampStoveFire(Transform stove, GameObject tpl, Matrix4x4 inv, Bounds body, Vector3 top, bool always, bool working)
        {
            // Collects the report pieces, and is also passed to the burn-look builder so it can
            // add its own.
            List<string> rep = new List<string>();
            CampStoveBurn b = CampStoveBurnLook(stove, tpl, inv, body, always, rep);
            // The crackle clip and its 3D settings are taken from the template's fuel-trigger
            // AudioSource.
            StoveFuelTrigger ft = tpl.GetComponentInChildren<StoveFuelTrigger>(true);
            AudioSource src = ft != null ? ft.GetComponent<AudioSource>() : null;
            if (src != null && src.clip != null)
            {
                GameObject cr = new GameObject("fire crackle");
                cr.transform.SetParent(stove, false);
                cr.transform.localPosition = body.center;
                AudioSource a = cr.AddComponent<AudioSource>();
                a.clip = src.clip;
                a.outputAudioMixerGroup = src.outputAudioMixerGroup;
                a.loop = true;
                a.playOnAwake = false;
                a.spatialBlend = src.spatialBlend;
                a.rolloffMode = src.rolloffMode;
                a.minDistance = src.minDistance;
                a.maxDistance = src.maxDistance;
                a.dopplerLevel = src.dopplerLevel;
                a.spread = src.spread;
                a.priority = src.priority;
                // A custom rolloff curve is copied when the source uses one; a failure there is
                // ignored, and the other settings still apply.
                if (src.rolloffMode == AudioRolloffMode.Custom)
                    try { a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, src.GetCustomCurve(AudioSourceCurveType.CustomRolloff)); } catch (Exception) { }
                // Starts silent and disabled; it is handed to the burn object together with the
                // full volume that burn object may raise it to.
                a.volume = 0f;
                a.enabled = false;
                b.crackle = a;
                // a fire that burns day and night turns its crackle down
                b.crackleFull = always ? 0.65f : 0.8f;
                rep.Add("crackle '" + src.clip.name + "'");
            }
            // the chimney's own smoke - the model's, where it has one, the
            // stock stove's where it has none, restyled here
            ParticleSystem smm = null;
            // Takes the first particle system whose name contains smoke, ignoring case, and falls
            // back to the stock stove's.
            foreach (ParticleSystem p in tpl.GetComponentsInChildren<ParticleSystem>(true))
                if (p != null && p.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) { smm = p; break; }
            if (smm == null)
            {
                GameObject stock = TowerFireplace.StockStove();
                if (stock != null) foreach (ParticleSystem p in stock.GetComponentsInChildren<ParticleSystem>(true))
                        if (p != null && p.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) { smm = p; break; }
            }
            if (smm != null)
            {
                // Cloning under an inactive parent keeps the copy inactive while its extra
                // components are destroyed.
                GameObject park = new GameObject("smoke copy hold");
                park.SetActive(false);
                GameObject sm;
                try
                {
                    sm = UnityEngine.Object.Instantiate(smm.gameObject, park.transform, false);
                    // Everything but the Transform, ParticleSystem and ParticleSystemRenderer is
                    // removed, so no gameplay scripts come along with the smoke.
                    foreach (Component c in sm.GetComponentsInChildren<Component>(true))
                        if (c != null && !(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer)) UnityEngine.Object.DestroyImmediate(c);
                    sm.name = "chimney smoke";
                    sm.transform.SetParent(stove, false);
                }
                finally { UnityEngine.Object.DestroyImmediate(park); }
                sm.transform.localPosition = top;
                // The world rotation is reset so the plume rises straight up whatever the stove's
                // yaw.
                sm.transform.rotation = Quaternion.identity;
                sm.transform.localScale = Vector3.one;
                sm.SetActive(true);
                ParticleSystem ps = sm.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    // Sub-emitters are dropped so only the restyled root system emits.
                    foreach (ParticleSystem ch in sm.GetComponentsInChildren<ParticleSystem>(true))
                        if (ch != ps) UnityEngine.Object.Destroy(ch.gameObject);
                    var main = ps.main;
                    main.loop = true;
                    // Local simulation and scaling make the particles move and scale with the
                    // stove.
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    main.scalingMode = ParticleSystemScalingMode.Local;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(5.0f, 8.0f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
                    main.gravityModifier = 0f;
                    main.maxParticles = 200;
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.30f, 0.30f, 0.31f), new Color(0.55f, 0.55f, 0.57f));
                    var shape = ps.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = 8f;
                    shape.radius = 0.06f;
                    shape.rotation = new Vector3(-90f, 0f, 0f); // the cone points up
                    var size = ps.sizeOverLifetime;
                    size.enabled = true;
                    // Each particle grows from 1× to 4× over its life, fades in to 0.7 alpha by 8%
                    // of life, falls to 0.4 by 60% and vanishes at the end.
                    size.size = new ParticleSystem.MinMaxCurve(1.0f,
                        new AnimationCurve(new Keyframe(0f, 1.0f), new Keyframe(1f, 4.0f)));
                    var col = ps.colorOverLifetime;
                    col.enabled = true;
                    Gradient grad = new Gradient();
                    grad.SetKeys(new GradientColorKey[] { new GradientColorKey(new Color(0.86f, 0.86f, 0.87f), 0f), new GradientColorKey(Color.white, 1f) },
                        new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.08f), new GradientAlphaKey(0.4f, 0.6f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(grad);
                    var em = ps.emission;
                    em.enabled = true;
                    em.rateOverTime = always ? 3.5f : 0f; // a fire lit day and night smokes from the start; the other waits for its wood
                    main.playOnAwake = true;
                    ParticleSystemRenderer rd = ps.GetComponent<ParticleSystemRenderer>();
                    TowerFireplace.ChimneySmokeMat(rd);
                    // The material set by ChimneySmokeMat is recorded in _campOwn.
                    if (rd != null && rd.sharedMaterial != null) _campOwn.Add(rd.sharedMaterial);
                    // Clearing before playing drops any particles carried over from the clone.
                    ps.Clear(true);
                    ps.Play(true);
                    rep.Add("chimney smoke");
                    b.smoke = ps;
                    // Matches the 3.5 emission rate used above for a fire that is always lit.
                    b.smokeMaxEm = 3.5f;
                }
            }
            if (working)
            {
                // A failure here is only reported and logged with its stack trace, so the fire,
                // crackle and smoke already built remain.
                try { rep.Add(CampTentStoveWork(stove, tpl, inv, body, b)); }
                catch (Exception ex)
                {
                    rep.Add("WARNING: the stove cannot be used - " + ex.Message);
                    Logger.LogWarning("Base Camp: your wall tent's stove - " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            // The report's prefix depends on whether the fire is always lit or follows the wood.
            return (always ? "lit day and night (" : "its fire following the wood in it (") + string.Join(", ", rep.ToArray()) + ")";
        }

        // made text in the game's IMMORTAL font, with its own text material
        private void CampText(Transform parent, string words, Vector3 at, float charSize, Color c)
        {
            // Font size 64 is scaled down by charSize. When the IMMORTAL font is found, the
            // matching text material is set too, because a TextMesh draws with its font's
            // material; otherwise the default font stays.
            GameObject g = new GameObject("words");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            TextMesh tm = g.AddComponent<TextMesh>();
            tm.text = words;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 64;
            tm.characterSize = charSize;
            tm.color = c;
            Font fo = GameFont("IMMORTAL");
            if (fo != null)
            {
                tm.font = fo;
                Material tmat = TextMat(fo);
                if (tmat != null) g.GetComponent<MeshRenderer>().sharedMaterial = tmat;
            }
        }

        /// <summary>
        /// Horizontal distance with height ignored; e.g. (0,5,0) and (3,−100,4) are 5 apart.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // puts the things kept in a camp's store away into its cached items, leaving
        // those carried with the player
        private int PutAway(BoatLocalItems li, int index, string what, string why)
        {
            // Returns how many items were cached; with no store or no save manager, nothing
            // happens and 0 is returned.
            if (li == null || SaveLoadManager.instance == null) return 0;
            Camera main = Camera.main;
            // LetGoCarried is called only when the camera is more than 900 m away horizontally
            // from the store.
            if (main != null && FlatDistance(main.transform.position, li.transform.position) > 900f)
                LetGoCarried(index, what);
            CrateThingsFollow(index, what);
            List<SavePrefabData> cached = li.GetCachedItems();
            // A store that already holds cached items is left alone; this check comes after the
            // two calls above, so those calls still run.
            if (cached != null && cached.Count > 0) return 0;
            int put = 0;
            int kept = 0;
            Dictionary<int, SaveablePrefab> crateIdx = null;
            Transform store = li.transform;
            Transform island = HouseIsland(store);
            float lift = HouseLift(store, island);
            bool lifted = Mathf.Abs(lift) > 0.01f;
            // The store is shifted by the island's lift while the items are saved, and the finally
            // block shifts it back even if saving throws.
            if (lifted) store.position += Vector3.up * lift;
            int heldAt = 0;
            try
            {
                // Walks a snapshot of the current prefabs, so the loop does not depend on the live
                // list while items are re-parented.
                foreach (SaveablePrefab pr in new List<SaveablePrefab>(SaveLoadManager.instance.GetCurrentPrefabs()))
                {
                    if (pr == null) continue;
                    // Only items whose parent index is this camp's are taken.
                    if (pr.GetParentObject() != index) continue;
                    ShipItem si = pr.GetComponent<ShipItem>();
                    // Items on the player or in a carried crate are counted and left alone;
                    // crateIdx is filled on demand through the ref argument.
                    if (WithYou(si) || InCarriedCrate(pr, ref crateIdx)) { kept++; continue; }
                    // BackToItsBody is called before the save data is taken, and every item it
                    // returns true for is counted for the log.
                    if (BackToItsBody(si)) heldAt++;
                    li.AddCachedItemFromSaveData(pr.PrepareSaveData());
                    // After its data is cached, the item's parent index is set to −2, which stops
                    // the same item from matching this camp's index again.
                    pr.SetParentObject(-2);
                    put++;
                }
            }
            finally { if (lifted) store.position -= Vector3.up * lift; }
            // Runs whenever the method gets this far, even when nothing was put away.
            li.SetItemsLoaded(false);
            // Logs only when something was cached or kept; the lift is mentioned only above 0.5 m.
            if (put > 0 || kept > 0)
                Logger.LogInfo("Base Camp: " + put + " thing(s) kept in " + what + " put away in its store (" + why + ") - put back when you are near and it stands" + (kept > 0 ? "; " + kept + " in your hands or pockets left with you" : "") + (Mathf.Abs(lift) > 0.5f ? "; the island had sunk " + lift.ToString("F0") + " m under the horizon - their places read against it standing" : "") + (heldAt > 0 ? "; " + heldAt + " read from where they really lie (the game held them at their old height while the building sank)" : "") + ".");
            return put;
        }
    }
}
