// Stand-in for Unity's UnityEngine.Object.Instantiate (clones a GameObject hierarchy, copies fields as Unity serializes them, remaps inner references).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, true);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)Clone(original, parent, instantiateInWorldSpace);
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source is null)
            {
                // Anything that is neither a GameObject nor a Component is copied member by member
                // here, so its arrays, lists and other reference fields stay shared with the
                // original; Unity copies such objects through serialization.
                var copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = ++s_NextInstanceID;
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(source, null, map);
            root.name = source.name + "(Clone)";
            Func<Object, Object> remap = o => !(o is null) && map.TryGetValue(o, out var clone) ? clone : o;
            foreach (var pair in map)
                if (pair.Key is Component component)
                    ((Component)pair.Value).CopyFrom(component, remap);
            var rootTransform = root.transform;
            if (!(parent is null))
                rootTransform.SetParent(parent, false);
            if (worldPositionStays)
            {
                rootTransform.position = source.transform.position;
                rootTransform.rotation = source.transform.rotation;
            }
            root.SetActive(source.m_ActiveSelf);
            return map[original];
        }

        // Builds the clone hierarchy with its root inactive, so no message is sent before every field is copied.
        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var sourceTransform = source.transform;
            var clone = new GameObject(source.name, sourceTransform.GetType());
            clone.m_ActiveSelf = !(parent is null) && source.m_ActiveSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            var transform = clone.transform;
            transform.m_LocalPosition = sourceTransform.m_LocalPosition;
            transform.m_LocalRotation = sourceTransform.m_LocalRotation;
            transform.m_LocalScale = sourceTransform.m_LocalScale;
            if (!(parent is null))
            {
                transform.m_Parent = parent;
                parent.m_Children.Add(transform);
            }
            map[source] = clone;
            map[sourceTransform] = transform;
            foreach (var component in source.m_Components)
                if (!(component is Transform))
                    map[component] = clone.AddComponentInternal(component.GetType(), !(component is Behaviour b) || b.m_Enabled);
            foreach (var child in sourceTransform.m_Children)
                CloneTree(child.m_GameObject, transform, map);
            return clone;
        }
    }

    // Field copy as Unity's serializer does it: public or [SerializeField] fields of serializable types for game classes,
    // every field but delegates for the engine's own classes; Unity objects are remapped, arrays, lists and [Serializable] classes copied.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static void CopyFields(object source, object target, Func<Object, Object> remap, int depth)
        {
            for (var type = source.GetType(); !IsCoreType(type); type = type.BaseType)
                foreach (var field in GetFields(type))
                    field.SetValue(target, CopyValue(field.GetValue(source), remap, depth));
        }

        private static bool IsCoreType(Type type)
        {
            return type == null || type == typeof(object) || type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour)
                || type == typeof(MonoBehaviour) || type == typeof(Transform);
        }

        private static FieldInfo[] GetFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fields))
                return fields;
            bool engine = type.Assembly == typeof(Object).Assembly;
            var list = new List<FieldInfo>();
            foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsInitOnly || (field.Attributes & FieldAttributes.NotSerialized) != 0 || typeof(Delegate).IsAssignableFrom(field.FieldType))
                    continue;
                if (engine || ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && IsSerializable(field.FieldType, true)))
                    list.Add(field);
            }
            return s_Fields[type] = list.ToArray();
        }

        private static bool IsSerializable(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
                return true;
            if (type.IsArray)
                return allowCollection && type.GetArrayRank() == 1 && IsSerializable(type.GetElementType(), false);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && IsSerializable(type.GetGenericArguments()[0], false);
            if (type.IsValueType && type.Assembly == typeof(Object).Assembly)
                return true;
            return (type.Attributes & TypeAttributes.Serializable) != 0 && !type.IsAbstract && !(type.Namespace ?? "").StartsWith("System");
        }

        private static object CopyValue(object value, Func<Object, Object> remap, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object unityObject:
                    return remap(unityObject);
                case string _:
                    return value;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), remap, depth), i);
                    return arrayCopy;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var listCopy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                    listCopy.Add(CopyValue(item, remap, depth));
                return listCopy;
            }
            if (type.IsValueType || depth >= 10 || !IsSerializable(type, false) || typeof(Object).IsAssignableFrom(type))
                return value;
            var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, remap, depth + 1);
            return copy;
        }
    }
}
