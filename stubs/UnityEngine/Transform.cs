// Plain stand-in for the Unity engine's Transform: local position, rotation and scale under a parent, with the
// world values computed through the parent chain.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps local position, rotation and scale under a parent link, derives world values through
    /// the parent chain, and wakes or sleeps the object tree when re-parenting changes whether it
    /// is active in the hierarchy.
    /// </summary>
    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        internal Transform()
        {
        }

        internal List<Transform> ChildList()
        {
            lock (_children) return new List<Transform>(_children);
        }

        internal override void ResetForClone()
        {
            _parent = null;
            _children = new List<Transform>();
        }

        // Re-parent keeping local values.
        internal void AttachTo(Transform p)
        {
            if (_parent != null) lock (_parent._children) _parent._children.Remove(this);
            _parent = p;
            if (p != null) lock (p._children) p._children.Add(this);
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount
        {
            get { lock (_children) return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            lock (_children) return _children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            AttachTo(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (!wasActive && nowActive) gameObject.WakeTree();
            else if (wasActive && !nowActive) gameObject.SleepTree();
        }

        private static float Div(float a, float b) => b != 0f ? a / b : a;

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Internal here, while Unity exposes lossyScale as a public read-only property.
        /// </summary>
        internal Vector3 lossyScale
        {
            get => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// Internal here; in Unity, TransformPoint and InverseTransformPoint are public.
        /// </summary>
        internal Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
    }
}
