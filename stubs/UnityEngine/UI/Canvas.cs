// Stand-in for Unity's UnityEngine.Canvas and UnityEngine.UI.CanvasScaler (state only; nothing is drawn).
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;

        public Camera worldCamera { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
    }
}
