/*
 * Handles the master server's profile messages for logged-in users. Most handlers find the
 * sender's UserAuthDatum by scanning AuthManager's auth list for the first entry with the same
 * connection. They then update the in-memory UserDatum and pass the new datum to the match server
 * through OnUserAuthDatumChanged. Some handlers also write to the database with DVDBManager, whose
 * callbacks run later and capture the datum they found. Item use and the server-side requests look
 * users up by auth token instead. On disconnect, the user's apparel and class are written back to
 * the database.
 */
using System;
using System.Collections.Generic;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using Data;
using Torvovik.Network;

namespace Torvovik.MasterServer
{
	public class ProfileManager
	{
		private MainMasterServer MasterServer { get; }

		public ProfileManager(MainMasterServer masterServer)
		{
			MasterServer = masterServer;

			masterServer.Disconnected += OnDisconnected;

			masterServer.ChangeFavoriteTilesMessage += OnChangeFavoriteTilesMessage;
			masterServer.ChangeApparelMessage += OnChangeApparelMessage;
			masterServer.UseInventoryItemMessage += OnUseInventoryItemMessage;
			masterServer.SetClassMessage += OnSetClassMessage;
			masterServer.RateWorldMessage += OnRateWorldMessage;

			masterServer.ServerGetUserAuthDatumMessage += OnServerGetUserAuthDatumMessage;
			masterServer.ServerSaveUserStatsSessionMessage += OnServerSaveUserStatsSessionMessage;
		}

		private void OnDisconnected(DVNConnection connection)
		{
			foreach (UserAuthDatum authDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values)
			{
				if (authDatum.Connection != connection)
				{
					continue;
				}

				// Only Apparel and ClassId are set in this lean datum, and it is serialized
				// without the "user" wrapper that the favourite-tiles save uses.
				UserAuthDatum leanAuthDatum = new UserAuthDatum
				{
					UserDatum = new UserDatum
					{
						Apparel = authDatum.UserDatum.Apparel,
						ClassId = authDatum.UserDatum.ClassId
					}
				};
				DVDBManager.PUTJson("users/" + authDatum.UserDatum.Id, DVJson.ToJson(leanAuthDatum),
					(json) =>
					{
						DVConsole.Log("[ProfileManager] Successfully saved user data for " + authDatum.UserDatum.Id);
					},
					(e) =>
					{
						DVConsole.LogError(e.ToString());
					});
				break;
			}
		}

		private void OnChangeFavoriteTilesMessage(DVNConnection connection, DVNMessage message)
		{
			ChangeFavoriteTilesMessage changeFavoriteTilesMessage = message.ReadMessage<ChangeFavoriteTilesMessage>();

			// The tiles arrive compressed and are decompressed before being parsed as a JSON list.
			List<FavoriteItem> favoriteTiles = DVJson.FromJson<List<FavoriteItem>>(
				DVDataCompressor.Decompress(changeFavoriteTilesMessage.favoriteTiles));

			foreach (UserAuthDatum authDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values)
			{
				if (authDatum.Connection != connection)
				{
					continue;
				}

				// This only writes to the database; the in-memory UserDatum and the match server
				// are not updated here.
				UserDatum datum = new UserDatum
				{
					FavoriteTiles = favoriteTiles
				};
				DVDBManager.PUTJson("users/" + authDatum.UserDatum.Id, DVJson.ToJsonWrapped(datum, "user"),
					(json) =>
					{
						DVConsole.Log("[ProfileManager] Successfully saved favorite tiles for " + authDatum.UserDatum.Id);
					},
					DVConsole.LogError);
				break;
			}
		}

		private void OnChangeApparelMessage(DVNConnection connection, DVNMessage message)
		{
			ChangeApparelMessage changeApparelMessage = message.ReadMessage<ChangeApparelMessage>();

			UserApparelDatum apparel = DVJson.FromJson<UserApparelDatum>(
				DVDataCompressor.Decompress(changeApparelMessage.apparelDatumJson));

			foreach (UserAuthDatum authDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values)
			{
				if (authDatum.Connection != connection)
				{
					continue;
				}

				// Apparel changes stay in memory and go to the match server; the database gets
				// them when the user disconnects.
				authDatum.UserDatum.Apparel = apparel;
				OnUserAuthDatumChanged(authDatum);
				break;
			}
		}

		private void OnUseInventoryItemMessage(DVNConnection connection, DVNMessage message)
		{
			UseInventoryItemMessage msg = message.ReadMessage<UseInventoryItemMessage>();

			if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out UserAuthDatum authDatum))
			{
				// The token has to belong to the connection that sent the message, or the request
				// is only logged.
				if (authDatum.Connection == connection)
				{
					// For example, item "42" for user "7" gives the route "items/42?user_id=7".
					string route = "items/" + msg.id + "?user_id=" + authDatum.UserDatum.Id;

					string json = DVJson.ToJsonWrapped(new InventoryItemUsedDatum { Used = true }, "item");
					DVDBManager.PUTJson(route, json,
						(j) =>
						{
							// The response's ItemId is used, not the request id, to decide which
							// collection gains the item.
							OnInventoryItemUsed(connection, authDatum, msg.id, DVJson.FromJson<InventoryItem>(j).ItemId);
						},
						(e) =>
						{
							DVConsole.LogError(e.ToString());
						});
					DVConsole.Log("[ProfileManager] Using item-" + msg.id);
				}
				else
				{
					DVConsole.LogWarning("[ProfileManager] OnUseInventoryItemMessage Provided AuthToken belongs to another Connection");
				}
			}
			else
			{
				DVConsole.LogWarning("[ProfileManager] OnUseInventoryItemMessage User sent invalid AuthToken");
			}
		}

		private void OnInventoryItemUsed(DVNConnection connection, UserAuthDatum userAuthDatum, string id, string itemId)
		{
			// The client is told the item was used before any collection changes. Items that are
			// neither a tile nor apparel return early, so the match server is not notified for
			// them.
			connection.Send(new InventoryItemUsedMessage { id = id }, false);
			DVConsole.Log("[ProfileManager] Item-" + id + " used");

			InventoryItem item = new InventoryItem
			{
				ItemId = itemId,
				HasInCollection = true
			};

			if (InventoryItem.AsTile(item) != null)
			{
				userAuthDatum.UserDatum.PaletteItems.Add(item.ItemId);
			}
			else if (InventoryItem.AsApparel(item) != null)
			{
				userAuthDatum.UserDatum.ApparelItems.Add(item.ItemId);
			}
			else
			{
				return;
			}

			OnUserAuthDatumChanged(userAuthDatum);
		}

		private void OnSetClassMessage(DVNConnection connection, DVNMessage message)
		{
			SetClassMessage setClassMessage = message.ReadMessage<SetClassMessage>();

			foreach (UserAuthDatum authDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values)
			{
				if (authDatum.Connection != connection)
				{
					continue;
				}

				authDatum.UserDatum.ClassId = setClassMessage.classId;
				OnUserAuthDatumChanged(authDatum);
				break;
			}
		}

		private void OnRateWorldMessage(DVNConnection connection, DVNMessage message)
		{
			RateWorldMessage msg = message.ReadMessage<RateWorldMessage>();

			foreach (UserAuthDatum authDatum in AuthManager.Instance.UserAuthDatumHolder.Auths.Values)
			{
				if (authDatum.Connection != connection)
				{
					continue;
				}

				// A value of 0 removes the rating; any other value is reduced to its sign, so 5
				// sends 1 and -3 sends -1.
				if (msg.value == 0)
				{
					string route = "worlds/" + msg.worldId + "/unrate";
					string json = DVJson.ToJson(new RateWorldDatum
					{
						UserId = authDatum.UserDatum.Id
					});
					DVDBManager.PUTJson(route, json,
						(j) =>
						{
							UserDatum userDatum = DVJson.FromJson<UserDatum>(j);
							// Both branches copy only WorldsRated from the returned user record
							// before notifying the match server.
							authDatum.UserDatum.WorldsRated = userDatum.WorldsRated;
							OnUserAuthDatumChanged(authDatum);
						},
						(e) =>
						{
							DVConsole.LogError(e.ToString());
						});
				}
				else
				{
					string route = "worlds/" + msg.worldId + "/rate";
					string json = DVJson.ToJson(new RateWorldDatum
					{
						UserId = authDatum.UserDatum.Id,
						Value = msg.value > 0 ? 1 : -1
					});
					DVDBManager.PUTJson(route, json,
						(j) =>
						{
							UserDatum userDatum = DVJson.FromJson<UserDatum>(j);
							authDatum.UserDatum.WorldsRated = userDatum.WorldsRated;
							OnUserAuthDatumChanged(authDatum);
						},
						(e) =>
						{
							DVConsole.LogError(e.ToString());
						});
				}

				break;
			}
		}

		private void OnUserAuthDatumChanged(UserAuthDatum authDatum)
		{
			//sends to Match-Server
			foreach (KeyValuePair<DVNConnection, int> entry in MasterServer.MatchManager.ServerConnections)
			{
				// Only the first connection whose mapped value equals MatchManager.ServerStartPort
				// receives the update; other registered servers are skipped.
				if (entry.Value != MasterServer.MatchManager.ServerStartPort)
				{
					continue;
				}

				ServerUserAuthDatumMessage authDatumMessage = new ServerUserAuthDatumMessage
				{
					userAuthDatumJson = DVDataCompressor.Compress(DVJson.ToJson(authDatum))
				};
				entry.Key.Send(authDatumMessage);
				break;
			}
		}

		private void OnServerGetUserAuthDatumMessage(DVNConnection connection, DVNMessage message)
		{
			ServerGetUserAuthDatumMessage userAuthDatumMessage =
				message.ReadMessage<ServerGetUserAuthDatumMessage>();

			// Replies to the connection that asked; an unknown token is only logged and no reply
			// is sent.
			if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(userAuthDatumMessage.authToken,
				out UserAuthDatum authDatum))
			{
				ServerUserAuthDatumMessage authDatumMessage = new ServerUserAuthDatumMessage
				{
					userAuthDatumJson = DVDataCompressor.Compress(DVJson.ToJson(authDatum))
				};
				connection.Send(authDatumMessage);
			}
			else
			{
				DVConsole.LogWarning("[ProfileManager] No user with given auth token at ServerGetUserAuthDatumMessage");
			}
		}

		private void OnServerSaveUserStatsSessionMessage(DVNConnection connection, DVNMessage message)
		{
			ServerSaveUserStatsSessionMessage msg = message.ReadMessage<ServerSaveUserStatsSessionMessage>();
			// Only connections registered in MatchManager.ServerConnections may save stats.
			if (!MasterServer.MatchManager.ServerConnections.ContainsKey(connection))
			{
				DVConsole.LogWarning("[ProfileManager] ServerSaveUserStatsSessionMessage refused, reason: not from a registered Server");
				return;
			}

			SaveUserStats(msg.userId, DVDataCompressor.Decompress(msg.userStatsJson),
				(response) =>
				{
					// The token is looked up only after the save succeeds, so if the user is gone
					// by then, the stats are saved but nothing is pushed to the match server.
					if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken,
						out UserAuthDatum authDatum))
					{
						authDatum.UserDatum.Stats = DVJson.FromJson<UserDatum>(response).Stats;
						OnUserAuthDatumChanged(authDatum);
					}
					else
					{
						DVConsole.LogWarning(
							"[ProfileManager] No user with given auth token at ServerSaveUserStatsSessionMessage");
					}
				});
		}

		/// <summary>
		/// Sends the given stats JSON to DVJson.WrapWithValue with "user" and the pair "increment"
		/// and "true". After a successful PUT it logs and calls onSuccess if one was given;
		/// failures are only logged.
		/// </summary>
		public static void SaveUserStats(string userId, string json, Action<string> onSuccess)
		{
			DVDBManager.PUTJson("users/" + userId + "/stats",
				DVJson.WrapWithValue(json, "user", "increment", "true"),
				(response) =>
				{
					DVConsole.Log("[ProfileManager] Successfully saved user stats for " + userId);
					onSuccess?.Invoke(response);
				},
				DVConsole.LogError);
		}
	}
}
