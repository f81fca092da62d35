// Stand-in: Unity's Object (life, destruction, Instantiate), Resources and Time - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Keeps object identity and lifetime in a process-wide registry: each constructed Object takes
    /// a rising id in Live and leaves it when Kill runs, at once through DestroyImmediate or when
    /// FlushDestroyed drains the Destroy queue; equality, finding, Instantiate and Resources all
    /// read that registry.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponentAttribute : Attribute
    {
        public Type m_Type0;
        public RequireComponentAttribute(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        static int _nextId;
        // Every live (not destroyed) object, in the order made: Unity keeps an object until it is destroyed.
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        static readonly List<Object> _pending = new List<Object>();

        internal string _name = "";
        int _id;
        internal bool _destroyed;

        public Object() { Register(); }
        internal void Register() { _id = ++_nextId; _destroyed = false; Live[_id] = this; }

        public string name
        {
            get { return this is Component c && c.gameObject != null ? c.gameObject._name : _name; }
            set { if (this is Component c && c.gameObject != null) c.gameObject._name = value ?? ""; else _name = value ?? ""; }
        }

        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // As Unity: a destroyed object equals null; two live objects are equal only when they are the same.
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null, bn = (object)b == null;
            if (an && bn) return true;
            if (bn) return a._destroyed;
            if (an) return b._destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        // ---- destruction
        public static void Destroy(Object obj)
        {
            if (obj != null && !_pending.Contains(obj)) _pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.Kill();
        }

        // End of frame: everything passed to Destroy goes (OnDestroy may pass more).
        internal static void FlushDestroyed()
        {
            while (_pending.Count > 0)
            {
                var batch = _pending.ToArray();
                _pending.Clear();
                foreach (var o in batch)
                {
                    try { if (o != null) o.Kill(); }
                    catch (Exception e) { Console.Error.WriteLine("Destroy " + o.GetType().Name + ": " + e.Message); }
                }
            }
        }

        internal void Forget() { _destroyed = true; Live.Remove(_id); }
        internal virtual void Kill() => Forget();

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform.root.gameObject;
            SceneManagement.SceneManager.MoveRoot(root, SceneManagement.SceneManager.DontDestroyScene);
        }

        // ---- finding
        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        // Components (or GameObjects) on objects active in hierarchy, in every loaded scene.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Live.Values)
            {
                if (!(o is T t)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && go.activeInHierarchy) list.Add(t);
            }
            return list.ToArray();
        }

        // ---- Instantiate
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool stays, bool posed, Vector3 pos, Quaternion rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject g = CloneTree(src, map);
            foreach (var kv in map)
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, (Component)kv.Value, map);
            g._name = src._name + "(Clone)";
            Transform t = g.transform, st = src.transform;
            if (posed || parent == null || stays)
            {
                // First a root with the world pose, then (keeping it, or with position/rotation given) under the parent.
                t._lp = posed ? pos : st.position;
                t._lr = posed ? rot : st.rotation;
                if (!posed && parent != null) t._ls = st.lossyScale;
                if (parent == null) t.SetParentCore(null);
                else if (posed) { t.SetParentCore(parent); t.position = pos; t.rotation = rot; }
                else t.SetParent(parent, true);
            }
            else t.SetParentCore(parent);
            g.RefreshTree();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src._name, false);
            g._activeSelf = src._activeSelf;
            g._activeH = false;
            g._layer = src._layer;
            g._tag = src._tag;
            map[src] = g;
            Transform t = g.transform, st = src.transform;
            map[st] = t;
            t._lp = st._lp; t._lr = st._lr; t._ls = st._ls;
            foreach (var c in src._comps)
            {
                if (c is Transform) continue;
                // No constructor runs: every field is copied from the original below.
                var n = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
                n._name = "";
                n.Register();
                n.gameObject = g;
                g._comps.Add(n);
                map[c] = n;
            }
            foreach (var ch in st._children)
            {
                var cg = CloneTree(ch.gameObject, map);
                cg.transform._parent = t;
                t._children.Add(cg.transform);
            }
            return g;
        }

        // Every instance field declared below Component, any access; Objects of the copied hierarchy are
        // pointed at their copies, also inside arrays and List<T>, which are copied.
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            if (v is Array a)
            {
                var b = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < b.Length; i++) b.SetValue(Remap(a.GetValue(i), map), i);
                return b;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) n.Add(Remap(e, map));
                return n;
            }
            return v;
        }
    }

    public static class Resources
    {
        static Font _arial;

        // Every live Object of type T, active or not, assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.Values.OfType<T>().ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only the Arial font is carried here, and every other path or type gives null, while
            // Unity has further built-in resources.
            if (path == "Arial.ttf" && typeof(T).IsAssignableFrom(typeof(Font)))
            {
                if (_arial == null) _arial = new Font("Arial");
                return _arial as T;
            }
            return null;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }
}
