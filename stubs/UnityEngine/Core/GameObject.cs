// Stand-in for Unity's UnityEngine.GameObject (components, active state, tag/layer, SendMessage).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;

        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsPrefabAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transformType = typeof(Transform);
            foreach (var type in components)
                if (typeof(Transform).IsAssignableFrom(type))
                    transformType = type;
            m_Components.Add(CreateComponent(transformType));
            PlayerLoopStandIn.Objects.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        public Transform transform => (Transform)m_Components[0];

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is kept in this stub; Unity accepts only layers 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted in this stub; Unity reports an error for a tag that is not
        /// defined in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; !(t is null); t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_IsPrefabAsset || t.m_GameObject.m_Destroyed)
                        return false;
                return true;
            }
        }

        // A prefab asset (and everything under it) is outside the scene: no lifecycle, not found by Find*.
        internal bool IsPrefabAsset
        {
            get { return m_IsPrefabAsset; }
            set
            {
                m_IsPrefabAsset = value;
                RefreshHierarchy();
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
                return;
            m_ActiveSelf = value;
            RefreshHierarchy();
        }

        /// <summary>
        /// A plain string comparison in this stub; Unity reports an error when the tag is not
        /// defined.
        /// </summary>
        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
                return ReplaceTransform(componentType);
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var type in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (type != null && GetComponent(type) == null)
                        AddComponent(type);
            return AddComponentInternal(componentType, true);
        }

        internal Component AddComponentInternal(Type componentType, bool enabled)
        {
            var component = CreateComponent(componentType);
            m_Components.Add(component);
            if (component is Behaviour behaviour)
                behaviour.m_Enabled = enabled;
            if (component is MonoBehaviour mono)
            {
                PlayerLoopStandIn.Behaviours.Add(mono);
                mono.RefreshState();
            }
            return component;
        }

        private Component CreateComponent(Type componentType)
        {
            var previous = s_Constructing;
            s_Constructing = this;
            try
            {
                var component = (Component)Activator.CreateInstance(componentType, true);
                component.m_GameObject = this;
                return component;
            }
            finally
            {
                s_Constructing = previous;
            }
        }

        // Unity turns the Transform into a RectTransform (or other subtype) when one is added.
        private Component ReplaceTransform(Type transformType)
        {
            var old = transform;
            if (transformType.IsInstanceOfType(old))
                return old;
            var replacement = (Transform)CreateComponent(transformType);
            replacement.m_LocalPosition = old.m_LocalPosition;
            replacement.m_LocalRotation = old.m_LocalRotation;
            replacement.m_LocalScale = old.m_LocalScale;
            replacement.m_Parent = old.m_Parent;
            if (!(old.m_Parent is null))
                old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = replacement;
            foreach (var child in old.m_Children)
                child.m_Parent = replacement;
            replacement.m_Children.AddRange(old.m_Children);
            old.m_Children.Clear();
            old.m_Destroyed = true;
            m_Components[0] = replacement;
            return replacement;
        }

        public Component GetComponent(Type type)
        {
            foreach (var component in m_Components)
                if (type.IsInstanceOfType(component))
                    return component;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var component in m_Components)
                if (component is T found)
                    return found;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var component in m_Components)
                if (component is T t)
                    found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive, false);
            return found.ToArray();
        }

        private bool Collect<T>(List<T> found, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
                return false;
            foreach (var component in m_Components)
                if (component is T t)
                {
                    found.Add(t);
                    if (firstOnly)
                        return true;
                }
            foreach (var child in transform.m_Children)
                if (child.m_GameObject.Collect(found, includeInactive, firstOnly) && firstOnly)
                    return true;
            return false;
        }

        public void SendMessage(string methodName, object value)
        {
            SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (var component in m_Components.ToArray())
                    if (component is MonoBehaviour mono && !mono.m_Destroyed)
                        received |= PlayerLoopStandIn.Send(mono, methodName, value, true);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // Re-evaluates the lifecycle state of every MonoBehaviour in this hierarchy after an active-state change.
        internal void RefreshHierarchy()
        {
            foreach (var component in m_Components.ToArray())
                (component as MonoBehaviour)?.RefreshState();
            foreach (var child in transform.m_Children.ToArray())
                child.m_GameObject.RefreshHierarchy();
        }
    }
}
