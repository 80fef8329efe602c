/*
 * Fills one scoreboard row and keeps the raw score in a public field. When a class name is given,
 * it is added after the username in grey.
 */
using VALVOLIX.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class ScoreboardLineUI : MonoBehaviour
    {
        public Text usernameText;
        public Text killsText;
        public Text deathsText;
        public Text scoreText;
        public float score;

        public void InitFrom(string username, string className, int kills, int deaths, float score)
        {
            this.score = score;
            usernameText.text = username + (className == null ? "" : ColorUtils.RichTextColorWrap($" - {className}", 0xC5C5C5u));
            killsText.text = kills.ToString();
            deathsText.text = deaths.ToString();
            // Whole scores show with no decimals, so 12 gives "12" and 12.5 gives "12.5".
            scoreText.text = string.Format(score % 1 == 0 ? "{0:0}" : "{0:0.0}", score);
        }
    }
}
