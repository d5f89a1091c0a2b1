// Stand-in for Unity's Transform and RectTransform: parenting, local/world pose, Find, UI rect maths.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;
        public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null;
            var scene = gameObject.scene;
            var (pos, rot, scale) = (position, rotation, lossyScale);
            _parent?._children.Remove(this);
            _parent = p;
            if (p is null) gameObject._scene = scene;
            else p._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            gameObject.AwakeTree();
        }

        // Path of child names separated by '/', inactive children included.
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var child in current._children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                current = next;
            }
            return current;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// anchoredPosition is a plain field in this stub, not linked to localPosition, unlike
        /// Unity, where setting it moves the transform and changes its position.
        /// </summary>
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        // Size follows the parent rect across the anchors, plus sizeDelta.
        public Rect rect
        {
            get
            {
                var parentSize = _parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
