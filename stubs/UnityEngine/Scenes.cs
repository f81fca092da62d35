// Stand-in: Unity's scenes (SceneManager, Scene) - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal string name;
        internal int handle;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        readonly SceneData _d;
        internal Scene(SceneData d) { _d = d; }
        internal int handle => _d?.handle ?? 0;
        public bool isLoaded => _d != null;
        /// <summary>
        /// A scene that is not loaded gives an empty array in this stub, unlike Unity, which throws
        /// an ArgumentException for it.
        /// </summary>
        public GameObject[] GetRootGameObjects() => _d == null ? new GameObject[0] : _d.roots.ToArray();
        public static bool operator ==(Scene a, Scene b) => a._d == b._d;
        public static bool operator !=(Scene a, Scene b) => a._d != b._d;
        public override bool Equals(object o) => o is Scene s && s._d == _d;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        // Loaded scenes in order; the hidden "DontDestroyOnLoad" scene is kept apart and not counted.
        static readonly List<SceneData> Loaded = new List<SceneData>();
        static int _handles;
        internal static SceneData ActiveData;
        static SceneData _ddol;

        static SceneManager() { ActiveData = Make("Main"); }

        static SceneData Make(string name)
        {
            var d = new SceneData { name = name, handle = ++_handles };
            Loaded.Add(d);
            return d;
        }

        internal static SceneData DontDestroyScene => _ddol ?? (_ddol = new SceneData { name = "DontDestroyOnLoad", handle = -1 });

        public static int sceneCount => Loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(Loaded[index]);

        public static Scene CreateScene(string sceneName)
        {
            foreach (var s in Loaded)
                if (s.name == sceneName) throw new ArgumentException("A scene named '" + sceneName + "' is already loaded.");
            return new Scene(Make(sceneName));
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var d = Data(scene);
            if (go == null || d == null) throw new ArgumentException("MoveGameObjectToScene: a valid root GameObject and scene are needed.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            MoveRoot(go, d);
        }

        internal static void MoveRoot(GameObject root, SceneData to)
        {
            root._scene?.roots.Remove(root);
            root._scene = to;
            to.roots.Add(root);
        }

        static SceneData Data(Scene s)
        {
            foreach (var d in Loaded) if (new Scene(d) == s) return d;
            return s == new Scene(_ddol) && _ddol != null ? _ddol : null;
        }
    }
}
