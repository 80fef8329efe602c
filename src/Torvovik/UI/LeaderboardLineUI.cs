/*
 * Shows one leaderboard row. Indices 0 to 2 replace the placeholder with a rank icon: the second-
 * and third-place sprites for 1 and 2, and the image's own sprite for 0. The header's -1 and ranks
 * from 3 up keep the placeholder.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI {
	public class LeaderboardLineUI : MonoBehaviour {
		public Image icon;
		public GameObject iconPlaceholder;
		public Text top, username, score;
		public Sprite secondPlace, thirdPlace;

		public void Init(int topIndex, string top, string username, string score) {
			this.top.text = top;
			this.username.text = username;
			this.score.text = score;

			if (topIndex > -1 && topIndex < 3) {
				iconPlaceholder.SetActive(false);
				icon.gameObject.SetActive(true);

				if (topIndex == 1) icon.sprite = secondPlace;
				else if (topIndex == 2) icon.sprite = thirdPlace;
			}
		}
	}
}
