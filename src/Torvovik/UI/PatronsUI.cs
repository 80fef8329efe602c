/*
 * Opening this panel closes the profile panel. Its button opens an external web page in the
 * browser with the signed-in user's id in the query.
 */
using Data;
using UnityEngine;

namespace Torvovik.UI
{
    public class PatronsUI : MonoBehaviour
    {
        private void OnEnable()
        {
            WorldMenuUI.Instance.profileUI.Close();
        }

        public void GoToPatreon()
        {
            Application.OpenURL("https://game-site.example/patreon?user_id=" + UserAuthDatumHolder.UserAuthDatum.UserDatum.Id);
        }
    }
}
