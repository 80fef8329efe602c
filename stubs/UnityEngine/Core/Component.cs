// Stand-in for Unity's UnityEngine.Component (owner GameObject, transform, GetComponent* pass-throughs, clone copy hook).
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject = GameObject.s_Constructing;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject.transform;

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }

        public bool CompareTag(string tag)
        {
            return m_GameObject.CompareTag(tag);
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return m_GameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_GameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_GameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.m_Parent)
                if (t.m_GameObject.activeInHierarchy && t.m_GameObject.GetComponent<T>() is T found)
                    return found;
            return default;
        }

        // Called by Instantiate on each clone after all clones exist; remap turns references into the source hierarchy into the clones.
        internal virtual void CopyFrom(Component source, Func<Object, Object> remap)
        {
            Cloner.CopyFields(source, this, remap, 0);
        }
    }
}
