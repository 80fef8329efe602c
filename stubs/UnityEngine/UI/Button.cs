// Stand-in for Unity's UnityEngine.UI.Button: onClick is a real UnityEvent (nothing clicks it but code).
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override void CopyFrom(Component source, Func<Object, Object> remap)
        {
            base.CopyFrom(source, remap);
            onClick = ((Button)source).onClick.CloneFor<ButtonClickedEvent>(remap);
        }
    }
}
