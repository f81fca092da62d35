// Stand-in: Unity's colliders and scene queries (raycasts, box overlaps) - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers scene queries by scanning Live for enabled colliders on active objects in the layer
    /// mask and turning each into a matrix that maps the unit cube onto its solid; rays then meet
    /// these by the slab method, and boxes by separating axes.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider _collider;
        internal Vector3 _point, _normal;
        internal float _distance;
        public Collider collider => _collider;
        public Vector3 point => _point;
        public Vector3 normal => _normal;
        public float distance => _distance;
    }

    public class Collider : Component
    {
        internal bool _enabled = true, _trigger;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool isTrigger { get { return _trigger; } set { _trigger = value; } }

        // The collider's solid as a matrix that maps the unit cube (-0.5..0.5) into the world.
        internal virtual bool Box(out Matrix4x4 m) { m = default(Matrix4x4); return false; }

        // The world axis-aligned box around the collider.
        public Bounds bounds
        {
            get
            {
                Matrix4x4 m;
                if (!Box(out m)) return new Bounds(transform.position, Vector3.zero);
                Vector3 c = m.MultiplyPoint3x4(Vector3.zero), e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                    e += new Vector3(Math.Abs(m[0, i]), Math.Abs(m[1, i]), Math.Abs(m[2, i])) * 0.5f;
                return new Bounds(c, e * 2f);
            }
        }
    }

    public class BoxCollider : Collider
    {
        internal Vector3 _center, _size = Vector3.one;
        public Vector3 center { get { return _center; } set { _center = value; } }
        public Vector3 size { get { return _size; } set { _size = value; } }
        internal override bool Box(out Matrix4x4 m)
        {
            m = transform.localToWorldMatrix * Matrix4x4.TRS(_center, Quaternion.identity, _size);
            return true;
        }
    }

    // Taken as an upright box 2r x height x 2r about its centre.
    public class CharacterController : Collider
    {
        internal float _radius = 0.5f, _height = 2f;
        internal Vector3 _center;
        public float radius { set { _radius = value; } }
        public float height { set { _height = value; } }
        public Vector3 center { set { _center = value; } }
        internal override bool Box(out Matrix4x4 m)
        {
            m = Matrix4x4.TRS(transform.TransformPoint(_center), Quaternion.identity, new Vector3(_radius * 2f, _height, _radius * 2f));
            return true;
        }
    }

    /// <summary>
    /// With no solid here, raycasts and overlaps never find a TerrainCollider and its bounds are
    /// zero-sized at the transform position, unlike Unity, where terrain is hit by queries.
    /// </summary>
    public class TerrainCollider : Collider { }

    public class Rigidbody : Component
    {
        internal bool _kinematic, _detect = true;
        public bool isKinematic { set { _kinematic = value; } }
        public bool detectCollisions { set { _detect = value; } }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;

        // Enabled colliders of objects active in hierarchy, in the mask, triggers as asked.
        static IEnumerable<KeyValuePair<Collider, Matrix4x4>> Solids(int mask, QueryTriggerInteraction q)
        {
            var list = new List<KeyValuePair<Collider, Matrix4x4>>();
            foreach (var o in Object.Live.Values)
            {
                var c = o as Collider;
                if (c == null || !c._enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                // UseGlobal is taken as Collide, so triggers are always hit unless Ignore is
                // passed, while Unity reads its global queriesHitTriggers setting.
                if ((mask & (1 << c.gameObject._layer)) == 0 || (c._trigger && q == QueryTriggerInteraction.Ignore)) continue;
                Matrix4x4 m;
                if (c.Box(out m) && Math.Abs(m.determinant3) > 1e-12f) list.Add(new KeyValuePair<Collider, Matrix4x4>(c, m));
            }
            return list;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var s in Solids(layerMask, queryTriggerInteraction))
            {
                RaycastHit h;
                if (RayBox(s.Key, s.Value, ray.origin, ray.direction, maxDistance, out h)) hits.Add(h);
            }
            // The hits come back nearest first, while Unity's RaycastAll gives them in no set
            // order.
            hits.Sort((a, b) => a._distance.CompareTo(b._distance));
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = all.Length > 0 ? all[0] : default(RaycastHit);
            return all.Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default(Quaternion), int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var q = Matrix4x4.TRS(center, orientation, halfExtents * 2f);
            var found = new List<Collider>();
            foreach (var s in Solids(layerMask, queryTriggerInteraction))
                if (BoxesMeet(q, s.Value)) found.Add(s.Key);
            return found.ToArray();
        }

        // The queries read the transforms as they are now, so there is nothing to bring up to date.
        public static void SyncTransforms() { }

        // The ray in the box's unit-cube space (slabs); a ray starting inside the box does not hit it.
        static bool RayBox(Collider c, Matrix4x4 m, Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            var inv = m.inverse;
            Vector3 lo = inv.MultiplyPoint3x4(o), ld = inv.MultiplyVector(d);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity, sign = 0f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f)
                {
                    if (lo[i] < -0.5f || lo[i] > 0.5f) return false;
                    continue;
                }
                float t1 = (-0.5f - lo[i]) / ld[i], t2 = (0.5f - lo[i]) / ld[i], s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > max) return false;
            hit._collider = c;
            hit._distance = tmin;
            hit._point = o + d * tmin;
            hit._normal = (new Vector3(inv[axis, 0], inv[axis, 1], inv[axis, 2]) * sign).normalized;
            return true;
        }

        // Separating axes between two boxes (each the unit cube through a matrix): face normals and edge crosses.
        static bool BoxesMeet(Matrix4x4 a, Matrix4x4 b)
        {
            Vector3[] pa = Corners(a), pb = Corners(b);
            var axes = new List<Vector3>();
            Vector3[] ea = { a.Col(0), a.Col(1), a.Col(2) }, eb = { b.Col(0), b.Col(1), b.Col(2) };
            for (int i = 0; i < 3; i++)
            {
                axes.Add(Vector3.Cross(ea[(i + 1) % 3], ea[(i + 2) % 3]));
                axes.Add(Vector3.Cross(eb[(i + 1) % 3], eb[(i + 2) % 3]));
                for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(ea[i], eb[j]));
            }
            foreach (var ax in axes)
            {
                if (ax.sqrMagnitude < 1e-12f) continue;
                float amin, amax, bmin, bmax;
                Project(pa, ax, out amin, out amax);
                Project(pb, ax, out bmin, out bmax);
                if (amax < bmin || bmax < amin) return false;
            }
            return true;
        }

        static Vector3[] Corners(Matrix4x4 m)
        {
            var p = new Vector3[8];
            for (int i = 0; i < 8; i++)
                p[i] = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            return p;
        }

        static void Project(Vector3[] pts, Vector3 ax, out float lo, out float hi)
        {
            lo = float.PositiveInfinity; hi = float.NegativeInfinity;
            foreach (var p in pts) { float d = Vector3.Dot(p, ax); if (d < lo) lo = d; if (d > hi) hi = d; }
        }
    }
}
