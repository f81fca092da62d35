using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaseCamp
{
    /// <summary>What the tent's stove and buttons share: the load count, the game's stove, the
    /// chimney smoke's material and an invisible click box.</summary>
    internal static class TowerFireplace
    {
        /// <summary>Bumped on each load: work begun before it is stale after it.</summary>
        internal static int LoadEpoch;

        private static Mesh _noOutline;
        private static Material _unseen;

        /// <summary>The game's own stove: the first item in the prefab list with a
        /// ShipItemStove, or null.</summary>
        internal static GameObject StockStove()
        {
            var pd = PrefabsDirectory.instance;
            if (pd == null || pd.directory == null) return null;
            foreach (GameObject g in pd.directory)
                if (g != null && g.GetComponent<ShipItemStove>() != null) return g;
            return null;
        }

        /// <summary>Gives rd a material of its own for chimney smoke and returns it (null when rd
        /// is). It copies the smoke's material when it has one, so the game's is never changed
        /// (nor destroyed with the tent); else it is a plain particle material.</summary>
        internal static Material ChimneySmokeMat(ParticleSystemRenderer rd)
        {
            if (rd == null) return null;
            Material was = rd.sharedMaterial;
            Shader sh = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Standard");
            Material m = was != null ? new Material(was) : (sh != null ? new Material(sh) : null);
            if (m == null) return null;
            m.name = "base camp chimney smoke";
            // A light grey, half see-through: the particles' own colours shade it.
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.8f, 0.8f, 0.8f, 0.5f));
            rd.sharedMaterial = m;
            return m;
        }

        /// <summary>A shared empty mesh: a click box with it shows nothing in the world's
        /// outline.</summary>
        internal static Mesh NoOutline()
        {
            if (_noOutline == null) _noOutline = new Mesh { name = "base camp no outline" };
            return _noOutline;
        }

        /// <summary>A shared material that shows nothing: fully see-through.</summary>
        internal static Material UnseenMat()
        {
            if (_unseen != null) return _unseen;
            var m = new Material(Shader.Find("Standard"));
            m.name = "base camp unseen";
            // The Standard shader's Fade mode, with an alpha of 0.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            m.color = new Color(1f, 1f, 1f, 0f);
            _unseen = m;
            return m;
        }
    }

    /// <summary>
    /// A clickable leaf of a group (a door, the tent's two flaps): a click opens or shuts the
    /// whole group. Flaps (CampFlapRoll) roll themselves to the group's state; any other
    /// registered root swings 90 degrees about y from its shut rotation while open.
    /// </summary>
    public class TowerLeaf : GoPointerButton
    {
        public string group;

        private sealed class Group
        {
            public bool open;
            public readonly List<TowerLeaf> leaves = new List<TowerLeaf>();
            public readonly List<KeyValuePair<Transform, Quaternion>> roots = new List<KeyValuePair<Transform, Quaternion>>();
        }

        private static readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>();

        private static Group Get(string name)
        {
            Group g;
            if (!Groups.TryGetValue(name ?? "", out g)) Groups[name ?? ""] = g = new Group();
            return g;
        }

        /// <summary>Adds a leaf to its group, so it tells what a click would do.</summary>
        public static void AddPiece(TowerLeaf leaf)
        {
            if (leaf == null) return;
            Group g = Get(leaf.group);
            if (!g.leaves.Contains(leaf)) g.leaves.Add(leaf);
            leaf.lookText = leaf.Words(g.open);
        }

        /// <summary>Adds a root to the group, shut at the rotation shut, and sets the group open
        /// or shut.</summary>
        public static void Register(string group, Transform root, Quaternion shut, bool open)
        {
            Group g = Get(group);
            if (root != null) g.roots.Add(new KeyValuePair<Transform, Quaternion>(root, shut));
            Set(g, open);
        }

        /// <summary>Forgets every group whose name starts with prefix.</summary>
        public static void ClearGroups(string prefix)
        {
            var gone = new List<string>();
            foreach (string k in Groups.Keys)
                if (k.StartsWith(prefix ?? "", StringComparison.Ordinal)) gone.Add(k);
            foreach (string k in gone) Groups.Remove(k);
        }

        /// <summary>True while the group is open (false for a group not known).</summary>
        public static bool IsOpen(string group)
        {
            Group g;
            return group != null && Groups.TryGetValue(group, out g) && g.open;
        }

        public override void OnActivate(GoPointer pointer)
        {
            Set(Get(group), !IsOpen(group));
        }

        private static void Set(Group g, bool open)
        {
            g.open = open;
            foreach (var r in g.roots)
                if (r.Key != null && r.Key.GetComponentInChildren<CampFlapRoll>(true) == null)
                    r.Key.localRotation = open ? r.Value * Quaternion.Euler(0f, 90f, 0f) : r.Value;
            foreach (TowerLeaf l in g.leaves)
                if (l != null) l.lookText = l.Words(open);
        }

        // What a click does from here.
        private string Words(bool open)
        {
            if (GetComponent<CampFlapRoll>() != null) return open ? "let down" : "roll up";
            return open ? "shut" : "open";
        }
    }

    /// <summary>
    /// A door flap that rolls up. Let down (0) it hangs from its top (y 0) to y -length, across
    /// x from 0 to across; rolled up (1) it is wound round an axis along x at y -0.03 and z
    /// RollRadius(length), in front of where it hangs. Its ties show only when fully rolled.
    /// </summary>
    public class CampFlapRoll : MonoBehaviour
    {
        public string group;
        public float across, length;
        public Mesh mesh;
        public BoxCollider box;
        public GameObject ties;

        // Each wrap adds Cloth to the roll's radius, wound round a core of radius Core. The top Hem
        // never rolls, which hangs the roll's axis 3 cm below the top.
        private const float Cloth = 0.006f, Core = 0.01f, Hem = 0.03f, Tile = 1.5f;
        private const float Seconds = 1f;     // a full roll or let-down takes this long
        private const int Steps = 16;         // segments per turn of the roll

        private float _t;
        private readonly List<Vector2> _line = new List<Vector2>();   // (y, z) down the cloth
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector3> _n = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<int> _tri = new List<int>();

        /// <summary>The radius of the flap rolled right up: the cloth's cross-section (its
        /// length times the wrap thickness) packed round the core.</summary>
        public static float RollRadius(float length)
        {
            return Mathf.Sqrt(Core * Core + Mathf.Max(0f, length - Hem) * Cloth / Mathf.PI);
        }

        private void Update()
        {
            float want = TowerLeaf.IsOpen(group) ? 1f : 0f;
            if (_t != want) Shape(Mathf.MoveTowards(_t, want, Time.deltaTime / Seconds));
            bool show = _t >= 1f;
            if (ties != null && ties.activeSelf != show) ties.SetActive(show);
        }

        /// <summary>Builds the flap at t (0 let down, 1 rolled up), both faces, and fits the box
        /// to it.</summary>
        public void Shape(float t)
        {
            _t = Mathf.Clamp01(t);
            // s of the cloth is rolled; the rest hangs straight down to the roll. Area kept: a
            // roll holding s has radius sqrt(Core^2 + s Cloth / pi), and the cloth at distance
            // w from the inner end lies at sqrt(Core^2 + w Cloth / pi), having turned 2(R - r) /
            // (Cloth / pi) round the axis from where it meets the roll.
            float s = _t * Mathf.Max(0f, length - Hem), k = Cloth / Mathf.PI;
            float R = Mathf.Sqrt(Core * Core + s * k), yc = -(length - s);
            _line.Clear();
            _line.Add(new Vector2(0f, 0f));
            _line.Add(new Vector2(yc, 0f));
            float end = 2f * (R - Core) / k;
            int n = (int)Math.Ceiling(end * Steps / (2f * Mathf.PI));
            for (int i = 1; i <= n; i++)
            {
                float phi = end * i / n, r = R - k * phi * 0.5f;
                _line.Add(new Vector2(yc - r * Mathf.Sin(phi), R - r * Mathf.Cos(phi)));
            }
            Build();
        }

        private void Build()
        {
            _v.Clear(); _n.Clear(); _uv.Clear(); _tri.Clear();
            Vector3 lo = new Vector3(Mathf.Min(0f, across), float.MaxValue, float.MaxValue);
            Vector3 hi = new Vector3(Mathf.Max(0f, across), float.MinValue, float.MinValue);
            int m = _line.Count;
            for (int face = 0; face < 2; face++)
            {
                float along = 0f;
                for (int i = 0; i < m; i++)
                {
                    Vector2 p = _line[i], q = _line[Math.Max(i - 1, 0)], r = _line[Math.Min(i + 1, m - 1)];
                    along += Mathf.Sqrt((p.x - q.x) * (p.x - q.x) + (p.y - q.y) * (p.y - q.y));
                    // The cloth's normal, a quarter turn from its way down (x holds y, y holds z);
                    // the second face looks the other way.
                    Vector3 nrm = new Vector3(0f, r.y - q.y, q.x - r.x).normalized;
                    if (face == 1) nrm = -nrm;
                    foreach (float x in new[] { 0f, across })
                    {
                        var v = new Vector3(x, p.x, p.y);
                        _v.Add(v); _n.Add(nrm); _uv.Add(new Vector2(x / Tile, along / Tile));
                        lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v);
                    }
                }
                for (int i = 0; i + 1 < m; i++)
                {
                    int a = (face * m + i) * 2;
                    Vector3 nq = _n[a] + _n[a + 2];
                    // a, a+1 at this point; a+2, a+3 at the next.
                    bool flip = Vector3.Dot(Vector3.Cross(_v[a + 1] - _v[a], _v[a + 3] - _v[a]), nq) < 0f;
                    _tri.Add(a); _tri.Add(flip ? a + 3 : a + 1); _tri.Add(flip ? a + 1 : a + 3);
                    _tri.Add(a); _tri.Add(flip ? a + 2 : a + 3); _tri.Add(flip ? a + 3 : a + 2);
                }
            }
            if (mesh != null)
            {
                mesh.Clear();
                BaseCampPlugin.CampMb.Fill(mesh, _v, _n, _uv, _tri);
            }
            if (box != null)
            {
                // What hangs (and its roll), at least 4 cm deep so it is easy to click.
                Vector3 size = hi - lo;
                size.z = Mathf.Max(size.z, 0.04f);
                box.center = (lo + hi) * 0.5f;
                box.size = size;
            }
        }
    }
}
