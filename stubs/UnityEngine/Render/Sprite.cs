// Stand-in for Unity's UnityEngine.Sprite: a blank 32x32 placeholder (32 pixels per unit, centred pivot) on its own blank texture.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private readonly Texture2D m_Texture;
        private readonly Rect m_Rect;
        private readonly float m_PixelsPerUnit;

        internal Sprite()
        {
            m_Texture = new Texture2D();
            m_Rect = new Rect(0f, 0f, 32f, 32f);
            m_PixelsPerUnit = 32f;
        }

        public Texture2D texture => m_Texture;

        public Rect rect => m_Rect;

        public Rect textureRect => m_Rect;

        public Bounds bounds => new Bounds(new Vector3(0f, 0f, 0f), new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0f));
    }
}
