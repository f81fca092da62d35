// Stand-in: Unity's Transform hierarchy (local/world pose and matrices) - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _lp, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal Transform(GameObject go) { gameObject = go; }

        public Transform parent => _parent;
        public Transform GetChild(int i) => _children[i];
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        /// <summary>
        /// This stub walks a copy of the children taken when the loop starts, unlike Unity, whose
        /// Transform enumerator reads the live child list by index, so children added or moved
        /// during a loop are seen differently.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public Vector3 localPosition { get { return _lp; } set { _lp = value; } }
        public Quaternion localRotation { get { return _lr; } set { _lr = value.Normalized(); } }
        public Vector3 localScale { get { return _ls; } set { _ls = value; } }

        public Vector3 position
        {
            get { return _parent == null ? _lp : _parent.localToWorldMatrix.MultiplyPoint3x4(_lp); }
            set { _lp = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _lr : _parent.rotation * _lr; }
            set { _lr = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).Normalized(); }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 lossyScale => _parent == null ? _ls : localToWorldMatrix.ScaleIn(rotation);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(_lp, _lr, _ls);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }

        public bool IsChildOf(Transform t)
        {
            for (var p = this; p != null; p = p._parent) if (p == t) return true;
            return false;
        }

        // A direct child by name; a path "a/b" goes down step by step.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform found = null;
                foreach (var c in t._children) if (c.gameObject._name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this))
            {
                Console.Error.WriteLine("SetParent: '" + name + "' cannot be made a child of itself or of its own child.");
                return;
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            SetParentCore(p);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                _ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            gameObject.RefreshTree();
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        // Relinks without touching the local values; a new root stays in its old scene (the active one for a new object).
        internal void SetParentCore(Transform p)
        {
            var go = gameObject;
            SceneData old = root.gameObject._scene;
            if (_parent != null) _parent._children.Remove(this);
            else old?.roots.Remove(go);
            _parent = p;
            if (p != null)
            {
                p._children.Add(this);
                go._scene = null;
            }
            else
            {
                go._scene = old ?? SceneManager.ActiveData;
                go._scene.roots.Add(go);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        RectTransform() : base(null) { }
    }
}
