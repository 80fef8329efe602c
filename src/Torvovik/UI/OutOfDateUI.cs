/*
 * Button handlers for an out-of-date client: one opens an update page with the app version and
 * platform in the query and quits, the other only quits.
 */
using UnityEngine;

namespace Torvovik.UI
{
    public class OutOfDateUI : MonoBehaviour
    {
        public void GetUpdate()
        {
            Application.OpenURL($"http://game-site.example/update?version={Application.version}&platform={Application.platform}");
            Main.QuitGame();
        }

        public void QuitGame()
        {
            Main.QuitGame();
        }
    }
}
