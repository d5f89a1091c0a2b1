// Stand-in for Unity's scene manager, with the host's drivers to create, activate and unload scenes.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int handle;

        public string name => SceneManager.Find(handle)?.Name;
        public bool isLoaded => SceneManager.Find(handle)?.Loaded ?? false;
        public bool IsValid() => SceneManager.Find(handle) != null;

        /// <summary>
        /// For a scene that is not loaded, this stub still returns the roots tagged with its
        /// handle, unlike Unity, which throws an ArgumentException.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (var go in GameObject.Live)
                if (go.transform._parent is null && go._scene.handle == handle) roots.Add(go);
            return roots.ToArray();
        }

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal sealed class Info
        {
            public string Name;
            public bool Loaded = true;
        }

        private static readonly Dictionary<int, Info> Scenes = new Dictionary<int, Info>();
        private static int _nextHandle;
        private static Scene _active;
        private static Scene _dontDestroy;

        internal static Info Find(int handle) => Scenes.TryGetValue(handle, out var info) ? info : null;

        internal static Scene DontDestroyOnLoadScene => _dontDestroy.IsValid() ? _dontDestroy : _dontDestroy = CreateScene("DontDestroyOnLoad");

        // Host driver: a new, empty, loaded scene.
        public static Scene CreateScene(string sceneName)
        {
            var s = new Scene { handle = ++_nextHandle };
            Scenes[s.handle] = new Info { Name = sceneName };
            return s;
        }

        public static Scene GetActiveScene()
        {
            if (!_active.isLoaded) _active = CreateScene("Untitled");
            return _active;
        }

        // Host driver: new GameObjects land in the active scene.
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            _active = scene;
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.isLoaded) throw new ArgumentException("The object or the scene is not valid.");
            if (go.transform._parent is not null) throw new ArgumentException("Only root objects can be moved to another scene.");
            go._scene = scene;
        }

        // Host driver: destroys every object of the scene and marks it unloaded.
        public static void UnloadScene(Scene scene)
        {
            var info = Find(scene.handle);
            if (info == null || !info.Loaded) return;
            foreach (var root in scene.GetRootGameObjects()) Object.Destroy(root);
            info.Loaded = false;
        }
    }
}
