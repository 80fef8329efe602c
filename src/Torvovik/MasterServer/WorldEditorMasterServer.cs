/*
 * Saves worlds from the editor to the database for the master server. The mode and status in the
 * request are checked with Enum.IsDefined and fall back to Adventure and Private. The sender is
 * found by auth token. A new world (empty id or "LOCAL_DRAFT") is created with POST and the sender
 * as creator. An existing world is fetched first and overwritten only by its creator or by users
 * with at least the Editor role, then saved with PUT. Every failure path sends WorldSavedMessage
 * with saved false; a success sends saved true with the id from the database response.
 */
using System;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using Data;
using Torvovik.Network;

namespace Torvovik.MasterServer
{
	public class WorldEditorMasterServer
	{
		private MainMasterServer MasterServer { get; set; }

		public WorldEditorMasterServer(MainMasterServer masterServer)
		{
			MasterServer = masterServer;

			masterServer.SaveWorldMessage += OnSaveWorldMessage;
		}

		private void OnSaveWorldMessage(DVNConnection connection, DVNMessage message)
		{
			SaveWorldMessage msg = message.ReadMessage<SaveWorldMessage>();

			WorldDatumMode mode = WorldDatumMode.Adventure;
			// A value outside the enum keeps the default; for example, an undefined mode falls
			// back to Adventure.
			if (Enum.IsDefined(typeof(WorldDatumMode), msg.mode))
			{
				mode = (WorldDatumMode) msg.mode;
			}

			WorldDatumStatus status = WorldDatumStatus.Private;
			if (Enum.IsDefined(typeof(WorldDatumStatus), msg.status))
			{
				status = (WorldDatumStatus) msg.status;
			}

			if (AuthManager.Instance.UserAuthDatumHolder.Auths.TryGetValue(msg.authToken, out UserAuthDatum userAuthDatum))
			{
				if (string.IsNullOrEmpty(msg.id) || msg.id == "LOCAL_DRAFT")
				{
					WorldDatum worldDatum = new WorldDatum
					{
						Creator = userAuthDatum.UserDatum.Username,
						CreatorId = userAuthDatum.UserDatum.Id
					};
					SetWorldDatumFromMessage(worldDatum, msg, mode, status);

					PostWorld(connection, worldDatum);
				}
				else
				{
					DVDBManager.GETJson("worlds/" + msg.id,
						(json) =>
						{
							WorldDatum worldDatum = DVJson.FromJson<WorldDatum>(json);
							// The role check relies on UserRole order, so any role declared at or
							// after Editor may edit other users' worlds.
							if (worldDatum.CreatorId == userAuthDatum.UserDatum.Id ||
								userAuthDatum.UserDatum.Role >= UserRole.Editor)
							{
								SetWorldDatumFromMessage(worldDatum, msg, mode, status);
								// The PUT route uses the id from the request, not the id in the
								// fetched record.
								PutWorld(msg.id, connection, worldDatum);
							}
							else
							{
								connection.Send(new WorldSavedMessage {saved = false});
								DVConsole.Log("[WorldEditorMasterServer] Failed to Save World: " +
									userAuthDatum.UserDatum.Id + " is not the creator of " + worldDatum.CreatorId);
							}
						},
						(e) =>
						{
							connection.Send(new WorldSavedMessage {saved = false});
							DVConsole.LogError(e.ToString());
						});
				}
			}
			else
			{
				connection.Send(new WorldSavedMessage {saved = false});
				DVConsole.Log("[WorldEditorMasterServer] Failed to Save World: " +
					"UserAuthDatum is invalid");
			}
		}

		/// <summary>
		/// Creator and CreatorId are not touched here, so an edit keeps the world's original
		/// creator.
		/// </summary>
		private void SetWorldDatumFromMessage(WorldDatum worldDatum, SaveWorldMessage msg,
			WorldDatumMode mode, WorldDatumStatus status)
		{
			worldDatum.Mode = mode;
			worldDatum.Status = status;
			worldDatum.Name = msg.name;
			worldDatum.Tiles = msg.tiles;
			worldDatum.Top = msg.top;
			worldDatum.Right = msg.right;
			worldDatum.Left = msg.left;
			worldDatum.Bottom = msg.bottom;
			worldDatum.BackgroundId = msg.backgroundId;
			worldDatum.ScoresResetAt = msg.scoresResetAt;
		}

		private void PostWorld(DVNConnection connection, WorldDatum worldDatum)
		{
			DVDBManager.POSTJson("worlds", DVJson.ToJson(worldDatum),
				(json) =>
				{
					OnWorldSaved(connection, json);
				},
				(e) =>
				{
					connection.Send(new WorldSavedMessage {saved = false});
					DVConsole.LogError(e.ToString());
				});
		}

		private void PutWorld(string worldId, DVNConnection connection, WorldDatum worldDatum)
		{
			// Unlike PostWorld, the PUT serializes with DVJson.SerializerSettingsInclude.
			DVDBManager.PUTJson("worlds/" +worldId, DVJson.ToJson(worldDatum, DVJson.SerializerSettingsInclude),
				(json) =>
				{
					OnWorldSaved(connection, json);
				},
				(e) =>
				{
					connection.Send(new WorldSavedMessage {saved = false});
					DVConsole.LogError(e.ToString());
				});
		}

		private void OnWorldSaved(DVNConnection connection, string json)
		{
			WorldDatum response = DVJson.FromJson<WorldDatum>(json);
			// The id sent back comes from the saved record in the response, so a new draft learns
			// its database id here.
			connection.Send(new WorldSavedMessage
			{
				saved = true,
				worldId = response.Id
			});
		}
	}
}
