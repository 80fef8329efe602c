/*
 * Drives the scoreboard panel: player lines, earned item boxes, coins and experience, the world
 * name and match timers. Init(WorldMode) must run first, because it hides the panel and clears old
 * content. Init(MatchDatum) then shows the match-timer block only for matches with a nonzero
 * Duration. While that block is active, Update refreshes the countdown on each frame. Once less
 * than a minute remains, it posts a single live "Match ends in" notification. EndMatch switches
 * the block to the new-match countdown and extends the timer by the entry delay.
 */
using VALVOLIX.Utils;
using GameModes;
using Data;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI
{
    public class ScoreboardUI : MonoBehaviour
    {
        public GameObject line;
        public Transform linesHolder;

        public Transform matchInfoTransform;
        public Text newMatchTimerText;
        public Text newMatchInText;
        public Text matchEndsInText;
        public Text worldNameText;

        public Text coinsText;
        public Text experienceText;

        public Transform itemsHolder;
        public GameObject itemBox;

        WorldMode worldMode;
        /// <summary>
        /// This delay is added to the time left, so after EndMatch the timer counts down to the
        /// next match entry.
        /// </summary>
        float newMatchEnterDelay;
        /// <summary>
        /// This flag makes sure only one match-end notification is posted.
        /// </summary>
        bool newMatchEndNotified;

        public void Init(WorldMode worldMode)
        {
            this.worldMode = worldMode;

            gameObject.SetActive(false);
            matchInfoTransform.gameObject.SetActive(false);
            RemoveAll();
            UpdateUserStats("0", "0");
        }

        public void Init(MatchDatum matchDatum)
        {
            worldNameText.text = matchDatum.IsLobby ? "Lobby" : matchDatum.WorldDatum.Name + " " + ColorUtils.RichTextColorWrap("by", 0xC5C5C5u) + " " + matchDatum.WorldDatum.Creator;
            if (matchDatum.Duration != 0)
            {
                matchInfoTransform.gameObject.SetActive(true);
                newMatchInText.gameObject.SetActive(false);
                matchEndsInText.gameObject.SetActive(true);
            }
        }

        public void UpdateUserStats(Data.Stats.UserStats userStats)
        {
            UpdateUserStats(userStats.Coins.ToString(), userStats.Experience.ToString());
        }

        void UpdateUserStats(string coins, string experience)
        {
            coinsText.text = coins;
            experienceText.text = experience;
        }

        void Update()
        {
            if (matchInfoTransform.gameObject.activeSelf)
            {
                if (!newMatchEndNotified)
                {
                    // For example, a Duration of 300 and a world time of 250.4 round to 50
                    // seconds, which is below 60. The notification is then posted with a lifetime
                    // of 50 seconds.
                    int matchLeftSeconds = Mathf.RoundToInt(worldMode.MatchDatum.Duration - worldMode.World.Time);
                    if (matchLeftSeconds < 60)
                    {
                        newMatchEndNotified = true;
                        // The lambda reads the times again on each frame, so the notification
                        // counts down on its own.
                        worldMode.NotificationsUI.Add((currentText) => $"Match ends in: {Mathf.RoundToInt(worldMode.MatchDatum.Duration - worldMode.World.Time)}", matchLeftSeconds);
                    }
                }

                // For example, a Duration of 300, a world time of 310 and a delay of 15 give 5
                // seconds. A null result from SecondsToString becomes an empty string.
                newMatchTimerText.text = DateUtils.SecondsToString(Mathf.RoundToInt(worldMode.MatchDatum.Duration - worldMode.World.Time + newMatchEnterDelay)) ?? "";
            }
        }

        public ScoreboardLineUI AddLine(string username, string className, int kills, int deaths, float score)
        {
            ScoreboardLineUI scoreboardLineUI = Instantiate(line, linesHolder).GetComponent<ScoreboardLineUI>();
            scoreboardLineUI.InitFrom(username, className, kills, deaths, score);
            return scoreboardLineUI;
        }

        public void AddItem(InventoryItem inventoryItem)
        {
            // A null pagination list together with disableButtons true makes these item boxes
            // display-only.
            Instantiate(itemBox, itemsHolder).GetComponent<InventoryItemBoxUI>().Init(inventoryItem, null, true, true);
        }

        void RemoveAll()
        {
            RemoveLines();
            // Destroy takes effect at the end of the frame, so iterating the children while
            // destroying them is allowed.
            foreach (Transform child in itemsHolder)
            {
                Destroy(child.gameObject);
            }
        }

        public void RemoveLines()
        {
            foreach (Transform child in linesHolder)
            {
                Destroy(child.gameObject);
            }
        }

        public void EndMatch(float newMatchEnterDelay)
        {
            this.newMatchEnterDelay = newMatchEnterDelay;

            // The Visible setter refuses to show the panel for editor matches, but the match-info
            // block below is still activated.
            Visible = true;
            matchInfoTransform.gameObject.SetActive(true);
            newMatchInText.gameObject.SetActive(true);
            matchEndsInText.gameObject.SetActive(false);
        }

        public bool Visible
        {
            get
            {
                // activeInHierarchy means a hidden parent also counts as not visible.
                return gameObject.activeInHierarchy;
            }
            set
            {
                if (value)
                {
                    // The scoreboard is never shown in editor matches.
                    if (worldMode.MatchDatum.Editor)
                    {
                        return;
                    }
                    gameObject.SetActive(true);
                }
                else
                {
                    gameObject.SetActive(false);
                }
            }
        }
    }
}
