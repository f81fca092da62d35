using System.Collections.Generic;
using UnityEngine;

namespace BaseCamp
{
    public partial class BaseCampPlugin
    {
        internal sealed partial class CampMb
        {
            /// <summary>A flat quad. Its corners may run either way round: the normal decides
            /// which side is the front.</summary>
            public void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n, Vector3 u, Vector3 v)
            {
                Poly(new[] { p0, p1, p2, p3 }, n, u, v);
            }

            /// <summary>A flat convex outline of 3 or more points, faced toward normal and tiled
            /// along u and v.</summary>
            public void Poly(Vector3[] pts, Vector3 normal, Vector3 u, Vector3 v)
            {
                if (pts == null || pts.Length < 3) return;
                Vector3 n = normal.normalized;
                Fan(pts, n, _v.Count, _t);
                foreach (Vector3 p in pts) { _v.Add(p); _n.Add(n); _uv.Add(Uv(p, u, v)); }
            }

            /// <summary>The triangles of a convex outline whose first point is vertex b, fronting
            /// n (Unity: clockwise from the front): against the outline's own turn, each one is
            /// flipped.</summary>
            internal static void Fan(Vector3[] pts, Vector3 n, int b, List<int> t)
            {
                Vector3 turn = Vector3.zero;
                for (int i = 1; i + 1 < pts.Length; i++) turn += Vector3.Cross(pts[i] - pts[0], pts[i + 1] - pts[0]);
                bool flip = Vector3.Dot(turn, n) < 0f;
                for (int i = 1; i + 1 < pts.Length; i++)
                {
                    t.Add(b); t.Add(b + (flip ? i + 1 : i)); t.Add(b + (flip ? i : i + 1));
                }
            }

            /// <summary>A box between two corners (in either order), its six faces outward, each
            /// tiled along its own two axes.</summary>
            public void Box(Vector3 lo, Vector3 hi)
            {
                Vector3 a = Vector3.Min(lo, hi), b = Vector3.Max(lo, hi);
                Quad(V(a.x, b.y, a.z), V(a.x, b.y, b.z), V(b.x, b.y, b.z), V(b.x, b.y, a.z), Vector3.up, Vector3.right, Vector3.forward);
                Quad(V(a.x, a.y, a.z), V(a.x, a.y, b.z), V(b.x, a.y, b.z), V(b.x, a.y, a.z), Vector3.down, Vector3.right, Vector3.forward);
                Quad(V(b.x, a.y, a.z), V(b.x, a.y, b.z), V(b.x, b.y, b.z), V(b.x, b.y, a.z), Vector3.right, Vector3.forward, Vector3.up);
                Quad(V(a.x, a.y, a.z), V(a.x, a.y, b.z), V(a.x, b.y, b.z), V(a.x, b.y, a.z), Vector3.left, Vector3.forward, Vector3.up);
                Quad(V(a.x, a.y, b.z), V(b.x, a.y, b.z), V(b.x, b.y, b.z), V(a.x, b.y, b.z), Vector3.forward, Vector3.right, Vector3.up);
                Quad(V(a.x, a.y, a.z), V(b.x, a.y, a.z), V(b.x, b.y, a.z), V(a.x, b.y, a.z), Vector3.back, Vector3.right, Vector3.up);
            }

            /// <summary>A round timber, tube or rope from one point to another: its sides smooth,
            /// its two ends capped. seam is the way from the axis to where the texture wraps
            /// round; without it, a way across the axis is picked.</summary>
            public void Log(Vector3 from, Vector3 to, float radius, int sides, Vector3? seam = null)
            {
                Vector3 ax = to - from;
                // As with Timber, a log under 1 mm long adds nothing.
                if (ax.magnitude < 0.001f || radius <= 0f || sides < 3) return;
                ax = ax.normalized;
                Vector3 s0 = seam ?? (Mathf.Abs(ax.y) < 0.9f ? Vector3.up : Vector3.right);
                Vector3 e1 = s0 - ax * Vector3.Dot(s0, ax);
                if (e1.sqrMagnitude < 1e-6f) e1 = Mathf.Abs(ax.y) < 0.9f ? Vector3.up - ax * ax.y : Vector3.right - ax * ax.x;
                e1 = e1.normalized;
                Vector3 e2 = Vector3.Cross(ax, e1);
                var ring = new Vector3[sides + 1];
                for (int k = 0; k <= sides; k++)
                {
                    float a = 2f * Mathf.PI * k / sides;
                    ring[k] = e1 * Mathf.Cos(a) + e2 * Mathf.Sin(a);
                }
                // u runs along the axis (measured from the world's origin, so logs in line meet in
                // tile), v round the girth; Uv tiles and turns them as for any face.
                float a0 = Vector3.Dot(from, ax), a1 = Vector3.Dot(to, ax);
                for (int k = 0; k < sides; k++)
                {
                    int b = _v.Count;
                    float r0 = radius * 2f * Mathf.PI * k / sides, r1 = radius * 2f * Mathf.PI * (k + 1) / sides;
                    Side(from + ring[k] * radius, ring[k], a0, r0);
                    Side(from + ring[k + 1] * radius, ring[k + 1], a0, r1);
                    Side(to + ring[k + 1] * radius, ring[k + 1], a1, r1);
                    Side(to + ring[k] * radius, ring[k], a1, r0);
                    bool flip = Vector3.Dot(Vector3.Cross(_v[b + 1] - _v[b], _v[b + 2] - _v[b]), ring[k] + ring[k + 1]) < 0f;
                    _t.Add(b); _t.Add(b + (flip ? 2 : 1)); _t.Add(b + (flip ? 1 : 2));
                    _t.Add(b); _t.Add(b + (flip ? 3 : 2)); _t.Add(b + (flip ? 2 : 3));
                }
                var c0 = new Vector3[sides];
                var c1 = new Vector3[sides];
                for (int k = 0; k < sides; k++) { c0[k] = from + ring[k] * radius; c1[k] = to + ring[k] * radius; }
                Poly(c0, -ax, e1, e2);
                Poly(c1, ax, e1, e2);
            }

            private void Side(Vector3 p, Vector3 n, float along, float round)
            {
                _v.Add(p); _n.Add(n); _uv.Add(Uv(new Vector3(along, round, 0f), Vector3.right, Vector3.up));
            }

            /// <summary>The mesh of everything added so far, recorded in Own when it is set.</summary>
            public UnityEngine.Mesh Mesh(string name)
            {
                return MeshOf(name, _v, _n, _uv, _t);
            }

            /// <summary>A new mesh of these vertices, normals, UVs and triangles, recorded in Own
            /// when it is set.</summary>
            internal static UnityEngine.Mesh MeshOf(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
            {
                UnityEngine.Mesh m = Fill(new UnityEngine.Mesh { name = name }, v, n, uv, t);
                if (Own != null) Own.Add(m);
                return m;
            }

            /// <summary>Sets m's vertices, normals, UVs and triangles, and fits its bounds.</summary>
            internal static UnityEngine.Mesh Fill(UnityEngine.Mesh m, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
            {
                m.SetVertices(v);
                m.SetNormals(n);
                m.SetUVs(0, uv);
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                return m;
            }

            /// <summary>A child of parent showing the mesh in mat, or null when nothing was added.
            /// The object is recorded in Own as well as its mesh.</summary>
            public GameObject Make(Transform parent, string name, Material mat)
            {
                if (_v.Count == 0) return null;
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = Mesh(name);
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                if (Own != null) Own.Add(go);
                return go;
            }
        }
    }
}
