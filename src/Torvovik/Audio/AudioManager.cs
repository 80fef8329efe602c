/*
 * Plays sound effects, interface sounds and music by creating one short-lived AudioPlayer object
 * per clip under a shared "Audio" holder and routing it to a mixer group. Clips are looked up by
 * name in a folder per AudioKind, and a random variant is picked when several load. Only one music
 * player is kept at a time. When it finishes, or when the audio device configuration changes, the
 * next track is taken from MusicPlaylist. Every static helper goes through Instance, so this
 * component's Awake must have run before any of them is called.
 */
using System.Collections.Generic;
using VALVOLIX;
using UnityEngine;
using UnityEngine.Audio;

namespace Torvovik.Audio
{
    public class AudioManager : MonoBehaviour
    {
        private const string AUDIO_PATH = "Audio/";

        private Transform audioHolder;

        public AudioMixerGroup SFX;
        public AudioMixerGroup Music;
        public AudioMixerGroup UI;

        public AudioClip[] chillMusic, actionMusic, runnerMusic;

        /// <summary>
        /// The current music player. SetMusic replaces it and StopMusic destroys its object.
        /// </summary>
        private static AudioPlayer musicAudioPlayer;
        /// <summary>
        /// A running counter into MusicPlaylist that is only ever increased. Tracks are read from
        /// it modulo the playlist count.
        /// </summary>
        private static int musicPlaylistIndex;
        public static readonly List<AudioClip> MusicPlaylist = new List<AudioClip>();

        public static AudioManager Instance { get; private set; }

        private void Awake()
        {
            Instance = this;

            audioHolder = new GameObject("Audio").transform;

            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        }

        /// <summary>
        /// Reapplies the mixer volumes, then moves to a different playlist track. With an empty
        /// playlist only the volumes are reapplied.
        /// </summary>
        private void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            Settings.ApplyMixerVolume();
            OnMusicFinished();
            
            DVConsole.Log("[AudioManager] Audio configuration changed");
        }

        private static AudioPlayer AddAudio(AudioClip audioClip)
        {
            GameObject gameObject = new GameObject("AudioClip-" + audioClip.name);
            gameObject.transform.SetParent(Instance.audioHolder, false);

            // AddComponent runs the player's Awake straight away, so its AudioSource already
            // exists when the clip is assigned.
            AudioPlayer audioPlayer = gameObject.AddComponent<AudioPlayer>();
            audioPlayer.AudioSource.clip = audioClip;
            audioPlayer.Play();

            return audioPlayer;
        }

        public static AudioClip GetAudioClip(string audio, AudioKind audioKind)
        {
            AudioClip[] clips = GetAudioClips(audio, audioKind);
            // Random.Range with int bounds excludes the upper bound, so any loaded variant can be
            // chosen. When nothing loads, the result is null.
            return clips.Length > 0 ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
        }

        private static AudioClip[] GetAudioClips(string audio, AudioKind audioKind)
        {
            return DVResources<AudioClip>.LoadAll($"{AUDIO_PATH}{audioKind}/{audio}");
        }

        public static AudioPlayer AddSFX2D(AudioClip audioClip)
        {
            AudioPlayer audioPlayer = AddAudio(audioClip);
            audioPlayer.AudioSource.outputAudioMixerGroup = Instance.SFX;
            
            return audioPlayer;
        }
        
        private static AudioPlayer AddSFX(AudioClip audioClip)
        {
            AudioPlayer audioPlayer = AddSFX2D(audioClip);
            audioPlayer.InitSFX3D();

            return audioPlayer;
        }

        public static AudioPlayer AddSFX2D(string audio)
        {
            return AddSFX2D(GetAudioClip(audio, AudioKind.SFX));
        }
        
        public static AudioPlayer AddSFX(string audio)
        {
            return AddSFX(GetAudioClip(audio, AudioKind.SFX));
        }

        /// <summary>
        /// Stops the previous track first, and hooks Finished so the playlist continues after this
        /// clip ends.
        /// </summary>
        public static void SetMusic(AudioClip audio)
        {
            StopMusic();

            AudioPlayer audioPlayer = AddAudio(audio);
            audioPlayer.AudioSource.outputAudioMixerGroup = Instance.Music;
            audioPlayer.Finished += OnMusicFinished;
            
            musicAudioPlayer = audioPlayer;
        }

        public static void StopMusic()
        {
            if (musicAudioPlayer != null)
            {
                Destroy(musicAudioPlayer.gameObject);
            }
        }

        private static void OnMusicFinished()
        {
            if (MusicPlaylist.Count == 0)
            {
                return;
            }
            
            // Adds between 1 and Count-1, so the modulo never repeats the entry chosen last time.
            // For example, with 3 tracks and the index at 4 (track 1), adding 1 gives track 2 and
            // adding 2 gives track 0.
            musicPlaylistIndex += UnityEngine.Random.Range(1, MusicPlaylist.Count);
            SetMusic(MusicPlaylist[musicPlaylistIndex % MusicPlaylist.Count]);
        }
        
        private static void AddUI(AudioClip audioClip)
        {
            AddAudio(audioClip).AudioSource.outputAudioMixerGroup = Instance.UI;
        }
        
        public static void AddUI(string audio)
        {
            AddUI(GetAudioClip(audio, AudioKind.UI));
        }
    }
}
