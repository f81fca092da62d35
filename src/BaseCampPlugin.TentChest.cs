/*
 * Builds a wooden tent chest procedurally: a mesh assembled from four material groups, plus square
 * textures for stained pine, worn edges, weathered wood and iron, each generated pixel by pixel
 * from seeded noise. TentChestMesh fills four ChestMb builders and merges them into one mesh whose
 * submeshes stay separate, so each group can carry its own texture. The texture methods share one
 * pattern: per-column grain or per-pixel tone is mixed with CampBlotch fields, darkened by dents
 * or cracks, and written into a Color32 array that CampFinish turns into the texture. The nested
 * CampMb helper adds axis-aligned boxes whose UVs follow the box's longest axis.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BaseCamp
{
    public partial class BaseCampPlugin : BaseUnityPlugin
    {
        private float _ctBuiltAt = -1f;
        private char _ctMode = 'n';
        private int _ctIsl = -1;
        private string _ctRootFor = "";
        private List<UnityEngine.Object> _campOwn = new List<UnityEngine.Object>();
        private readonly List<UnityEngine.Object> _ctPaintOwn = new List<UnityEngine.Object>();
        private int _ctEpoch = -1;

        /// <summary>
        /// FsSpot's two components match FsRackAt's x and z to two decimals, so it names the same
        /// point on the ground plane without the height.
        /// </summary>
        private static readonly Vector2 FsSpot = new Vector2(-78.45f, 44.64f);
        private static readonly Vector3 FsRackAt = new Vector3(-78.67627f, 2.54606f, 44.63672f);

        private static int _worldBtnLayer = -1;
        /// <summary>
        /// Holds one material per font, so each font only needs a material built for it once.
        /// </summary>
        private static readonly Dictionary<Font, Material> _textMats = new Dictionary<Font, UnityEngine.Material>();

        private static int _tgHeldFrame = -10;
        private Quaternion _tgLocalRot = Quaternion.identity;
        private int _tgPlaceEpoch = -1;
        /// <summary>
        /// Both tints are muted and have alpha 0.42, so they draw as translucent overlays rather
        /// than solid colour.
        /// </summary>
        private static readonly Color TgGreen = new Color(0.6f, 0.78f, 0.58f, 0.42f);
        private static readonly Color TgRed = new Color(0.84f, 0.56f, 0.52f, 0.42f);

        /// <summary>
        /// Returns the merged chest mesh and, through body, the union of the four part meshes'
        /// bounds. Every piece is placed in chest-local coordinates with identity transforms, so
        /// the numbers below are the chest's own dimensions.
        /// </summary>
        private static UnityEngine.Mesh TentChestMesh(out Bounds body)
        {
            var pine = new ChestMb();
            var ply = new ChestMb();
            var iron = new ChestMb();
            var worn = new ChestMb();
            int board = 0;
            // Each call advances board and returns a scattered texture offset in [0,1) for the
            // next piece, so neighbouring boards do not show the same patch of texture. Board 1
            // gives (0.37, 0.61) and board 2 gives (0.74, 0.22).
            Func<Vector2> seg = () => { int i = ++board; return new Vector2(Mathf.Repeat(i * 0.37f, 1f), Mathf.Repeat(i * 0.61f, 1f)); };
            // Reads board without advancing it, so it must be called right after seg() to take
            // that piece's count. Counts 1, 2 and 3 give offsets of 0, 0.001 and 0.002, which
            // makes adjacent slats stand slightly proud of one another.
            Func<float> slat = () => board % 3 == 0 ? 0.002f : (board % 3 == 1 ? 0f : 0.001f);

            // The solid core runs from y = -0.31 up to TcY0 and fills the inside of the walls.
            pine.Block(new Vector3(-TcX, -0.31f, -TcZ), new Vector3(TcX, TcY0, TcZ), seg(), worn);
            // Splits each wall into two boards, one from TcY0 to -0.04 and one from -0.04 to TcY1.
            float[] yv = { TcY0, -0.04f, TcY1 };
            foreach (float side in new[] { 1f, -1f })
                for (int b = 0; b < 2; b++)
                {
                    // seg() comes before slat() so the offset matches this board's count. For the
                    // first front board, board becomes 2 and o = 0.001.
                    var uv = seg();
                    float o = slat();
                    float yA = yv[b], yB = yv[b + 1];
                    // The normal argument points back toward the chest centre, and the board's
                    // outward shift o is also added to its thickness.
                    pine.Slab(
                        new[] {
                            new Vector3(-TcX, yA, side * (TcZ + o)), new Vector3(TcX, yA, side * (TcZ + o)),
                            new Vector3(TcX, yB, side * (TcZ + o)), new Vector3(-TcX, yB, side * (TcZ + o))
                        },
                        new Vector3(0f, 0f, -side), TcT + o, Vector3.right, uv, worn);
                }

            foreach (float side in new[] { -1f, 1f })
                for (int b = 0; b < 2; b++)
                {
                    var uv = seg();
                    // End boards use half the slat offset and span only z = ±0.355 (n), which
                    // keeps them inside the front and back boards.
                    float o = slat() * 0.5f;
                    float yA = yv[b], yB = yv[b + 1];
                    float n = 0.355f;
                    pine.Slab(
                        new[] {
                            new Vector3(side * (TcX + o), yA, -n), new Vector3(side * (TcX + o), yA, n),
                            new Vector3(side * (TcX + o), yB, n), new Vector3(side * (TcX + o), yB, -n)
                        },
                        new Vector3(-side, 0f, 0f), TcT + o, Vector3.forward, uv, worn);
                }

            foreach (float side in new[] { -1f, 1f })
                foreach (float vs in new[] { -1f, 1f })
                {
                    // Four thin tapered strips on each corner, 0.044 tall at the wall end and
                    // 0.026 tall at x = ±0.475, all lying in the plane z = ±0.3828.
                    foreach (float y in new[] { -0.15f, -0.05f, 0.05f, 0.15f })
                    {
                        float p = vs * 0.3828f;
                        worn.Face(new[] {
                            new Vector3(side * TcX, y - 0.022f, p), new Vector3(side * 0.475f, y - 0.013f, p),
                            new Vector3(side * 0.475f, y + 0.013f, p), new Vector3(side * TcX, y + 0.022f, p)
                        }, new Vector3(0f, 0f, vs), Vector3.up, Vector3.right, 1.2f, 0.25f, seg());
                    }

                    // Three more tapered strips on each end face at x = ±0.5018, running from the
                    // wall edge at ±TcZ to z = ±0.355.
                    foreach (float y in new[] { -0.1f, 0f, 0.1f })
                    {
                        float x = side * 0.5018f, zz = vs * TcZ, inner = vs * 0.355f;
                        worn.Face(new[] {
                            new Vector3(x, y - 0.013f, zz), new Vector3(x, y - 0.022f, inner),
                            new Vector3(x, y + 0.022f, inner), new Vector3(x, y + 0.013f, zz)
                        }, new Vector3(side, 0f, 0f), Vector3.up, Vector3.forward, 1.2f, 0.25f, seg());
                    }
                }

            // Plinth dimensions: the front and back boards sit at z = ±py, run along x to ±pl, and
            // are pd thick.
            float py = 0.408f, pl = 0.528f, pd = 0.04f;
            foreach (float sz in new[] { 1f, -1f })
            {
                ply.Slab(
                    new[] {
                        new Vector3(-pl, TcFoot, sz * py), new Vector3(pl, TcFoot, sz * py),
                        new Vector3(pl, TcPlinth, sz * py), new Vector3(-pl, TcPlinth, sz * py)
                    },
                    new Vector3(0f, 0f, -sz), pd, Vector3.right, seg(), worn);
                // The cap strip is 0.024 tall at the top of each plinth board and overhangs 0.01
                // at both ends and outward.
                ply.Block(new Vector3(-(pl + 0.01f), TcPlinth - 0.024f, sz * py),
                    new Vector3(pl + 0.01f, TcPlinth, sz * (py + 0.01f)), seg(), worn);
            }
            foreach (float sx in new[] { -1f, 1f })
            {
                // End plinth boards stop one board thickness short of ±py. With py = 0.408 sz pd
                // = 0.04 they span ±0.368 sz fit between the front sz back boards.
                float fL = py - pd;
                ply.Slab(
                    new[] {
                        new Vector3(sx * pl, TcFoot, -fL), new Vector3(sx * pl, TcFoot, fL),
                        new Vector3(sx * pl, TcPlinth, fL), new Vector3(sx * pl, TcPlinth, -fL)
                    },
                    new Vector3(-sx, 0f, 0f), pd, Vector3.forward, seg(), worn);
                // The end caps run the full ±py depth, so they cover the corners where the front,
                // back and end boards meet.
                ply.Block(new Vector3(sx * pl, TcPlinth - 0.024f, -py),
                    new Vector3(sx * (pl + 0.01f), TcPlinth, py), seg(), worn);
            }

            // Corner irons run from just under the plinth cap (bt) down to just above the foot
            // (ba).
            float bt = TcPlinth - 0.026f, ba = TcFoot + 0.002f;
            // The plate width grows with the square of the distance down the plinth, from 0.035 at
            // t = 0 to 0.12 at t = 1.
            float Bulge(float t) { return 0.035f + 0.085f * t * t; }
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    for (int step = 0; step < 6; step++)
                    {
                        // Each corner plate is built from six horizontal bands. Step 0 widens from
                        // 0.035 to about 0.0374, and step 5 ends at 0.12, which gives the plate a
                        // curved flaring edge.
                        float u0 = step / 6f, u1 = (step + 1f) / 6f;
                        float y0 = Mathf.Lerp(bt, ba, u0), y1 = Mathf.Lerp(bt, ba, u1);
                        float h0 = Bulge(u0), h1 = Bulge(u1);
                        // 0.0015 plus the 0.004 plate thickness holds the plate just off the board
                        // face. Its outer edge xe sits 0.001 past the corner.
                        float zf = sz * (py + 0.0015f + 0.004f);
                        float xe = sx * (pl + 0.001f);
                        iron.Slab(
                            new[] { new Vector3(xe, y0, zf), new Vector3(sx * (pl - h0), y0, zf),
                                    new Vector3(sx * (pl - h1), y1, zf), new Vector3(xe, y1, zf) },
                            new Vector3(0f, 0f, -sz), 0.004f, Vector3.up, seg(), null);
                        // This is the second plate of the pair, on the end face, mirroring the
                        // front plate across the corner.
                        float xi = sx * (pl + 0.0015f + 0.004f);
                        float ze = sz * (py + 0.001f);
                        iron.Slab(
                            new[] { new Vector3(xi, y0, ze), new Vector3(xi, y0, sz * (py - h0)),
                                    new Vector3(xi, y1, sz * (py - h1)), new Vector3(xi, y1, ze) },
                            new Vector3(-sx, 0f, 0f), 0.004f, Vector3.up, seg(), null);
                    }

            // The lid skirt is slightly narrower than the plinth: cl = 0.522 against pl = 0.528,
            // and fy = 0.402 against py = 0.408.
            float fy = 0.402f, cl = 0.522f;
            foreach (float sz in new[] { 1f, -1f })
            {
                pine.Slab(
                    new[] {
                        new Vector3(-cl, TcLidY0, sz * fy), new Vector3(cl, TcLidY0, sz * fy),
                        new Vector3(cl, TcLidY1, sz * fy), new Vector3(-cl, TcLidY1, sz * fy)
                    },
                    new Vector3(0f, 0f, -sz), TcSkirt, Vector3.right, seg(), worn);
                // The rail rises from TcLidY0 to y = 0.206 and stands 0.008 proud of the skirt
                // along its length and outward.
                pine.Block(new Vector3(-(cl + 0.008f), TcLidY0, sz * fy), new Vector3(cl + 0.008f, 0.206f, sz * (fy + 0.008f)), seg(), worn);
            }
            foreach (float sx in new[] { -1f, 1f })
            {
                // As with the plinth, the end skirts stop one skirt thickness short of ±fy so they
                // fit between the front and back skirts.
                pine.Slab(
                    new[] {
                        new Vector3(sx * cl, TcLidY0, -(fy - TcSkirt)), new Vector3(sx * cl, TcLidY0, (fy - TcSkirt)),
                        new Vector3(sx * cl, TcLidY1, (fy - TcSkirt)), new Vector3(sx * cl, TcLidY1, -(fy - TcSkirt))
                    },
                    new Vector3(-sx, 0f, 0f), TcSkirt, Vector3.forward, seg(), worn);
                pine.Block(new Vector3(sx * cl, TcLidY0, -fy), new Vector3(sx * (cl + 0.008f), 0.206f, fy), seg(), worn);
            }

            // The top boards overhang the skirt by TcLip on every side.
            float gs = cl + TcLip, gf = fy + TcLip;
            // The lid top is three boards across z, with a 0.27-wide middle board between ±0.135
            // and the two outer boards reaching ±gf.
            foreach (float[] rng in new[] { new[] { -gf, -0.135f }, new[] { -0.135f, 0.135f }, new[] { 0.135f, gf } })
            {
                // The half slat offset both raises each top board and thickens it, giving a slight
                // unevenness between boards.
                float o = slat() * 0.5f;
                pine.Slab(
                    new[] {
                        new Vector3(-gs, TcLidTop + o, rng[0]), new Vector3(gs, TcLidTop + o, rng[0]),
                        new Vector3(gs, TcLidTop + o, rng[1]), new Vector3(-gs, TcLidTop + o, rng[1])
                    },
                    Vector3.down, TcT + TcLip + o, Vector3.right, seg(), worn);
            }
            // A panel at y = 0.325, inset 0.085 from the lid edge on all sides.
            pine.Slab(
                new[] {
                    new Vector3(-(gs - 0.085f), 0.325f, -(gf - 0.085f)), new Vector3(gs - 0.085f, 0.325f, -(gf - 0.085f)),
                    new Vector3(gs - 0.085f, 0.325f, gf - 0.085f), new Vector3(-(gs - 0.085f), 0.325f, gf - 0.085f)
                }, Vector3.down, TcLip, Vector3.right, seg(), worn);

            // Two handles on each end, centred at z = ±0.17.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float az in new[] { -0.17f, 0.17f })
                {
                    // fz holds an x coordinate: the handle backplate sits 0.0055 outside the end
                    // wall, the same stand-off used for the corner irons.
                    float fz = sx * (TcX + 0.0015f + 0.004f);
                    iron.Slab(
                        new[] {
                            new Vector3(fz, 0.040f, az - 0.05f), new Vector3(fz, 0.040f, az + 0.05f),
                            new Vector3(fz, 0.088f, az + 0.05f), new Vector3(fz, 0.088f, az - 0.05f)
                        },
                        new Vector3(-sx, 0f, 0f), 0.004f, Vector3.up, seg(), null);
                    float side = sx * 0.5145f;
                    // The two fins sit 0.043 either side of the handle centre. Each is 0.009 wide
                    // and runs from the plate out to x = ±0.5145.
                    float[] finZ = { -0.043f, 0.043f };
                    foreach (float off in finZ)
                        iron.Block(new Vector3(fz, 0.002f, az + off - 0.0045f), new Vector3(side, 0.050f, az + off + 0.0045f), seg(), null);
                    // The bar under the fins spans y = -0.006 to 0.003 and nearly the full 0.1
                    // width of the backplate.
                    iron.Block(new Vector3(fz, -0.006f, az - 0.0475f), new Vector3(side, 0.003f, az + 0.0475f), seg(), null);
                    // Small blocks at the fin tops, from x = ±0.504 to ±0.516 and y = 0.040 to
                    // 0.054.
                    foreach (float off in finZ)
                        iron.Block(new Vector3(sx * 0.504f, 0.040f, az + off - 0.007f),
                            new Vector3(sx * 0.516f, 0.054f, az + off + 0.007f), seg(), null);
                }

            {
                // The hasp is only on the +z face, at the same 0.0055 stand-off, and spans the
                // skirt rail height from 0.206 to 0.262.
                float nz = fy + 0.0015f + 0.004f;
                iron.Slab(
                    new[] {
                        new Vector3(-0.019f, 0.206f, nz), new Vector3(0.019f, 0.206f, nz),
                        new Vector3(0.019f, 0.262f, nz), new Vector3(-0.019f, 0.262f, nz)
                    },
                    new Vector3(0, 0, -1), 0.004f, Vector3.up, seg(), null);
                // Two stacked worn-edge blocks on the hasp: a 0.007-wide post with a 0.011-wide
                // cap that overlaps it from 0.236 to 0.238.
                worn.Block(new Vector3(-0.0035f, 0.22f, nz - 0.001f), new Vector3(0.0035f, 0.238f, nz + 0.0012f), seg(), null);
                worn.Block(new Vector3(-0.0055f, 0.236f, nz - 0.001f), new Vector3(0.0055f, 0.246f, nz + 0.0012f), seg(), null);
            }

            var pm = pine.Mesh("tent chest pine");
            var pl2 = ply.Mesh("tent chest plinth");
            var im = iron.Mesh("tent chest iron");
            var wm = worn.Mesh("tent chest worn edges");
            // body is gathered from the part meshes before they are destroyed. Bounds is a struct,
            // so it keeps its values after the destroy.
            body = pm.bounds;
            body.Encapsulate(pl2.bounds);
            body.Encapsulate(im.bounds);
            body.Encapsulate(wm.bounds);
            var combined = new Mesh();
            combined.name = "tent chest (pine, plinth, iron, worn edges)";
            // mergeSubMeshes = false keeps each part's geometry as its own submesh, in the order
            // pine, plinth, iron, worn, so the renderer's material slots must follow that order.
            // useMatrices = false ignores the transforms, which are identity anyway.
            combined.CombineMeshes(new[] {
                new CombineInstance { mesh = pm, transform = Matrix4x4.identity },
                new CombineInstance { mesh = pl2, transform = Matrix4x4.identity },
                new CombineInstance { mesh = im, transform = Matrix4x4.identity },
                new CombineInstance { mesh = wm, transform = Matrix4x4.identity }
            }, false, false);
            combined.RecalculateBounds();
            // The parts are only needed as input. CombineMeshes copies their data, so the combined
            // mesh stays intact after they are destroyed.
            foreach (var p in new Mesh[] { pm, pl2, im, wm }) UnityEngine.Object.Destroy(p);
            return combined;
        }

        /// <summary>
        /// Builds a square stained-pine texture. The same size, seed and grime give the same
        /// System.Random sequence. A higher grime value pulls more of the surface toward the dark
        /// stain colour.
        /// </summary>
        private static Texture2D TentChestPine(int size, int seed, float grime)
        {
            var rng = new System.Random(seed);
            var px = new Color32[size * size];
            float[] grain = new float[size];
            float drift = 0f;
            for (int x = 0; x < size; x++)
            {
                // The drift carries 82% forward, so grain wanders smoothly across columns. Each
                // column also has a 16% chance of an extra dark streak, lowering it by 9 to 15.
                drift = drift * 0.82f + ((float)rng.NextDouble() - 0.5f) * 9f;
                grain[x] = drift - (rng.NextDouble() < 0.16 ? 9f + (float)rng.NextDouble() * 6f : 0f);
            }
            int seam = size / 8;
            for (int j = 0; j < seam; j++)
                grain[size - seam + j] = Mathf.Lerp(grain[size - seam + j], grain[j], (j + 1f) / (seam + 1f));

            float[] broad = CampBlotch(size, 4, seed + 1);
            float[] fine = CampBlotch(size, 16, seed + 2);
            float[] stain = CampBlotch(size, 6, seed + 3);
            float[] speck = CampBlotch(size, 32, seed + 4);
            float[] dent = new float[size * size];

            // Places two or three knots, each an upright ellipse that is 1.6 to 2.4 times taller
            // than it is wide.
            int knots = 2 + rng.Next(2);
            for (int kn = 0; kn < knots; kn++)
            {
                int kx = rng.Next(size), ky = rng.Next(size);
                float rx = 1.6f + (float)rng.NextDouble() * 1.6f;
                float ry = rx * (1.6f + (float)rng.NextDouble() * 0.8f);
                int ex = (int)(rx * 3f) + 1, ey = (int)(ry * 3f) + 1;
                for (int dy = -ey; dy <= ey; dy++)
                    for (int dx = -ex; dx <= ex; dx++)
                    {
                        float d = Mathf.Sqrt(dx / rx * (dx / rx) + dy / ry * (dy / ry));
                        // Inside the ellipse the dent is 34. Outside it there is a dark ring that
                        // fades by d = 3. At d = 1 the depth is 12, at d = 1.5 the cosine is
                        // negative and the depth is 0, and at d ≈ 2.33 it rises again to about 4.
                        float depth = d < 1f ? 34f : (d < 3f ? 12f * Mathf.Max(0f, Mathf.Cos((d - 1f) * Mathf.PI * 1.5f)) * (3f - d) * 0.5f : 0f);
                        // Adding size * 8 before the modulo keeps negative offsets positive, so
                        // knots wrap across the texture edges.
                        int at = (ky + dy + size * 8) % size * size + (kx + dx + size * 8) % size;
                        // Max keeps the deepest value where knots or scratches overlap, instead of
                        // adding them.
                        dent[at] = Mathf.Max(dent[at], depth);
                    }
            }

            // size / 5 short scratches, each 1 to 4 pixels long, stepping down one row per pixel
            // and across one column every two rows.
            for (int s = 0; s < size / 5; s++)
            {
                int cx = rng.Next(size), cy = rng.Next(size);
                int len = 1 + rng.Next(4);
                float depth = 8f + (float)rng.NextDouble() * 12f;
                for (int j = 0; j < len; j++)
                {
                    int at = (cy + j) % size * size + (cx + j / 2) % size;
                    dent[at] = Mathf.Max(dent[at], depth);
                }
            }

            for (int row = 0; row < size; row++)
            {
                // Shifts the grain column by -2 to +2 pixels with two full sine periods over the
                // height, so the wave lines up at the top and bottom edges.
                int wave = Mathf.RoundToInt(Mathf.Sin(row * 4f * Mathf.PI / size) * 2f);
                for (int col = 0; col < size; col++)
                {
                    int at = row * size + col;
                    float tone = grain[(col + wave + size) % size] + broad[at] * 8f + fine[at] * 3f + ((float)rng.NextDouble() - 0.5f) * 4f - dent[at];
                    // Both terms rise with grime. At grime 0 the stain term is clamp((stain - 0.3)
                    // * 1.6) * 0.3, and at grime 1 it becomes clamp((stain + 0.1) * 1.6) * 0.65.
                    float dirt = Mathf.Clamp01((stain[at] - 0.3f + grime * 0.4f) * 1.6f) * (0.3f + grime * 0.35f)
                        + Mathf.Clamp01((speck[at] - 0.55f) * 4f) * (0.3f + grime * 0.3f);
                    dirt = Mathf.Clamp01(dirt);
                    // Lerps the grain-toned warm brown toward a near-black brown by the amount of
                    // dirt.
                    px[at] = new Color32(
                        CampB(Mathf.Lerp(121f + tone, 50f, dirt)),
                        CampB(Mathf.Lerp(80f + tone * 0.78f, 35f, dirt)),
                        CampB(Mathf.Lerp(45f + tone * 0.55f, 24f, dirt)),
                        255);
                }
            }
            var tex = new Texture2D(size, size, TextureFormat.RGB24, true);
            tex.name = "tent chest stained pine";
            return CampFinish(tex, px);
        }

        /// <summary>
        /// A plain dark brown with only blotch and per-pixel tone variation, for the worn-edge
        /// faces.
        /// </summary>
        private static Texture2D TentChestWorn(int size, int seed)
        {
            float[] broad = CampBlotch(size, 5, seed);
            float[] fine = CampBlotch(size, 15, seed + 1);
            var rng = new System.Random(seed + 2);
            var px = new Color32[size * size];
            for (int at = 0; at < px.Length; at++)
            {
                float tone = broad[at] * 7f + fine[at] * 3f + ((float)rng.NextDouble() - 0.5f) * 4f;
                px[at] = new Color32(CampB(64f + tone), CampB(44f + tone * 0.8f), CampB(28f + tone * 0.6f), 255);
            }
            var tex = new Texture2D(size, size, TextureFormat.RGB24, true);
            tex.name = "tent chest worn edges";
            return CampFinish(tex, px);
        }

        /// <summary>
        /// A greyer weathered wood. Its grain has no dark streaks and no wave, and its cracks run
        /// in straight columns.
        /// </summary>
        private static Texture2D TentChestWood(int size, int seed)
        {
            var rng = new System.Random(seed);
            var px = new Color32[size * size];
            float[] grain = new float[size];
            float drift = 0f;
            for (int x = 0; x < size; x++)
            {
                drift = drift * 0.86f + ((float)rng.NextDouble() - 0.5f) * 9f;
                grain[x] = drift;
            }
            int seam = size / 8;
            for (int j = 0; j < seam; j++)
                grain[size - seam + j] = Mathf.Lerp(grain[size - seam + j], grain[0], (j + 1f) / (seam + 1f));

            float[] broad = CampBlotch(size, 4, seed + 1);
            float[] fine = CampBlotch(size, 16, seed + 2);
            float[] weather = CampBlotch(size, 3, seed + 3);
            float[] check = new float[size * size];

            for (int s = 0; s < size / 5; s++)
            {
                int cx = rng.Next(size), cy = rng.Next(size);
                // Each crack follows one column for 8 plus up to a third of the size in rows. The
                // sine makes it shallow at both ends and deepest in the middle.
                int len = 8 + rng.Next(size / 3);
                float depth = 8f + (float)rng.NextDouble() * 10f;
                for (int j = 0; j < len; j++)
                {
                    int row = (cy + j) % size;
                    check[row * size + cx] = Mathf.Max(check[row * size + cx], depth * Mathf.Sin(Mathf.PI * j / len));
                }
            }

            var baseTone = new Color32(118, 98, 76, 255);
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                {
                    int at = row * size + col;
                    float tone = grain[col] + broad[at] * 7f + fine[at] * 3f + ((float)rng.NextDouble() - 0.5f) * 3f - check[at];
                    // The grey mix is capped at 0.45, so the wood never fully reaches the grey
                    // target of (138, 133, 124).
                    float grey = Mathf.Clamp01(0.45f + weather[at] * 0.6f) * 0.45f;
                    px[at] = new Color32(
                        CampB(Mathf.Lerp(baseTone.r + tone, 138f + tone * 0.6f, grey)),
                        CampB(Mathf.Lerp(baseTone.g + tone * 0.92f, 133f + tone * 0.6f, grey)),
                        CampB(Mathf.Lerp(baseTone.b + tone * 0.85f, 124f + tone * 0.6f, grey)),
                        255);
                }
            var tex = new Texture2D(size, size, TextureFormat.RGB24, true);
            tex.name = "base camp chest wood";
            return CampFinish(tex, px);
        }

        private static Texture2D TentChestIron(int size, int seed)
        {
            float[] broad = CampBlotch(size, 5, seed);
            float[] rust = CampBlotch(size, 7, seed + 1);
            var rng = new System.Random(seed + 2);
            var px = new Color32[size * size];
            for (int at = 0; at < px.Length; at++)
            {
                float tone = broad[at] * 6f + ((float)rng.NextDouble() - 0.5f) * 4f;
                // Rust only appears where the blotch value is above 0.25, and it is capped at a
                // 0.55 mix toward (104, 66, 44).
                float r = Mathf.Clamp01((rust[at] - 0.25f) * 2.2f) * 0.55f;
                px[at] = new Color32(
                    CampB(Mathf.Lerp(52f + tone, 104f + tone, r)),
                    CampB(Mathf.Lerp(50f + tone, 66f + tone, r)),
                    CampB(Mathf.Lerp(48f + tone, 44f + tone, r)),
                    255);
            }
            var tex = new Texture2D(size, size, TextureFormat.RGB24, true);
            tex.name = "base camp chest iron";
            return CampFinish(tex, px);
        }

        internal sealed partial class CampMb
        {
            internal static List<UnityEngine.Object> Own;

            private readonly List<Vector3> _v = new List<Vector3>();
            private readonly List<Vector3> _n = new List<Vector3>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<int> _t = new List<int>();
            private readonly float _tile;

            /// <summary>
            /// The number of vertex positions added so far.
            /// </summary>
            public int Count { get { return _v.Count; } }

            /// <summary>
            /// Adds a box between any two opposite corners, because Min and Max put the corners in
            /// order. Boxes under 1 mm on any axis are skipped.
            /// </summary>
            public void Timber(Vector3 lo, Vector3 hi)
            {
                Vector3 mn = Vector3.Min(lo, hi), mx = Vector3.Max(lo, hi), s = mx - mn;
                if (s.x < 0.001f || s.y < 0.001f || s.z < 0.001f) return;
                // L is the box's longest axis, with ties going to x and then y. It sets the
                // direction the texture runs along.
                Vector3 L = s.x >= s.y && s.x >= s.z ? Vector3.right : (s.y >= s.z ? Vector3.up : Vector3.forward);
                // Side faces run u along L. Faces whose normal lies along L take u = right if they
                // face up or down, and u = up otherwise. For a 2 × 0.1 × 0.2 box, L is right, the
                // top face uses u = right, and the +x face uses u = up with v = forward.
                Func<Vector3, Vector3> U = n => Mathf.Abs(Vector3.Dot(n, L)) > 0.5f
                    ? (Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up) : L;
                Action<Vector3, Vector3, Vector3, Vector3, Vector3> F = (p0, p1, p2, p3, n) =>
                {
                    Vector3 u = U(n);
                    Quad(p0, p1, p2, p3, n, u, Vector3.Cross(n, u));
                };
                // The six faces are added in the order top, bottom, +x, -x, +z, -z, each with v
                // taken as the cross product of its normal and u.
                F(new Vector3(mn.x, mx.y, mn.z), new Vector3(mn.x, mx.y, mx.z), new Vector3(mx.x, mx.y, mx.z), new Vector3(mx.x, mx.y, mn.z), Vector3.up);
                F(new Vector3(mn.x, mn.y, mn.z), new Vector3(mn.x, mn.y, mx.z), new Vector3(mx.x, mn.y, mx.z), new Vector3(mx.x, mn.y, mn.z), Vector3.down);
                F(new Vector3(mx.x, mn.y, mn.z), new Vector3(mx.x, mn.y, mx.z), new Vector3(mx.x, mx.y, mx.z), new Vector3(mx.x, mx.y, mn.z), Vector3.right);
                F(new Vector3(mn.x, mn.y, mn.z), new Vector3(mn.x, mn.y, mx.z), new Vector3(mn.x, mx.y, mx.z), new Vector3(mn.x, mx.y, mn.z), Vector3.left);
                F(new Vector3(mn.x, mn.y, mx.z), new Vector3(mx.x, mn.y, mx.z), new Vector3(mx.x, mx.y, mx.z), new Vector3(mn.x, mx.y, mx.z), Vector3.forward);
                F(new Vector3(mn.x, mn.y, mn.z), new Vector3(mx.x, mn.y, mn.z), new Vector3(mx.x, mx.y, mn.z), new Vector3(mn.x, mx.y, mn.z), Vector3.back);
            }

            private readonly float _tileV;
            private readonly bool _turned;

            /// <summary>
            /// With one tile size, both UV axes repeat every tileMetres, and the axes are not
            /// swapped.
            /// </summary>
            public CampMb(float tileMetres) { _tile = tileMetres; _tileV = tileMetres; _turned = false; }
            public CampMb(float tileU, float tileV, bool turned) { _tile = tileU; _tileV = tileV; _turned = turned; }

            private Vector2 Uv(Vector3 p, Vector3 u, Vector3 v)
            {
                // Plain planar mapping: the position is projected onto u and v. When _turned is
                // set the two projections are swapped before scaling.
                Vector2 a = _turned ? new Vector2(Vector3.Dot(p, v), Vector3.Dot(p, u)) : new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v));
                // Dividing by the tile sizes turns metres into texture repeats. With a tile of
                // 0.5, p·u = 1.2 gives 2.4. When turned, _tile scales the v projection. With _tile
                // = 0.5, _tileV = 2, p·u = 1 and p·v = 0.25, the result is (0.5, 0.5).
                return new Vector2(a.x / _tile, a.y / _tileV);
            }
        }
    }
}
