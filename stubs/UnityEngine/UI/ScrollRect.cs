// Stand-in for Unity's UnityEngine.UI.ScrollRect: the normalized scroll position, firing onValueChanged on change; nothing scrolls by itself.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        private Vector2 m_NormalizedPosition = new Vector2(0f, 1f);

        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Vector2 normalizedPosition
        {
            get => m_NormalizedPosition;
            set
            {
                if (m_NormalizedPosition == value)
                {
                    return;
                }
                m_NormalizedPosition = value;
                // This stub raises the event at once from the setter; Unity raises it in
                // LateUpdate once the content has moved.
                onValueChanged.Invoke(value);
            }
        }

        public float verticalNormalizedPosition
        {
            get => m_NormalizedPosition.y;
            set => normalizedPosition = new Vector2(m_NormalizedPosition.x, value);
        }

        internal override void CopyFrom(Component source, Func<Object, Object> remap)
        {
            base.CopyFrom(source, remap);
            onValueChanged = ((ScrollRect)source).onValueChanged.CloneFor<ScrollRectEvent>(remap);
        }
    }
}
