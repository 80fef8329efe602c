/*
 * Wraps an AudioSource that it creates itself and times how long it has played. Once the clip
 * length, or an explicit Duration, has passed, it raises Finished and destroys its own GameObject.
 */
using UnityEngine;

namespace Torvovik.Audio
{
    public class AudioPlayer : MonoBehaviour
    {
        public AudioSource AudioSource { get; private set; }
        public event AudioPlayerFinishedHandler Finished;

        public float Duration { get; set; }
        public bool FadeOut { get; set; }
        private float playedTime;

        /// <summary>
        /// A positive Duration overrides the clip length.
        /// </summary>
        private float GetDuration => Duration > 0f ? Duration : AudioSource.clip.length;

        private void Awake()
        {
            AudioSource = gameObject.AddComponent<AudioSource>();
            AudioSource.playOnAwake = false;
        }

        public void InitSFX3D()
        {
            AudioSource.spatialBlend = 0.9f;
            AudioSource.dopplerLevel = 0f;
            AudioSource.rolloffMode = AudioRolloffMode.Linear;
            AudioSource.maxDistance = 50f;
        }
        
        private void Update()
        {
            playedTime += Time.deltaTime;

            if (playedTime > GetDuration)
            {
                Finished?.Invoke();
                Destroy(gameObject);
            }
            else if (FadeOut)
            {
                // During the last second the volume equals the remaining time, so it fades
                // linearly to silence. For example, 0.25 s left gives a volume of 0.25.
                if (GetDuration - playedTime < 1f) AudioSource.volume = GetDuration - playedTime;
            }
        }
        
        public void Play()
        {
            playedTime = 0f;
            AudioSource.Play();
        }
    }
}
