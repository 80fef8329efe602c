/*
 * Shows one of three leaderboards, chosen by toggles and requested by id: 0 for users by level, 1
 * for the current world's best scores, 2 for the signed-in user's scores in that world. Each Show
 * method either redraws from a cached array or sends a load request and shows a loading note.
 * OnDBLoadedLeaderboardsMessage decompresses the JSON reply, caches it by id and draws it. Every
 * redraw removes all lines, then adds a header line and one line per entry. The world toggles are
 * visible only in Runner-mode matches, and their caches are cleared on disable so they reload next
 * time, while the user-level cache is kept.
 */
using System;
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using VALVOLIX.Utils;
using Data;
using Data.Stats;
using Torvovik.Network;
using Tiles;
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI {
	public class LeaderboardsUI : MonoBehaviour {
		public Toggle usersLevelsToggle, worldBestScoresToggle, worldMyScoresToggle;
		public Text infoText;
		public GameObject leaderboardLine, leaderboardLineHolder;
		readonly List<LeaderboardLineUI> leaderboardLines = new List<LeaderboardLineUI>();
		LeaderboardDatum[] usersLeaderboardData, worldBestLeaderboardData, worldMyScoresLeaderboardData;

		void Awake() {
			Main.ClientToMasterServer.DBLoadedLeaderboardsMessage += OnDBLoadedLeaderboardsMessage;
		}

		/// <summary>
		/// In a Runner-mode match the best-scores board is preselected; otherwise only the
		/// user-level toggle is visible, and it is selected.
		/// </summary>
		void OnEnable() {
			if (Main.MainClientToMasterServer.Match != null && Main.MainClientToMasterServer.Match.MatchDatum.WorldDatum.Mode == WorldDatumMode.Runner) {
				worldBestScoresToggle.gameObject.SetActive(true);
				worldMyScoresToggle.gameObject.SetActive(true);

				usersLevelsToggle.isOn = false;
				worldBestScoresToggle.isOn = true;
				worldMyScoresToggle.isOn = false;
			}
			else {
				worldBestScoresToggle.gameObject.SetActive(false);
				worldMyScoresToggle.gameObject.SetActive(false);

				usersLevelsToggle.isOn = true;
				worldBestScoresToggle.isOn = false;
				worldMyScoresToggle.isOn = false;
			}

			WorldMenuUI.Instance.profileUI.Close();
		}

		void OnDisable() {
			worldBestLeaderboardData = null;
			worldMyScoresLeaderboardData = null;

			// Turns the toggles off without firing their change events.
			worldBestScoresToggle.SetIsOnWithoutNotify(false);
			worldMyScoresToggle.SetIsOnWithoutNotify(false);
		}

		void OnDestroy() {
			Main.ClientToMasterServer.DBLoadedLeaderboardsMessage -= OnDBLoadedLeaderboardsMessage;
		}

		void OnDBLoadedLeaderboardsMessage(DVNConnection connection, DVNMessage message) {
			DBLoadedLeaderboardsMessage loadedLeaderboardsMessage = message.ReadMessage<DBLoadedLeaderboardsMessage>();
			LeaderboardDatum[] leaderboardData = DVJson.FromJson<LeaderboardDatum[]>(DVDataCompressor.Decompress(loadedLeaderboardsMessage.leaderboardDataJson));

			// User-level data is cached even when its toggle is off, but a world reply that
			// arrives after its toggle was turned off is discarded and not cached.
			if (loadedLeaderboardsMessage.id == 0) {
				usersLeaderboardData = leaderboardData;
				if (usersLevelsToggle.isOn) DisplayUsers(leaderboardData);
			}
			else if (loadedLeaderboardsMessage.id == 1) {
				if (!worldBestScoresToggle.isOn) return;
				worldBestLeaderboardData = leaderboardData;
				DisplayRunnerWorld(leaderboardData);
			}
			else if (loadedLeaderboardsMessage.id == 2) {
				if (!worldMyScoresToggle.isOn) return;
				worldMyScoresLeaderboardData = leaderboardData;
				DisplayRunnerWorld(leaderboardData);
			}
			else DVConsole.LogWarning($"[{GetType().Name}] Unknown leaderboard-{loadedLeaderboardsMessage.id}");
		}

		void AddLeaderboardLine(int index, string top, string username, string score) {
			LeaderboardLineUI leaderboardLineUI = Instantiate(leaderboardLine, leaderboardLineHolder.transform).GetComponent<LeaderboardLineUI>();

			leaderboardLineUI.Init(index, top, username, score);

			leaderboardLines.Add(leaderboardLineUI);
		}

		void RemoveLeaderboardLines() {
			foreach (LeaderboardLineUI leaderboardLineUI in leaderboardLines) Destroy(leaderboardLineUI.gameObject);

			leaderboardLines.Clear();

			infoText.gameObject.SetActive(false);
		}

		void DisplayUsers(LeaderboardDatum[] leaderboardData) {
			// The shown level is one above GetCurrentLevel, so a result of 0 displays as "1".
			AddLeaderboardLines(leaderboardData, "Level", leaderboardDatum => $"{UserStats.GetCurrentLevel(leaderboardDatum.Experience) + 1}");
		}

		void DisplayRunnerWorld(LeaderboardDatum[] leaderboardData) {
			// Scores are sync-frame counts, converted to a time and formatted; a null string
			// becomes empty.
			AddLeaderboardLines(leaderboardData, "Time", leaderboardDatum => DateUtils.SecondsToStringWithMillisecondsColor(DVTileWorld.SyncFrameToTime((int) leaderboardDatum.Score)) ?? "");

			MatchDatum matchDatum = Main.MainClientToMasterServer.Match.MatchDatum;

			// RemoveLeaderboardLines hides infoText, so here it is refilled with the lobby label
			// or the world name and creator, then shown again.
			infoText.text = matchDatum.IsLobby ? "Lobby" : matchDatum.WorldDatum.Name + " " + ColorUtils.RichTextColorWrap("by", 0xC5C5C5) + " " + matchDatum.WorldDatum.Creator;

			infoText.gameObject.SetActive(true);
		}

		void AddLeaderboardLines(LeaderboardDatum[] leaderboardData, string scoreTitle, Func<LeaderboardDatum, string> getScore) {
			RemoveLeaderboardLines();

			// The header row uses index -1 so it gets no icon; data rows use indices from 0, with
			// rank text starting at "1".
			AddLeaderboardLine(-1, "Top", "Username", scoreTitle);

			for (int i = 0; i < leaderboardData.Length; i++) {
				LeaderboardDatum leaderboardDatum = leaderboardData[i];

				AddLeaderboardLine(i, $"{i + 1}", leaderboardDatum.Username, getScore(leaderboardDatum));
			}
		}

		/// <summary>
		/// Turning the toggle off clears the lines. Turning it on draws cached data, or requests it
		/// and lets the reply handler draw it. The other two Show methods follow the same pattern
		/// with their own id.
		/// </summary>
		public void ShowUserLevels() {
			if (usersLevelsToggle.isOn) {
				if (usersLeaderboardData != null) DisplayUsers(usersLeaderboardData);
				else {
					infoText.text = "Loading top users by level";
					infoText.gameObject.SetActive(true);

					Main.ClientToMasterServer.Network.Send(new DBLoadLeaderboardsMessage {
						id = 0
					});
				}
			}
			else RemoveLeaderboardLines();
		}

		public void ShowWorldBestScores() {
			if (worldBestScoresToggle.isOn) {
				if (worldBestLeaderboardData != null) DisplayRunnerWorld(worldBestLeaderboardData);
				else {
					infoText.text = "Loading best scores";
					infoText.gameObject.SetActive(true);

					Main.ClientToMasterServer.Network.Send(new DBLoadLeaderboardsMessage {
						id = 1,
						worldId = Main.MainClientToMasterServer.Match.MatchDatum.WorldDatum.Id
					});
				}
			}
			else RemoveLeaderboardLines();
		}

		public void ShowWorldMyScores() {
			if (worldMyScoresToggle.isOn) {
				if (worldMyScoresLeaderboardData != null) DisplayRunnerWorld(worldMyScoresLeaderboardData);
				else {
					infoText.text = "Loading scores of " + UserAuthDatumHolder.UserAuthDatum.UserDatum.Username;
					infoText.gameObject.SetActive(true);

					// A user's own scores need both the world ID and the user ID.
					Main.ClientToMasterServer.Network.Send(new DBLoadLeaderboardsMessage {
						id = 2,
						worldId = Main.MainClientToMasterServer.Match.MatchDatum.WorldDatum.Id,
						userId = UserAuthDatumHolder.UserAuthDatum.UserDatum.Id
					});
				}
			}
			else RemoveLeaderboardLines();
		}
	}
}
