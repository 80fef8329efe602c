/*
 * Links a Toggle to a TriggerUI. Turning the toggle on fires the trigger with true, turning it off
 * does nothing, and disabling this component fires it with false.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    [RequireComponent(typeof(TriggerUI))]
    public class ToggleTriggerUI : MonoBehaviour
    {
        public TriggerUI triggerUI;
        public Toggle toggle;

        private void Reset()
        {
            triggerUI = GetComponent<TriggerUI>();
        }

        private void Awake()
        {
            // A toggle that starts on fires the trigger at once.
            OnToggleValueChanged(toggle.isOn);
            toggle.onValueChanged.AddListener(OnToggleValueChanged);
        }

        private void OnToggleValueChanged(bool toggled)
        {
            if (toggled)
            {
                triggerUI.Trigger(toggled);
            }
        }

        private void OnDisable()
        {
            triggerUI.Trigger(false);
        }
    }
}
