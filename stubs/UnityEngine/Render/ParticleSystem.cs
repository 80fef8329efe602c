// Stand-in for Unity's UnityEngine.ParticleSystem: no particles are simulated or drawn; the main module has Unity's default duration.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        public struct MainModule
        {
            public float duration => 5f;
        }

        public MainModule main => new MainModule();

        public void Play()
        {
        }

        public void Simulate(float t)
        {
        }
    }
}
