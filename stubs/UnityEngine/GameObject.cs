// Stand-in: Unity's GameObject, Component, Behaviour and MonoBehaviour - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        static readonly HashSet<string> Tags = new HashSet<string> { "Untagged", "House", "MainCamera", "Player" };

        internal readonly List<Component> _comps = new List<Component>();
        internal bool _activeSelf = true, _activeH;
        internal int _layer;
        internal string _tag = "Untagged";
        internal SceneData _scene; // for a root only
        readonly Transform _transform;

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool root)
        {
            _name = name ?? "";
            _transform = new Transform(this);
            _comps.Add(_transform);
            if (root)
            {
                _transform.SetParentCore(null);
                _activeH = true;
            }
        }

        public Transform transform => _transform;
        public int layer { get { return _layer; } set { _layer = value; } }
        public string tag
        {
            set
            {
                if (!Tags.Contains(value ?? "")) throw new UnityException("Tag: " + value + " is not defined.");
                _tag = value;
            }
        }
        public bool CompareTag(string t) => _tag == t;

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshTree();
        }

        // Delivers Awake/OnEnable or OnDisable down the tree where the active state changed.
        internal void RefreshTree()
        {
            if (_destroyed) return;
            bool now = activeInHierarchy;
            if (now == _activeH) return;
            _activeH = now;
            foreach (var c in _comps.ToArray()) c.Refresh();
            foreach (var ch in _transform._children.ToArray()) ch.gameObject.RefreshTree();
        }

        // ---- components
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Required components first (RequireComponent, inherited).
            foreach (RequireComponentAttribute r in type.GetCustomAttributes(typeof(RequireComponentAttribute), true))
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _comps.Add(c);
            c.Refresh();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _comps) if (c is T t) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _comps) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (var c in _comps) if (c.GetType().Name == type) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _comps) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        // Self first, then children depth first; objects not active in hierarchy are passed over unless asked.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Collect(all, includeInactive, true);
            return all.Count > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Collect(all, includeInactive, false);
            return all.ToArray();
        }

        bool Collect<T>(List<T> into, bool inactive, bool first)
        {
            if (inactive || activeInHierarchy)
                foreach (var c in _comps)
                    if (c is T t) { into.Add(t); if (first) return true; }
            foreach (var ch in _transform._children)
                if (ch.gameObject.Collect(into, inactive, first) && first) return true;
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = _transform; t != null; t = t._parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default(T);
        }

        // ---- destruction: OnDisable, then OnDestroy, down the tree; then out of its parent or scene.
        internal override void Kill()
        {
            if (_destroyed) return;
            Teardown();
            if (_transform._parent != null) _transform._parent._children.Remove(_transform);
            else _scene?.roots.Remove(this);
        }

        void Teardown()
        {
            foreach (var c in _comps.ToArray()) c.SetLive(false);
            foreach (var c in _comps.ToArray())
                if (c is MonoBehaviour && c._awoken) EngineHost.Send(c, "OnDestroy");
            foreach (var ch in _transform._children.ToArray()) ch.gameObject.Teardown();
            foreach (var c in _comps) c.Forget();
            Forget();
        }
    }

    public class Component : Object
    {
        internal bool _awoken, _started, _live;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        // Awake once when first active in hierarchy; then OnEnable/OnDisable as active-and-enabled changes.
        internal void Refresh()
        {
            var go = gameObject;
            if (go == null || _destroyed) return;
            bool act = go.activeInHierarchy;
            if (act && !_awoken)
            {
                _awoken = true;
                if (this is MonoBehaviour) EngineHost.Send(this, "Awake");
                if (_destroyed) return;
                act = go.activeInHierarchy;
            }
            SetLive(act && (!(this is Behaviour b) || b._enabled));
        }

        internal void SetLive(bool on)
        {
            if (on == _live) return;
            _live = on;
            if (this is MonoBehaviour) EngineHost.Send(this, on ? "OnEnable" : "OnDisable");
            else LiveChanged(on);
        }

        // For the engine's own components (sound, particles) that start or stop with their object.
        internal virtual void LiveChanged(bool on) { }

        internal override void Kill()
        {
            if (_destroyed) return;
            var go = gameObject;
            if (go == null) { Forget(); return; }
            if (this is Transform) throw new UnityException("Destroying the transform component is not allowed.");
            foreach (var other in go._comps)
            {
                if (other == this) continue;
                foreach (RequireComponentAttribute r in other.GetType().GetCustomAttributes(typeof(RequireComponentAttribute), true))
                    if (r.m_Type0 != null && r.m_Type0.IsInstanceOfType(this) && !go._comps.Exists(x => x != this && r.m_Type0.IsInstanceOfType(x)))
                        throw new UnityException("Can't remove " + GetType().Name + " because " + other.GetType().Name + " depends on it");
            }
            SetLive(false);
            if (this is MonoBehaviour && _awoken) EngineHost.Send(this, "OnDestroy");
            go._comps.Remove(this);
            Forget();
        }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; Refresh(); }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
