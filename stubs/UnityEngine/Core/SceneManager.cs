// Stand-in for Unity's UnityEngine.SceneManagement.SceneManager (only the first scene exists; LoadScene logs).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName)
        {
            // The current scene stays, unlike in Unity, where it is replaced.
            Debug.Log("[SceneManager] LoadScene(\"" + sceneName + "\") ignored: the stand-in runs only the first scene.");
        }
    }
}
