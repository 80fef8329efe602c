// Stand-in for Unity's UnityEngine.Transform (hierarchy and world/local transforms).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        protected Transform()
        {
        }

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public int childCount => m_Children.Count;

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 position
        {
            get { return m_Parent is null ? m_LocalPosition : m_Parent.ToWorld(m_LocalPosition); }
            set { m_LocalPosition = m_Parent is null ? value : m_Parent.ToLocal(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        /// <summary>
        /// Internal here, while Unity exposes lossyScale publicly.
        /// </summary>
        internal Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        private Vector3 ToWorld(Vector3 point)
        {
            for (var t = this; !(t is null); t = t.m_Parent)
                point = t.m_LocalRotation * Vector3.Scale(t.m_LocalScale, point) + t.m_LocalPosition;
            return point;
        }

        private Vector3 ToLocal(Vector3 point)
        {
            if (!(m_Parent is null))
                point = m_Parent.ToLocal(point);
            return Vector3.Scale(Quaternion.Inverse(m_LocalRotation) * (point - m_LocalPosition), Inverse(m_LocalScale));
        }

        private static Vector3 Inverse(Vector3 v)
        {
            return new Vector3(v.x == 0f ? 0f : 1f / v.x, v.y == 0f ? 0f : 1f / v.y, v.z == 0f ? 0f : 1f / v.z);
        }

        public void Translate(Vector3 translation)
        {
            position += rotation * translation;
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is object && parent.m_Destroyed)
                parent = null;
            if (ReferenceEquals(parent, m_Parent))
                return;
            for (var t = parent; !(t is null); t = t.m_Parent)
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("Cannot make " + name + " a child of itself or of its own children.");
                    return;
                }
            bool wasActive = m_GameObject.activeInHierarchy;
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                m_LocalScale = parent is null ? worldScale : Vector3.Scale(worldScale, Inverse(parent.lossyScale));
            }
            if (wasActive != m_GameObject.activeInHierarchy)
                m_GameObject.RefreshHierarchy();
        }

        public Transform GetChild(int index)
        {
            // An out-of-range index throws the list's ArgumentOutOfRangeException here, where
            // Unity throws a UnityException saying the child is out of bounds.
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                current = current.m_Children.Find(c => c.name == part);
                if (current is null)
                    return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator()
        {
            return m_Children.ToArray().GetEnumerator();
        }

        public int GetSiblingIndex()
        {
            // Every root object reports index 0 here, and setting a root's index does nothing,
            // while Unity orders root objects within their scene.
            return m_Parent is null ? 0 : m_Parent.m_Children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (m_Parent is null)
                return;
            var siblings = m_Parent.m_Children;
            siblings.Remove(this);
            siblings.Insert(System.Math.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }
    }
}
