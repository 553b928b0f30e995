// Stand-in for the Unity engine: the transform tree, without rotation or scale.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [NonSerialized] private Transform parentField;
        public Vector3 localPosition;

        public Transform parent { get => parentField; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.position + localPosition;
            set => localPosition = parentField == null ? value : value - parentField.position;
        }

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept; Unity defaults it to true and
        /// then keeps the world position instead.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = false)
        {
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 sizeDelta;
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
                sizeDelta.x = size;
            else
                sizeDelta.y = size;
        }
    }
}
