// Stand-in for Unity's UnityEngine.UI.Graphic, MaskableGraphic, Image, Text and UnityEngine.Font/TextAnchor (state only; nothing is drawn).
namespace UnityEngine
{
    public class Font : Object
    {
    }

    public enum TextAnchor
    {
        /// <summary>
        /// Only UpperLeft is defined here, where Unity's TextAnchor has nine anchors.
        /// </summary>
        UpperLeft = 0
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
    }
}
