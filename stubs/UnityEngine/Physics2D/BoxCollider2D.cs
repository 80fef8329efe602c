// Stand-in for Unity's UnityEngine.BoxCollider2D (an axis-aligned box; rotation is ignored).
namespace UnityEngine
{
    public class BoxCollider2D : Collider2D
    {
        public BoxCollider2D()
        {
            Physics2D.s_Boxes.Add(this);
        }

        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        internal override Vector2 ShapeSize => size;
    }
}
