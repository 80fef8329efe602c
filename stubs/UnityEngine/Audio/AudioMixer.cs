// Stand-in for Unity's UnityEngine.Audio.AudioMixer and AudioMixerGroup: exposed parameters are stored; nothing is mixed.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_Parameters = new Dictionary<string, float>();

        internal AudioMixer()
        {
        }

        /// <summary>
        /// Unlike Unity, returns true for any name, exposed or not.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            m_Parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            return m_Parameters.TryGetValue(name, out value);
        }
    }

    public class AudioMixerGroup : Object
    {
        private AudioMixer m_AudioMixer;

        internal AudioMixerGroup()
        {
        }

        // A group always belongs to a mixer; a placeholder group gets its own.
        public AudioMixer audioMixer
        {
            get
            {
                if (m_AudioMixer == null)
                {
                    m_AudioMixer = new AudioMixer { name = name };
                }
                return m_AudioMixer;
            }
        }
    }
}
