// Stand-in for Unity's UnityEngine.Material and Shader: shader properties are stored by id; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Values sit in a dictionary by property id; Unity's getters and its Material(Shader)
    /// constructor are absent.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();

        internal Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            m_Properties = new Dictionary<int, object>(source.m_Properties);
        }

        public void SetColor(int nameID, Color value)
        {
            m_Properties[nameID] = value;
        }

        public void SetInt(int nameID, int value)
        {
            m_Properties[nameID] = value;
        }

        public void SetTexture(int nameID, Texture value)
        {
            m_Properties[nameID] = value;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();

        internal Shader()
        {
        }

        // Stable ids per property name for the whole run.
        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id))
                {
                    // Ids count up from 1 in the order names are first asked for.
                    s_PropertyIds[name] = id = s_PropertyIds.Count + 1;
                }
                return id;
            }
        }
    }
}
