// Stand-in for Unity's canvas and layout components, with a small vertical layout pass.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public sealed class Canvas : Behaviour, IRectTransformUser
    {
        // The screen a root canvas covers.
        public static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        public RenderMode renderMode;
        public int sortingOrder;

        // Layout here is computed when read, so there is nothing pending to flush.
        public static void ForceUpdateCanvases() { }

        internal override void OnAttached()
        {
            if (transform._parent is null && transform is RectTransform rect) rect.sizeDelta = ScreenSize;
        }
    }
}

namespace UnityEngine.UI
{
    public class UIBehaviour : MonoBehaviour, IRectTransformUser
    {
    }

    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        /// <summary>
        /// These settings are never applied in this stub, whereas Unity's CanvasScaler rescales the
        /// canvas from them, for example to match a reference resolution.
        /// </summary>
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public sealed class VerticalLayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public float spacing;
        /// <summary>
        /// childAlignment and both force-expand flags are read nowhere in this stub's layout pass,
        /// unlike Unity's group, which uses them to place and stretch children.
        /// </summary>
        public TextAnchor childAlignment;
        public bool childControlWidth = true;
        public bool childControlHeight = true;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        /// <summary>
        /// horizontalFit is never applied in this stub; Unity's fitter resizes the width by it too.
        /// </summary>
        public FitMode horizontalFit;
        public FitMode verticalFit;
    }

    public sealed class LayoutElement : UIBehaviour
    {
        public float preferredHeight = -1f;
    }

    public static class LayoutRebuilder
    {
        // Stacks the active children of every vertical layout group top-down (children first), sizes controlled
        // axes, and lets a preferred-size fitter take the stacked height.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            foreach (var child in layoutRoot._children)
                if (child is RectTransform r) ForceRebuildLayoutImmediate(r);

            var group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            if (group == null || !group.enabled) return;
            var width = layoutRoot.rect.width - group.padding.left - group.padding.right;
            var y = (float)group.padding.top;
            var placed = 0;
            foreach (var child in new List<Transform>(layoutRoot._children))
            {
                if (child is not RectTransform r || !r.gameObject.activeSelf) continue;
                var element = r.GetComponent<LayoutElement>();
                var height = group.childControlHeight && element != null && element.preferredHeight >= 0f ? element.preferredHeight : r.rect.height;
                var w = group.childControlWidth ? width : r.rect.width;
                if (placed++ > 0) y += group.spacing;
                r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                r.sizeDelta = new Vector2(w, height);
                r.anchoredPosition = new Vector2(group.padding.left + w * r.pivot.x, -(y + height * (1f - r.pivot.y)));
                y += height;
            }
            var fitter = layoutRoot.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                layoutRoot.sizeDelta = new Vector2(layoutRoot.sizeDelta.x, y + group.padding.bottom);
        }
    }
}
