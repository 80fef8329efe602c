// Stand-in for Unity's UnityEngine.RectTransform (anchors, pivot, sizeDelta; rect and anchoredPosition computed from them and the parent's rect).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set
            {
                Vector2 position = anchoredPosition;
                m_AnchorMin = value;
                anchoredPosition = position;
            }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set
            {
                Vector2 position = anchoredPosition;
                m_AnchorMax = value;
                anchoredPosition = position;
            }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set
            {
                Vector2 position = anchoredPosition;
                m_Pivot = value;
                anchoredPosition = position;
            }
        }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The pivot's position relative to the anchor reference point (the anchors interpolated by the pivot in the parent's rect).
        public Vector2 anchoredPosition
        {
            get
            {
                // Only localPosition is stored, so resizing or re-anchoring the parent shifts
                // anchoredPosition here; in Unity the anchoredPosition is kept and the child moves
                // instead.
                Vector3 local = localPosition;
                Vector2 reference = AnchorReference();
                return new Vector2(local.x - reference.x, local.y - reference.y);
            }
            set
            {
                Vector2 reference = AnchorReference();
                localPosition = new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z);
            }
        }

        public Rect rect
        {
            get
            {
                Rect parentRect = parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
                float width = sizeDelta.x + (m_AnchorMax.x - m_AnchorMin.x) * parentRect.width;
                float height = sizeDelta.y + (m_AnchorMax.y - m_AnchorMin.y) * parentRect.height;
                return new Rect(-m_Pivot.x * width, -m_Pivot.y * height, width, height);
            }
        }

        private Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p))
            {
                return new Vector2(0f, 0f);
            }
            Rect r = p.rect;
            return new Vector2(
                r.x + (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x) * r.width,
                r.y + (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y) * r.height);
        }
    }
}
