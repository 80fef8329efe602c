// Stand-in for Unity's UnityEngine.UI.LayoutElement, GridLayoutGroup and Mask (state only; no layout pass runs).
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }

        public float preferredWidth { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class GridLayoutGroup : MonoBehaviour
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
