// Stand-in for Unity's UnityEngine.Object (names, fake-null after Destroy, Destroy, Instantiate, FindObjectOfType).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        private static int s_NextInstanceID;
        private int m_InstanceID = ++s_NextInstanceID;
        private string m_Name;
        internal bool m_Destroyed;

        public string name
        {
            get { return this is Component c && !(c.m_GameObject is null) ? c.m_GameObject.m_Name : m_Name; }
            set { if (this is Component c && !(c.m_GameObject is null)) c.m_GameObject.m_Name = value; else m_Name = value; }
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj is null)
                return;
            if (t > 0f)
                PlayerLoopStandIn.DelayedDestroys.Add((obj, Time.time + t));
            else
                PlayerLoopStandIn.PendingDestroys.Add(obj);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var found in FindObjectsOfType<T>())
                return found;
            return null;
        }

        // Live objects of the scene (not destroyed, not part of a prefab asset), active in hierarchy as in Unity.
        public static IEnumerable<T> FindObjectsOfType<T>() where T : Object
        {
            // Unity's FindObjectsOfType returns an array, but this one yields its results lazily.
            // It walks the live object list by index while the caller enumerates, so results are
            // found only as the caller asks for them.
            var objects = PlayerLoopStandIn.Objects;
            for (int i = 0; i < objects.Count; i++)
            {
                var go = objects[i];
                if (go.m_Destroyed || !go.activeInHierarchy)
                    continue;
                if (go is T g)
                    yield return g;
                for (int j = 0; j < go.m_Components.Count; j++)
                    if (go.m_Components[j] is T c && !c.m_Destroyed)
                        yield return c;
            }
        }

        private static bool IsNull(Object o)
        {
            return o is null || o.m_Destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            if (x is null || y is null)
                return IsNull(x) && IsNull(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other is null && m_Destroyed;
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }
}
