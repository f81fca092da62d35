using System.Collections.Generic;
using UnityEngine;

namespace BaseCamp
{
    /// <summary>
    /// The mesh builder of the tent's chest: boards with a thickness, plain faces, and the worn
    /// strips along the boards' outer edges, which go to a second builder so they take the worn
    /// material. Each board's UV offset shifts its texture, so no two boards look alike.
    /// </summary>
    internal sealed class ChestMb
    {
        // The wood textures run their grain down the rows (v): 1.2 m of board per repeat along
        // the grain, 0.25 m across it.
        private const float Along = 1.2f, Across = 0.25f;
        // A worn strip is at most 5 mm wide and stands 0.4 mm off its face, so it never fights it.
        private const float Wear = 0.005f, Lift = 0.0004f;

        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector3> _n = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<int> _t = new List<int>();

        /// <summary>A box between two corners, its grain along its longest side (ties favour x,
        /// then y). Its twelve edges are worn into edges when that is given.</summary>
        public void Block(Vector3 lo, Vector3 hi, Vector2 uv, ChestMb edges)
        {
            Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi), s = b - a;
            Vector3 g = s.x >= s.y && s.x >= s.z ? Vector3.right : (s.y >= s.z ? Vector3.up : Vector3.forward);
            Vector3[] ax = { Vector3.right, Vector3.up, Vector3.forward };
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = ax[i], q = ax[(i + 1) % 3], r = ax[(i + 2) % 3];
                float sp = Vector3.Dot(s, p), sq = Vector3.Dot(s, q), sr = Vector3.Dot(s, r);
                foreach (int hiSide in new[] { 0, 1 })
                {
                    // The face across axis p, on its low or high side.
                    Vector3 o = a + p * (sp * hiSide);
                    Wood(new[] { o, o + q * sq, o + q * sq + r * sr, o + r * sr }, hiSide == 1 ? p : -p, g, uv);
                }
                if (edges == null) continue;
                // The four edges running along p, each between a face across q and one across r.
                for (int j = 0; j < 4; j++)
                {
                    int hq = j & 1, hr = j >> 1;
                    Vector3 c = a + q * (sq * hq) + r * (sr * hr);
                    edges.Worn(c, c + p * sp, hq == 1 ? q : -q, hr == 1 ? r : -r, sr, sq, uv);
                }
            }
        }

        /// <summary>A board: quad is its outer face, and it runs thickness deep along dir. The
        /// texture's grain runs along grain. The outer face's edges are worn into edges when that
        /// is given.</summary>
        public void Slab(Vector3[] quad, Vector3 dir, float thickness, Vector3 grain, Vector2 uv, ChestMb edges)
        {
            int k = quad.Length;
            Vector3 d = dir.normalized, off = d * thickness, mid = Vector3.zero;
            var back = new Vector3[k];
            for (int i = 0; i < k; i++) { back[i] = quad[i] + off; mid += quad[i]; }
            mid = mid * (1f / k);
            Wood(quad, -d, grain, uv);
            Wood(back, d, grain, uv);
            for (int i = 0; i < k; i++)
            {
                Vector3 a = quad[i], b = quad[(i + 1) % k];
                // The edge face looks away from the board's middle.
                Vector3 side = Vector3.Cross(b - a, d).normalized;
                if (Vector3.Dot(side, a - mid) < 0f) side = -side;
                Wood(new[] { a, b, b + off, a + off }, side, grain, uv);
                // The outer face's width behind this edge is twice the way to its middle.
                if (edges != null) edges.Worn(a, b, -d, side, 2f * Vector3.Dot(a - mid, side), thickness, uv);
            }
        }

        /// <summary>One flat face toward normal: its texture's v runs along a (a repeats every
        /// tileA metres) and its u along b (every tileB), shifted by uv.</summary>
        public void Face(Vector3[] quad, Vector3 normal, Vector3 a, Vector3 b, float tileA, float tileB, Vector2 uv)
        {
            if (quad == null || quad.Length < 3) return;
            Vector3 n = normal.normalized;
            BaseCampPlugin.CampMb.Fan(quad, n, _v.Count, _t);
            foreach (Vector3 p in quad)
            {
                _v.Add(p); _n.Add(n);
                _uv.Add(new Vector2(Vector3.Dot(p, b) / tileB + uv.x, Vector3.Dot(p, a) / tileA + uv.y));
            }
        }

        /// <summary>The mesh of everything added, recorded in CampMb.Own when that is set.</summary>
        public Mesh Mesh(string name)
        {
            return BaseCampPlugin.CampMb.MeshOf(name, _v, _n, _uv, _t);
        }

        // A wooden face: the grain as it lies in the face, or across an end-grain face the
        // face's other way (right on a level face, else up).
        private void Wood(Vector3[] q, Vector3 n, Vector3 grain, Vector2 uv)
        {
            Vector3 g = grain - n * Vector3.Dot(grain, n);
            if (g.sqrMagnitude < 0.01f)
            {
                g = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                g = g - n * Vector3.Dot(g, n);
            }
            g = g.normalized;
            Face(q, n, g, Vector3.Cross(n, g), Along, Across, uv);
        }

        // The wear along the edge a-b between a face toward n1 and one toward n2: a strip on
        // each face, as wide as Wear or a third of that face's room behind the edge. The two
        // strips meet on the corner, lifted off it.
        private void Worn(Vector3 a, Vector3 b, Vector3 n1, Vector3 n2, float room1, float room2, Vector2 uv)
        {
            float w1 = Mathf.Min(Wear, room1 / 3f), w2 = Mathf.Min(Wear, room2 / 3f);
            Vector3 e = (b - a).normalized, lift = (n1 + n2) * Lift;
            Vector3 a1 = a + lift, b1 = b + lift;
            Face(new[] { a1, b1, b1 - n2 * (w1 + Lift), a1 - n2 * (w1 + Lift) }, n1, e, Vector3.Cross(n1, e), Along, Across, uv);
            Face(new[] { a1, b1, b1 - n1 * (w2 + Lift), a1 - n1 * (w2 + Lift) }, n2, e, Vector3.Cross(n2, e), Along, Across, uv);
        }
    }

    /// <summary>Where the tent would stand, as TentFindSite found it, or why it can't.</summary>
    internal sealed class TentSite
    {
        public int idx;             // the island's index in Refs.islands, -1 for none
        public Quaternion turn;     // the tent's heading (its door toward the player)
        public float gLo, gHi;      // the lowest and highest ground under the tent
        public string why;          // null: fine; "": the look missed; else the reason it can't
        public bool onDeck;
        public Transform island;
        public bool placed;         // mid, turn and floor hold a spot (even a refused one)
        public Vector3 mid;         // the tent's middle
        public float floor;         // the floor's height
    }

    /// <summary>Marks the tent's chest. Each frame the chest is in hand it tells the plug-in,
    /// which shows the placing ghost while those calls keep coming.</summary>
    public class TentPackageMark : MonoBehaviour
    {
        private ShipItem _si;

        private void Update()
        {
            if (_si == null) _si = GetComponent<ShipItem>();
            if (_si != null && _si.held != null) BaseCampPlugin.TentGhostHeld(_si);
        }
    }
}
