// Stand-in: Unity's cameras, renderers, meshes, materials, shaders, textures, fonts and text (nothing is drawn) - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps renderer, mesh, material and texture state in plain fields and arrays so callers can
    /// build and read it; only Mesh does real work, checking indices, recomputing bounds and
    /// normals and merging meshes through their matrices.
    /// </summary>
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
    public enum CompareFunction { LessEqual = 4 }
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum TextAlignment { Center = 1 }

    public sealed class Camera : Behaviour
    {
        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var o in Live.Values)
                    if (o is Camera c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }

    public class Renderer : Component
    {
        internal bool _enabled = true, _receive = true;
        internal Material[] _mats = new Material[0];
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public Material sharedMaterial
        {
            get { return _mats.Length > 0 ? _mats[0] : null; }
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])_mats.Clone(); }
            set { _mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { set { _receive = value; } }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        internal Mesh _mesh;
        public Mesh sharedMesh { get { return _mesh; } set { _mesh = value; } }
    }

    public sealed class LODGroup : Component { }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        readonly Vector2[][] _uv = new Vector2[8][];
        Color32[] _c = new Color32[0];
        List<int[]> _subs = new List<int[]> { new int[0] };
        Bounds _bounds;

        /// <summary>
        /// No vertex limit is applied for the default index format here, unlike Unity, whose 16-bit
        /// default refuses meshes of more than 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds => _bounds;
        public int vertexCount => _v.Length;
        public Vector3[] vertices { get { return (Vector3[])_v.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])_n.Clone(); } }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in _subs) all.AddRange(s); return all.ToArray(); }
        }
        public int subMeshCount
        {
            get { return _subs.Count; }
            set { while (_subs.Count > value) _subs.RemoveAt(_subs.Count - 1); while (_subs.Count < value) _subs.Add(new int[0]); }
        }

        public void SetVertices(List<Vector3> v) { _v = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { _n = n.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { _uv[channel] = uvs.ToArray(); }
        public void SetColors(List<Color32> c) { _c = c.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(int[] t, int submesh)
        {
            foreach (int i in t)
                if (i < 0 || i >= _v.Length) throw new UnityException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            // A submesh index past the end grows subMeshCount here, while Unity rejects an index
            // that is not below subMeshCount.
            if (_subs.Count <= submesh) subMeshCount = submesh + 1;
            _subs[submesh] = (int[])t.Clone();
            RecalculateBounds();
        }
        public void MarkDynamic() { } // a hint for uploads to the graphics card; nothing is uploaded here

        public void Clear()
        {
            _v = new Vector3[0]; _n = new Vector3[0]; _c = new Color32[0];
            for (int i = 0; i < _uv.Length; i++) _uv[i] = null;
            _subs = new List<int[]> { new int[0] };
            _bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { _bounds = default(Bounds); return; }
            Vector3 lo = _v[0], hi = _v[0];
            foreach (var p in _v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            _bounds.SetMinMax(lo, hi);
        }

        // Area-weighted face normals (Unity's clockwise front faces: Cross(b - a, c - a)).
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (var s in _subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_v[s[i + 1]] - _v[s[i]], _v[s[i + 2]] - _v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        // Each instance brings all its vertices and its submesh 0 (CombineInstance.subMeshIndex is 0 here).
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color32>();
            bool anyN = false, anyUv = false, anyC = false;
            foreach (var ci in combine)
                if (ci.mesh != null) { anyN |= ci.mesh._n.Length > 0; anyUv |= ci.mesh._uv[0] != null; anyC |= ci.mesh._c.Length > 0; }
            var subs = new List<int[]>(); var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                Matrix4x4 mt = useMatrices ? ci.transform : Matrix4x4.identity, nt = mt.inverse.transpose;
                int first = v.Count, count = m._v.Length;
                for (int i = 0; i < count; i++)
                {
                    v.Add(mt.MultiplyPoint3x4(m._v[i]));
                    if (anyN) n.Add(i < m._n.Length ? nt.MultiplyVector(m._n[i]).normalized : Vector3.zero);
                    if (anyUv) uv.Add(m._uv[0] != null && i < m._uv[0].Length ? m._uv[0][i] : default(Vector2));
                    if (anyC) col.Add(i < m._c.Length ? m._c[i] : new Color32(255, 255, 255, 255));
                }
                var t = (int[])m._subs[0].Clone();
                bool flip = mt.determinant3 < 0f; // a mirroring matrix turns the faces round
                for (int i = 0; i + 2 < t.Length; i += 3) if (flip) { int x = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = x; }
                for (int i = 0; i < t.Length; i++) t[i] += first;
                if (mergeSubMeshes) merged.AddRange(t); else subs.Add(t);
            }
            Clear();
            _v = v.ToArray(); _n = n.ToArray(); _c = col.ToArray();
            // Only UV channel 0 is carried into the result, while Unity also combines the further
            // UV channels.
            if (anyUv) _uv[0] = uv.ToArray();
            _subs = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : subs.Count > 0 ? subs : new List<int[]> { new int[0] };
            RecalculateBounds();
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>();
        internal string[] _props;
        internal int _queue;

        Shader(string name, int queue, params string[] props) { _name = name; _queue = queue; _props = props; }

        // The shaders this stand-in carries; any other name is not found.
        public static Shader Find(string name)
        {
            if (BuiltIn.Count == 0)
            {
                foreach (var s in new[] {
                    new Shader("Standard", 2000, "_Color", "_MainTex", "_Glossiness", "_Metallic", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite"),
                    new Shader("UI/Default", 3000, "_Color", "_MainTex", "_TextureSampleAdd", "_ClipRect", "unity_GUIZTestMode"),
                    new Shader("Particles/Standard Unlit", 3000, "_Color", "_MainTex") })
                    BuiltIn[s._name] = s;
            }
            Shader found;
            return name != null && BuiltIn.TryGetValue(name, out found) ? found : null;
        }
    }

    public sealed class Material : Object
    {
        Shader _shader;
        int _queue = -1;
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            _shader = shader;
            if (HasProperty("_Color")) SetColor("_Color", Color.white);
        }

        public Material(Material source)
        {
            _name = source._name;
            _shader = source._shader;
            _queue = source._queue;
            _floats = new Dictionary<string, float>(source._floats);
            _vectors = new Dictionary<string, Vector4>(source._vectors);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader => _shader;
        public bool HasProperty(string n) => _shader != null && Array.IndexOf(_shader._props, n) >= 0;
        public int renderQueue { set { _queue = value; } }
        public Color color { set { SetColor("_Color", value); } }
        public Texture mainTexture { get { Texture t; return _textures.TryGetValue("_MainTex", out t) ? t : null; } set { _textures["_MainTex"] = value; } }

        public void SetFloat(string n, float v) { _floats[n] = v; }
        public void SetInt(string n, int v) { _floats[n] = v; }
        public void SetVector(string n, Vector4 v) { _vectors[n] = v; }
        public void SetColor(string n, Color c) { _vectors[n] = new Vector4(c.r, c.g, c.b, c.a); }
        public void EnableKeyword(string k) { _keywords.Add(k); }
        public void DisableKeyword(string k) { _keywords.Remove(k); }
    }

    public class Texture : Object
    {
        internal int _w, _h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        bool _readable = true;
        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _w = width; _h = height; format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!_readable) throw new UnityException("Texture '" + name + "' is not readable.");
            if (colors == null || colors.Length != _pixels.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            _pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _readable = false;
        }
    }

    public sealed class Font : Object
    {
        readonly Material _material;
#pragma warning disable CS0067 // nothing draws text here, so the atlas is never rebuilt
        public static event Action<Font> textureRebuilt;
#pragma warning restore CS0067

        public Font(string name)
        {
            _name = name ?? "";
            _material = new Material(Shader.Find("UI/Default")) { name = "Font Material" };
            _material.mainTexture = new Texture2D(256, 256, TextureFormat.Alpha8, false) { name = "Font Texture" };
        }

        public Material material => _material;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        internal string _text = "";
        internal Font _font;
        internal TextAnchor _anchor;
        internal TextAlignment _alignment;
        internal int _fontSize;
        internal float _charSize = 1f;
        internal Color _color = Color.white;
        public string text { get { return _text; } set { _text = value; } }
        public Font font { set { _font = value; } }
        public TextAnchor anchor { set { _anchor = value; } }
        public TextAlignment alignment { set { _alignment = value; } }
        public int fontSize { set { _fontSize = value; } }
        public float characterSize { set { _charSize = value; } }
        public Color color { set { _color = value; } }
    }
}
