/*
 * Loads the fixed game settings from a bundled JSON asset and the player's saved settings from
 * local storage, then applies screen scaling, audio mixer volumes, vsync and frame cap, and two
 * console values. Init has to run before ApplyScaling, ApplyDisplay or Save are used, because they
 * read SavedSettingsData without a null check; only ApplyMixerVolume returns early when nothing is
 * loaded yet. When no saved file exists, defaults are built, the game switches to the monitor's
 * native resolution in exclusive fullscreen, and scale 2 is chosen on displays at least 900 pixels
 * tall. Save writes the same object back as JSON under the same path.
 */
using VALVOLIX;
using VALVOLIX.IO;
using Torvovik.Audio;
using UnityEngine.Audio;

namespace Torvovik
{
    public static class Settings
    {
        const string FILE_PATH = "settings";

        /// <summary>
        /// Minimum screen heights at which a scale above 1 is kept; shorter screens are forced to
        /// scale 1.
        /// </summary>
        public const int SCALING_WORLD_ENABLED_HEIGHT = 900;
        public const int SCALING_UI_ENABLED_HEIGHT = 900;

        public static Data.SavedSettingsData SavedSettingsData { get; private set; }
        public static Data.SettingsData SettingsData { get; private set; }

        public static event SettingsWorldScaleChangedHandler WorldScaleChanged;
        public static event SettingsUIScaleChangedHandler UIScaleChanged;

        public static void Init()
        {
            // Fixed settings come from the Resources asset and are never written back; only
            // SavedSettingsData is persisted.
            SettingsData = DVJson.FromJson<Data.SettingsData>(DVResources<UnityEngine.TextAsset>.Load("Data/JSON/Settings").text);

            string fileContent = DVData.Load(FILE_PATH);
            // A null load means no saved file, so hard-coded defaults are used and the first-run
            // branch below runs.
            SavedSettingsData = fileContent == null ? new Data.SavedSettingsData() {
                MasterVolume = 100,
                MusicVolume = 70,
                SFXVolume = 100,
                UIVolume = 100,
                WorldScale = 1,
                UIScale = 1
            } : DVJson.FromJson<Data.SavedSettingsData>(fileContent);

            int screenWidth = UnityEngine.Screen.width;
            int screenHeight = UnityEngine.Screen.height;
            if (fileContent == null)
            {
                // On first run the monitor's native size is read and used for scaling, so
                // ApplyScaling gets the size being switched to and not the window's size before
                // the switch.
                screenWidth = UnityEngine.Display.main.systemWidth;
                screenHeight = UnityEngine.Display.main.systemHeight;
                UnityEngine.Screen.SetResolution(screenWidth, screenHeight, UnityEngine.FullScreenMode.ExclusiveFullScreen);

                if (screenHeight >= SCALING_WORLD_ENABLED_HEIGHT)
                    SavedSettingsData.WorldScale = 2;

                if (screenHeight >= SCALING_UI_ENABLED_HEIGHT)
                    SavedSettingsData.UIScale = 2;
            }
            else
            {
                // A saved scale of 0 is treated as unset, and a saved scale is dropped on short
                // screens; for example, a saved 2 on a 768-pixel-tall screen becomes 1.
                if (SavedSettingsData.WorldScale == 0 || screenHeight < SCALING_WORLD_ENABLED_HEIGHT)
                    SavedSettingsData.WorldScale = 1;

                if (SavedSettingsData.UIScale == 0 || screenHeight < SCALING_UI_ENABLED_HEIGHT)
                    SavedSettingsData.UIScale = 1;
            }
            // ApplyScaling writes both values back into SavedSettingsData and raises
            // UIScaleChanged, but it does not raise WorldScaleChanged.
            ApplyScaling(SavedSettingsData.WorldScale, SavedSettingsData.UIScale, screenWidth, screenHeight);

            ApplyMixerVolume();
            ApplyDisplay();

            // Saved values are passed to the console as command arguments in string form.
            DVConsole.Command(DVConsoleCommand.net_stats.ToString(), SavedSettingsData.NetStats.ToString());
            DVConsole.Command(DVConsoleCommand.corpse_duration.ToString(), SavedSettingsData.CorpseDuration.ToString());
        }

        public static void ApplyMixerVolume()
        {
            if (SavedSettingsData == null)
                return;

            // Each mixer gets its own slider scaled by master; for example, music 70 with master
            // 100 gives 70, and with master 50 it gives 35.
            SetVolume(AudioManager.Instance.Music.audioMixer, CombineSliderVolumes(SavedSettingsData.MusicVolume, SavedSettingsData.MasterVolume));
            SetVolume(AudioManager.Instance.SFX.audioMixer, CombineSliderVolumes(SavedSettingsData.SFXVolume, SavedSettingsData.MasterVolume));
            SetVolume(AudioManager.Instance.UI.audioMixer, CombineSliderVolumes(SavedSettingsData.UIVolume, SavedSettingsData.MasterVolume));
        }
        static void ApplyDisplay()
        {
            UnityEngine.QualitySettings.vSyncCount = SavedSettingsData.VSync ? 1 : 0;
            // A missing or non-positive cap is replaced with 60 in memory, and the next Save
            // stores it.
            if (SavedSettingsData.MaxFPS <= 0)
                SavedSettingsData.MaxFPS = 60;

            UnityEngine.Application.targetFrameRate = SavedSettingsData.MaxFPS;
        }

        public static void Save()
        {
            DVData.Save(FILE_PATH, DVJson.ToJson(SavedSettingsData));
        }

        public static void ApplyScaling(int worldScale, int uiScale, int screenWidth, int screenHeight)
        {
            SavedSettingsData.WorldScale = worldScale;
            SavedSettingsData.UIScale = uiScale;

            // The camera's orthographic size is recomputed from the screen size and the world
            // scale, and UI listeners are notified afterwards.
            DVCamera2D.Instance.UpdateOrthographicSize(screenWidth, screenHeight, SavedSettingsData.WorldScale);

            UIScaleChanged?.Invoke();
        }
        /// <summary>
        /// Only raises the event; the new scale is not stored here and reaches SavedSettingsData
        /// only through ApplyScaling.
        /// </summary>
        public static void ChangeWorldScale(int scale)
        {
            WorldScaleChanged?.Invoke(scale);
        }

        // https://answers.unity.com/questions/1092502/audio-mixer-volume-slider-how-to-turn-it-into-a-lo.html
        public static void SetVolume(AudioMixer audioMixer, int volumePercentage)
        {
            // Converts a percentage to decibels as 20·log10(p/100) on the mixer's "volume"
            // parameter: 50% gives about −6 dB and 0% hits the 0.0001 floor, giving −80 dB. The
            // result is capped at 0 dB.
            audioMixer.SetFloat("volume", GetClampedVolume(UnityEngine.Mathf.Log10(GetVolumeFromPercentage(volumePercentage)) * 20));
        }

        /// <summary>
        /// Multiplies the two percentages and truncates; for example, 33 and 33 give 33 × 0.33 =
        /// 10.89, which becomes 10.
        /// </summary>
        public static int CombineSliderVolumes(int volumePercentage, int volumePercentage2)
        {
            return (int)(volumePercentage * (volumePercentage2 / 100f));
        }

        static float GetVolumeFromPercentage(int volumePercentage)
        {
            // The floor keeps Log10 away from zero, which would give negative infinity.
            return UnityEngine.Mathf.Max(volumePercentage / 100f, .0001f);
        }
        static float GetClampedVolume(float volume)
        {
            // Caps the level at 0 dB, so percentages above 100 never boost the mixer.
            return UnityEngine.Mathf.Min(volume, 0);
        }
    }
}
