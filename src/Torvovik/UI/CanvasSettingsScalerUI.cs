/*
 * Keeps a canvas's scale factor in step with the saved settings, following either the world scale
 * or the UI scale depending on useWorldScale. Awake applies the current value, falling back to 1
 * when no settings are saved, and subscribes to the matching change event. OnDestroy removes both
 * handlers, and removing a handler that was never added has no effect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    [RequireComponent(typeof(Canvas), typeof(CanvasScaler))]
    public class CanvasSettingsScalerUI : MonoBehaviour
    {
        public Canvas canvas;
        public bool useWorldScale;

        /// <summary>
        /// Unity calls Reset when the component is added in the editor, which fills in the required
        /// Canvas.
        /// </summary>
        private void Reset()
        {
            canvas = GetComponent<Canvas>();
        }
        
        private void Awake()
        {
            canvas.scaleFactor = (useWorldScale ? Settings.SavedSettingsData?.WorldScale : Settings.SavedSettingsData?.UIScale) ?? 1;
            
            if (useWorldScale)
            {
                Settings.WorldScaleChanged += OnWorldScaleChanged;
            }
            else
            {
                Settings.UIScaleChanged += OnUIScaleChanged;
            }
        }

        private void OnDestroy()
        {
            Settings.WorldScaleChanged -= OnWorldScaleChanged;
            Settings.UIScaleChanged -= OnUIScaleChanged;
        }

        /// <summary>
        /// The world scale arrives as the event argument, while a UI scale change is re-read from
        /// the saved settings.
        /// </summary>
        private void OnWorldScaleChanged(int scale)
        {
            canvas.scaleFactor = scale;
        }

        private void OnUIScaleChanged()
        {
            canvas.scaleFactor = Settings.SavedSettingsData?.UIScale ?? 1;
        }
    }
}
