/*
 * Sets up and tears down the client's world-editing session. Init, called with the world mode,
 * creates the static editor tools if none exist and re-initialises them. It opens the editor UI,
 * leaves a chat channel, registers console commands, and, when a master-server client exists,
 * subscribes to world-saved replies and fills the tile palette. Start then selects the tile tool,
 * resets god mode and loads any local save, and Update forwards each frame to the tools. OnDestroy
 * unsubscribes, removes both console commands, hides the editor UI and re-enables the cursor UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Data;
using VALVOLIX;
using VALVOLIX.DVN;
using VALVOLIX.IO;
using GameModes.Tools;
using GameModes.UI;
using Torvovik;
using Torvovik.Client;
using Torvovik.Network;
using Torvovik.UI;
using Tiles;
using Units;
using UnityEngine;

namespace GameModes
{
    public class WorldEditorMode : MonoBehaviour
    {
        public WorldMode WorldMode { get; private set; }
        /// <summary>
        /// Static, so the same instance carries over between editor sessions; Init re-binds it to
        /// the current mode and world.
        /// </summary>
        public static WorldEditorTools Tools;

        public WorldEditorUI editorUI;

        private MainClient client;
        
        /// <summary>
        /// Predicates that a tile must pass to appear in the palette; CanAddToPalette needs every
        /// one to return true, so an empty list accepts all tiles.
        /// </summary>
        private readonly List<Func<Data.DVTileParameters, bool>> addToPaletteConditions = new List<Func<Data.DVTileParameters, bool>>();
        
        public bool CanAddToPalette(Data.DVTileParameters tileParameters)
        {
            return addToPaletteConditions.All(condition => condition(tileParameters));
        }
        
        public void Init(WorldMode worldMode)
        {
            this.WorldMode = worldMode;
            var world = worldMode.World;
            
            if (Tools is null)
            {
                Tools = new WorldEditorTools();
            }
            Tools.Init(this, world, DVCamera2D.Instance.cam);
            
            InitUI();
            // Start reads Tools.EditorUI, so Init has to run, and this assignment happen, before
            // Start.
            Tools.EditorUI = editorUI;
            
            addToPaletteConditions.Add(WorldEditorTileConditions);

            Torvovik.Main.MainClientToMasterServer.Chat.SendCommand(ChatCommandKind.Leave, "m");
            // The vertical offset grows with UI scale: scale 1 gives 104, scale 2 gives 152.
            ChatUI.Instance.SetOffset(new Vector2(0f, (56 + 48 * Settings.SavedSettingsData.UIScale)));
            
            client = Torvovik.Main.ClientToMasterServer;
            // Without a master-server client there are no save replies and the palette stays
            // unfilled.
            if (client is not null)
            {
                client.WorldSavedMessage += OnWorldSavedMessage;
                
                editorUI.CreatePaletteTileGrid("favorite");
                AddToPalette();
            }

            InitConsoleCommands();
        }
        
        private void InitConsoleCommands()
        {
            DVConsole.AddCommand(Tools.Saver.Save, DVConsoleCommand.save_world);
            ResizeWorldCommand(WorldMode.World);
        }

        private static void ResizeWorldCommand(DVTileWorld world)
        {
            // The resize command is registered only for the developer role or higher; otherwise
            // the removal in OnDestroy finds nothing.
            if (Data.UserAuthDatumHolder.UserAuthDatum.UserDatum.Role >= UserRole.Developer)
            {
                DVConsole.AddCommand((id, values) =>
                {
                    if (values.Length == 4)
                    {
                        if (int.TryParse(values[0], out var top) && 
                            int.TryParse(values[1], out var right) && 
                            int.TryParse(values[2], out var bottom) && 
                            int.TryParse(values[3], out var left))
                        {
                            // The old extents are captured before UpdateSizes applies the new
                            // datum values, so RemoveAllFrom is given the previous bounds.
                            var oldTop = world.Top - DVTileWorld.HalfRows;
                            var oldRight = world.Right - DVTileWorld.HalfColumns;
                            var oldBottom = DVTileWorld.HalfRows - world.Bottom;
                            var oldLeft = DVTileWorld.HalfColumns - world.Left;
                                
                            world.WorldDatum.Top = top;
                            world.WorldDatum.Right = right;
                            world.WorldDatum.Bottom = bottom;
                            world.WorldDatum.Left = left;
                            world.UpdateSizes();

                            // The CSV cache is cleared so ToCSV builds from the current tiles
                            // rather than a cached copy.
                            world.CSVCacheDictionary.Clear();
                            
                            // The tiles are serialised before RemoveAllFrom runs, and the world is
                            // then reloaded from this copy under the new sizes; reversing the
                            // steps would serialise after removal.
                            world.WorldDatum.Tiles = DVDataCompressor.Compress(world.ToCSV());
                            
                            world.RemoveAllFrom(oldTop, oldRight, oldBottom, oldLeft);
                                
                            world.LoadCSV(DVDataCompressor.Decompress(world.WorldDatum.Tiles), true);
                        }
                        else
                        {
                            DVConsole.Log($"{DVConsoleCommand.dev_resize_world} [TOP] [RIGHT] [BOTTOM] [LEFT] should be integers");
                        }
                    }
                    else
                    {
                        DVConsole.Log($"{DVConsoleCommand.dev_resize_world} [TOP] [RIGHT] [BOTTOM] [LEFT]");
                    }
                }, DVConsoleCommand.dev_resize_world);
            }
        }
        
        private void Start()
        {
            Tools.EditorUI.ToggleTool(EditTool.Tile, true);
            Tools.SelectTile(3);
            Tools.PlayerUnit = WorldMode.PlayerController.PlayerUnit;

            // Switching god mode off first, when the toggle is on, means ToggleGodMode(true)
            // always starts from the off state.
            if (Tools.EditorUI.godModeToggle.isOn)
            {
                Tools.EditorUI.ToggleGodMode(false);
            }
            Tools.EditorUI.ToggleGodMode(true);
            Tools.Saver.TryLoadLocalSave();
            CursorUI.Instance.enabled = false;
        }

        private void OnDestroy()
        {
            if (client is not null)
            {
                client.WorldSavedMessage -= OnWorldSavedMessage;
            }
            DVConsole.RemoveCommand(DVConsoleCommand.save_world);
            DVConsole.RemoveCommand(DVConsoleCommand.dev_resize_world);
            editorUI.gameObject.SetActive(false);
            CursorUI.Instance.enabled = true;
        }

        private void InitUI()
        {
            editorUI = WorldMenuUI.Instance.editorUI;
            editorUI.gameObject.SetActive(true);
            editorUI.Init();
        }

        private void Update()
        {
            Tools.Update();
        }
        
        
        private bool WorldEditorTileConditions(Data.DVTileParameters tileParameters)
        {
            // These tile kinds are kept out of the editor palette.
            if (tileParameters.TileId == (int)TileId.Experience) return false;
            if (tileParameters.TileId == (int)TileId.Coin) return false;
            if (tileParameters.TileId == (int)TileId.TestTile) return false;
            if (tileParameters.TileId == (int)TileId.Flag) return false;
            return true;
        }

        private void OnWorldSavedMessage(DVNConnection connection, DVNMessage message)
        {
            var msg = message.ReadMessage<WorldSavedMessage>();
            Tools.Saver.WorldSaved(msg.saved, msg.worldId);
            
            DVConsole.Log($"[{nameof(WorldEditorMode)}] {nameof(WorldSavedMessage)}: {msg.saved} as {msg.worldId}");
        }

        private void AddToPalette()
        {
            // Clears the favourites first, so a repeat call does not stack duplicates.
            editorUI.RemoveFavoritePaletteTiles();
            var user = Data.UserAuthDatumHolder.UserAuthDatum.UserDatum;
            
            var favoriteItems = user.FavoriteTiles;
            AddToPalette(user.PaletteItems, favoriteItems);
        }

        /// <summary>
        /// For each palette id, scans every tile entry and stops at the first one whose id matches
        /// and passes the conditions. Ids with no match add nothing. A repeated id is added to the
        /// palette again, and only the favourite step guards against duplicates.
        /// </summary>
        private void AddToPalette(List<string> inventoryItemIds, List<Data.FavoriteItem> favoriteItems)
        {
            foreach (var inventoryItemId in inventoryItemIds)
            {
                foreach (var keyValuePair in Data.TileData.Data)
                {
                    var itemDatum = keyValuePair.Value;
                    var tileParameters = Data.TileData.DataParameters[keyValuePair.Key];
                    
                    if (inventoryItemId != itemDatum.Id || !CanAddToPalette(tileParameters)) continue;
                    
                    editorUI.AddToPalette(itemDatum, tileParameters);
                    TryAddFavoriteToPalette(favoriteItems, itemDatum, tileParameters);

                    break;
                }
            }
        }

        private void TryAddFavoriteToPalette(List<Data.FavoriteItem> favoriteItems, Data.ItemDatum itemDatum, Data.DVTileParameters tileParameters)
        {
            // The guard is checked once, before the loop. If the favourites list holds several
            // entries with this item id, each one is added. A Layer of 0 adds the tile with null
            // properties; Layer 2 adds it with EditorLayer 2.
            if (favoriteItems is not null && editorUI.FavoritePaletteTiles.All(f => f.ItemId != itemDatum.Id))
            {
                foreach (var favoriteItem in favoriteItems.Where(f => f.ItemId == itemDatum.Id))
                {
                    editorUI.AddFavoritePaletteTile(itemDatum, tileParameters, 
                        favoriteItem.Layer != 0 
                            ? new DVTileProperties { EditorLayer = favoriteItem.Layer } 
                            : null);
                }
            }
        }
    }
}
