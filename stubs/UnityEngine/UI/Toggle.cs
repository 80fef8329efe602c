// Stand-in for Unity's UnityEngine.UI.Toggle: isOn fires onValueChanged only when the value changes; turned on, it turns off the other toggles of its group.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        public ToggleEvent onValueChanged = new ToggleEvent();

        public ToggleGroup group;

        private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn != value)
                {
                    m_IsOn = value;
                    if (value && !(group is null))
                        foreach (var behaviour in PlayerLoopStandIn.Behaviours.ToArray())
                            if (behaviour is Toggle other && other != this && other.group == group)
                                other.isOn = false;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            // Unity's version still turns the group's other toggles off silently; this stub only
            // stores the value.
            m_IsOn = value;
        }

        internal override void CopyFrom(Component source, Func<Object, Object> remap)
        {
            base.CopyFrom(source, remap);
            onValueChanged = ((Toggle)source).onValueChanged.CloneFor<ToggleEvent>(remap);
        }
    }
}
