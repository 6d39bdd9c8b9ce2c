// Stand-in for the engine's Transform: a local position, rotation and scale under a parent, with
// the world values and the point/direction conversions worked out through the chain of parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        Transform up_;
        readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }

        public Transform parent { get => up_; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.up_ != null) t = t.up_; return t; } }
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, unlike Unity,
        /// which throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        // worldPositionStays keeps the world position, rotation and (as far as it can) scale.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == up_) return;
            for (Transform t = p; t != null; t = t.up_) if (t == this) return;   // no loops
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            up_?.children.Remove(this);
            up_ = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) gameObject.Refresh();
        }

        internal void Detach() { up_?.children.Remove(this); up_ = null; }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 position
        {
            get => up_ == null ? localPosition : up_.TransformPoint(localPosition);
            set => localPosition = up_ == null ? value : up_.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => up_ == null ? localRotation : up_.rotation * localRotation;
            set => localRotation = up_ == null ? value : Quaternion.Inverse(up_.rotation) * value;
        }

        // The product of the scales down the chain (exact when rotations keep the axes).
        public Vector3 lossyScale => up_ == null ? localScale : Vector3.Scale(up_.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return up_ == null ? local : up_.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return up_ == null ? q : up_.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = up_ == null ? p : up_.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(localRotation) * (q - localPosition));
        }

        Vector3 Unscale(Vector3 v) => new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
    }
}
