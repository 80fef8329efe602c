/*
 * Central hub of the world editor. Init builds every tool with a reference back to this object.
 * The per-frame Update polls shortcuts, turns the mouse into a grid cell, runs the active tool on
 * it and ticks the saver. Tools reach the world, UI, player and each other through these
 * properties, so EditorUI and PlayerUnit must be assigned and Init called before the first Update.
 * Tool switches go through OnSetEditTool, which deactivates the old tool and activates the new one
 * at the last hovered cell.
 */
using Data;
using GameModes.UI;
using Torvovik;
using Tiles;
using UnityEngine;

namespace GameModes.Tools
{
    public class WorldEditorTools
    {
        public WorldEditorSelectTool SelectTool { get; private set; }
        private WorldEditorTileTool TileTool { get; set; }
        public WorldEditorEraserTool EraserTool { get; private set; }
        private WorldEditorMoveTool MoveTool { get; set; }
        public WorldEditorWireTool WireTool { get; private set; }
        public WorldEditorPickerTool PickerTool { get; private set; }
        public WorldEditorFillTool FillTool { get; private set; }
        public WorldEditorTilePropertiesTool PropertiesTool { get; private set; }
        public WorldEditorUndoRedoTool UndoRedoTool { get; set; }
        public WorldEditorSaver Saver { get; private set; }
        public WorldEditorMode EditorMode { get; private set; }
        public DVTileWorld World { get; private set; }
        public WorldEditorUI EditorUI { get; set; }
        public Camera Camera { get; private set; }
        public Units.PlayerUnit PlayerUnit { get; set; }
        public DVTileParameters LastSelectedTileParameters { get; private set; }
        public DVTileProperties LastSelectedTileProperties { get; private set; }
        /// <summary>
        /// World must be set before the tools are built, because the undo/redo tool snapshots it in
        /// its constructor.
        /// </summary>
        public void Init(WorldEditorMode mode, DVTileWorld world, Camera cam)
        {
            EditorMode = mode;
            World = world;
            Camera = cam;
            SelectTool = new WorldEditorSelectTool(this);
            TileTool = new WorldEditorTileTool(this);
            EraserTool = new WorldEditorEraserTool(this);
            MoveTool = new WorldEditorMoveTool(this);
            WireTool = new WorldEditorWireTool(this);
            PickerTool = new WorldEditorPickerTool(this);
            FillTool = new WorldEditorFillTool(this);
            PropertiesTool = new WorldEditorTilePropertiesTool(this);
            UndoRedoTool = new WorldEditorUndoRedoTool(this);
            Saver = new WorldEditorSaver(this);
        }
        public void Update()
        {
            UpdateInput();
            // Rounding maps world coordinates to cells: a mouse at x -0.4, y 3.6 gives column 0,
            // row 4. The values are kept in fields for ActivateEditTool.
            var mousePoint = Camera.ScreenToWorldPoint(TorvovikInput.MousePosition);
            row = Mathf.RoundToInt(mousePoint.y);
            column = Mathf.RoundToInt(mousePoint.x);
            Update(row, column);
            Saver.Update(Time.deltaTime);
        }
        private void UpdateInput()
        {
            // Shortcuts are ignored while the console or any input field has focus.
            if (!DVConsoleUI.IsActive && !VALVOLIX.UI.DVInputField.FocusedAny)
            {
                // Read before the god-mode key is handled, so an Eraser press in the same frame
                // uses the previous state.
                var godModeActive = EditorUI.godModeToggle.isOn;
                if (TorvovikInput.GodMode)
                {
                    EditorUI.ToggleGodMode(!godModeActive);
                }
                // The tool shortcuts form one else-if chain, so at most one applies per frame.
                // Eraser needs god mode; Wire needs god mode or no weapon.
                if (TorvovikInput.Eraser && godModeActive)
                {
                    EditorUI.ToggleTool(EditTool.Eraser, true);
                }
                else if (TorvovikInput.Move)
                {
                    EditorUI.ToggleTool(EditTool.Move, true);
                }
                else if (TorvovikInput.Wire && IsGodOrHasNoWeapon)
                {
                    // Shift+Wire toggles wire visibility instead of selecting the tool.
                    if (TorvovikInput.Shift)
                    {
                        EditorUI.showWiresToggle.isOn = !EditorUI.showWiresToggle.isOn;
                    }
                    else
                    {
                        EditorUI.ToggleTool(EditTool.Wire, true);
                    }
                }
                else if (TorvovikInput.Picker)
                {
                    EditorUI.ToggleTool(EditTool.Picker, true);
                }
                else if (TorvovikInput.Fill)
                {
                    // Shift+Fill toggles the grid instead of selecting the tool.
                    if (TorvovikInput.Shift)
                    {
                        EditorUI.gridToggle.isOn = !EditorUI.gridToggle.isOn;
                    }
                    else
                    {
                        EditorUI.ToggleTool(EditTool.Fill, true);
                    }
                }
                if (TorvovikInput.Palette)
                {
                    EditorUI.TogglePalette();
                }
                if (TorvovikInput.Save)
                {
                    Saver.Save();
                }
                // Redo wins when both are pressed.
                if (TorvovikInput.Redo)
                {
                    UndoRedoTool.Redo();
                }
                else if (TorvovikInput.Undo)
                {
                    UndoRedoTool.Undo();
                }
                // A mouse-up lets the undo tool record a snapshot if the world changed during the
                // drag.
                if (TorvovikInput.MouseUp)
                {
                    UndoRedoTool.MouseUp();
                }
                // Key 1 or the Tile shortcut selects the Tile tool. Key i+1 for i from 1 presses
                // quick tile button i, so i = 2 checks Alpha3. The first match ends the loop.
                for (int i = 0, n = EditorUI.QuickTileUIs.Length; i < n; i++)
                {
                    if (i == 0)
                    {
                        if (Input.GetKeyDown(KeyCode.Alpha1) || TorvovikInput.Tile)
                        {
                            EditorUI.ToggleTool(EditTool.Tile, true);
                            break;
                        }
                    }
                    else
                    {
                        if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                        {
                            EditorUI.QuickTileUIs[i].button.onClick.Invoke();
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Last hovered cell, reused by ActivateEditTool.
        /// </summary>
        private int row;
        private int column;
        private void Update(int row, int column)
        {
            var godOrNoWeapon = IsGodOrHasNoWeapon;
            Torvovik.UI.CursorUI.Instance.UpdateCursor(!godOrNoWeapon);
            EditorUI.wireBadge.SetActive(godOrNoWeapon);
            // Tools run only when the pointer is off UI, the game has focus, the console is closed
            // and the player is in god mode or unarmed; otherwise the UI shows the disabled state.
            if (!DVConsoleUI.IsActive && !EditorUI.EventSystem.IsPointerOverGameObject() && Torvovik.UI.MainUI.GameFocused
                && godOrNoWeapon)
            {
                UpdateTool(row, column);
                EditorUI.UpdateTool(row, column);
            }
            else
            {
                EditorUI.UpdateDisableTool();
            }
        }
        private bool IsGodOrHasNoWeapon
        {
            get
            {
                // True when the shooting weapon has no Datum or when god mode is on.
                return PlayerUnit.ShootingWeapon.StatObject.Datum == null || EditorUI.godModeToggle.isOn;
            }
        }
        private void UpdateTool(int row, int column)
        {
            // Ctrl/Cmd-click from any tool except Move or Wire switches to Move and starts a
            // selection; the current tool does not run this frame.
            if (TorvovikInput.MouseDown && EditorState.EditTool != EditTool.Move && EditorState.EditTool != EditTool.Wire && TorvovikInput.CommandOrControl)
            {
                SetToMoveToolAndSelect();
                return;
            }
            switch (EditorState.EditTool)
            {
                case EditTool.Tile:
                    TileTool.Update(row, column);
                    break;
                case EditTool.Eraser:
                    EraserTool.Update(row, column);
                    break;
                case EditTool.Move:
                    MoveTool.OnMove(row, column, false);
                    break;
                case EditTool.Wire:
                    WireTool.OnWire(row, column);
                    break;
                case EditTool.Picker:
                    PickerTool.Update(row, column);
                    break;
                case EditTool.Fill:
                    FillTool.Update(row, column);
                    break;
                default:
                    break;
            }
        }
        private void SetToMoveToolAndSelect()
        {
            EditorUI.ToggleTool(EditTool.Move, true);
            SelectTool.ResetSelect();
            SelectTool.BeginSelect(false);
            SelectTool.EndSelect(null, null);
        }
        public void SelectTile(DVTileParameters tileParameters, DVTileProperties properties = null)
        {
            EditorState.TileToolTile.Parameters = tileParameters;
            EditorState.TileToolTile.Properties = properties;
            // The layer comes from the properties' EditorLayer, or layer 0 when there are no
            // properties.
            EditorState.ToolLayer = World.GetLayer(properties?.EditorLayer ?? 0);
            LastSelectedTileParameters = tileParameters;
            // A clone is stored, so later changes to the passed properties do not alter it.
            LastSelectedTileProperties = properties != null ? DVTileProperties.Clone(properties) : null;
            EditorUI.OnSelectTile(tileParameters, properties);
            EditorUI.ToggleTool(EditTool.Tile, true);
            EditorUI.ToggleProperties(false);
            EditorUI.TileMouseOverRenderer.Init(tileParameters, properties, 204, false);
        }
        public void SelectTile(int tileId, DVTileProperties properties = null)
        {
            SelectTile(TileData.GetParameters(tileId), properties);
        }
        public void OnSetEditTool(EditTool editTool)
        {
            var prevTool = EditorState.EditTool;
            // The new tool is stored before the old one is deactivated, so deactivation code
            // already sees the new tool as current.
            EditorState.EditTool = editTool;
            DeactivateEditTool(prevTool);
            ActivateEditTool(editTool);
        }
        public WorldEditorState EditorState { get; } = new WorldEditorState();
        private void DeactivateEditTool(EditTool prevTool)
        {
            // Both Move and Wire use the select tool, so leaving either deactivates it.
            if (prevTool == EditTool.Move || prevTool == EditTool.Wire)
            {
                SelectTool.Deactivate();
            }
            switch (prevTool)
            {
                case EditTool.Tile:
                    TileTool.Deactivate();
                    break;
                case EditTool.Eraser:
                    EraserTool.Deactivate();
                    break;
                case EditTool.Move:
                    MoveTool.Deactivate();
                    break;
                case EditTool.Fill:
                    FillTool.Deactivate();
                    break;
                case EditTool.Wire:
                case EditTool.Picker:
                default:
                    break;
            }
        }
        private void ActivateEditTool(EditTool editTool)
        {
            // Only Tile and Eraser need activation, both at the last hovered cell.
            switch (editTool)
            {
                case EditTool.Tile:
                    TileTool.Activate(row, column);
                    break;
                case EditTool.Eraser:
                    EraserTool.Activate(row, column);
                    break;
                case EditTool.None:
                case EditTool.Move:
                case EditTool.Wire:
                case EditTool.Picker:
                case EditTool.Fill:
                default:
                    break;
            }
        }
    }
}
