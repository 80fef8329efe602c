/*
 * Runs one match's world on the client. Init loads the tile world, turns on the world UI, loads
 * the background, adds editor or mode components and listens for AddPlayerMessage. When the
 * message that carries the local player arrives, the other network handlers are attached and
 * AddPlayer builds the player objects. The Players dictionary, keyed by network id, is the shared
 * state that every handler looks up. World sync messages are queued until the first world time
 * message has aligned World.Time. OnDestroy tears down the players, buffs, corpses and UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Data;
using Data.Stats;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using VALVOLIX.Localization;
using VALVOLIX.Stats;
using VALVOLIX.Utils;
using Matches;
using Torvovik;
using Torvovik.Audio;
using Torvovik.Client;
using Torvovik.Network;
using Torvovik.UI;
using Tiles;
using Units;
using UnityEngine;
using Weapons;
using Random = UnityEngine.Random;

namespace GameModes
{
    /// <summary>
    /// Many handlers read PlayerController.PlayerNetwork.Id, and PlayerController is assigned only
    /// in AddPlayer's owner branch. Those handlers therefore depend on the local player having been
    /// added first. Init must run before anything else because it sets World, MatchDatum and the UI
    /// references that every other method uses.
    /// </summary>
    public class WorldMode : MonoBehaviour
    {
        /// <summary>
        /// Set only for the owning local player in AddPlayer. It is null until then, and remote
        /// players never touch it.
        /// </summary>
        public PlayerUnit PlayerUnit { get; private set; }
        public PlayerController PlayerController { get; private set; }

        /// <summary>
        /// Taken from Main.Client in Init. When it is null there is no network session: Init then
        /// stops waiting for world time, and no ConnectedAuthMessage is sent.
        /// </summary>
        private MainClient client;
        /// <summary>
        /// Comes from the master server connection when there is one, otherwise an empty holder.
        /// Its Auths map is keyed by the player id as a string and caches user data for AddPlayer
        /// and the user datum handlers.
        /// </summary>
        private UserAuthDatumHolder UserAuthDatumHolder { get; set; }
        public Match Match { get; private set; }
        public MatchDatum MatchDatum { get; private set; }
        public WorldModeNetwork WorldModeNetwork { get; private set; }
        public DVTileWorld World { get; private set; }
        private ObjectBackground objectBackground;
        private readonly List<Background> backgrounds = new List<Background>();
        /// <summary>
        /// Each component is a 0–255 channel divided by 255. The camera is reset to this color on
        /// destroy and when an object background is loaded.
        /// </summary>
        private readonly Color defaultCameraBackgroundColor = new Color(207.0f / 255.0f, 244.0f / 255.0f, 246.0f / 255.0f);
        /// <summary>
        /// Starts at -1, which matches no real id, so the first LoadBackground call never returns
        /// early.
        /// </summary>
        private int currentBackgroundId = -1;
        /// <summary>
        /// Used when no background datum matches the requested id. LoadBackground also treats a
        /// request for id 0 as this default.
        /// </summary>
        private const int DefaultBackgroundId = 1;

        /// <summary>
        /// Filled by AddPlayer, which overwrites any entry with the same id. Entries are removed by
        /// OnRemovePlayerMessage and all are cleared in OnDestroy.
        /// </summary>
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        #region UI
        private StatusUI StatusUI { get; set; }
        public BuffsUI BuffsUI { get; private set; }
        public NotificationsUI NotificationsUI { get; private set; }
        public ScoreboardUI ScoreboardUI { get; private set; }
        public ShooterUI ShooterUI { get; private set; }
        #endregion

        /// <summary>
        /// Teardown order: the world UI is hidden first, then player objects, buffs and corpses are
        /// removed, notifications are cleared, music stops, and the camera color and cursor are
        /// reset last.
        /// </summary>
        private void OnDestroy()
        {
            OnDestroyDeactivateUI();

            OnDestroyRemovePlayers();
            OnDestroyRemoveBuffs();
            OnDestroyRemovePlayerCorpses();

            NotificationsUI.RemoveAll();
            AudioManager.StopMusic();

            OnDestroyResetCamera();
        }

        private void OnDestroyDeactivateUI()
        {
            // These objects are only deactivated, not destroyed, so the next Init finds them
            // non-null and reactivates them instead of instantiating new copies.
            MainUI.Instance.worldUI.gameObject.SetActive(false);
            MainUI.Instance.screenSpaceWorldUI.gameObject.SetActive(false);
            WorldMenuUI.Instance.statusUI.classUI.gameObject.SetActive(false);
            ShooterUI.gameObject.SetActive(false);
        }

        private void OnDestroyRemoveBuffs()
        {
            // PowerupsDict is static, so it has to be emptied here or this match's powerups would
            // still be listed in the next one.
            Powerup.PowerupsDict.Clear();
            BuffsUI.Remove();
        }

        private void OnDestroyRemovePlayers()
        {
            // Destroy in Unity is deferred to the end of the frame, and the dictionary is not
            // changed inside the loop, so the enumeration stays valid until Clear runs afterwards.
            foreach (Player player in Players.Values)
            {
                Destroy(player.gameObject);
            }
            Players.Clear();
        }

        /// <summary>
        /// Static because it only touches the static PlayerCorpse.Corpses collection. The corpse
        /// objects are destroyed, but the collection itself is not cleared here.
        /// </summary>
        private static void OnDestroyRemovePlayerCorpses()
        {
            foreach (PlayerCorpse corpse in PlayerCorpse.Corpses)
            {
                Destroy(corpse.gameObject);
            }
        }

        private void OnDestroyResetCamera()
        {
            // Restores the sky color, because a plain background in LoadBackground switches the
            // camera to white.
            DVCamera2D.Instance.cam.backgroundColor = defaultCameraBackgroundColor;
            CursorUI.Instance.UseWorldCursor = false;
        }

        /// <summary>
        /// Order matters. World has to be loaded before the camera is added as a chunk view and
        /// before BuffsUI.Init and AddMode read it. The AddPlayerMessage handler is attached before
        /// ConnectedAuthMessage is sent, so the handler is already in place whenever the reply
        /// comes.
        /// </summary>
        public void Init(Match match, WorldModeNetwork worldModeNetwork)
        {
            Match = match;
            MatchDatum = match.MatchDatum;
            WorldModeNetwork = worldModeNetwork;
            World = worldModeNetwork.World;
            World.Load(match, MatchDatum.WorldDatum);
            // The camera transform becomes a chunk view here. For the local player, AddPlayer
            // later adds PlayerController's transform as a second view.
            World.Chunks.Views.Add(DVCamera2D.Instance.transform);

            // Applies the world scale saved in the user's settings. Update can change it
            // afterwards with Alt and the scroll wheel.
            DVCamera2D.Instance.UpdateOrthographicScale(Settings.SavedSettingsData.WorldScale);

            // The world UI is created once from its resource and then reused in later matches,
            // because OnDestroy only deactivates it.
            if (MainUI.Instance.worldUI == null)
            {
                MainUI.Instance.worldUI = Instantiate(MainUI.Instance.worldUIResource);
                // Points the world canvas at the 2D camera so it renders in that camera's space.
                MainUI.Instance.worldUI.GetComponent<Canvas>().worldCamera = DVCamera2D.Instance.cam;
            }
            else
            {
                MainUI.Instance.worldUI.gameObject.SetActive(true);
            }

            if (MainUI.Instance.screenSpaceWorldUI == null)
            {
                MainUI.Instance.screenSpaceWorldUI = Instantiate(MainUI.Instance.screenSpaceWorldUIResource).GetComponent<ScreenSpaceWorldUI>();
            }
            else
            {
                MainUI.Instance.screenSpaceWorldUI.gameObject.SetActive(true);
            }

            client = Main.Client;
            if (client != null)
            {
                client.AddPlayerMessage += OnAddPlayerMessage;
            }
            else
            {
                // With no client, no world time message can ever arrive. Waiting would queue every
                // sync message forever, so sync messages are applied at once instead.
                worldSyncWaitForWorldTime = false;
            }

            // Without a master server connection this is an empty holder. AddPlayer then falls
            // back to its UserAuthDatum for the owner.
            UserAuthDatumHolder = Main.MainClientToMasterServer != null ? Main.MainClientToMasterServer.UserAuthDatumHolder : new UserAuthDatumHolder();

            StatusUI = WorldMenuUI.Instance.statusUI;
            BuffsUI = StatusUI.buffsUI;
            BuffsUI.Init(World);
            NotificationsUI = WorldMenuUI.Instance.notificationsUI;
            ScoreboardUI = WorldMenuUI.Instance.scoreboardUI;
            // ScoreboardUI gets this WorldMode now. Near the end of Init it is initialised again
            // through the overload that takes MatchDatum.
            ScoreboardUI.Init(this);

            LoadBackground(MatchDatum.WorldDatum.BackgroundId);
            // The ConsoleCommands instance is initialised with this WorldMode and not kept in a
            // field here.
            new ConsoleCommands().Init(this);

            // Editor matches get a WorldEditorMode component. Other matches reset the chat offset
            // to zero instead.
            if (MatchDatum.Editor)
            {
                AddEditorMode();
            }
            else
            {
                ChatUI.Instance.SetOffset(new Vector2(0.0f, 0.0f));
            }

            AddMode();
            AddShooterUI();

            if (MatchDatum.IsLobby)
            {
                // In lobby matches the sidebar avatar is drawn from the signed-in user's apparel.
                WorldMenuUI.Instance.sidebarProfileUI.avatarUI.Init(UserAuthDatumHolder.UserAuthDatum.UserDatum.Apparel);
            }

            ScoreboardUI.Init(MatchDatum);
            // Sent only when a client exists. It carries the match id and the auth token of the
            // signed-in user.
            client?.Network.Send(new ConnectedAuthMessage
            {
                matchId = MatchDatum.Id,
                authToken = UserAuthDatumHolder.UserAuthDatum.AuthToken
            });

            // The world cursor is switched on here and switched back off in OnDestroyResetCamera.
            CursorUI.Instance.UseWorldCursor = true;

            TorvovikDiscord.SetActivity(TorvovikDiscord.GetActivity(MatchDatum));
        }

        /// <summary>
        /// Alt plus the scroll wheel zooms by one scale step per frame: scroll up adds one and
        /// scroll down subtracts one. For example, scale 3 with Alt and scroll up becomes 4.
        /// </summary>
        private void Update()
        {
            if (TorvovikInput.Alt)
            {
                if (TorvovikInput.ScrollDown || TorvovikInput.ScrollUp)
                {
                    DVCamera2D.Instance.UpdateOrthographicScale(DVCamera2D.Instance.Scale + (TorvovikInput.ScrollUp ? 1 : -1));
                }
            }
        }

        /// <summary>
        /// Returns early when the requested id is already loaded, or when the default is loaded and
        /// 0 is asked for, since 0 resolves to the default. Otherwise it looks the id up; if
        /// nothing matches it uses DefaultBackgroundId with the "clouds" art. Example: current -1
        /// and request 7 with no matching datum gives current 1 and art "clouds". Example: current
        /// 1 and request 0 returns without doing anything.
        /// </summary>
        public void LoadBackground(int backgroundId)
        {
            if (currentBackgroundId == backgroundId || (currentBackgroundId is DefaultBackgroundId && backgroundId is 0))
            {
                return;
            }

            currentBackgroundId = DefaultBackgroundId;
            var art = "clouds";
            var disableXLoop = false;
            foreach (WorldBackgroundDatum worldBackgroundDatum in GameData.Instance.WorldBackgroundData.Backgrounds)
            {
                if (backgroundId == worldBackgroundDatum.Id)
                {
                    currentBackgroundId = worldBackgroundDatum.Id;
                    art = worldBackgroundDatum.Art;
                    disableXLoop = worldBackgroundDatum.DisableXLoop;
                    break;
                }
            }

            // The previous object background and layered backgrounds are destroyed before the new
            // art is built, so the two kinds never appear together.
            if (objectBackground != null)
            {
                Destroy(objectBackground.gameObject);
            }

            if (backgrounds.Count > 0)
            {
                foreach (Background background in backgrounds)
                {
                    Destroy(background.gameObject);
                }

                backgrounds.Clear();
            }

            // Object backgrounds take priority. If the BackgroundOfObjects folder holds sprites
            // for this art, a single ObjectBackground is built and the sky color is restored. Only
            // when it holds none does the layered folder get checked.
            var objectBackgroundSprites = DVResources<Sprite>.LoadAll("Art/Backgrounds/BackgroundOfObjects/" + art);
            if (objectBackgroundSprites.Length > 0)
            {
                DVCamera2D.Instance.cam.backgroundColor = defaultCameraBackgroundColor;

                GameObject objectBackgroundGO = new GameObject("ObjectBackground");
                objectBackgroundGO.transform.SetParent(transform, false);
                objectBackground = objectBackgroundGO.AddComponent<ObjectBackground>();
                objectBackground.Init(objectBackgroundSprites, DVCamera2D.Instance);
                return;
            }
            else
            {
                var backgroundSprites = DVResources<Sprite>.LoadAll("Art/Backgrounds/" + art);
                if (backgroundSprites.Length > 0)
                {
                    DVCamera2D.Instance.cam.backgroundColor = Color.white;

                    GameObject backgroundsGO = new GameObject("Background");
                    backgroundsGO.transform.SetParent(transform, false);

                    // Each sprite becomes its own Background child, and its array index is passed
                    // in as the layer index. The DisableXLoop flag from the datum goes to every
                    // layer.
                    for (var index = 0; index < backgroundSprites.Length; index++)
                    {
                        Sprite backgroundSprite = backgroundSprites[index];
                        GameObject backgroundGO = new GameObject(backgroundSprite.name);
                        backgroundGO.transform.SetParent(backgroundsGO.transform, false);
                        Background background = backgroundGO.gameObject.AddComponent<Background>();
                        background.Init(backgroundSprite, DVCamera2D.Instance, index, disableXLoop);
                        backgrounds.Add(background);
                    }

                    return;
                }
            }

            // Reached only when neither folder has sprites. The old background is already
            // destroyed by then, so the world is left with no background objects.
            DVConsole.LogError("[WorldMode] Background: " + art + " not found");
        }

        private void AddShooterUI()
        {
            // The reference is kept so OnDestroyDeactivateUI can hide the shooter UI.
            ShooterUI = WorldMenuUI.Instance.statusUI.shooterUI;
        }

        private void AddEditorMode()
        {
            gameObject.AddComponent<WorldEditorMode>().Init(this);
        }

        /// <summary>
        /// Only Deathmatch worlds get an extra component. OnEndMatchMessage looks that component up
        /// to end the match.
        /// </summary>
        private void AddMode()
        {
            WorldDatumMode mode = World.WorldDatum.Mode;
            if (mode is WorldDatumMode.Deathmatch)
            {
                gameObject.AddComponent<WorldDeathmatchMode>();
            }
        }

        /// <summary>
        /// Measured in World.Time units. A server-derived time that differs from the local clock by
        /// 0.1 or less leaves the clock untouched.
        /// </summary>
        private const float TimeThreshold = 0.1f;

        /// <summary>
        /// Starts true so that sync messages arriving before the first world time message are
        /// queued rather than applied against an unaligned clock.
        /// </summary>
        private bool worldSyncWaitForWorldTime = true;
        private readonly List<WorldSyncMessage> worldSyncMessages = new List<WorldSyncMessage>();

        /// <summary>
        /// Attached only after the owner's AddPlayerMessage. The server time is moved forward by
        /// the network timestep elapsed since netTime, and the total is passed to
        /// TimeFromMilliseconds, so both are treated as milliseconds. Example: time 5000, netTime
        /// 1000 and current timestep 1040 give 5040 ms. World.Time snaps to that value only when
        /// the gap exceeds TimeThreshold.
        /// </summary>
        private void OnWorldTimeMessage(DVNConnection connection, DVNMessage message)
        {
            var worldTimeMessage = message.ReadMessage<WorldTimeMessage>();

            var worldTime = World.Time;
            var adjustedWorldTime = DVTileWorld.TimeFromMilliseconds(worldTimeMessage.time + ((int)client.Network.UDPClient.Time.Timestep - worldTimeMessage.netTime));
            if (Mathf.Abs(adjustedWorldTime - worldTime) > TimeThreshold)
            {
                World.Time = adjustedWorldTime;
                DVConsole.Log($"[{nameof(WorldMode)}] Time: {worldTime:F1} -> {adjustedWorldTime:F1} ({adjustedWorldTime - worldTime:F1})");
            }

            // The flag is cleared before the replay, so each queued message is applied instead of
            // being queued again. Because nothing is added to the list during the loop, clearing
            // it afterwards loses nothing.
            worldSyncWaitForWorldTime = false;
            for (var index = 0; index < worldSyncMessages.Count; index++)
            {
                WorldSyncMessage worldSyncMessage = worldSyncMessages[index];
                OnWorldSyncMessage(worldSyncMessage);
            }

            worldSyncMessages.Clear();
        }

        private void OnWorldSyncMessage(DVNConnection connection, DVNMessage message)
        {
            OnWorldSyncMessage(message.ReadMessage<WorldSyncMessage>());
        }

        /// <summary>
        /// Each message holds parallel arrays indexed by entry: syncKinds, ids, rows, columns,
        /// times, syncFrames and syncValues. Every kind handler reads only the arrays it needs at
        /// index i. An unknown kind is logged and skipped, and the rest of the entries are still
        /// processed in order.
        /// </summary>
        public void OnWorldSyncMessage(WorldSyncMessage msg)
        {
            if (worldSyncWaitForWorldTime)
            {
                worldSyncMessages.Add(msg);
                return;
            }

            for (var i = 0; i < msg.syncKinds.Length; i++)
            {
                switch ((WorldSyncKind)msg.syncKinds[i])
                {
                    case WorldSyncKind.Interact:
                        WorldSyncInteract(msg, i);
                        break;
                    case WorldSyncKind.PickupPowerup:
                        WorldSyncPickupPowerup(msg, i);
                        break;
                    case WorldSyncKind.PickupWeapon:
                        WorldSyncPickupWeapon(msg, i);
                        break;
                    case WorldSyncKind.PickupCoin:
                        WorldSyncPickupCoin(msg, i);
                        break;
                    case WorldSyncKind.PickupExperience:
                        WorldSyncPickupExperience(msg, i);
                        break;
                    case WorldSyncKind.SpawnTile:
                        WorldSyncSpawnTile(msg, i);
                        break;
                    case WorldSyncKind.PickupCheckpoint:
                        WorldSyncPickupCheckpoint(msg, i);
                        break;
                    case WorldSyncKind.TileUnitAlive:
                        WorldSyncTileUnitAlive(msg, i);
                        break;
                    case WorldSyncKind.SpawnerSpawnTileUnit:
                        WorldSyncSpawnerSpawnTileUnit(msg, i);
                        break;
                    case WorldSyncKind.RemoveBuff:
                        WorldSyncRemoveBuff(msg, i);
                        break;
                   case WorldSyncKind.PickupFinish:
                        WorldSyncPickupFinish(msg, i);
                        break;
                    default:
                        DVConsole.LogWarning($"[{nameof(WorldMode)}] Unknown Sync Kind: {msg.syncKinds[i]}");
                        break;
                }
            }
        }

        /// <summary>
        /// syncValues holds the finish time in sync frames, converted to seconds for display. The
        /// local player sees "You"; others get their username, or "Player-&lt;id&gt;" when they are
        /// not in Players. Both the chat line and the notification are added.
        /// </summary>
        private void WorldSyncPickupFinish(WorldSyncMessage msg, int i)
        {
            Players.TryGetValue(msg.ids[i], out Player player);

            var timeText = DateUtils.SecondsToStringWithMilliseconds(DVTileWorld.SyncFrameToTime(msg.syncValues[i]));
            // The player == null check must come first. A missing player is not the local player
            // and goes to the else branch, where the null-conditional picks the fallback name.
            if (player != null && player.PlayerNetwork.Id == PlayerController.PlayerNetwork.Id)
            {
                ChatUI.Instance.AddMatchSystemMessage($"You reached the finish tile: {timeText.RichTextColorWrap(0x3D4A00)}");
                NotificationsUI.Add($"You reached the finish tile: {timeText}");
            }
            else
            {
                ChatUI.Instance.AddMatchSystemMessage($"{player?.UsernameOrId ?? $"Player-{msg.ids[i]}"} reached the finish tile: {timeText.RichTextColorWrap(0x3D4A00)}");
                NotificationsUI.Add($"{player?.UsernameOrId ?? $"Player-{msg.ids[i]}"} reached the finish tile: {timeText}");
            }

            DVConsole.Log($"Player-{msg.ids[i]} reached the finish tile in {msg.syncValues[i]} sync frames");
        }

        /// <summary>
        /// Removes every stat effect on that player whose datum id equals the entry's sync value.
        /// Ids not found in Players are ignored.
        /// </summary>
        private void WorldSyncRemoveBuff(WorldSyncMessage msg, int i)
        {
            Players.TryGetValue(msg.ids[i], out Player player);
            if (player != null)
            {
                player.PlayerUnit.StatHolder.RemoveStatEffects(s => s.Datum.Id == msg.syncValues[i]);
            }
        }

        /// <summary>
        /// Every tile at that cell in the main and insertable layers that has a TileUnitSpawner
        /// spawns the unit with the entry's id, at the entry's time converted from milliseconds.
        /// </summary>
        private void WorldSyncSpawnerSpawnTileUnit(WorldSyncMessage msg, int i)
        {
            World.GetAllIn(msg.rows[i], msg.columns[i], World.MainLayer, World.InsertableLayer).ForEach(tile =>
            {
                var tileUnitSpawner = tile.TileUnitSpawner;
                if (tileUnitSpawner != null)
                {
                    tileUnitSpawner.Spawn(msg.ids[i], DVTileWorld.TimeFromMilliseconds(msg.times[i]));
                }
            });
        }

        /// <summary>
        /// A nonzero sync value revives the unit and zero kills it. When an id is given and
        /// nonzero, the unit is looked up through the tile's spawner; otherwise the tile's own
        /// TileUnit is used. Tiles with neither are skipped.
        /// </summary>
        private void WorldSyncTileUnitAlive(WorldSyncMessage msg, int i)
        {
            World.GetAllIn(msg.rows[i], msg.columns[i], World.MainLayer, World.InsertableLayer).ForEach(tile =>
            {
                var tileUnit = msg.ids is not null && msg.ids[i] != 0
                    ? tile.TileUnitSpawner?.Get(msg.ids[i])
                    : tile.TileUnit;
                if (tileUnit != null)
                {
                    if (msg.syncValues[i] != 0)
                    {
                        tileUnit.Revive();
                    }
                    else
                    {
                        tileUnit.Kill();
                    }
                }
            });
        }

        private void WorldSyncPickupCheckpoint(WorldSyncMessage msg, int i)
        {
            // A zero sync value means no checkpoint notification for this entry.
            if (msg.syncValues[i] == 0)
            {
                return;
            }

            Players.TryGetValue(msg.ids[i], out Player player);
            NotificationsUI.Add($"{player?.UsernameOrId ?? $"Player-{msg.ids[i]}"} reached a checkpoint");
        }

        private void WorldSyncSpawnTile(WorldSyncMessage msg, int i)
        {
            // Writes the tile type from the sync value into the main layer at that cell.
            World.Set(msg.rows[i], msg.columns[i], World.MainLayer, msg.syncValues[i], null);
        }

        private void WorldSyncPickupExperience(WorldSyncMessage msg, int i)
        {
            // PickTile removes the experience tile first. The notification then follows the same
            // rule as coins: "You" plus a sound for the local player, and a name for anyone else.
            PickTile(msg.rows[i], msg.columns[i], msg.times[i], msg.syncFrames[i], TileEffect.EXPERIENCE);
            Players.TryGetValue(msg.ids[i], out Player player);
            if (player != null && player.PlayerNetwork.Id == PlayerController.PlayerNetwork.Id)
            {
                NotificationsUI.Add("You picked up experience");
                AudioManager.AddSFX2D("Pickups/experience");
            }
            else
            {
                NotificationsUI.Add($"{player?.UsernameOrId ?? $"Player-{msg.ids[i]}"} picked up experience");
            }
        }

        private void WorldSyncPickupCoin(WorldSyncMessage msg, int i)
        {
            PickTile(msg.rows[i], msg.columns[i], msg.times[i], msg.syncFrames[i], TileEffect.COIN);
            Players.TryGetValue(msg.ids[i], out Player player);
            if (player != null && player.PlayerNetwork.Id == PlayerController.PlayerNetwork.Id)
            {
                NotificationsUI.Add("You picked up a coin");
                AudioManager.AddSFX2D("Pickups/coin");
            }
            else
            {
                NotificationsUI.Add($"{player?.UsernameOrId ?? $"Player-{msg.ids[i]}"} picked up a coin");
            }
        }

        private void WorldSyncPickupWeapon(WorldSyncMessage msg, int i)
        {
            // For weapons, the id is the player who picked it up and the sync value is the weapon
            // id that PickTile passes to WeaponData.Get.
            PickTile(msg.rows[i], msg.columns[i], msg.times[i], msg.syncFrames[i], TileEffect.WEAPON, msg.ids[i], msg.syncValues[i]);
        }

        private void WorldSyncPickupPowerup(WorldSyncMessage msg, int i)
        {
            // For powerups, the sync value is the stat effect datum id that PickTile resolves
            // through DVStatEffectData.
            PickTile(msg.rows[i], msg.columns[i], msg.times[i], msg.syncFrames[i], TileEffect.POWERUP, msg.ids[i], msg.syncValues[i]);
        }

        private void WorldSyncInteract(WorldSyncMessage msg, int i)
        {
            // Every tile at the cell in the main and insertable layers gets its effect applied as
            // an interaction. The entry's sync value is passed as the triggered value.
            World.GetAllIn(msg.rows[i], msg.columns[i], World.MainLayer, World.InsertableLayer).ForEach(delegate (DVTile tile)
            {
                tile.ApplyEffect(
                    interact: true,
                    time: DVTileWorld.TimeFromMilliseconds(msg.times[i]),
                    triggeredSyncValue: msg.syncValues[i]
                );
            });
        }

        /// <summary>
        /// For each id, builds a PlayerNetwork object on the "Unit" layer with a collider and a
        /// Player component, plus child PlayerUnit and PlayerAnimator objects. Only index 0 can be
        /// the owner, and only when msg.owner is set. The owner gets a PlayerController; everyone
        /// else gets a WeaponAnimator child and an OtherPlayer component. OrderPlayers runs once
        /// after all ids are registered.
        /// </summary>
        public void AddPlayer(DVNConnection connection, AddPlayerMessage msg)
        {
            for (var index = 0; index < msg.ids.Length; index++)
            {
                var id = msg.ids[index];
                var isOwner = index == 0 && msg.owner;

                var playerNetworkGO = new GameObject("PlayerNetwork", typeof(PlayerNetwork)) {
                    layer = LayerMask.NameToLayer("Unit")
                };
                var playerNetwork = playerNetworkGO.GetComponent<PlayerNetwork>();
                playerNetwork.Id = id;
                PlayerNetworkController.InitCollider(playerNetworkGO);

                var player = playerNetworkGO.gameObject.AddComponent<Player>();
                player.PlayerNetwork = playerNetwork;

                var playerUnitGO = new GameObject("PlayerUnit");
                var playerUnit = playerUnitGO.AddComponent<PlayerUnit>();
                playerUnitGO.transform.SetParent(playerNetworkGO.transform, false);

                if (isOwner)
                {
                    if (connection != null)
                    {
                        // Recording the server id lets OnSyncMovementSnapshotMessage skip
                        // snapshots of the local player.
                        connection.IdOnServer = id;
                    }

                    PlayerController = playerNetworkGO.gameObject.AddComponent<PlayerController>();
                    PlayerController.Init(World);

                    PlayerUnit = playerUnit;
                    // The unit carries the same tag as the controller's object.
                    playerUnitGO.tag = PlayerController.transform.tag;
                }
                else
                {
                    var weaponAnimator = new GameObject("WeaponAnimator").AddComponent<WeaponAnimator>();
                    weaponAnimator.InitSpriteRenderer();
                    weaponAnimator.transform.SetParent(playerNetworkGO.transform, false);
                    player.OtherPlayer = playerNetworkGO.gameObject.AddComponent<OtherPlayer>();
                }

                // For non-owner entries this passes whatever PlayerController holds at that
                // moment, which is the local player's controller once the owner has been added.
                playerUnit.Init(PlayerController, PlayerDatum.Instance, World);
                player.PlayerUnit = playerUnit;

                var playerAnimatorGO = new GameObject("PlayerAnimator");
                playerAnimatorGO.transform.SetParent(playerNetworkGO.transform, false);
                var playerAnimator = player.PlayerAnimator = playerAnimatorGO.AddComponent<PlayerAnimator>();
                // Builds the renderer for each apparel part. The sorting layer and order come from
                // the animator. The tint is the Color field parsed from the item's Parameters
                // JSON, or white (0xFFFFFF) when parsing gives null, and every part uses the Tint
                // material.
                playerAnimator.GetDVRenderer = (partIndex, part, slot, itemDatum) =>
                {
                    var renderer = new DVRenderer(part.AddComponent<SpriteRenderer>());
                    renderer.SpriteRenderer.sortingLayerName = playerAnimator.SortingLayerName;
                    renderer.SpriteRenderer.sortingOrder = playerAnimator.GetSortingOrder(partIndex);

                    renderer.SpriteRenderer.color = ColorUtils.HexToColor(DVJson.FromJson<ApparelItemDatumParameters>(itemDatum.Parameters)?.Color ?? 0xFFFFFF);
                    renderer.SpriteRenderer.material = DVResources<Material>.Load("Materials/Tint");

                    return renderer;
                };

                if (player.OtherPlayer != null)
                {
                    player.OtherPlayer.Init(World, player);
                }

                player.Init(this);
                // areAFK is optional. When present it is read in parallel with ids.
                if (msg.areAFK != null)
                {
                    player.IsAFK = msg.areAFK[index];
                }

                UserAuthDatum userAuthDatum;
                // Cached user data is keyed by the id as a string. The owner always ends up with
                // data, falling back to the holder's own UserAuthDatum. Remote players may have
                // none, in which case they get a default UserApparelDatum.
                UserAuthDatumHolder.Auths.TryGetValue(id.ToString(), out userAuthDatum);
                if (isOwner)
                {
                    if (userAuthDatum == null)
                    {
                        userAuthDatum = UserAuthDatumHolder.UserAuthDatum;
                    }

                    player.UserDatum = userAuthDatum.UserDatum;
                }

                playerAnimator.Init(userAuthDatum?.UserDatum.Apparel ?? new UserApparelDatum(), playerUnit);
                playerAnimator.CanHaveWeaponAnimator = true;

                // The username label is set only from cached data. Otherwise the first
                // UserDatumMessage for this player sets it.
                if (userAuthDatum != null)
                {
                    player.PlayerUsernameUI.text = player.GetDisplayUsername;
                    DVConsole.Log("[WorldMode] Retrieving Player data from cached user data");
                }

                player.PlayerUnit.Init(player, this);

                // Local player setup: the controller is initialised with this WorldMode and its
                // transform becomes a chunk view. The unit is marked killed and spawned at once,
                // then the camera is initialised. After that come the status UI, the weapon
                // (created before the class is applied) and the sidebar profile.
                if (isOwner)
                {
                    PlayerController.Init(this);
                    World.Chunks.Views.Add(PlayerController.transform);

                    PlayerUnit.IsKilled = true;
                    PlayerUnit.SpawnInstant();
                    PlayerController.InitCamera();

                    StatusUI.Init(playerUnit);

                    PlayerController.Weapon = AddPlayerWeapon(PlayerUnit);
                    SetPlayerControllerClass(player);

                    WorldMenuUI.Instance.sidebarProfileUI.Init(player);

                    // Without a required server the loading screen is dropped now. Otherwise
                    // FirstUserDatumLoadPlayer drops it when the local user's data arrives.
                    if (!MatchDatum.RequireServer)
                    {
                        MainUI.LoadingScreen = false;
                    }
                }

                // Assigning by key replaces any existing entry for the same id rather than
                // throwing.
                Players[id] = player;
            }

            OrderPlayers();
        }

        /// <summary>
        /// Written only when the match does not require a server. Otherwise the class lookup uses
        /// whatever value it already holds.
        /// </summary>
        private int assignedClass;

        private void SetPlayerControllerClass(Player player)
        {
            if (!MatchDatum.RequireServer)
            {
                // A stored ClassId above 0 wins. Otherwise a class is drawn at random: Unity's
                // integer Random.Range excludes its maximum, so indices 1 to Length-1 are possible
                // and index 0 is never picked. Example: 5 classes gives index 1, 2, 3 or 4.
                assignedClass = player.UserDatum.ClassId > 0 ? player.UserDatum.ClassId : PlayerDatum.Instance.Classes[Random.Range(1, PlayerDatum.Instance.Classes.Length)].Id;
            }

            var playerClassDatum = PlayerDatum.GetClass(c => c.Id == assignedClass);
            PlayerUnit.SetClass(playerClassDatum, MatchDatum.WorldDatum);
        }

        /// <summary>
        /// Reapplies the class for the local player. It does nothing when that player is not in
        /// Players.
        /// </summary>
        public void SetPlayerControllerClass()
        {
            Players.TryGetValue(PlayerController.PlayerNetwork.Id, out Player player);
            if (player != null)
            {
                SetPlayerControllerClass(player);
            }
        }

        private ShootingWeapon AddPlayerWeapon(PlayerUnit playerUnit)
        {
            // The weapon is a child of the unit and is initialised through three overloads.
            // Shooter worlds also give it the datum returned by WeaponData.Get(0).
            var shootingWeapon = new GameObject("ShootingWeapon").AddComponent<ShootingWeapon>();
            shootingWeapon.transform.SetParent(playerUnit.transform, false);
            shootingWeapon.Init(playerUnit, WorldModeNetwork);
            shootingWeapon.Init(this);
            if (MatchDatum.WorldDatum.IsShooter)
            {
                shootingWeapon.Init(WeaponData.Get(0));
            }
            return shootingWeapon;
        }

        /// <summary>
        /// When the god stat is true, 10,000 is added to every part's sorting order so the player
        /// draws above normal players. Example: a part whose base order is 3 becomes 10003.
        /// </summary>
        public static void OrderPlayerParts(DVStat god, PlayerAnimator playerAnimator)
        {
            var godSortingOrder = god.CurrentBool ? 10_000 : 0;
            for (int partIndex = 0, len = playerAnimator.Parts.Count; partIndex < len; partIndex++)
            {
                playerAnimator.Parts[partIndex].SpriteRenderer.sortingOrder = playerAnimator.GetSortingOrder(partIndex) + godSortingOrder;
            }
        }

        private void OrderPlayers()
        {
            // OrderBy on a bool puts false before true, so the local player sorts last and gets
            // the highest sorting order. Everyone else follows in ascending id order. Example:
            // local id 5 with others 2 and 9 gives 2, 9, 5 with orders 0, 1, 2.
            var orderedPlayers = Players.Values
                .OrderBy(p => p.PlayerNetwork.Id == PlayerController.PlayerNetwork.Id)
                .ThenBy(p => p.PlayerNetwork.Id)
                .ToList();

            for (int sortingOrder = 0, len = orderedPlayers.Count; sortingOrder < len; sortingOrder++)
            {
                var player = orderedPlayers[sortingOrder];
                var playerAnimator = player.PlayerAnimator;
                playerAnimator.SortingPlayerOrder = sortingOrder;
                OrderPlayerParts(player.PlayerUnit.God, playerAnimator);
                // Moving the username holder to the last sibling keeps it after the other children
                // of its parent.
                player.PlayerUsernameHolder.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Offline entry point: adds one owner with id 0 and no connection, then marks the
        /// controller as not needing a server.
        /// </summary>
        public void AddPlayerNoServer()
        {
            AddPlayer(null, new AddPlayerMessage
            {
                ids = new[] { 0 },
                owner = true,
            });
            PlayerController.RequireServer = false;
        }

        #region message handling
        // Handles AddPlayerMessage
        private void OnAddPlayerMessage(DVNConnection connection, DVNMessage message)
        {
            var addPlayerMessage = message.ReadMessage<AddPlayerMessage>();

            // All other handlers are attached only when the message carrying the local player
            // arrives. Until then, world time, sync and other client messages are not routed to
            // this object.
            if (addPlayerMessage.owner && client != null)
            {
                client.WorldTimeMessage += OnWorldTimeMessage;
                client.WorldSyncMessage += OnWorldSyncMessage;
                client.RemovePlayerMessage += OnRemovePlayerMessage;
                client.UserStatsSessionMessage += OnUserStatsSessionMessage;
                client.DamagePlayerMessage += OnDamagePlayerMessage;
                client.SyncMovementSnapshotMessage += OnSyncMovementSnapshotMessage;
                client.PlayerStatusMessage += OnPlayerStatusMessage;
                client.ScoreboardMessage += OnScoreboardMessage;

                client.UserDatumMessage += OnUserDatumMessage;
                client.LinearProjectileMessage += OnLinearProjectileMessage;
                client.PlayerAbilityMessage += OnPlayerAbilityMessage;
                client.ItemDropMessage += OnItemDropMessage;
                client.EndMatchMessage += OnEndMatchMessage;
            }

            AddPlayer(connection, addPlayerMessage);
        }

        // Handles UserDatumMessage
        private void OnUserDatumMessage(DVNConnection connection, DVNMessage message)
        {
            var userDatumMessage = message.ReadMessage<UserDatumMessage>();
            // The payload is compressed JSON, decompressed and then parsed. A null result is only
            // logged, and neither the cache nor the player is touched.
            var userDatum = DVJson.FromJson<UserDatum>(DVDataCompressor.Decompress(userDatumMessage.userDatumJson));
            if (userDatum == null)
            {
                DVConsole.LogWarning($"[{nameof(WorldMode)}] Cannot update user data for Player-{userDatumMessage.id} - user data is null");
                return;
            }

            // The auth cache is updated before the player, so an AddPlayer that runs later for
            // this id finds current data.
            UserDatumToUserAuthDatum(userDatum, userDatumMessage);

            UserDatumPlayer(userDatumMessage, userDatum);
        }

        private void UserDatumPlayer(UserDatumMessage msg, UserDatum userDatum)
        {
            if (Players.TryGetValue(msg.id, out Player player))
            {
                // ResetLastKnownLevel runs right after the new datum is assigned.
                player.UserDatum = userDatum;
                player.ResetLastKnownLevel();
                if (player.PlayerNetwork.Id == PlayerController.PlayerNetwork.Id)
                {
                    WorldMenuUI.Instance.sidebarProfileUI.UpdateLevel(player);
                    WorldMenuUI.Instance.SetInventoryBadgeText(userDatum.Stats.ItemsUnseen);
                }

                // The class comes from the message's classId, not from the user datum, and is
                // applied against this match's world datum.
                var playerClass = PlayerDatum.GetClass(c => c.Id == msg.classId);
                player.PlayerUnit.SetClass(playerClass, MatchDatum.WorldDatum);

                UserDatumPlayerApparel(msg, userDatum, player);

                player.PlayerUsernameUI.text = player.GetDisplayUsername;
                UpdateScoreboard();

                // IsUserDatumLoaded makes the join notification and the local first-load steps
                // happen only once per player.
                if (!player.IsUserDatumLoaded)
                {
                    FirstUserDatumLoad(player, userDatum, playerClass);
                }
                DVConsole.Log($"[{nameof(WorldMode)}] Updated user data for Player-{msg.id}");
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(WorldMode)}] Cannot update user data for Player-{msg.id} - not found");
            }
        }

        private static void UserDatumPlayerApparel(UserDatumMessage msg, UserDatum userDatum, Player player)
        {
            if (userDatum.Apparel != null)
            {
                // Finds the PlayerAnimator child that AddPlayer created. Apparel is reapplied and
                // the idle animation restarted only when both the apparel and the animator exist.
                var playerAnimator = player.GetComponentInChildren<PlayerAnimator>();
                if (playerAnimator != null)
                {
                    playerAnimator.Init(userDatum.Apparel, player.PlayerUnit);
                    playerAnimator.Play(PlayerAnimation.idle);
                }
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(WorldMode)}] Cannot update user apparel for Player-{msg.id} - apparel data is null");
            }
        }

        private void UserDatumToUserAuthDatum(UserDatum userDatum, UserDatumMessage msg)
        {
            // When this is the signed-in user, the holder's own UserAuthDatum is updated, the
            // sidebar avatar is refreshed, and that same object is cached under the message id.
            // Any other user's entry is updated in place, or created with only UserDatum filled.
            if (UserAuthDatumHolder.UserAuthDatum.UserDatum.Id == userDatum.Id)
            {
                UserAuthDatumHolder.UserAuthDatum.UserDatum = userDatum;
                WorldMenuUI.Instance.sidebarProfileUI.avatarUI.Init(userDatum.Apparel);
                UserAuthDatumHolder.Auths[msg.id.ToString()] = UserAuthDatumHolder.UserAuthDatum;
            }
            else
            {
                if (UserAuthDatumHolder.Auths.TryGetValue(msg.id.ToString(), out UserAuthDatum userAuthDatum))
                {
                    userAuthDatum.UserDatum = userDatum;
                }
                else
                {
                    UserAuthDatumHolder.Auths[msg.id.ToString()] = new UserAuthDatum
                    {
                        UserDatum = userDatum
                    };
                }
            }
        }

        private void FirstUserDatumLoad(Player player, UserDatum userDatum, PlayerClassDatum playerClassDatum)
        {
            player.IsUserDatumLoaded = true;
            // Remote players only get a join notification and sound. The local player gets the
            // lobby restore, level display and loading screen handling.
            if (player.PlayerNetwork.Id != PlayerController.PlayerNetwork.Id)
            {
                FirstUserDatumLoadOtherPlayer(player);
                return;
            }

            FirstUserDatumLoadPlayer(player, userDatum, playerClassDatum);
        }

        private void FirstUserDatumLoadOtherPlayer(Player player)
        {
            NotificationsUI.Add($"{player.UsernameOrId} joined");
            AudioManager.AddUI("user_joined");
        }

        private void FirstUserDatumLoadPlayer(Player player, UserDatum userDatum, PlayerClassDatum playerClassDatum)
        {
            if (MatchDatum.IsLobby)
            {
                FirstUserDatumLoadPlayerLobby(userDatum);
            }

            WorldMenuUI.Instance.sidebarProfileUI.UpdateLevel(player);
            // A stored ClassId of 0 means the user has no chosen class. Chat then names the class
            // that was applied and points to the Character menu.
            if (player.UserDatum.ClassId == 0)
            {
                ChatUI.Instance.AddMatchSystemMessage($"Your class has been randomly assigned to: {ClassBoxUI.GetClassName(playerClassDatum).RichTextColorWrap(0x3D4A00)}. Choose a class in the Character menu");
            }

            // This is where the loading screen goes away for server-backed matches.
            MainUI.LoadingScreen = false;
        }

        private void FirstUserDatumLoadPlayerLobby(UserDatum userDatum)
        {
            int lobbyLastCheckpoint;
            // The saved lobby position is applied only when both X and Y are present.
            if (userDatum.Stats.LobbyLastPositionX.HasValue && userDatum.Stats.LobbyLastPositionY.HasValue)
            {
                PlayerController.SetPositionOnce = new Vector2(userDatum.Stats.LobbyLastPositionX.Value, userDatum.Stats.LobbyLastPositionY.Value);
            }

            // A missing checkpoint becomes -1, meaning none. Otherwise every CHECKPOINT tile at
            // that tile index in the main and insertable layers is handed to the controller.
            if ((lobbyLastCheckpoint = userDatum.Stats.LobbyLastCheckpoint ?? -1) != -1)
            {
                foreach (DVTile tileAtIndex in World.GetAllIn(lobbyLastCheckpoint, World.MainLayer, World.InsertableLayer)
                             .Where(tileAtIndex => tileAtIndex.Parameters.Effect == TileEffect.CHECKPOINT))
                {
                    PlayerController.OnEffectCheckpoint(tileAtIndex);
                }
            }

            // The saved weapon is restored only when it is present and greater than -1.
            if (userDatum.Stats.LobbyLastWeapon.HasValue && userDatum.Stats.LobbyLastWeapon > -1)
            {
                PlayerController.Weapon.Init(WeaponData.Get(userDatum.Stats.LobbyLastWeapon.Value));
            }
        }

        // Handles LinearProjectileMessage
        private void OnLinearProjectileMessage(DVNConnection connection, DVNMessage message)
        {
            OnLinearProjectileMessage(message.ReadMessage<LinearProjectileMessage>());
        }

        public void OnLinearProjectileMessage(LinearProjectileMessage msg)
        {
            // Positions travel as integers in thousandths, so x 12345 becomes 12.345.
            var position = new Vector2(msg.x / 1000.0f, msg.y / 1000.0f);
            LinearProjectile.Spawn(World, WorldModeNetwork.LinearProjectilePool,
                msg.id, msg.statEffectIds, msg.ownerId, msg.teamId,
                position.x, position.y, msg.speed, msg.angle,
                msg.damage, msg.damageMultiplier, msg.projectiles, msg.projectilesPerAttackSpread,
                msg.pierce, DVTileWorld.TimeFromMilliseconds(msg.time));
            // The attack sound is positioned at the spawn point. Its folder comes from a weapon's
            // Art: when msg.id is 3 that is WeaponData.Get(4), otherwise the message's weaponId.
            AudioManager.AddSFX("Weapons/" + (msg.id == 3 ? WeaponData.Get(4).Art : WeaponData.Get(msg.weaponId).Art) + "/Attack/").transform.position = position;
        }

        // Handles PlayerAbilityMessage
        private void OnPlayerAbilityMessage(DVNConnection connection, DVNMessage message)
        {
            var playerAbilityMessage = message.ReadMessage<PlayerAbilityMessage>();
            if (Players.TryGetValue(playerAbilityMessage.id, out Player player))
            {
                // Every active ability whose datum id matches the message is activated. Unknown
                // player ids are ignored without a log.
                player.PlayerUnit.GetActiveAbilities(delegate (PlayerUnitAbility ability)
                {
                    if (playerAbilityMessage.abilityId == ability.AbilityDatum.Id)
                    {
                        ability.Activate();
                    }
                });
            }
        }

        // Handles DamagePlayerMessage
        private void OnDamagePlayerMessage(DVNConnection connection, DVNMessage message)
        {
            var damagePlayerMessage = message.ReadMessage<DamagePlayerMessage>();
            if (Players.TryGetValue(damagePlayerMessage.id, out Player player))
            {
                var healthTick = new HealthTick
                {
                    OwnerId = damagePlayerMessage.damagedBy
                };
                // Only kills do anything here. A kill drops a corpse facing the way the legs
                // renderer was flipped and clears stat effects on the unit, its shield and its
                // weapon target. It then adds a short invisibility buff and, for remote players,
                // resets the weapon animator to WeaponData.Get(0).
                if (damagePlayerMessage.killed)
                {
                    PlayerCorpse.Spawn(player.transform.position, player.PlayerAnimator.SkinLegsAnimator.DVRenderer.FlipX);

                    player.PlayerUnit.StatHolder.RemoveStatEffects();
                    player.PlayerUnit.Shield.StatHolder.RemoveStatEffects();
                    player.PlayerUnit.StatHolder.GetTarget(DVStatModifierTarget.weapon)?.RemoveStatEffects();

                    // The buff lasts whatever remains of one second after the kill time. Example:
                    // a kill at 10.0 with World.Time at 10.3 gives 0.7.
                    DeathBuff(player, 1.0f - (World.Time - DVTileWorld.TimeFromMilliseconds(damagePlayerMessage.time)));

                    if (player.PlayerNetwork.Id != PlayerController.PlayerNetwork.Id)
                    {
                        player.PlayerAnimator.WeaponAnimator.Init(WeaponData.Get(0));
                    }

                    // A killer id of -1, or one not in Players, means no kill notification.
                    // Multi-kill -1 tags the victim as AFK, 0 is a plain kill, 1 to 4 name double
                    // to penta, and anything else is legendary. A killstreak of 3 or more adds a
                    // second notification.
                    if (healthTick.OwnerId != -1 && Players.TryGetValue(healthTick.OwnerId, out Player ownerPlayer))
                    {
                        switch (damagePlayerMessage.damagedByMultiKills)
                        {
                            case -1:
                                NotificationsUI.Add($"{ownerPlayer.UsernameOrId} killed <AFK> {player.UsernameOrId}");
                                break;
                            case 0:
                                NotificationsUI.Add($"{ownerPlayer.UsernameOrId} killed {player.UsernameOrId}");
                                break;
                            case 1:
                                NotificationsUI.Add($"{ownerPlayer.UsernameOrId} killed {player.UsernameOrId} for a double kill");
                                break;
                            case 2:
                                NotificationsUI.Add($"{ownerPlayer.UsernameOrId} killed {player.UsernameOrId} for a triple kill");
                                break;
                            case 3:
                                NotificationsUI.Add($"{ownerPlayer.UsernameOrId} killed {player.UsernameOrId} for a quad kill");
                                break;
                            case 4:
                                NotificationsUI.Add($"{ownerPlayer.UsernameOrId} killed {player.UsernameOrId} for a penta kill");
                                break;
                            default:
                                NotificationsUI.Add($"{ownerPlayer.UsernameOrId} killed {player.UsernameOrId} for a legendary kill");
                                break;
                        }

                        if (damagePlayerMessage.damagedByKillstreak >= 3)
                        {
                            NotificationsUI.Add($"{ownerPlayer.UsernameOrId} is on a killing spree of {damagePlayerMessage.damagedByKillstreak}");
                        }
                    }

                    DVConsole.Log($"[{nameof(WorldMode)}] {healthTick} killed Player-{damagePlayerMessage.id}");
                }
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(WorldMode)}] Cannot damage Player-{damagePlayerMessage.id} - not found");
            }
        }

        private void DeathBuff(Player player, float duration)
        {
            var playerUnit = player.PlayerUnit;
            // The effect has one modifier setting the invisible stat to 1 for the given duration,
            // with the dead player's own id as its source.
            playerUnit.AddStatEffect(new DVStatEffectDatum
            {
                Modifiers = new DVStatModifierDatum[]
                {
                    new DVStatModifierDatum
                    {
                        StatIds = new [] { UnitStat.invisible.ToString() },
                        Value = 1.0f,
                        Duration = duration
                    },
                }
            }, sourceId: player.PlayerNetwork.Id);
        }

        // Handles RemovePlayerMessage
        private void OnRemovePlayerMessage(DVNConnection connection, DVNMessage message)
        {
            var removePlayerMessage = message.ReadMessage<RemovePlayerMessage>();
            if (Players.TryGetValue(removePlayerMessage.id, out Player player))
            {
                // The object is destroyed and the entry removed before the notification, which
                // reads only the local player variable.
                Destroy(player.gameObject);
                Players.Remove(removePlayerMessage.id);

                // removeKind 1 to 3 select a destination message, and every other value reads as
                // disconnected.
                var leave = removePlayerMessage.removeKind switch
                {
                    1 => "went back to Lobby",
                    2 => "went to another World",
                    3 => "went to the Editor",
                    _ => "disconnected",
                };

                NotificationsUI.Add($"{player.UsernameOrId} {leave}");
                AudioManager.AddUI("user_left");
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(WorldMode)}] Cannot remove Player-{removePlayerMessage.id} - not found");
            }
        }

        // Handles UserStatsSessionMessage
        private void OnUserStatsSessionMessage(DVNConnection connection, DVNMessage message)
        {
            var userStatsSessionMessage = message.ReadMessage<UserStatsSessionMessage>();
            if (Players.TryGetValue(userStatsSessionMessage.playerId, out Player player))
            {
                // The session stats arrive as compressed JSON and replace the player's session
                // stats wholesale.
                var userStatsSession = DVJson.FromJson<UserStats>(DVDataCompressor.Decompress(userStatsSessionMessage.userStatsSessionJson));
                player.UserStatsSession = userStatsSession;

                // The level is recalculated only once user data has arrived, since the calculation
                // happens on the player together with UserDatum.
                if (player.UserDatum != null)
                {
                    player.UpdateLevel();
                }

                if (player.PlayerNetwork.Id == PlayerController.PlayerNetwork.Id)
                {
                    ScoreboardUI.UpdateUserStats(player.UserStatsSession);
                    WorldMenuUI.Instance.sidebarProfileUI.UpdateLevel(player);
                }
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(WorldMode)}] Received {nameof(UserStatsSessionMessage)} for unknown {nameof(PlayerNetwork)}: {userStatsSessionMessage.playerId}");
            }
        }

        // Handles SyncMovementSnapshotMessage
        private void OnSyncMovementSnapshotMessage(DVNConnection connection, DVNMessage message)
        {
            // The snapshot arrays are parallel to ids, and positions are in thousandths as in
            // projectile messages. Unknown ids are logged per entry without stopping the loop.
            var syncMovementSnapshotMessage = message.ReadMessage<SyncMovementSnapshotMessage>();
            for (var index = 0; index < syncMovementSnapshotMessage.ids.Length; index++)
            {
                var id = syncMovementSnapshotMessage.ids[index];
                if (Players.TryGetValue(id, out Player player))
                {
                    var syncFrame = syncMovementSnapshotMessage.syncFrames[index];
                    var x = syncMovementSnapshotMessage.xPositions[index] / 1_000.0f;
                    var y = syncMovementSnapshotMessage.yPositions[index] / 1_000.0f;
                    var flipX = syncMovementSnapshotMessage.flipXs[index];
                    var zRotation = syncMovementSnapshotMessage.zRotations[index];
                    var noWeaponHoldingAnimationId = syncMovementSnapshotMessage.noWeaponHoldingAnimationIds[index];
                    var weaponHoldingAnimationId = syncMovementSnapshotMessage.weaponHoldingAnimationIds[index];

                    // The local player's own snapshots are skipped by comparing against
                    // IdOnServer, which AddPlayer set. Only remote players, who have OtherPlayer,
                    // receive snapshots.
                    if (client.Network.connection.IdOnServer != id)
                    {
                        player.OtherPlayer.AddSnapshot(new OtherPlayerMovementSnapshot(
                            syncFrame: syncFrame,
                            position: new Vector2(x, y),
                            flipX: flipX,
                            zRotation: zRotation,
                            noWeaponHoldingAnimationId: noWeaponHoldingAnimationId,
                            weaponHoldingAnimationId: weaponHoldingAnimationId
                        ));
                    }
                }
                else
                {
                    DVConsole.LogWarning($"[{nameof(WorldMode)}] Received {nameof(SyncMovementSnapshotMessage)} for unknown {nameof(Player)}: {id}");
                }
            }
        }

        // Handles PlayerStatusMessage
        private void OnPlayerStatusMessage(DVNConnection connection, DVNMessage message)
        {
            var playerStatusMessage = message.ReadMessage<PlayerStatusMessage>();
            if (Players.TryGetValue(playerStatusMessage.id, out Player player))
            {
                // The display name is refreshed because GetDisplayUsername is read after IsAFK
                // changes.
                player.IsAFK = playerStatusMessage.isAFK;
                player.PlayerUsernameUI.text = player.GetDisplayUsername;
            }
        }

        /// <summary>
        /// The last scoreboard received, kept so UpdateScoreboard can rebuild it when user data
        /// later changes names or classes.
        /// </summary>
        private ScoreboardMessage scoreboardMessage;

        // Handles ScoreboardMessage
        private void OnScoreboardMessage(DVNConnection connection, DVNMessage message)
        {
            scoreboardMessage = message.ReadMessage<ScoreboardMessage>();
            UpdateScoreboard();
        }

        private void UpdateScoreboard()
        {
            // Existing lines are removed first, so before any scoreboard message arrives the board
            // is simply empty.
            ScoreboardUI.RemoveLines();

            if (scoreboardMessage == null)
            {
                return;
            }

            List<ScoreboardLineUI> lines = new List<ScoreboardLineUI>();
            var valuesLength = scoreboardMessage.playerIds.Length;
            for (var index = 0; index < valuesLength; index++)
            {
                var playerId = scoreboardMessage.playerIds[index];
                if (Players.TryGetValue(playerId, out Player player))
                {
                    // A unit with no class gives id 0, and that line gets a null class name.
                    var classId = player.PlayerUnit.ClassDatum?.Id ?? 0;
                    var className = classId == 0 ? null : ClassBoxUI.GetClassName(PlayerDatum.GetClass(c => c.Id == classId));
                    lines.Add(ScoreboardUI.AddLine(
                        username: player.UsernameOrId,
                        className: className,
                        kills: scoreboardMessage.kills[index],
                        deaths: scoreboardMessage.deaths[index],
                        score: scoreboardMessage.scores[index]
                    ));
                }
            }

            // Moving each line to the last sibling in descending score order leaves the highest
            // score first. Example: scores 5, 12, 8 end up ordered 12, 8, 5.
            foreach (ScoreboardLineUI line in lines.OrderByDescending(s => s.score))
            {
                line.transform.SetAsLastSibling();
            }
        }
        #endregion

        /// <summary>
        /// The main layer is tried first. If it has no tile, or the tile has a different effect,
        /// the insertable layer at the same cell is used. Coins and experience are removed once
        /// picked, and other picked tiles are only marked dirty.
        /// </summary>
        private void PickTile(int row, int column, int time, int syncFrame, TileEffect effect, int ownerId = -1, int syncValue = 0)
        {
            var tile = World.Get(row, column, World.MainLayer);
            if (tile is null || tile.Parameters.Effect != effect)
            {
                tile = World.Get(row, column, World.InsertableLayer);
            }

            if (tile is not null && tile.Parameters.Effect == effect && tile.SetPicked(true, DVTileWorld.TimeFromMilliseconds(time)))
            {
                if (effect is TileEffect.COIN or TileEffect.EXPERIENCE)
                {
                    World.Remove(tile.Row, tile.Column, World.GetLayer(tile.Layer));
                }
                else
                {
                    World.Dirty.SetDirty(tile, false, false);
                }
            }

            // The powerup or weapon is applied whether or not a matching tile was found or newly
            // picked.
            switch (effect)
            {
                case TileEffect.POWERUP:
                    ApplyPowerup(DVTileWorld.TimeFromMilliseconds(time), ownerId, DVStatEffectData.Get(datum => datum.Id == syncValue));
                    break;
                case TileEffect.WEAPON:
                    ApplyWeapon(DVTileWorld.TimeFromMilliseconds(time), syncFrame, ownerId, WeaponData.Get(syncValue));
                    break;
            }
        }

        public void ApplyPowerup(float time, int ownerId, DVStatEffectDatum datum)
        {
            // A powerup counts as hostile when any modifier targets enemies.
            var hostile = datum.Modifiers.Any(modifier => modifier.GetTargets.Any(target => target == DVStatModifierTarget.enemies));

            var powerup = new Powerup();
            powerup.Init(World, datum, time);

            foreach (Player player in Players.Values)
            {
                var friendly = ownerId == player.PlayerNetwork.Id;
                // The only player skipped is the local player who has damage_negation, when hit by
                // someone else's hostile powerup. Every other player always receives it.
                if (friendly || !hostile || !player.PlayerUnit.Get(UnitStat.damage_negation).CurrentBool || PlayerController.PlayerNetwork.Id != player.PlayerNetwork.Id)
                {
                    powerup.TryApplyTo(player.PlayerUnit, ownerId, friendly, PlayerController.PlayerNetwork.Id == player.PlayerNetwork.Id, datum);
                    // Only the local player's buff bar changes. A friendly, non-hostile powerup
                    // whose effects have not ended is Good, a friendly hostile one is Neutral, and
                    // one hostile to the local player is Bad.
                    if (PlayerController.PlayerNetwork.Id == player.PlayerNetwork.Id)
                    {
                        if (friendly && !powerup.StatEffects.IsEnded && !hostile)
                        {
                            BuffsUI.AddUniquePowerup(powerup, time, BuffKind.Good);
                        }
                        else if (friendly && hostile)
                        {
                            BuffsUI.AddUniquePowerup(powerup, time, BuffKind.Neutral);
                        }
                        else if (hostile)
                        {
                            BuffsUI.AddUniquePowerup(powerup, time, BuffKind.Bad);
                        }
                    }
                }
            }

            // Only powerup-kind effects notify or play sounds. Other kinds are just logged.
            if (datum.Kind == DVStatEffectKind.powerup)
            {
                // The picker is notified and hears the powerup's own clip for non-hostile effects,
                // falling back to the generic pickup sound. A hostile effect plays only the
                // generic sound. Other players hear the powerup clip only for hostile effects, and
                // only when the local player lacks damage_negation.
                if (ownerId == PlayerController.PlayerNetwork.Id)
                {
                    NotificationsUI.Add("You picked up " + GetBuffName(datum));
                    if (!hostile)
                    {
                        if (!AddPowerupSFX(datum))
                        {
                            AddPowerupPickupSFX();
                        }
                    }
                    else
                    {
                        AddPowerupPickupSFX();
                    }
                }
                else if (hostile && !PlayerController.PlayerUnit.Get(UnitStat.damage_negation).CurrentBool)
                {
                    AddPowerupSFX(datum);
                }
            }
            else
            {
                DVConsole.Log($"[{nameof(WorldMode)}] Player-{ownerId} is affected by StatEffect-{datum.Id}");
            }
        }

        private string GetBuffName(DVStatEffectDatum datum)
        {
            // Takes the last path segment of Art, turns underscores into spaces and applies title
            // case. Example: "Powerups/speed_boost" gives "Speed Boost".
            return DVLocalization.TextInfo.ToTitleCase(datum.Art.Split('/').Last().Replace("_", " "));
        }

        private void AddPowerupPickupSFX()
        {
            AudioManager.AddSFX2D("Pickups/powerup");
        }

        /// <summary>
        /// Looks up a clip under the powerup's Art path. A clip longer than the effect's full
        /// duration fades out and is cut to that duration. The return value tells the caller
        /// whether to fall back to the generic sound.
        /// </summary>
        private bool AddPowerupSFX(DVStatEffectDatum datum)
        {
            var audioClip = AudioManager.GetAudioClip("Pickups/Powerups/" + datum.Art, AudioKind.SFX);
            if (audioClip != null)
            {
                var audioPlayer = AudioManager.AddSFX2D(audioClip);
                if (audioPlayer.AudioSource.clip.length > datum.FullDuration)
                {
                    audioPlayer.FadeOut = true;
                    audioPlayer.Duration = datum.FullDuration;
                }
            }
            return audioClip != null;
        }

        private void ApplyWeapon(float time, int syncFrame, int ownerId, WeaponDatum datum)
        {
            // Nothing happens when the picker is not in Players. Remote pickers only change their
            // weapon animator.
            if (Players.TryGetValue(ownerId, out Player player))
            {
                if (ownerId == PlayerController.PlayerNetwork.Id)
                {
                    // The sync frame is passed along with the datum. A null datum still goes to
                    // the weapon, but skips the extra effect, notification and sound.
                    PlayerController.Weapon.Init(datum, syncFrame);
                    if (datum != null)
                    {
                        // Picking up a weapon also applies the stat effect whose id is 32, through
                        // the normal powerup path.
                        ApplyPowerup(time, ownerId, DVStatEffectData.Get(s => s.Id == 32));

                        NotificationsUI.Add($"You picked up " + DVLocalization.TextInfo.ToTitleCase(datum.Art.Replace("_", " ")));
                        var audioClip = AudioManager.GetAudioClip("Weapons/" + datum.Art + "/Reload/1_end", AudioKind.SFX);
                        if (audioClip != null)
                        {
                            AudioManager.AddSFX2D(audioClip);
                        }
                    }
                }
                else
                {
                    player.PlayerAnimator.WeaponAnimator.Init(datum);
                }
            }
        }

        private void OnItemDropMessage(DVNConnection connection, DVNMessage message)
        {
            var itemDropMessage = message.ReadMessage<ItemDropMessage>();
            if (Players.TryGetValue(itemDropMessage.playerId, out Player player))
            {
                var isPlayerController = player.PlayerNetwork.Id == PlayerController.PlayerNetwork.Id;
                var credit = isPlayerController ? "You" : player.UsernameOrId;
                NotificationsUI.Add($"{credit} received an item");

                var inventoryItem = new InventoryItem {
                    ItemId = itemDropMessage.itemId,
                };
                var itemDatum = InventoryItem.AsItemDatum(inventoryItem);
                if (itemDatum != null)
                {
                    // If TryParse fails, the enum keeps its default of 0, and that value is cast
                    // straight to the color.
                    Enum.TryParse(itemDatum.Rarity, out ItemRarityColor itemRarityColor);
                    var rarityColor = (uint)itemRarityColor;
                    // A rarity that maps to white (0xFFFFFF) is shown in the same color the other
                    // system messages use.
                    if (rarityColor == 0xFFFFFF)
                    {
                        rarityColor = 0x3D4A00;
                    }

                    ChatUI.Instance.AddMatchSystemMessage($"{credit} received: {$"{itemDatum.Name} {itemDatum.Kind}".RichTextColorWrap(rarityColor)} item");
                }
                else
                {
                    ChatUI.Instance.AddMatchSystemMessage($"{credit} received an UNKNOWN item");
                }

                if (isPlayerController)
                {
                    ScoreboardUI.AddItem(inventoryItem);

                    // In lobby matches the inventory badge adds the unseen count to the number of
                    // children under the scoreboard's item holder.
                    if (MatchDatum.IsLobby)
                    {
                        WorldMenuUI.Instance.SetInventoryBadgeText(player.UserDatum.Stats.ItemsUnseen + ScoreboardUI.itemsHolder.childCount);
                    }
                }
            }
            else
            {
                DVConsole.LogWarning($"[{nameof(WorldMode)}] Received {nameof(ItemDropMessage)} for unknown {nameof(Player)}: {itemDropMessage.playerId}");
            }
        }

        private void OnEndMatchMessage(DVNConnection connection, DVNMessage message)
        {
            // Calls EndMatch on the WorldDeathmatchMode component that AddMode added, passing
            // World.Time truncated to an int.
            GetComponent<WorldDeathmatchMode>()?.EndMatch((int)World.Time);
        }
    }
}
