// Stand-in for TextMeshPro's UI text: text, wrapping and a measured preferred size (fixed glyph width and line height).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public sealed class TextMeshProUGUI : UIBehaviour
    {
        // Every glyph is GlyphWidth x fontSize wide, every line LineHeight x fontSize tall.
        public const float GlyphWidth = 0.5f;
        public const float LineHeight = 1.2f;

        public string text = "";
        public float fontSize = 36f;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>
        /// Rich-text tags such as &lt;b&gt; count as visible characters here, whereas TMP parses
        /// them by default and gives them no width.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var glyph = fontSize * GlyphWidth;
            var perLine = enableWordWrapping && width > 0f ? Math.Max(1, (int)(width / glyph)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                var used = 0;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    var len = word.Length;
                    if (used > 0 && used + 1 + len <= perLine) { used += 1 + len; }
                    else
                    {
                        if (used > 0) { widest = Math.Max(widest, used); lines++; used = 0; }
                        while (len > perLine) { widest = perLine; lines++; len -= perLine; }
                        used = len;
                    }
                }
                widest = Math.Max(widest, used);
            }
            return new Vector2(widest * glyph, lines * fontSize * LineHeight);
        }
    }
}
