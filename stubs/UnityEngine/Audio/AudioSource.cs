// Stand-in for Unity's UnityEngine.AudioSource, AudioClip, AudioSettings and AudioRolloffMode: settings are kept, no sound is produced.
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip()
        {
        }

        public float length => 0f;
    }

    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        // The audio device never changes here, so nothing is kept to be raised.
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged
        {
            add
            {
            }
            remove
            {
            }
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float m_Volume = 1f;

        public AudioClip clip { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float volume
        {
            get => m_Volume;
            set => m_Volume = value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public void Play()
        {
        }
    }
}
