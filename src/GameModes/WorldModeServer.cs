/*
 * Runs the server side of a world match: Init subscribes to the match server's message events,
 * adds the tile spawner and mode components, and starts two timers, one that broadcasts world time
 * and one that sends movement snapshots. AddPlayer builds a PlayerServerController for each
 * authenticated connection, and the controller stays in PlayerServerControllers until that
 * connection disconnects. Most handlers look up the sender there and log a warning when it is
 * missing. Client world sync messages are applied to tiles, units and players, relayed to
 * everyone, and kept as history that is replayed to later joiners until it expires. User stats go
 * to the master server on leave, and world stats are saved as increments on destroy.
 */
using Data;
using Data.Stats;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.DVN;
using VALVOLIX.DVN.DB;
using VALVOLIX.IO;
using VALVOLIX.Stats;
using Matches;
using Newtonsoft.Json;
using Torvovik.Network;
using Torvovik.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using Tiles;
using Units;
using UnityEngine;
using Weapons;

namespace GameModes
{
	using static Torvovik.Main;
	public class WorldModeServer : MonoBehaviour
	{
		public MainServer Server { get; private set; }
		public MatchServer MatchServer { get; private set; }
		public WorldModeNetwork WorldModeNetwork { get; private set; }
		public DVTileWorld World { get; private set; }
		private MovementSnapshotServer movementSnapshotServer;

		/// <summary>
		/// Keyed by connection, holding one controller per joined player. AddPlayer fills it and
		/// OnDisconnected empties it. Scoreboards, powerups and move, damage and status handling
		/// all iterate or look up this map, so a connection without an entry is left out of all of
		/// them.
		/// </summary>
		public readonly Dictionary<DVNConnection, PlayerServerController> PlayerServerControllers = new Dictionary<DVNConnection, PlayerServerController>();

		private DVTileSpawnersServer tileSpawnersServer;
		/// <summary>
		/// Holds one entry per sync item received since the last pruning. Entries are pruned only
		/// when a player joins, in AddPlayerSendWorldSync, so the list can grow between joins.
		/// </summary>
		private readonly List<WorldSyncHistory> worldSyncHistories = new List<WorldSyncHistory>();
		private WorldStats worldStatsSession;

		/// <summary>
		/// Points at one item, chosen by MessageIndex, inside a stored WorldSyncMessage. Several
		/// histories share the same message object, one per index.
		/// </summary>
		private class WorldSyncHistory
		{
			public WorldSyncMessage Message { get; set; }
			public int MessageIndex { get; set; }
			public float InitTime { get; set; }
			public readonly List<Func<bool>> ExpireConditions = new List<Func<bool>>();
			/// <summary>
			/// All() over an empty list is true, so an entry whose handler added no condition
			/// counts as expired at the next pruning. This covers checkpoint, buff-removal, finish
			/// and unknown kinds, and tiles that matched nothing.
			/// </summary>
			public bool Expired => ExpireConditions.All(f => f.Invoke());
		}

		/// <summary>
		/// Holds whole seconds of Time.time at the end of Init. OnDestroy subtracts it to get the
		/// active time.
		/// </summary>
		private int initTime;

		public void Init(MainServer server, MatchServer matchServer, WorldModeNetwork worldModeNetwork)
		{
			Server = server;
			MatchServer = matchServer;
			WorldModeNetwork = worldModeNetwork;
			World = worldModeNetwork.World;

			// Turns off stat-modifier animators and particles through these static flags.
			DVStatModifierAnimator.AnimatorsEnabled = false;
			DVStatModifierParticles.ParticlesEnabled = false;

			var updateTimer = gameObject.AddComponent<DVTimer>();
			updateTimer.Init(1f / 3f);
			// Every tick of this timer runs DVUpdate, which pushes world time to each
			// authenticated connection.
			updateTimer.DVUpdate += DVUpdate;

			matchServer.ConnectedAuth += OnConnectedAuth;
			matchServer.Disconnected += OnDisconnected;
			matchServer.JoinLobbyMessage += OnJoinLobbyMessage;
			matchServer.JoinWorldMessage += OnJoinWorldMessage;
			matchServer.WorldSyncMessage += OnWorldSyncMessage;
			matchServer.PlayerStatusMessage += OnPlayerStatusMessage;
			matchServer.PlayerMoveMessage += OnPlayerMoveMessage;
			matchServer.PlayerDamagedMessage += OnPlayerDamagedMessage;
			matchServer.DevConsoleCommandMessage += OnDevConsoleCommandMessage;

			// Gets the same PlayerServerControllers dictionary, so players added or removed here
			// are the ones the snapshot sender sees.
			movementSnapshotServer = new MovementSnapshotServer(matchServer, PlayerServerControllers);
			var snapshotTimer = gameObject.AddComponent<DVTimer>();
			snapshotTimer.Init(0.05f);
			snapshotTimer.DVUpdate += SnapshotUpdate;

			worldStatsSession = new WorldStats();
			// AddMode reads World, so it must run after World is assigned above.
			AddMode();
			tileSpawnersServer = gameObject.AddComponent<DVTileSpawnersServer>();
			tileSpawnersServer.Init(matchServer, this);
			if (matchServer.MatchDatum.WorldDatum.Status == WorldDatumStatus.Public)
			{
				// Unity's Invoke calls the method by name after the delay in seconds, so renaming
				// AddCoinSpawner or AddExperienceSpawner silently stops these spawners. Coin and
				// experience spawners exist only in public worlds.
				Invoke("AddCoinSpawner", SpawnersData.Instance.CoinSpawnDelay);
				Invoke("AddExperienceSpawner", SpawnersData.Instance.ExperienceSpawnDelay);
			}
			initTime = (int)Time.time;
		}

		private void OnDestroy()
		{
			// Both operands are whole seconds, so TimeActive is truncated. For example, Time.time
			// 125.9 with initTime 20 gives 105.
			worldStatsSession.TimeActive = (int)Time.time - initTime;
			string worldStatsJson = DVJson.ToJson(worldStatsSession);
			// Skips the request when the serialized stats come out as an empty JSON object. The
			// request wraps the stats with "increment" true, so the values are added to the stored
			// totals instead of replacing them.
			if (worldStatsJson != "{}")
			{
				DVDBManager.PUTJson(
					"worlds/" + World.WorldDatum.Id + "/stats",
					DVJson.WrapWithValue(
						worldStatsJson,
						"world_stat",
						"increment", "true"
					),
					_ => DVConsole.Log("[WorldModeServer] Successfully saved world stats"),
					DVConsole.LogError
				);
			}
		}

		private void DVUpdate()
		{
			foreach (var connection in MatchServer.AuthenticatedConnections.Keys)
			{
				// Each connection gets its own networker timestep together with the shared world
				// time in milliseconds.
				connection.Send(new WorldTimeMessage
				{
					netTime = (int)connection.NetworkingPlayer.Networker.Time.Timestep,
					time = DVTileWorld.TimeToMilliseconds(World.Time)
				}, false);
			}
		}

		public DVTileSpawnerServer CoinTileSpawner { get; private set; }

		private void AddCoinSpawner()
		{
			// Coin and experience spawners share the same condition type, built around this
			// server.
			CoinTileSpawner = tileSpawnersServer.Add(
				TileId.Coin,
				SpawnersData.Instance.CoinSpawnInterval,
				new DVTileSpawnerCoinExpCondition(this)
				);
		}
		public DVTileSpawnerServer ExperienceTileSpawner { get; private set; }

		private void AddExperienceSpawner()
		{
			ExperienceTileSpawner = tileSpawnersServer.Add(
				TileId.Experience,
				SpawnersData.Instance.ExperienceSpawnInterval,
				new DVTileSpawnerCoinExpCondition(this)
				);
		}

		private void SnapshotUpdate()
		{
			movementSnapshotServer.Send();
		}

		private void OnConnectedAuth(DVNConnection connection, ConnectedAuthMessage message)
		{
			DVConsole.Log($"[WorldModeServer] ConnectedAuth: {connection}");
			// Registers the auth token with its connection before the user datum is known. The
			// datum is requested from the master server at the end of this method, and
			// OnUserAuthDatum attaches it to the controller later.
			MainServerClientToMasterServer.UserAuthDatumHolder.Auths[message.authToken] = new UserAuthDatum
			{
				Connection = connection,
				AuthToken = message.authToken
			};
			connection.Send(new ConnectedAuthenticatedMessage(), true);
			// The player is built right away, so until the user datum arrives the controller has
			// no UserAuthDatum and uses class 0.
			AddPlayer(connection);
			MainServerClientToMasterServer.MainClient.Network.Send(new ServerGetUserAuthDatumMessage
			{
				authToken = message.authToken
			}, true);
		}

		private void OnDisconnected(DVNConnection connection)
		{
			// A null connection is logged and ignored before any lookup.
			if (connection == null)
			{
				DVConsole.Log("[WorldModeServer] Disconnected: null DVNConnection");
				return;
			}
			if (PlayerServerControllers.TryGetValue(connection, out var playerServerController))
			{
				World.Chunks.Views.Remove(playerServerController.transform);
				Destroy(playerServerController.gameObject);
				// The entry is removed before the broadcast loop, so the leaving player is not
				// sent its own removal and the scoreboard sent below no longer lists it.
				PlayerServerControllers.Remove(connection);
				var removePlayerMessage = new RemovePlayerMessage
				{
					id = connection.Id,
				};
				foreach (var controller in PlayerServerControllers.Values)
				{
					controller.Connection.Send(removePlayerMessage, true);
				}
				UserStatEvents.Invoke(UserStatEvents.MatchLeft, playerServerController);
				// SaveUserStats looks up the auth entry by connection. It must run before anything
				// else clears that entry, or the stats are not sent.
				SaveUserStats(playerServerController);
				SendScoreboardMessage();
			}
			else
			{
				DVConsole.Log($"[WorldModeServer] Disconnected user: null ({connection} has no {nameof(PlayerServerController)})");
			}
		}

		public void SaveUserStatsForAll()
		{
			foreach (var controller in PlayerServerControllers.Values)
			{
				SaveUserStats(controller);
			}
		}

		private void SaveUserStats(PlayerServerController controller)
		{
			// Finds the auth entry whose connection matches the controller, removes it, and sends
			// the stats under its token. If no entry matches, nothing is saved.
			var auths = MainServerClientToMasterServer.UserAuthDatumHolder.Auths;
			foreach (KeyValuePair<string, UserAuthDatum> pair in auths)
			{
				if (pair.Value.Connection == controller.Connection)
				{
					// The removal happens inside the foreach. It is allowed only because the break
					// at the end of this branch leaves the loop before the enumerator moves on.
					auths.Remove(pair.Key);
					var userDatum = pair.Value.UserDatum;
					if (userDatum != null)
					{
						DVConsole.Log($"[WorldModeServer] Disconnected user: {userDatum.Id}");

						if (MatchServer.MatchDatum.IsLobby)
						{
							// Player Movement overrides Player lobby data
							Vector2 pos = controller.transform.position;
							// Each lobby field becomes the current value minus the value already
							// in the session, with a missing value read as 0. For example, a
							// stored X of 3 and a position x of 10 give 7. Checkpoint and weapon
							// use -1 when the player has none.
							controller.UserStatsSession.LobbyLastPositionX = pos.x - (controller.UserStatsSession.LobbyLastPositionX ?? 0);
							controller.UserStatsSession.LobbyLastPositionY = pos.y - (controller.UserStatsSession.LobbyLastPositionY ?? 0);
							controller.UserStatsSession.LobbyLastCheckpoint = (controller.Checkpoint ?? -1) - (controller.UserStatsSession.LobbyLastCheckpoint ?? 0);
							controller.UserStatsSession.LobbyLastWeapon = (controller.Weapon.StatObject.Datum?.Id ?? -1) - (controller.UserStatsSession.LobbyLastWeapon ?? 0);
						}

						MainServerClientToMasterServer.MainClient.Network.Send(new ServerSaveUserStatsSessionMessage
						{
							authToken = pair.Key,
							userId = userDatum.Id,
							userStatsJson = DVDataCompressor.Compress(DVJson.ToJson(controller.UserStatsSession)),
						}, autoFlush: true);

						UserStatsGameMode gameModeStat = Server.WorldModeUserStatsServer.GetUserStatsGameModeSession(controller);
						// Clears LastPlayedWorldId on the game-mode session object before it is
						// serialized for the world stats increment below.
						gameModeStat.LastPlayedWorldId = null; // Resets users last played world id
						string worldGameModeStatJson = DVJson.ToJson(gameModeStat);
						if (worldGameModeStatJson != "{}")
						{
							DVDBManager.PUTJson(
								"worlds/" + World.WorldDatum.Id + "/stats",
								DVJson.WrapWithValue(
									worldGameModeStatJson,
									"world_stat",
									"increment", "true"
								),
								_ => DVConsole.Log($"[WorldModeServer] Successfully saved world stats from user:{userDatum.Id}"),
								DVConsole.LogError
							);
						}
					}
					else
					{
						DVConsole.LogWarning($"[{nameof(WorldModeServer)}] Disconnected user: null " +
							$"({controller.Connection} has no {nameof(UserDatum)})");
					}
					break;
				}
			}
		}

		private void AddPlayerSendOtherPlayers(DVNConnection connection)
		{
			List<DVNConnection> connections = MatchServer.AuthenticatedConnections.Select(c => c.Key).ToList();
			connections.Remove(connection);
			// Moves the joining connection to the front, so index 0 of ids and areAFK always
			// describes the receiver, and the message is flagged owner.
			connections.Insert(0, connection);

			var ids = connections.Select(c => c.Id).ToList();
			List<bool> areAFK = new List<bool>();

			foreach (DVNConnection otherConnection in connections)
			{
				bool isAFK = false;
				// AddPlayer calls this before it creates the joiner's controller, so the joiner
				// itself always takes the log branch here and is reported as not AFK.
				if (PlayerServerControllers.TryGetValue(otherConnection, out var otherPlayerServerController))
				{
					isAFK = otherPlayerServerController.IsAFK;
				}
				else
				{
					DVConsole.Log($"[{nameof(WorldModeServer)}] {nameof(AddPlayer)} {connection} has no {nameof(PlayerServerController)}");
				}
				areAFK.Add(isAFK);
			}

			connection.Send(new AddPlayerMessage
			{
				ids = ids.ToArray(),
				areAFK = areAFK.ToArray(),
				owner = true,
			}, true);
		}

		private void AddPlayerSendToOtherPlayers(DVNConnection connection)
		{
			// Sends the joiner the user datum of every other registered auth entry. Entries whose
			// datum has not arrived from the master server yet are only logged, so the joiner does
			// not get them here.
			foreach (var auth in MainServerClientToMasterServer.UserAuthDatumHolder.Auths.Values)
			{
				if (auth.Connection != null)
				{
					if (auth.Connection.Id != connection.Id)
					{
						if (auth.UserDatum != null)
						{
							connection.Send(new UserDatumMessage
							{
								id = auth.Connection.Id,
								userDatumJson = DVDataCompressor.Compress(DVJson.ToJson(auth.UserDatum)),
								classId = auth.AssignedClass
							}, true);
						}
						else
						{
							DVConsole.LogWarning($"[{nameof(WorldModeServer)}] UserDatum for {auth.Connection.Id} is null");
						}
					}
				}
				else
				{
					DVConsole.Log($"[WorldModeServer] UserAuthDatum has no DVNConnection");
				}
			}

			var addPlayerMessage = new AddPlayerMessage
			{
				ids = new[] { connection.Id }
			};
			// Everyone except the joiner gets the new id, without an owner flag.
			MatchServer.SendToAll(addPlayerMessage, true, c => c != connection);
		}

		private ShootingWeaponServer AddPlayerWeapon(
			PlayerServerController controller,
			PlayerUnitServer playerUnitServer
			)
		{
			var weaponObject = new GameObject("Weapon");
			var weapon = weaponObject.AddComponent<ShootingWeaponServer>();
			// The weapon is initialized in three steps: match and controller, then unit and
			// network, then weapon data. The data step runs only in shooter worlds, with weapon 0;
			// elsewhere the weapon has no datum until a weapon pickup.
			weapon.Init(MatchServer, World, controller);
			weapon.Init(playerUnitServer, WorldModeNetwork);
			if (MatchServer.MatchDatum.WorldDatum.IsShooter)
			{
				weapon.Init(WeaponData.Get(0), 0);
			}
			// Passing false keeps the local transform, so the weapon sits at the player's origin,
			// not at its world position.
			weaponObject.transform.SetParent(controller.PlayerNetwork.transform, false);
			weapon.Attacked += () =>
			{
				UserStatEvents.Invoke(UserStatEvents.ProjectileShot, controller);
			};
			return weapon;
		}

		private void AddPlayerSendWorldSync(DVNConnection connection)
		{
			// Send old history
			if (worldSyncHistories.Count > 0)
			{
				// Walks backwards so RemoveAt does not shift entries that are still to be checked.
				for (int i = worldSyncHistories.Count - 1; i >= 0; i--)
				{
					if (worldSyncHistories[i].Expired)
					{
						worldSyncHistories.RemoveAt(i);
					}
				}
				var count = worldSyncHistories.Count;
				var worldSyncMessage = new WorldSyncMessage
				{
					times = new int[count],
					syncFrames = new int[count],
					rows = new int[count],
					columns = new int[count],
					ids = new int[count],
					syncKinds = new int[count],
					syncValues = new int[count],
				};
				for (int i = 0; i < count; i++)
				{
					WorldSyncHistory history = worldSyncHistories[i];
					// The ?.Length checks turn a missing array into a false comparison, which
					// leaves that slot 0. rows, columns and syncKinds are indexed directly, so
					// every stored message must carry them.
					if (history.MessageIndex < history.Message.times?.Length)
					{
						worldSyncMessage.times[i] = history.Message.times[history.MessageIndex];
					}
					if (history.MessageIndex < history.Message.syncFrames?.Length)
					{
						worldSyncMessage.syncFrames[i] = history.Message.syncFrames[history.MessageIndex];
					}
					worldSyncMessage.rows[i] = history.Message.rows[history.MessageIndex];
					worldSyncMessage.columns[i] = history.Message.columns[history.MessageIndex];
					if (history.MessageIndex < history.Message.ids?.Length)
					{
						worldSyncMessage.ids[i] = history.Message.ids[history.MessageIndex];
					}
					worldSyncMessage.syncKinds[i] = history.Message.syncKinds[history.MessageIndex];
					if (history.MessageIndex < history.Message.syncValues?.Length)
					{
						worldSyncMessage.syncValues[i] = history.Message.syncValues[history.MessageIndex];
					}
				}
				// All surviving history goes out as one combined message with one slot per entry,
				// in the order the items arrived.
				connection.Send(worldSyncMessage, true);
			}
		}

		private void AddPlayerInvokeUserStats(PlayerServerController controller)
		{
			UserStatEvents.Invoke(UserStatEvents.MatchJoined, controller);
			if (MatchServer.MatchDatum.WorldDatum.Mode == WorldDatumMode.Deathmatch)
			{
				// Deathmatch joins also raise MatchFinished with zero arguments right after
				// MatchJoined.
				UserStatEvents.Invoke(UserStatEvents.MatchFinished, controller, 0, 0);
			}
		}

		private void AddPlayer(DVNConnection connection)
		{
			// The player list and user data go to the joiner, and the joiner is announced to
			// everyone else, before its objects exist.
			AddPlayerSendOtherPlayers(connection);
			AddPlayerSendToOtherPlayers(connection);

			var playerNetworkGameObject = new GameObject("PlayerNetwork", typeof(PlayerNetwork))
			{
				layer = LayerMask.NameToLayer("Unit"),
			};
			var playerNetwork = playerNetworkGameObject.GetComponent<PlayerNetwork>();
			playerNetwork.Id = connection.Id;
			PlayerNetworkController.InitCollider(playerNetworkGameObject);

			var playerUnitServer = playerNetworkGameObject.AddComponent<PlayerUnitServer>();
			// The controller is put in the dictionary here. Everything after this line that
			// iterates PlayerServerControllers, such as the scoreboard, already includes the new
			// player.
			var playerServerController = PlayerServerControllers[connection] = playerNetworkGameObject.AddComponent<PlayerServerController>();
			playerUnitServer.Init(playerServerController, PlayerDatum.Instance, World);
			playerUnitServer.SpawnInstant();
			playerServerController.Init(World);
			playerServerController.Init(connection, this, playerUnitServer);
			var playerMatchCollider = playerNetworkGameObject.AddComponent<MatchCollider>();
			playerMatchCollider.MatchNetwork = World.MatchNetwork;
			playerServerController.Weapon = AddPlayerWeapon(playerServerController, playerUnitServer);
			// Starts the player with class 0. OnUserAuthDatum later replaces it with the class
			// tied to the user's auth.
			playerUnitServer.SetClass(PlayerDatum.GetClass(c => c.Id == 0), MatchServer.MatchDatum.WorldDatum);

			AddPlayerSendWorldSync(connection);
			// The player transform is registered as a chunk view. OnDisconnected removes it again.
			World.Chunks.Views.Add(playerServerController.transform);
			SendScoreboardMessage();
			AddPlayerInvokeUserStats(playerServerController);
		}

		/// <summary>
		/// Matches the controller by connection id and attaches the auth datum only once. It
		/// returns false when a datum is already present or when no controller has that connection.
		/// </summary>
		public bool OnUserAuthDatum(UserAuthDatum userAuthDatum, int classId)
		{
			foreach (var controller in PlayerServerControllers.Values)
			{
				if (controller.Connection.Id == userAuthDatum.Connection.Id)
				{
					if (controller.UserAuthDatum != null)
					{
						return false;
					}
					controller.UserAuthDatum = userAuthDatum;
					// Applies the class whose id matches classId to the player.
					controller.PlayerUnitServer.SetClass(PlayerDatum.GetClass(c => c.Id == classId), MatchServer.MatchDatum.WorldDatum);
					
					return true;
				}
			}
			DVConsole.LogWarning($"[WorldModeServer] Failed to apply UserAuthDatum for PlayerServerController - not found");
			return false;
		}

		private void AddMode()
		{
			var worldMode = World.WorldDatum.Mode;
			// Only deathmatch worlds get an extra mode component; every other mode runs with this
			// class alone.
			if (worldMode == WorldDatumMode.Deathmatch)
			{
				var deathmatchModeServer = gameObject.AddComponent<WorldDeathmatchModeServer>();
				deathmatchModeServer.Init(MatchServer, this);
			}
		}

		private void SendScoreboardMessage()
		{
			MatchServer.SendToAll(GetScoreboardMessage(), true);
		}

		private ScoreboardMessage GetScoreboardMessage()
		{
			int length = PlayerServerControllers.Count;
			int[] ids = new int[length];
			int[] kills = new int[length];
			int[] deaths = new int[length];
			float[] scores = new float[length];
			int i = 0;
			// Arrays are filled in the dictionary's enumeration order, so the same index in each
			// array refers to the same player.
			foreach (var controller in PlayerServerControllers.Values)
			{
				ids[i] = controller.PlayerNetwork.Id;
				// Kills shown are the game-mode session kills plus the controller's
				// WorthlessKills.
				kills[i] = Server.WorldModeUserStatsServer.GetUserStatsGameModeSession(controller).Kills + controller.WorthlessKills;
				int death = Server.WorldModeUserStatsServer.GetUserStatsGameModeSession(controller).Deaths;
				deaths[i] = death;
				// Deaths of zero or below count as 1 to avoid dividing by zero. For example,
				// KillScore 6 with 4 deaths gives 1.5, and with 0 deaths gives 6.
				scores[i] = (float)controller.KillScore / (death <= 0 ? 1 : death);
				i++;
			}
			var message = new ScoreboardMessage
			{
				playerIds = ids,
				kills = kills,
				deaths = deaths,
				scores = scores,
			};
			return message;
		}

		private void OnJoinLobbyMessage(
			DVNConnection connection,
			DVNMessage message
			)
		{
			// Only tells the other players to remove this one, with removeKind 1. The sender's own
			// controller is left in place here.
			var removePlayerMessage = new RemovePlayerMessage
			{
				id = connection.Id,
				removeKind = 1
			};
			var playerServerControllers = PlayerServerControllers.Values.Where(c => c.Connection != connection);
			foreach (var playerServerController in playerServerControllers)
			{
				playerServerController.Connection.Send(removePlayerMessage, true);
			}
		}

		private void OnJoinWorldMessage(
			DVNConnection connection,
			DVNMessage message
			)
		{
			var joinWorldMessage = message.ReadMessage<JoinWorldMessage>();
			var removePlayerMessage = new RemovePlayerMessage
			{
				id = connection.Id,
				removeKind = joinWorldMessage.editor ? 3 : 2
			};
			var playerServerControllers = PlayerServerControllers.Values.Where(c => c.Connection != connection);
			foreach (var playerServerController in playerServerControllers)
			{
				playerServerController.Connection.Send(removePlayerMessage, true);
			}
		}

		private void OnWorldSyncMessage(
			DVNConnection connection,
			DVNMessage message
		)
		{
			WorldSyncMessage msg = message.ReadMessage<WorldSyncMessage>();
			var ids = msg.ids;
			// Every id is overwritten with the sender's connection id, except for TileUnitAlive
			// and SpawnerSpawnTileUnit items. Those keep the client's id, or 0 when the client
			// sent too few. For example, kinds [PickupCoin, TileUnitAlive] with ids [99, 7] from
			// connection 5 become [5, 7]. This means powerups and weapon effects are always owned
			// by the sender.
			msg.ids = msg.syncKinds.Select((kind, i) => kind != (int)WorldSyncKind.TileUnitAlive && kind != (int)WorldSyncKind.SpawnerSpawnTileUnit ? connection.Id : i < ids?.Length ? ids[i] : 0).ToArray();
			PlayerServerControllers.TryGetValue(connection, out PlayerServerController playerServerController);
			if (playerServerController != null)
			{
				OnWorldSyncMessage(msg, playerServerController);
			}
			else
			{
				DVConsole.LogWarning($"[{nameof(WorldModeServer)}] {connection} doesn't have a {nameof(PlayerServerController)} " +
					$"@ {nameof(OnWorldSyncMessage)}");
			}
		}

		/// <summary>
		/// Callers can pass no controller. The weapon, checkpoint and buff-removal handlers
		/// dereference it, so messages sent without a controller should leave those kinds out.
		/// </summary>
		public void OnWorldSyncMessage(
			WorldSyncMessage msg,
			PlayerServerController playerServerController = null
			)
		{
			for (int i = 0, n = msg.syncKinds.Length; i < n; i++)
			{
				// Every item gets a history entry before its handler runs. Handlers then add
				// expire conditions to it, and an item that gets none is dropped at the next
				// pruning.
				var worldSyncHistory = new WorldSyncHistory()
				{
					InitTime = World.Time,
					Message = msg,
					MessageIndex = i
				};
				worldSyncHistories.Add(worldSyncHistory);
				switch (msg.syncKinds[i])
				{ //Type
					case (int)WorldSyncKind.Interact:
						{ //Interact
							WorldSyncInteract(msg, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.PickupPowerup:
						{ //Pickup Powerup
							WorldSyncPickupPowerup(msg, playerServerController, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.PickupWeapon:
						{ //Pickup Weapon
							WorldSyncPickupWeapon(msg, playerServerController, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.PickupCoin:
						{ //Pickup Coin
							WorldSyncPickupCoin(msg, playerServerController, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.PickupExperience:
						{ //Pickup Experience
							WorldSyncPickupExperience(msg, playerServerController, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.SpawnTile:
						{ //Spawn Tile
							WorldSyncSpawnTile(msg, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.PickupCheckpoint:
						{ //Pickup Checkpoint
							WorldSyncPickupCheckpoint(msg, playerServerController, i);
							break;
						}
					case (int)WorldSyncKind.TileUnitAlive:
						{ // TileUnitAlive
							WorldSyncTileUnitAlive(msg, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.SpawnerSpawnTileUnit:
						{ // SpawnerSpawnTileUnit
							WorldSyncSpawnerSpawnTileUnit(msg, i, worldSyncHistory);
							break;
						}
					case (int)WorldSyncKind.RemoveBuff:
						{ // RemoveBuff
							WorldSyncRemoveBuff(msg, playerServerController, i);
							break;
						}
					case (int)WorldSyncKind.PickupFinish:
						{ // Pickup Finish
							WorldSyncPickupFinish(msg, playerServerController, i);
							break;
						}
					default:
						{
							DVConsole.LogWarning($"[{nameof(WorldModeServer)}] Unknown sync kind: " +
								$"{msg.syncKinds[i]}");
							break;
						}
				} //switch
			} //for
			// The whole message, with ids already rewritten by the network handler, goes to every
			// player, including the one that sent it.
			MatchServer.SendToAll(msg, true);
		}

		private void WorldSyncPickupFinish(
			WorldSyncMessage msg,
			PlayerServerController
			playerServerController,
			int i
			)
		{
			// Runs only in Runner worlds and only after the auth datum is attached. The && order
			// means non-Runner worlds never touch the controller.
			if (MatchServer.MatchDatum.WorldDatum.Mode == WorldDatumMode.Runner && playerServerController.UserAuthDatum != null)
			{
				int syncValue = msg.syncValues[i];
				// Set World Leaderboards score
				WorldLeaderboardsDatum worldLeaderboardsDatum = new WorldLeaderboardsDatum
				{
					UserId = playerServerController.UserAuthDatum.UserDatum.Id,
					WorldId = MatchServer.MatchDatum.WorldDatum.Id,
					WorldMode = MatchServer.MatchDatum.WorldDatum.Mode,
					Value = syncValue,
				};
				DVDBManager.POSTJson(
					"scores",
					worldLeaderboardsDatum.ToJsonWrapped("score"),
					_ =>
						DVConsole.Log($"[WorldModeServer] " +
							$"Successfully added world score for user-{worldLeaderboardsDatum.UserId} in world-{worldLeaderboardsDatum.WorldId}"),
					DVConsole.LogError
				);
				// The reward scales with the run time over 600. For example, a time of 300 gives
				// MatchFinished (int)(25 * 0.5) = 12 and a drop chance argument of 0.005.
				float time = DVTileWorld.SyncFrameToTime(syncValue);
				UserStatEvents.Invoke(UserStatEvents.MatchFinished, playerServerController, 0, (int)(25 * (time / 600)));
				playerServerController.TryDropItem(0.01f * (time / 600), "RunnerMatchFinished");
			}
		}

		private void WorldSyncRemoveBuff(
			WorldSyncMessage msg,
			PlayerServerController playerServerController,
			int i
			)
		{
			// Removes every stat effect on the player whose datum id equals the sync value.
			playerServerController.PlayerUnitServer.StatHolder.RemoveStatEffects(s => s.Datum.Id == msg.syncValues[i]);
		}

		private void WorldSyncSpawnerSpawnTileUnit(WorldSyncMessage msg, int i, WorldSyncHistory worldSyncHistory)
		{
			var tiles = World.GetAllIn(msg.rows[i], msg.columns[i], new[] { World.MainLayer, World.InsertableLayer });
			tiles.ForEach(tile =>
			{
				DVTileUnitSpawner spawner = tile.TileUnitSpawner;
				if (spawner != null)
				{
					// Takes the unit with the client's id from each spawner at the cell. The item
					// expires only once every such unit is killed.
					DVTileUnit tileUnit = spawner.Get(msg.ids[i]);
					worldSyncHistory.ExpireConditions.Add(() => tileUnit.IsKilled);
				}
			});
		}

		private void WorldSyncTileUnitAlive(WorldSyncMessage msg, int i, WorldSyncHistory worldSyncHistory)
		{
			var tiles = World.GetAllIn(msg.rows[i], msg.columns[i], new[] { World.MainLayer, World.InsertableLayer });
			tiles.ForEach(tile =>
			{
				// A nonzero id selects a unit spawned by the tile's spawner, and 0 selects the
				// tile's own unit. Tiles matching neither are skipped.
				DVTileUnit tileUnit = msg.ids != null && msg.ids[i] != 0
					? tile.TileUnitSpawner?.Get(msg.ids[i])
					: tile.TileUnit;
				if (tileUnit == null)
				{
					return;
				}
				if (msg.syncValues[i] != 0)
				{
					tileUnit.Revive();
				}
				else
				{
					tileUnit.Kill();
					// A kill adds a condition only when the tile has a killed effect, and that
					// condition holds once the unit is alive again. Kills without a killed effect,
					// and all revives, add no condition, so the next join sees only the newest
					// state.
					if (tileUnit.Tile.Parameters.KilledEffect != TileKilledEffect.NONE)
					{
						worldSyncHistory.ExpireConditions.Add(() => !tileUnit.IsKilled);
					}
				}
			});
		}

		private static void WorldSyncPickupCheckpoint(WorldSyncMessage msg, PlayerServerController playerServerController, int i)
		{
			if (msg.syncValues[i] != 0)
			{
				// A nonzero value sets the checkpoint to the flat index of the row and column.
				// Zero clears it, and the controller is only written when the index changes.
				int index = DVTileWorld.ToIndex(msg.rows[i], msg.columns[i]);
				if (playerServerController.Checkpoint != index)
				{
					playerServerController.Checkpoint = index;
				}
			}
			else
			{
				playerServerController.Checkpoint = null;
			}
		}

		private void WorldSyncSpawnTile(WorldSyncMessage msg, int i, WorldSyncHistory worldSyncHistory)
		{
			// Looks only at the main layer, so the item expires once every spawned tile found
			// there has been picked.
			var tiles = World.GetAllIn(msg.rows[i], msg.columns[i], new[] { World.MainLayer });
			tiles.ForEach(tile =>
			{
				worldSyncHistory.ExpireConditions.Add(() => tile.PropertiesSession.Picked);
			});
		}

		private void WorldSyncPickupExperience(WorldSyncMessage msg, PlayerServerController playerServerController, int i, WorldSyncHistory worldSyncHistory)
		{
			AddTileRespawnHistoryCondition(msg.rows[i], msg.columns[i], TileEffect.EXPERIENCE, worldSyncHistory, tile =>
			{
				// The tile is removed from its layer only when SetPicked reports true.
				if (tile.SetPicked(true))
				{
					World.Remove(tile.Row, tile.Column, World.GetLayer(tile.Layer));
				}
			});
			UserStatEvents.Invoke(UserStatEvents.ExperiencePicked, playerServerController);
		}

		private void WorldSyncPickupCoin(WorldSyncMessage msg, PlayerServerController playerServerController, int i, WorldSyncHistory worldSyncHistory)
		{
			AddTileRespawnHistoryCondition(msg.rows[i], msg.columns[i], TileEffect.COIN, worldSyncHistory, tile =>
			{
				if (tile.SetPicked(true))
				{
					World.Remove(tile.Row, tile.Column, World.GetLayer(tile.Layer));
				}
			});
			UserStatEvents.Invoke(UserStatEvents.CoinPicked, playerServerController);
		}

		private void WorldSyncPickupWeapon(WorldSyncMessage msg, PlayerServerController playerServerController, int i, WorldSyncHistory worldSyncHistory)
		{
			AddTileRespawnHistoryCondition(msg.rows[i], msg.columns[i], TileEffect.WEAPON, worldSyncHistory);
			// The sync value is the weapon id and the sync frame is passed along with it. After
			// that, the stat effect with id 32 is applied to the owner taken from the rewritten
			// ids.
			playerServerController.Weapon.Init(WeaponData.Get(msg.syncValues[i]), msg.syncFrames[i]);
			ApplyPowerup(worldSyncHistory.InitTime, msg.ids[i], DVStatEffectData.Get(s => s.Id == 32));
			UserStatEvents.Invoke(UserStatEvents.WeaponPicked, playerServerController);
		}

		private void WorldSyncPickupPowerup(WorldSyncMessage msg, PlayerServerController playerServerController, int i, WorldSyncHistory worldSyncHistory)
		{
			AddTileRespawnHistoryCondition(msg.rows[i], msg.columns[i], TileEffect.POWERUP, worldSyncHistory);
			var powerupDatum = DVStatEffectData.Get(statEffectDatum => statEffectDatum.Id == msg.syncValues[i]);
			var powerupFullDuration = powerupDatum.FullDuration;
			// The powerup item needs its full duration to pass and the tile's respawn conditions
			// to hold. For example, with InitTime 50, a duration of 10 and a respawn time of 20,
			// it expires once World.Time passes 70.
			worldSyncHistory.ExpireConditions.Add(() => World.Time > worldSyncHistory.InitTime + powerupFullDuration);
			ApplyPowerup(worldSyncHistory.InitTime, msg.ids[i], powerupDatum);
			UserStatEvents.Invoke(UserStatEvents.PowerupPicked, playerServerController);
		}

		private void WorldSyncInteract(WorldSyncMessage msg, int i, WorldSyncHistory worldSyncHistory)
		{
			var tiles = World.GetAllIn(msg.rows[i], msg.columns[i], new[] { World.MainLayer, World.InsertableLayer });
			tiles.ForEach(tile =>
			{
				if (tile.Parameters.Effect == TileEffect.INTERACT_REVERSE_TRIGGER)
				{
					// Reverse triggers expire when the tile's triggered state matches its
					// Properties value. Timed triggers expire after the decay delay, repair tiles
					// expire when broken, and other effects add no condition.
					worldSyncHistory.ExpireConditions.Add(() => tile.Triggered == tile.Properties.Triggered);
				}
				else if (tile.Parameters.Effect == TileEffect.INTERACT_TRIGGER)
				{
					worldSyncHistory.ExpireConditions.Add(() => World.Time > worldSyncHistory.InitTime + tile.Properties.GetDecayDelay);
				}
				else if (tile.Parameters.Effect == TileEffect.INTERACT_REPAIR)
				{
					worldSyncHistory.ExpireConditions.Add(() => tile.PropertiesSession.Broken);
				}
				// The effect is applied with the client's time converted from milliseconds and its
				// sync value.
				tile.ApplyEffect(true, DVTileWorld.TimeFromMilliseconds(msg.times[i]), msg.syncValues[i]);
			});
		}

		private void ApplyPowerup(float time, int ownerId, DVStatEffectDatum datum)
		{
			// True when any modifier of the effect targets enemies. Only then can other players'
			// damage negation block it.
			var isEnemyModifier = datum.Modifiers.Any(modifier =>
				modifier.GetTargets.Any(target =>
					target == DVStatModifierTarget.enemies));

			var powerup = new Powerup();
			powerup.Init(World, datum, time);
			foreach (var playerServerController in PlayerServerControllers.Values)
			{
				var isSelf = ownerId == playerServerController.PlayerNetwork.Id;
				// The owner always gets the powerup. Other players are skipped only for
				// enemy-targeting effects while their damage_negation stat is true.
				if (!isSelf && isEnemyModifier && playerServerController.PlayerUnitServer.Get(UnitStat.damage_negation).CurrentBool)
				{
					continue;
				}
				powerup.TryApplyTo(playerServerController.PlayerUnitServer, ownerId, isSelf, true, datum);
			}
		}

		private void AddTileRespawnHistoryCondition(int row, int column, TileEffect tileEffect, WorldSyncHistory worldSyncHistory, Action<DVTile> forEachAction = null)
		{
			var tiles = World.GetAllIn(row, column, new[] { World.MainLayer, World.InsertableLayer });
			tiles.ForEach(tile =>
			{
				if (tile.Parameters.Effect == tileEffect)
				{
					// Both conditions must hold, so a tile with a respawn time of 0 keeps its
					// entry forever. For example, with InitTime 100 and a respawn time of 5, the
					// entry expires once World.Time passes 105.
					worldSyncHistory.ExpireConditions.Add(() => tile.Properties.GetRespawnTime > 0);
					worldSyncHistory.ExpireConditions.Add(() => World.Time > worldSyncHistory.InitTime + tile.Properties.GetRespawnTime);
					// The extra action runs only on tiles whose effect matches, after their
					// conditions are added.
					forEachAction?.Invoke(tile);
				}
			});
		}

		private void OnPlayerStatusMessage(DVNConnection connection, DVNMessage message)
		{
			var playerStatusMessage = message.ReadMessage<PlayerStatusMessage>();
			if (PlayerServerControllers.TryGetValue(connection, out var playerServerController))
			{
				playerServerController.IsAFK = playerStatusMessage.isAFK;
				// The controller records when its AFK state changed. The status is then relayed to
				// everyone, including the sender, with the id taken from the connection and not
				// from the client.
				playerServerController.IsAFKUpdateTime = Time.time;
				playerStatusMessage.id = connection.Id;
				MatchServer.SendToAll(playerStatusMessage, true);
			}
			else
			{
				DVConsole.LogWarning($"[{nameof(WorldModeServer)}] {nameof(OnPlayerStatusMessage)} " +
					$"{connection} has no {nameof(PlayerServerController)}");
			}
		}

		private void OnPlayerMoveMessage(
			DVNConnection connection,
			DVNMessage message
			)
		{
			var playerMoveMessage = message.ReadMessage<PlayerMoveMessage>();
			if (PlayerServerControllers.TryGetValue(connection, out var playerServerController))
			{
				playerServerController.Dirty = true;
				playerServerController.SyncFrame = playerMoveMessage.syncFrame;
				// Coordinates arrive as thousandths of a unit. For example, x 12500 becomes 12.5.
				playerServerController.transform.position = new Vector3(
					playerMoveMessage.x / 1000f,
					playerMoveMessage.y / 1000f
				);
				playerServerController.FlipX = playerMoveMessage.flipX;
				playerServerController.ZRotation = playerMoveMessage.zRotation;
				playerServerController.NoWeaponHoldingAnimationId = playerMoveMessage.noWeaponHoldingAnimationId;
				playerServerController.WeaponHoldingAnimationId = playerMoveMessage.weaponHoldingAnimationId;
				// A player whose God stat is true skips tile effects, abilities and weapon
				// syncing, but still has its position and animations updated.
				if (!playerServerController.God.CurrentBool)
				{
					playerServerController.UpdateTileEffect(playerMoveMessage.interact, playerMoveMessage.syncFrame);
					if (playerMoveMessage.ability)
						playerServerController.UseAbility(playerMoveMessage.syncFrame, ability =>
						{
							MatchServer.SendToAll(new PlayerAbilityMessage
							{
								id = playerServerController.PlayerNetwork.Id,
								abilityId = ability.AbilityDatum.Id
							}, false);
						});
					// Weapon sync runs only once the weapon has data, which comes either at
					// creation in shooter worlds or from a weapon pickup.
					if (playerServerController.Weapon.StatObject.Datum != null)
					{
						playerServerController.Weapon.Sync(playerMoveMessage.syncFrame, playerMoveMessage.canHoldWeapon, playerMoveMessage.attack, playerMoveMessage.reload, playerMoveMessage.aimAngle);
					}
				}
			}
			else
			{
				DVConsole.LogWarning($"[{nameof(WorldModeServer)}] {nameof(OnPlayerMoveMessage)} " +
					$"{connection} has no {nameof(PlayerServerController)}");
			}
		}

		private void OnPlayerDamagedMessage(DVNConnection connection, DVNMessage message)
		{
			var msg = message.ReadMessage<PlayerDamagedMessage>();
			if (PlayerServerControllers.TryGetValue(connection, out var playerServerController))
			{
				// A health of zero means a kill. The victim is killed and respawned at once, and
				// its death is recorded.
				if (msg.currentHealth == 0)
				{
					playerServerController.PlayerUnitServer.Kill();
					playerServerController.PlayerUnitServer.Spawn();
					playerServerController.Died();
					int killerKillstreak = 0, killerMultiKills = 0;
					// The killer is found by connection id. When no one matches, FirstOrDefault
					// returns a pair with a null key, and the killstreak and multi-kill values
					// stay 0.
					var pair = PlayerServerControllers.FirstOrDefault(c => c.Key.Id == msg.damagedBy);
					var killerDVNConnection = pair.Key;
					if (killerDVNConnection != null)
					{
						var killerPlayerServerController = pair.Value;
						// Passes true when the victim was AFK or on a deathstreak above 10.
						killerPlayerServerController.Killed(playerServerController.IsAFK || playerServerController.Deathstreak > 10);
						killerKillstreak = killerPlayerServerController.Killstreak;
						killerMultiKills = killerPlayerServerController.MultiKills;
					}
					// Every player except the victim gets the kill.
					MatchServer.SendToAll(new DamagePlayerMessage
					{
						time = DVTileWorld.TimeToMilliseconds(World.Time),
						id = connection.Id,
						damagedBy = msg.damagedBy,
						damagedByKillstreak = killerKillstreak,
						damagedByMultiKills = killerMultiKills,
						killed = true,
					}, true, c => c != connection);
					SendScoreboardMessage();
				}
				else
				{
					// Nonzero reports simply overwrite the stored health and shield base values
					// with the client's numbers.
					playerServerController.PlayerUnitServer.Health.BaseValue = msg.currentHealth;
					playerServerController.PlayerUnitServer.Shield.Health.BaseValue = msg.currentShield;
				}
			}
			else
			{
				DVConsole.LogWarning($"[{nameof(WorldModeServer)}] {nameof(OnPlayerDamagedMessage)} " +
					$"{connection} has no {nameof(PlayerServerController)}");
			}
		}

		private void OnDevConsoleCommandMessage(
			DVNConnection connection,
			DVNMessage message
			)
		{
			var msg = message.ReadMessage<DevConsoleCommandMessage>();
			foreach (var playerServerController in PlayerServerControllers.Values)
			{
				// Only the sender's own controller is checked. The command runs only when the
				// user's role is at least Developer.
				if (playerServerController.Connection.Id == connection.Id)
				{
					if (playerServerController.UserAuthDatum.UserDatum.Role >= UserRole.Developer)
					{
						DVConsole.Log($"[{nameof(WorldModeServer)}] " +
							$"{nameof(DevConsoleCommandMessage)} received from user:" +
							$"{playerServerController.UserAuthDatum.UserDatum.Id}");
						DVConsole.Command(msg.commandId, msg.commandValues);
					}
					else
					{
						DVConsole.Log($"[{nameof(WorldModeServer)}] " +
							$"{nameof(DevConsoleCommandMessage)} failed, reason: " +
							$"user:{playerServerController.UserAuthDatum.UserDatum.Id} is not a " +
							$"{UserRole.Developer}");
					}
					break;
				}
			}
		}
	}
}
