// Stand-in for UnityEngine.Transform and RectTransform: local pose, parent chain, world pose through the parents.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NotCloned] internal Transform m_Parent;
        [NotCloned] internal List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        protected Transform() { }

        // ---- local pose -------------------------------------------------------------------------

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => m_LocalRotation = Quaternion.Euler(value);
        }

        // ---- world pose -------------------------------------------------------------------------

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>Product of the local scales up the chain (ignores skew from rotated non-uniform parents).</summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        internal void SetWorldScaleApprox(Vector3 worldScale)
        {
            if (m_Parent == null) { m_LocalScale = worldScale; return; }
            var ps = m_Parent.lossyScale;
            m_LocalScale = new Vector3(
                ps.x != 0f ? worldScale.x / ps.x : m_LocalScale.x,
                ps.y != 0f ? worldScale.y / ps.y : m_LocalScale.y,
                ps.z != 0f ? worldScale.z / ps.z : m_LocalScale.z);
        }

        // ---- hierarchy --------------------------------------------------------------------------

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public int childCount => m_Children.Count;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (m_Destroyed) return;
            if (!ReferenceEquals(parent, null) && parent.m_Destroyed) parent = null;
            if (ReferenceEquals(parent, m_Parent)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Console.Error.WriteLine("SetParent: '" + name + "' cannot become a child of its own descendant '" + parent.name + "'.");
                return;
            }
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            DetachFromParent();
            AttachTo(parent);
            if (worldPositionStays)
            {
                this.position = wp;
                this.rotation = wr;
                SetWorldScaleApprox(ws);
            }
            // Moving under an (in)active parent can change activeInHierarchy.
            m_GameObject.RefreshHierarchy();
        }

        internal void AttachTo(Transform parent)
        {
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }

        internal void DetachFromParent()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        /// <summary>
        /// Root transforms always report 0 here, and SetSiblingIndex ignores them. In Unity, root
        /// objects keep an order within their scene, and both calls work on them.
        /// </summary>
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Relative path of child names separated by '/', direct children at each step (inactive included).</summary>
        public Transform Find(string n)
        {
            if (n == null) throw new ArgumentNullException(nameof(n));
            var current = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform found = null;
                foreach (var child in current.m_Children)
                    if (child.m_GameObject.name == part) { found = child; break; }
                if (found == null) return null;
                current = found;
            }
            return current;
        }

        /// <summary>True when parent is this transform or one of its ancestors.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (var t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        private RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                m_SizeDelta -= delta;
                m_AnchoredPosition += Vector2.Scale(delta, Vector2.one - m_Pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                m_SizeDelta += delta;
                m_AnchoredPosition += Vector2.Scale(delta, m_Pivot);
            }
        }

        /// <summary>In local space around the pivot; size from the parent rect, the anchors and sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size
        {
            get
            {
                if (!(m_Parent is RectTransform p)) return m_SizeDelta;
                Vector2 ps = p.Size;
                return new Vector2(
                    ps.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                    ps.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
            }
        }
    }
}
