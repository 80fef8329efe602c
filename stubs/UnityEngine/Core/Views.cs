// Stand-in for Unity's prefab assets: a view is a JSON GameObject hierarchy in Resources/<path>.json, built on Resources.Load as a prefab asset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine.Events;

namespace UnityEngine
{
    // An object: {"name", "active"?, "layer"?, "components": {"<type full name>": {"<field or property>": value}}, "children": [objects]}.
    // A value for a GameObject or Component member: a path inside the view ("" is the root, "A/B" a descendant) or {"view": "<Resources path>"};
    // for another Object type: a Resources path; for a UnityEvent: persistent calls [{"target": path, "method": "<type full name>.<method>"}]; else plain JSON.
    internal static class Views
    {
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly JsonSerializerOptions s_Json = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

        internal static GameObject Load(string path)
        {
            // The view is read as a loose JSON file from a Resources folder beside the running
            // assembly, whereas Unity's Resources.Load reads assets packed into the build.
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file))
                return null;
            using (var document = JsonDocument.Parse(File.ReadAllText(file)))
                return new View(path).Build(document.RootElement);
        }

        private sealed class View
        {
            private readonly string m_Path;
            private readonly List<(Component, JsonElement)> m_Components = new List<(Component, JsonElement)>();
            private GameObject m_Root;

            internal View(string path)
            {
                m_Path = path;
            }

            // As the editor does: components added (Reset called), the view's values set; a field the view does not give stays as Unity leaves it.
            internal GameObject Build(JsonElement json)
            {
                m_Root = new GameObject(json.GetProperty("name").GetString()) { IsPrefabAsset = true };
                Create(json, m_Root);
                CallReset(m_Components.Select(c => c.Item1));
                foreach (var (component, values) in m_Components)
                {
                    foreach (var member in values.EnumerateObject())
                        Set(component, member.Name, member.Value);
                    FillPlaceholders(component, new HashSet<string>(values.EnumerateObject().Select(m => m.Name)));
                }
                return m_Root;
            }

            private void Create(JsonElement json, GameObject go)
            {
                if (json.TryGetProperty("active", out var active))
                    go.SetActive(active.GetBoolean());
                if (json.TryGetProperty("layer", out var layer))
                    go.layer = layer.GetInt32();
                if (json.TryGetProperty("components", out var components))
                    foreach (var entry in components.EnumerateObject())
                    {
                        var type = FindType(entry.Name);
                        var component = go.GetComponent(type);
                        if (component is null || component.GetType() != type)
                            component = go.AddComponent(type);
                        m_Components.Add((component, entry.Value));
                    }
                if (json.TryGetProperty("children", out var children))
                    foreach (var childJson in children.EnumerateArray())
                    {
                        var child = new GameObject(childJson.GetProperty("name").GetString());
                        child.transform.SetParent(go.transform, false);
                        Create(childJson, child);
                    }
            }

            // Reset runs as in the editor's prefab stage: the view's objects count as active for its lookups, but get no lifecycle.
            private void CallReset(IEnumerable<Component> components)
            {
                m_Root.m_IsPrefabAsset = false;
                try
                {
                    foreach (var component in components)
                        if (component is MonoBehaviour mono)
                            PlayerLoopStandIn.Send(mono, "Reset");
                }
                finally
                {
                    m_Root.m_IsPrefabAsset = true;
                }
            }

            private void Set(Component component, string name, JsonElement value)
            {
                MemberInfo member = null;
                // Unlike Unity's serializer, which writes only serialized fields, this lookup
                // walks up the base types and takes any declared field or property of any access,
                // so a property setter runs with the view's value.
                for (var type = component.GetType(); member == null && type != null; type = type.BaseType)
                    member = (MemberInfo)type.GetField(name, Declared) ?? type.GetProperty(name, Declared);
                // A name the component lacks throws here, whereas Unity's deserializer quietly
                // drops data that matches no field.
                if (member == null)
                    throw Error(component.GetType().FullName + " has no member " + name);
                var field = member as FieldInfo;
                var property = member as PropertyInfo;
                var memberType = field?.FieldType ?? property.PropertyType;
                if (typeof(UnityEventBase).IsAssignableFrom(memberType))
                    AddCalls((UnityEventBase)(field?.GetValue(component) ?? property.GetValue(component)), value);
                else if (field != null)
                    field.SetValue(component, Convert(value, memberType));
                else
                    property.SetValue(component, Convert(value, memberType));
            }

            private void AddCalls(UnityEventBase unityEvent, JsonElement calls)
            {
                foreach (var call in calls.EnumerateArray())
                {
                    string method = call.GetProperty("method").GetString();
                    int dot = method.LastIndexOf('.');
                    unityEvent.AddPersistentListener(Reference(call.GetProperty("target"), FindType(method.Substring(0, dot))), method.Substring(dot + 1));
                }
            }

            private object Convert(JsonElement value, Type type)
            {
                if (value.ValueKind == JsonValueKind.Null)
                    return null;
                if (typeof(Object).IsAssignableFrom(type))
                    return Reference(value, type);
                var element = ElementType(type);
                if (element == null)
                    return value.Deserialize(type, s_Json);
                var items = value.EnumerateArray().Select(v => Convert(v, element)).ToArray();
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Length);
                    Array.Copy(items, array, items.Length);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items)
                    list.Add(item);
                return list;
            }

            private Object Reference(JsonElement value, Type type)
            {
                GameObject go;
                if (value.ValueKind == JsonValueKind.Object)
                {
                    string path = value.GetProperty("view").GetString();
                    go = Resources.Load<GameObject>(path) ?? throw Error("no view " + path);
                }
                else if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
                {
                    string path = value.GetString();
                    go = (path.Length == 0 ? m_Root.transform : m_Root.transform.Find(path))?.gameObject ?? throw Error("no object at " + path);
                }
                else
                    return Resources.Load(value.GetString(), type);
                return type == typeof(GameObject) ? go : go.GetComponent(type) ?? throw Error("no " + type.Name + " on " + go.name);
            }

            // Inspector fields (public or [SerializeField], serialized, not given by the view) still null: an array or List of an Object type
            // is left empty, an art field gets the blank placeholder of Resources; a GameObject or Component field stays null, as in Unity.
            private static void FillPlaceholders(Component component, HashSet<string> given)
            {
                for (var type = component.GetType(); type.Assembly != typeof(Object).Assembly; type = type.BaseType)
                    foreach (var field in type.GetFields(Declared))
                    {
                        if (!(field.IsPublic || field.IsDefined(typeof(SerializeField))) || field.IsDefined(typeof(HideInInspector))
                            || field.IsNotSerialized || field.IsInitOnly || given.Contains(field.Name) || field.GetValue(component) != null)
                            continue;
                        var fieldType = field.FieldType;
                        var element = ElementType(fieldType);
                        if (!typeof(Object).IsAssignableFrom(element ?? fieldType) || element == null && (fieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(fieldType)))
                            continue;
                        if (element != null)
                            field.SetValue(component, fieldType.IsArray ? Array.CreateInstance(element, 0) : Activator.CreateInstance(fieldType));
                        else
                            field.SetValue(component, Resources.Load(field.Name, fieldType));
                    }
            }

            private static Type ElementType(Type type)
            {
                if (type.IsArray)
                    return type.GetElementType();
                return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            }

            private Type FindType(string fullName)
            {
                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null) ?? throw Error("no type " + fullName);
            }

            private Exception Error(string message)
            {
                return new InvalidOperationException("View " + m_Path + ": " + message);
            }
        }
    }
}
