// Stand-in for Unity's assets and renderers: textures, sprites, Resources (a registry the host fills) and flags.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture2D : Object
    {
        /// <summary>
        /// This stub's texture keeps only its width and height and has no pixel data, unlike
        /// Unity's constructor, which allocates pixel memory for the texture.
        /// </summary>
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Rect, pivot and pixels per unit are ignored in this stub, so the sprite keeps only the
        /// texture and its name; Unity's Sprite.Create builds the sprite's rect, pivot and scale
        /// from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, name = texture?.name ?? "" };
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Animator : Behaviour
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    // Assets the game loads by path. The host registers them (Register), the game reads them (Load/LoadAll).
    public static class Resources
    {
        private static readonly List<(string Path, Object Asset)> Assets = new List<(string, Object)>();

        private static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim('/');

        // Makes the object an asset at this path; a GameObject leaves its scene (not found, not unloaded, never awake).
        public static void Register(string path, Object asset)
        {
            path = Normalize(path);
            Assets.RemoveAll(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase));
            Assets.Add((path, asset));
            if (asset is GameObject go)
            {
                if (go.transform._parent is not null) go.transform.SetParent(null, false);
                go._scene = default(Scene);
            }
        }

        public static T Load<T>(string path) where T : Object
        {
            path = Normalize(path);
            foreach (var (p, asset) in Assets)
                if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase) && As<T>(asset) is { } found) return found;
            return null;
        }

        // Every asset of the type at the path or anywhere below that folder.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = Normalize(path);
            var list = new List<T>();
            foreach (var (p, asset) in Assets)
            {
                var inside = path.Length == 0 || string.Equals(p, path, StringComparison.OrdinalIgnoreCase)
                             || p.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase);
                if (inside && As<T>(asset) is { } found) list.Add(found);
            }
            return list.ToArray();
        }

        private static T As<T>(Object asset) where T : Object =>
            asset == null ? null : asset as T ?? (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : null);
    }
}
