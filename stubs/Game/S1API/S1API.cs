// Stand-in for the S1API mod library: NPC wrappers, texture loading (PNG size from the file header), map regions.
using System.Collections.Generic;
using System.IO;
using S1API.Internal.Utils;
using UnityEngine;

namespace S1API.Entities
{
    // A mod's NPC wrapper; every live one is in All.
    public class NPC
    {
        public static readonly List<NPC> All = new List<NPC>();

        public NPC(string id)
        {
            ID = id;
            All.Add(this);
        }

        public string ID { get; }
    }
}

namespace S1API.Map
{
    public enum Region { Northtown, Westville, Downtown, Docks, Suburbia, Uptown }
}

namespace S1API.Internal.Utils
{
    public static class PngHeader
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Width and height from the IHDR chunk that must follow the signature.
        public static bool TryRead(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 24) return false;
            for (var i = 0; i < 8; i++)
                if (data[i] != Signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return width > 0 && height > 0;
        }
    }
}

namespace S1API.Rendering
{
    public static class TextureUtils
    {
        // Null when the file is missing or not a PNG.
        public static Texture2D LoadTextureFromFile(string path, FilterMode filterMode = FilterMode.Bilinear, TextureWrapMode wrapMode = TextureWrapMode.Clamp)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var head = new byte[24];
            using (var stream = File.OpenRead(path))
                if (stream.ReadAtLeast(head, head.Length, false) < head.Length) return null;
            if (!PngHeader.TryRead(head, out var width, out var height)) return null;
            return new Texture2D(width, height) { name = Path.GetFileNameWithoutExtension(path) };
        }
    }
}
