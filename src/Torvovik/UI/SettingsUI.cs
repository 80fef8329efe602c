/*
 * Drives the settings panel. Awake loads the audio, display and resolution controls from
 * SavedSettingsData and wires their handlers. Most handlers write back to SavedSettingsData and
 * apply at once: mixer volume, frame rate and vSync. Resolution, full-screen mode and the two
 * scale toggles are only staged in fields until ApplyResolution runs. Update keeps the applied
 * size in step with the real screen and mirrors the network-stats state into its toggle, and
 * OnDisable saves, so every value a handler wrote is persisted when the panel hides.
 */
using VALVOLIX;
using VALVOLIX.UI;
using Torvovik.Audio;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using static Torvovik.Settings;

namespace Torvovik.UI
{
    public class SettingsUI : MonoBehaviour
    {
        public SliderNumberInputUI masterVolumeSlider;
        public SliderNumberInputUI musicVolumeSlider;
        public SliderNumberInputUI sfxVolumeSlider;
        public SliderNumberInputUI uiVolumeSlider;
        public SliderNumberInputUI maxFPSSlider;
        public Toggle vSyncToggle;
        public Dropdown resolutionDropdown;
        public Dropdown fullScreenModeDropdown;
        public Toggle scaledWorldToggle;
        public Toggle scaledUIToggle;
        public Toggle netStatsToggle;

        /// <summary>
        /// Entries from SettingsData.Resolutions that fit the display, plus fullResolution if none
        /// matched it; dropdown option i is resolutions[i].
        /// </summary>
        private List<Resolution> resolutions;
        /// <summary>
        /// Kept in the same order as the three full-screen dropdown options, so a dropdown index
        /// maps directly to a mode.
        /// </summary>
        private FullScreenMode[] fullScreenModes;

        // Applied values.
        private Resolution resolution;

        // On screen values.
        private Resolution selectedResolution;
        private FullScreenMode fullScreenMode;

        /// <summary>
        /// Index of fullResolution in resolutions, which is forced into the dropdown when a
        /// non-windowed mode is picked; it is -1 only until InitResolutions sets it.
        /// </summary>
        private int fullResolutionIndex = -1;

        private Resolution fullResolution;

        private void Awake()
        {
            InitAudio();
            InitDisplay();
            InitResolutions();
            netStatsToggle.onValueChanged.AddListener(OnNetStatsChanged);
        }

        private void OnNetStatsChanged(bool value)
        {
            DVConsole.Command(DVConsoleCommand.net_stats.ToString(), value.ToString());
        }

        // Update while this component is enabled.
        private void Update()
        {
            // resolution starts as a default struct with zero size, so the first Update always
            // calls ApplyResolution. Later, a size change made outside this panel sends the screen
            // back to selectedResolution through ApplyResolution.
            if (Screen.width != resolution.width || Screen.height != resolution.height)
                ApplyResolution();

            // Copies the live NetStats state into the saved data every frame and shows it without
            // notifying, so OnNetStatsChanged does not run the console command again.
            SavedSettingsData.NetStats = NetStats.Active;
            netStatsToggle.SetIsOnWithoutNotify(SavedSettingsData.NetStats);
        }

        // On Enable this component.
        private void OnEnable()
        {
            WorldMenuUI.Instance.profileUI.Close();
        }

        // On Disable this component.
        private void OnDisable()
        {
            // Handlers only change SavedSettingsData in memory; this save on hide is what persists
            // them.
            Settings.Save();
        }

        private void InitAudio()
        {
            masterVolumeSlider.SetValue(SavedSettingsData.MasterVolume, true);
            musicVolumeSlider.SetValue(SavedSettingsData.MusicVolume, true);
            sfxVolumeSlider.SetValue(SavedSettingsData.SFXVolume, true);
            uiVolumeSlider.SetValue(SavedSettingsData.UIVolume, true);

            // Handlers are attached only after the saved values are shown, so loading does not run
            // them.
            masterVolumeSlider.onValueChanged += OnMasterVolumeChanged;
            musicVolumeSlider.onValueChanged += OnMusicVolumeChanged;
            sfxVolumeSlider.onValueChanged += OnSFXVolumeChanged;
            uiVolumeSlider.onValueChanged += OnUIVolumeChanged;
        }
        private void OnMasterVolumeChanged(int volumePercentage)
        {
            SavedSettingsData.MasterVolume = volumePercentage;

            // The master level scales every channel, so each of the three mixers is recomputed
            // from master and that channel's saved level.
            SetVolume(AudioManager.Instance.Music.audioMixer, CombineSliderVolumes(volumePercentage, SavedSettingsData.MusicVolume));
            SetVolume(AudioManager.Instance.SFX.audioMixer, CombineSliderVolumes(volumePercentage, SavedSettingsData.SFXVolume));
            SetVolume(AudioManager.Instance.UI.audioMixer, CombineSliderVolumes(volumePercentage, SavedSettingsData.UIVolume));
        }
        private void OnMusicVolumeChanged(int volumePercentage)
        {
            SavedSettingsData.MusicVolume = volumePercentage;
            SetVolume(AudioManager.Instance.Music.audioMixer, CombineSliderVolumes(volumePercentage, SavedSettingsData.MasterVolume));
        }
        private void OnSFXVolumeChanged(int volumePercentage)
        {
            SavedSettingsData.SFXVolume = volumePercentage;
            SetVolume(AudioManager.Instance.SFX.audioMixer, CombineSliderVolumes(volumePercentage, SavedSettingsData.MasterVolume));
        }
        private void OnUIVolumeChanged(int volumePercentage)
        {
            SavedSettingsData.UIVolume = volumePercentage;
            SetVolume(AudioManager.Instance.UI.audioMixer, CombineSliderVolumes(volumePercentage, SavedSettingsData.MasterVolume));
        }

        private void InitDisplay()
        {
            maxFPSSlider.SetValue(SavedSettingsData.MaxFPS, true);
            maxFPSSlider.onValueChanged += OnMaxFPSChanged;
            vSyncToggle.isOn = SavedSettingsData.VSync;
            vSyncToggle.onValueChanged.AddListener(OnVSyncToggleValueChanged);
            maxFPSSlider.gameObject.SetActive(!vSyncToggle.isOn);
        }
        private void OnMaxFPSChanged(int value)
        {
            SavedSettingsData.MaxFPS = value;
            Application.targetFrameRate = value;
        }
        private void OnVSyncToggleValueChanged(bool value)
        {
            SavedSettingsData.VSync = value;
            // vSyncCount 1 syncs each frame to a vertical blank, and 0 turns sync off.
            QualitySettings.vSyncCount = value ? 1 : 0;
            maxFPSSlider.gameObject.SetActive(!value);
        }

        private void InitResolutions()
        {
            resolutions = new List<Resolution>();

            fullResolution = Screen.resolutions[Screen.resolutions.Length - 1];

            foreach (var resolution in SettingsData.Resolutions)
            {
                Resolution r = resolution.AsResolution;

                if (resolution.Width <= Display.main.systemWidth && resolution.Height <= Display.main.systemHeight)
                {
                    resolutions.Add(r);

                    if (r.width == fullResolution.width && r.height == fullResolution.height)
                        fullResolutionIndex = resolutions.Count - 1;
                }
            }

            // If no preset matched the full resolution, it is appended, so the full-screen lock
            // always has an entry to select.
            if (fullResolutionIndex == -1)
            {
                resolutions.Add(fullResolution);
                fullResolutionIndex = resolutions.Count - 1;
            }

            resolutionDropdown.AddOptions(resolutions.Select(r =>
            {
                string aspectRatioString = "";

                // Ratio times 100, truncated. 1920x1080 gives 177 (16:9) and 1920x1200 gives 160
                // (16:10); any other ratio, such as 1280x1024 at 125, leaves the parentheses
                // empty.
                int integerAspectRatio = (int)((float)r.width / r.height * 100);

                if (integerAspectRatio == 177)
                    aspectRatioString = "16:9";
                else if (integerAspectRatio == 160)
                    aspectRatioString = "16:10";

                return $"{r.width}x{r.height} ({aspectRatioString})";
            }).ToList());

            fullScreenModes = new FullScreenMode[] { FullScreenMode.Windowed, FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen };
            var modes = new List<string>(3) { "Windowed", "Fullscreen (Windowed)", "Fullscreen" };

            fullScreenModeDropdown.AddOptions(modes);

            // Preselects the entry matching the current screen size. If none matches,
            // selectedResolution keeps zero size and ApplyResolution falls back to the current
            // screen.
            for (int i = 0; i < resolutions.Count; i++)
            {
                var resolution = resolutions[i];
                if (resolution.width == Screen.width && resolution.height == Screen.height)
                {
                    resolutionDropdown.value = i;
                    selectedResolution = resolution;
                    break;
                }
            }

            fullScreenMode = Screen.fullScreenMode;
            fullScreenModeDropdown.value = System.Array.IndexOf(fullScreenModes, fullScreenMode);

            // Listeners are added after the initial values are set, so setting Dropdown.value
            // above does not run the change handlers.
            resolutionDropdown.onValueChanged.AddListener(OnResolutionChanged);
            fullScreenModeDropdown.onValueChanged.AddListener(OnFullScreenModeChanged);

            // Any saved scale other than 1 shows the toggle on; UpdateScaleModeAvailability may
            // then force it off on a short screen.
            scaledWorldToggle.isOn = SavedSettingsData.WorldScale != 1;
            scaledUIToggle.isOn = SavedSettingsData.UIScale != 1;

            UpdateScaleModeAvailability(Screen.height);
        }

        /// <summary>
        /// Below its height threshold each scale toggle is hidden, disabled and cleared, so
        /// ApplyResolution then passes scale 1 for it.
        /// </summary>
        private void UpdateScaleModeAvailability(int height)
        {
            scaledWorldToggle.interactable = height >= SCALING_WORLD_ENABLED_HEIGHT;

            if (!scaledWorldToggle.interactable)
                scaledWorldToggle.isOn = false;

            scaledWorldToggle.gameObject.SetActive(scaledWorldToggle.interactable);

            scaledUIToggle.interactable = height >= SCALING_UI_ENABLED_HEIGHT;

            if (!scaledUIToggle.interactable)
                scaledUIToggle.isOn = false;

            scaledUIToggle.gameObject.SetActive(scaledUIToggle.interactable);
        }

        private void OnResolutionChanged(int i)
        {
            selectedResolution = resolutions[i];
            UpdateScaleModeAvailability(selectedResolution.height);
            // Picking a resolution sets both toggles on whenever the height allows scaling,
            // replacing any earlier choice.
            scaledWorldToggle.isOn = selectedResolution.height >= SCALING_WORLD_ENABLED_HEIGHT;
            scaledUIToggle.isOn = selectedResolution.height >= SCALING_UI_ENABLED_HEIGHT;

            DVConsole.Log($"[{nameof(SettingsUI)}] {selectedResolution.width}x{selectedResolution.height} ({selectedResolution.refreshRate}Hz) - {fullScreenMode}");
        }
        private void OnFullScreenModeChanged(int i)
        {
            fullScreenMode = fullScreenModes[i];
            // Only windowed mode lets the user pick a size; other modes pin the dropdown to
            // fullResolutionIndex. When that changes the index, OnResolutionChanged runs and
            // selectedResolution becomes the full resolution.
            resolutionDropdown.interactable = fullScreenMode == FullScreenMode.Windowed;

            if (!resolutionDropdown.interactable)
            {
                resolutionDropdown.value = fullResolutionIndex;
            }
            else
                DVConsole.Log($"[{nameof(SettingsUI)}] {selectedResolution.width}x{selectedResolution.height} ({selectedResolution.refreshRate}Hz) - {fullScreenMode}");
        }

        public void ApplyResolution()
        {
            // Zero size means no dropdown entry matched the screen at start, so the current screen
            // size at 60 Hz is used instead.
            if (selectedResolution.width == 0 || selectedResolution.height == 0)
                selectedResolution = new Resolution
                {
                    width = Screen.width,
                    height = Screen.height,
                    refreshRate = 60
                };

            resolution = selectedResolution;

            // The mode counts too, so switching full-screen mode at the same size still goes
            // through Screen.SetResolution.
            bool resolutionChanged = Screen.width != selectedResolution.width || Screen.height != selectedResolution.height || Screen.fullScreenMode != fullScreenMode;

            if (!resolutionChanged)
            {
                // With nothing to resize, only the scale toggles are applied: on means 2, off
                // means 1.
                ApplyScaling(scaledWorldToggle.isOn ? 2 : 1, scaledUIToggle.isOn ? 2 : 1, resolution.width, resolution.height);

                DVConsole.Log($"[{nameof(SettingsUI)}] Apply Scaling");

                return;
            }

            Screen.SetResolution(resolution.width, resolution.height, fullScreenMode);
            // Toggle availability follows the new height before scaling, so a toggle that this
            // height disallows is cleared and applies as 1.
            UpdateScaleModeAvailability(resolution.height);

            ApplyScaling(scaledWorldToggle.isOn ? 2 : 1, scaledUIToggle.isOn ? 2 : 1, resolution.width, resolution.height);

            DVConsole.Log($"[{nameof(SettingsUI)}] Apply Resolution & Scaling");
        }
    }
}
