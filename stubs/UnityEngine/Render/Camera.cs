// Stand-in for Unity's UnityEngine.Camera: an orthographic camera over the whole Screen, looking down +z; nothing is rendered.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

        public float nearClipPlane { get; set; } = 0.3f;

        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);

        private float HalfWidth => orthographicSize * Screen.width / Screen.height;

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 center = transform.position;
            // Camera rotation is ignored; Unity's Camera maps points through its full transform.
            return new Vector3(
                center.x + (position.x - 0.5f) * 2f * HalfWidth,
                center.y + (position.y - 0.5f) * 2f * orthographicSize,
                center.z + position.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(new Vector3(position.x / Screen.width, position.y / Screen.height, position.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 center = transform.position;
            return new Vector3(
                ((position.x - center.x) / (2f * HalfWidth) + 0.5f) * Screen.width,
                ((position.y - center.y) / (2f * orthographicSize) + 0.5f) * Screen.height,
                position.z - center.z);
        }
    }
}
