/*
 * Tracks whether the edited world has unsaved changes and saves it in two ways: to the master
 * server on request, and as a compressed JSON local draft on a timer. Dirty-world events mark the
 * world unsaved. Update then counts time and, every AutoSaveDelay seconds while unsaved, AutoSave
 * queues SaveLocal through Task.Queue with the player position read beforehand. SaveLocal sets a
 * flag that the next Update turns into the saved-locally UI state. WorldSaved handles the server's
 * answer and marks the local draft as saved, and TryLoadLocalSave offers to restore a draft not
 * yet marked saved.
 */
using System.Collections;
using System.Collections.Generic;
using BeardedManStudios.Forge.Networking.Unity;
using BeardedManStudios.Threading;
using Data;
using VALVOLIX;
using VALVOLIX.IO;
using GameModes.UI;
using Torvovik;
using Torvovik.Network;
using Torvovik.UI;
using Tiles;
using UnityEngine;
using ChatUI = Torvovik.UI.ChatUI;

namespace GameModes.Tools
{
    public class WorldEditorSaver
    {
        public const string LocalWorldSavePath = "worlds/";
        /// <summary>
        /// Seconds of unsaved time between local autosaves.
        /// </summary>
        private const int AutoSaveDelay = 5;

        private float autoSaveTimer;
        /// <summary>
        /// True from AutoSave until SaveLocal finishes, so a second local save is not queued while
        /// one is pending.
        /// </summary>
        private bool autoSaving;
        /// <summary>
        /// True from the start of a local save until the world changes again, which stops the
        /// autosave timer. A failed write clears it so the timer retries.
        /// </summary>
        private bool worldSavedLocally;
        /// <summary>
        /// Set by SaveLocal after a successful write and handled by the next Update, which shows
        /// the state and logs it.
        /// </summary>
        private bool worldSavedLocallyAsync;

        private LocalWorldEditorDatum localWorldDatum;

        /// <summary>
        /// False while there are changes the server has not confirmed. It starts true, so an opened
        /// world does not autosave until it is edited.
        /// </summary>
        private bool worldSaved = true;

        private WorldEditorTools Tools { get; }
        private DVTileWorld World { get; }

        /// <summary>
        /// Counts Update calls since the last handled dirty event. OnDirtyWorldChanged ignores
        /// events while it is 0, so many tile changes in one frame cause one state change; events
        /// before the first Update are also ignored.
        /// </summary>
        private int framesSinceDirty;

        public WorldEditorSaver(WorldEditorTools tools)
        {
            Tools = tools;
            World = tools.World;
            World.Dirty.DirtyWorldChanged += OnDirtyWorldChanged;
        }

        private void ApplyLocalEditorDatum(LocalWorldEditorDatum localWorldEditorDatum)
        {
            Tools.PlayerUnit.PlayerNetworkController.SetPositionOnce
                = new Vector2(localWorldEditorDatum.PlayerX, localWorldEditorDatum.PlayerY);
            ApplyLocalEditorQuickTiles(localWorldEditorDatum);
            Tools.EditorUI.ToggleTool(localWorldEditorDatum.EditTool, value: true);
        }

        private void ApplyLocalEditorQuickTiles(LocalWorldEditorDatum localWorldEditorDatum)
        {
            if (localWorldEditorDatum.QuickTileIds != null)
            {
                Tools.EditorUI.ResetQuickTiles();
                // Entries are applied from last to first. Index 0 is applied last, through
                // SelectTile, and every other index goes to UpdateQuickTile.
                for (int i = localWorldEditorDatum.QuickTileIds.Count - 1; i >= 0; i--)
                {
                    DVTileProperties properties = GetQuickTileProperties(localWorldEditorDatum, i);
                    int tileId = localWorldEditorDatum.QuickTileIds[i];
                    if (i == 0)
                    {
                        Tools.SelectTile(tileId, properties);
                    }
                    else
                    {
                        Tools.EditorUI.UpdateQuickTile(TileData.GetParameters(tileId), properties);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored properties for quick tile i, or null when none were stored for that
        /// index. If a layer is stored too, it is written into EditorLayer, and a null entry is
        /// replaced by a new object first. For example, index 2 with null properties and layer 1
        /// yields new properties with EditorLayer 1.
        /// </summary>
        private static DVTileProperties GetQuickTileProperties(LocalWorldEditorDatum localWorldEditorDatum, int i)
        {
            DVTileProperties properties = null;
            if (localWorldEditorDatum.QuickTileProperties != null
                && i < localWorldEditorDatum.QuickTileProperties.Count)
            {
                properties = localWorldEditorDatum.QuickTileProperties[i];

                if (localWorldEditorDatum.QuickTileEditorLayers != null
                    && i < localWorldEditorDatum.QuickTileEditorLayers.Count)
                {
                    properties ??= new DVTileProperties();
                    properties.EditorLayer = localWorldEditorDatum.QuickTileEditorLayers[i];
                }
            }

            return properties;
        }

        public void Update(float deltaTime)
        {
            if (worldSavedLocallyAsync)
            {
                worldSavedLocallyAsync = false;
                Tools.EditorUI.ChangeSaveState(WorldSaveState.SavedLocal);
                DVConsole.Log("[WorldEditorTools] World saved locally");
            }

            // The timer runs only while the server copy is stale and no local save covers the
            // current changes.
            if (!worldSavedLocally && !worldSaved)
            {
                autoSaveTimer += deltaTime;
                if (autoSaveTimer >= AutoSaveDelay)
                {
                    // Subtracting rather than zeroing keeps the overshoot. A timer at 5.03 leaves
                    // 0.03.
                    autoSaveTimer -= AutoSaveDelay;
                    AutoSave();
                }
            }

            framesSinceDirty++;
        }

        private void OnDirtyWorldChanged(DVTile tile)
        {
            if (framesSinceDirty == 0)
            {
                return;
            }

            framesSinceDirty = 0;
            worldSavedLocally = false;
            worldSaved = false;
            Tools.EditorUI.ChangeSaveState(WorldSaveState.NotSaved);
        }

        public void Save()
        {
            DVConsole.Log("[WorldEditorTools] Saving");
            Tools.EditorUI.ChangeSaveState(WorldSaveState.Saving);

            // A public Runner world needs at least one Finish tile. Without one, the world is set
            // to Private before saving, and the user is told through a notification and a chat
            // message.
            if (World.WorldDatum.Status == WorldDatumStatus.Public && World.WorldDatum.Mode == WorldDatumMode.Runner
                && World.Cache.GetOrCreate(DVTileCacheId.Finish).Count == 0)
            {
                World.WorldDatum.Status = WorldDatumStatus.Private;
                const string message = "Runner worlds cannot be public without a Finish tile";
                Tools.EditorMode.WorldMode.NotificationsUI.Add(message, 5f);
                ChatUI.Instance.AddMatchSystemMessage(message);
            }

            Task.Queue(SaveImpl);
        }

        private void SaveImpl()
        {
            if (Main.ClientToMasterServer != null)
            {
                // Tiles are sent as compressed CSV together with the world metadata and the user's
                // auth token.
                byte[] compressedTiles = DVDataCompressor.Compress(World.ToCSV());
                Main.ClientToMasterServer.Network.Send(new SaveWorldMessage
                {
                    authToken = UserAuthDatumHolder.UserAuthDatum.AuthToken,

                    id = World.WorldDatum.Id,
                    status = (byte)World.WorldDatum.Status,
                    mode = (byte)World.WorldDatum.Mode,
                    name = World.WorldDatum.Name,
                    tiles = compressedTiles,
                    top = World.WorldDatum.Top,
                    right = World.WorldDatum.Right,
                    left = World.WorldDatum.Left,
                    bottom = World.WorldDatum.Bottom,
                    backgroundId = World.WorldDatum.BackgroundId,
                    scoresResetAt = World.WorldDatum.ScoresResetAt
                });
            }
            else
            {
                DVConsole.LogWarning("[WorldEditorTools] Could not send save request to Master Server");
                // Without a master-server connection, a local autosave runs instead. It is handed
                // to the main thread through MainThreadManager because AutoSave reads the player's
                // transform.
                MainThreadManager.Run(AutoSave);
            }
        }

        /// <summary>
        /// Runs from Task.Queue with the player position passed in. It writes the compressed tiles
        /// into WorldDatum.Tiles. The three quick-tile lists are filled together so index i in each
        /// describes the same slot. Empty slots are skipped, and slots without properties store
        /// layer 0.
        /// </summary>
        private void SaveLocal(Vector3 playerUnitPosition)
        {
            string csvTiles = World.ToCSV();
            WorldDatum worldDatum = World.WorldDatum;
            byte[] compressedTiles = DVDataCompressor.Compress(csvTiles);
            worldDatum.Tiles = compressedTiles;

            List<int> quickTileIds = new();
            List<DVTileProperties> propertiesList = new();
            List<int> editorLayers = new();
            foreach (QuickTileUI quickTileUI in Tools.EditorUI.QuickTileUIs)
            {
                if (quickTileUI.tileRendererUI.Parameters != null)
                {
                    quickTileIds.Add(quickTileUI.tileRendererUI.Parameters.TileId);
                    propertiesList.Add(quickTileUI.tileRendererUI.Properties);
                    editorLayers.Add(quickTileUI.tileRendererUI.Properties?.EditorLayer ?? 0);
                }
            }

            localWorldDatum = new LocalWorldEditorDatum
            {
                WorldDatum = worldDatum,
                PlayerX = playerUnitPosition.x,
                PlayerY = playerUnitPosition.y,
                EditTool = Tools.EditorState.EditTool,
                QuickTileIds = quickTileIds,
                QuickTileProperties = propertiesList,
                QuickTileEditorLayers = editorLayers
            };

            byte[] data = DVDataCompressor.Compress(DVJson.ToJson(localWorldDatum));
            bool saved = DVData.Save(GetLocalSavePath(), data);

            if (saved)
            {
                autoSaveTimer = 0f;
                worldSavedLocallyAsync = true;
            }
            else
            {
                // A failed write clears worldSavedLocally so Update schedules another attempt.
                // autoSaving is cleared in both cases.
                worldSavedLocally = false;
            }

            autoSaving = false;
        }

        /// <summary>
        /// Worlds not yet in the database use a fixed draft id. That id is also written into
        /// WorldDatum.Id.
        /// </summary>
        private string GetLocalSavePath()
        {
            WorldDatum worldDatum = World.WorldDatum;
            if (!worldDatum.ExistsInDB)
            {
                worldDatum.Id = "LOCAL_DRAFT";
            }

            return LocalWorldSavePath + worldDatum.Id;
        }

        private void AutoSave()
        {
            if (autoSaving)
            {
                return;
            }

            autoSaving = true;
            // Set before the save runs so the timer stops while the save is pending.
            worldSavedLocally = true;
            DVConsole.Log("[WorldEditorSaver] Saving world locally");
            Tools.EditorUI.ChangeSaveState(WorldSaveState.SavingLocal);

            Vector3 playerPosition = Tools.PlayerUnit.transform.position;
            Task.Queue(() => SaveLocal(playerPosition));
        }

        /// <summary>
        /// After loading, the world counts as not saved to the server, so editing or the timer can
        /// produce later autosaves. The forced state shows it as saved locally.
        /// </summary>
        public void LoadLocal(LocalWorldEditorDatum localWorldEditorDatum)
        {
            World.Load(Tools.EditorMode.WorldMode.Match, localWorldEditorDatum.WorldDatum, fullRefresh: true);
            Tools.EditorUI.ChangeSaveState(WorldSaveState.SavedLocal, force: true);
            worldSaved = false;

            DVConsole.Log("[WorldEditor] Loaded world from local draft");
        }

        /// <summary>
        /// On success, the draft is read from the current path, and it is deleted when the world is
        /// not yet in the database. The world then takes the server id, and any draft that was read
        /// is written back with Saved set to the path GetLocalSavePath returns, so TryLoadLocalSave
        /// no longer asks about it.
        /// </summary>
        public void WorldSaved(bool saved, string savedWorldId)
        {
            if (saved)
            {
                worldSaved = true;

                LocalWorldEditorDatum localWorldEditorDatum = DVData.Load<LocalWorldEditorDatum>(GetLocalSavePath());
                bool localDataLoaded = localWorldEditorDatum != null;
                if (localWorldEditorDatum != null && !World.WorldDatum.ExistsInDB)
                {
                    DVData.Delete(GetLocalSavePath());
                }

                World.WorldDatum.Id = savedWorldId;

                if (localDataLoaded)
                {
                    localWorldEditorDatum.Saved = true;
                    DVData.Save(GetLocalSavePath(),
                        DVDataCompressor.Compress(DVJson.ToJson(localWorldEditorDatum)));
                }
            }

            Tools.EditorUI.ChangeSaveState(saved ? WorldSaveState.Saved : WorldSaveState.NotSaved);
        }

        /// <summary>
        /// A draft not marked Saved triggers a yes/no popup. Button 0 loads it, records undo
        /// history, then restores player position, quick tiles and tool. A saved draft only
        /// restores that editor state, and only for a world that exists in the database.
        /// </summary>
        public void TryLoadLocalSave()
        {
            if (DVData.Exists(Tools.Saver.GetLocalSavePath()))
            {
                LocalWorldEditorDatum localWorldEditorDatum
                    = DVData.Load<LocalWorldEditorDatum>(Tools.Saver.GetLocalSavePath());

                if (localWorldEditorDatum?.WorldDatum != null)
                {
                    if (!localWorldEditorDatum.Saved)
                    {
                        Popup.Create(PopupKind.YesNo,
                            Locale.Get(LocaleKey.WORLD_EDITOR_POPUP_LOAD_LOCAL_DRAFT), (button, i) =>
                            {
                                if (i == 0)
                                {
                                    Tools.Saver.LoadLocal(localWorldEditorDatum);
                                    Tools.UndoRedoTool.AddUndoRedoHistory();
                                    ApplyLocalEditorDatum(localWorldEditorDatum);
                                }
                            });
                    }
                    else if (localWorldEditorDatum.WorldDatum.ExistsInDB)
                    {
                        ApplyLocalEditorDatum(localWorldEditorDatum);
                    }
                }
            }
        }
    }
}
