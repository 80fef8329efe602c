// Stand-in for Unity's UnityEngine.Rigidbody2D (state holder; nothing is simulated, it only enables trigger messages).
namespace UnityEngine
{
    public class Rigidbody2D : Component
    {
        public bool isKinematic { get; set; }
    }
}
