/*
 * Builds and drives the world editor's overlays, toolbar, palette, quick-tile slots, settings
 * panel and save indicator, and passes user input on to WorldEditorTools. The first Init creates
 * every overlay and listener. Later Init calls show the container again and empty the palette so
 * it can be refilled. The tools call back into UpdateTool, UpdateDisableTool, OnSelectTile and
 * ChangeSaveState, and the toolbar toggles call tools.OnSetEditTool. Favorite tiles are tracked in
 * FavoritePaletteTiles and marked dirty on change; they are sent to the master server,
 * JSON-encoded and compressed, only when TogglePalette runs. Init must run before Update, which
 * reads WiresUI and both grids.
 */
using VALVOLIX;
using VALVOLIX.IO;
using Data;
using GameModes.Tools;
using Torvovik;
using Torvovik.Network;
using Torvovik.UI;
using Tiles;
using Units;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Enumerable = System.Linq.Enumerable;

namespace GameModes.UI
{
    /// <summary>
    /// None of the public fields are assigned in this class, so they must already be set when Init
    /// runs.
    /// </summary>
    public class WorldEditorUI : MonoBehaviour
    {
        public Transform paletteVertical;
        public Dropdown worldModeDropdown;
        public Dropdown backgroundDropdown;
        public GameObject palette;
        public Toggle paletteToggle;
        public Toggle tileToggle;
        public Toggle eraserToggle;
        public Toggle moveToggle;
        public Toggle wireToggle;
        public Toggle pickerToggle;
        public Toggle fillToggle;
        public Toggle gridToggle;
        public Toggle godModeToggle;
        public Toggle showWiresToggle;
        public GameObject settings;
        public Button settingsSaveButton;
        public Button settingsResetButton;
        public Button settingsButton;
        public Button saveButton;
        public InputField settingsNameInputField;
        public Toggle settingsStatusToggle;
        public Toggle settingsResetScoresToggle;

        public GameObject tilePropertiesWindow;
        public Text tilePropertiesSelectedText;
        public Transform tilePropertiesHolder;

        public GameObject paletteGridResource;
        public GameObject paletteGridSortResource;
        public GameObject wireLineResource;
        public GameObject tileRendererResource;
        public GameObject tileSelectedResource;
        public GameObject tileSelectorResource;
        public GameObject grid32Resource;
        public GameObject grid320Resource;

        public WorldEditorTilePropertiesManager worldEditorTilePropertiesManager;
        public Button resetTilePropertiesButton;

        public Transform quickTilesHolder;
        public GameObject quickTileResource;

        public GameObject wireBadge;
        public GameObject eraserBadge;

        /// <summary>
        /// Maps a grid key (a category prefix, "background" or "favorite") to its palette section.
        /// CreatePaletteTileGrid creates each entry on first use, and ClearPreviousPalette empties
        /// the map and destroys the sections.
        /// </summary>
        private readonly Dictionary<string, PaletteGridSort> paletteTileGrids = new Dictionary<string, PaletteGridSort>();
        /// <summary>
        /// Tile ids already added, so AddToPalette handles each id only once. This is why the
        /// palette must be cleared before it is filled again.
        /// </summary>
        private readonly List<int> paletteTiles = new List<int>();
        /// <summary>
        /// Each entry is identified by item id plus editor layer and keeps the PaletteTile it added
        /// to the "favorite" grid, so that exact tile can be removed later.
        /// </summary>
        public readonly List<FavoriteItem> FavoritePaletteTiles = new List<FavoriteItem>();

        /// <summary>
        /// Serves both as the color set for SavingLocal and as the marker that SavedLocal checks
        /// before replacing it.
        /// </summary>
        private readonly Color32 savingLocalColor = new Color32(255, 191, 0, 255);
        private Image saveButtonImage;
        private TooltipUI saveButtonTooltip;
        private WorldEditorTools tools;
        /// <summary>
        /// Parented under MainUI's world UI rather than under this object, so disabling this
        /// component does not hide it. OnDisable and Init switch it off and on explicitly.
        /// </summary>
        private Transform EditorWorldUI { get; set; }

        private RectTransform Grid32 { get; set; }
        private RectTransform Grid320 { get; set; }
        public QuickTileUI[] QuickTileUIs { get; private set; }
        public WorldEditorWiresUI WiresUI { get; private set; }
        public RectTransform TileMouseOverUI { get; private set; }

        public RectTransform TileSelector { get; private set; }
        public EventSystem EventSystem { get; private set; }
        /// <summary>
        /// All three pools clone tileSelectedResource. They differ only in the parent that
        /// InitToolPools gives their objects.
        /// </summary>
        public DVPurgeableGameObjectPool TilePreSelectedPool { get; private set; }
        public DVPurgeableGameObjectPool TileSelectedPool { get; private set; }
        public DVPurgeableGameObjectPool WireSelectedPool { get; private set; }
        public DVTileRendererUI TileMouseOverRenderer { get; private set; }
        private Camera cam;
        /// <summary>
        /// Set by AddOrRemoveFavoritePaletteTile and cleared by TogglePalette when it sends the
        /// list.
        /// </summary>
        private bool dirtyFavoritePaletteTiles;
        /// <summary>
        /// Guards InitTools so that listeners, pools and prefabs are created once per component. A
        /// second run would duplicate every listener and overlay.
        /// </summary>
        private bool initializedTools;

        private void OnDisable()
        {
            // EditorWorldUI is set only inside InitTools, so this assumes Init has run at least
            // once.
            EditorWorldUI.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fetches the current tools and camera on every call, and creates a new WiresUI each time
        /// so it is bound to those tools.
        /// </summary>
        public void Init()
        {
            tools = WorldEditorMode.Tools;
            cam = tools.Camera;

            if (!initializedTools)
            {
                InitTools();
            }
            else
            {
                EditorWorldUI.gameObject.SetActive(true);
                // Without this, paletteTiles would still hold the previous ids and AddToPalette
                // would skip them for the new world.
                ClearPreviousPalette();
            }

            initializedTools = true;

            WiresUI = new WorldEditorWiresUI(this, tools);
            // The show-wires toggle is offered only when the world cache holds at least one
            // wirable tile.
            showWiresToggle.gameObject.SetActive(tools.World.Cache.GetOrCreate(DVTileCacheId.Wirable).Count != 0);
        }

        private void ClearPreviousPalette()
        {
            foreach (Transform child in paletteVertical)
            {
                // Destroy in Unity takes effect at the end of the frame, whereas the dictionary
                // and list below are emptied at once.
                Destroy(child.gameObject);
            }

            paletteTileGrids.Clear();
            paletteTiles.Clear();
        }

        /// <summary>
        /// Each frame this refreshes the wire overlay and re-anchors whichever grids are visible;
        /// the two grids are always toggled together.
        /// </summary>
        private void Update()
        {
            WiresUI.Update();

            if (Grid32.gameObject.activeSelf)
            {
                UpdateGridPosition(Grid32, 32);
            }

            if (Grid320.gameObject.activeSelf)
            {
                UpdateGridPosition(Grid320, 320);
            }
        }

        /// <summary>
        /// The position is computed in tile units: sizeDelta / 32 gives tiles, and size / 32 is the
        /// grid repeat period. Example with sizeDelta.x 2048 (halfColumns 32), camera x 10.25 and
        /// size 320: -328 % 320 is -8 (C# keeps the dividend's sign), and -8 / 32 is -0.25, so x =
        /// 10.25 - 0.5 - 32 - 0.25 = -22.5. At camera x 15: -480 % 320 = -160, which gives -5 and
        /// again x = -22.5. The grid therefore only moves in whole periods and stays aligned with
        /// tiles.
        /// </summary>
        private void UpdateGridPosition(RectTransform grid, int size)
        {
            var gridSize = grid.sizeDelta;

            var halfColumns = (int) (gridSize.x / 2 / 32);
            var halfRows = (int) (gridSize.y / 2 / 32);

            var cameraPosition = cam.transform.position;

            // Operator precedence here is ((pos * -32) % size) / 32.
            grid.transform.position = new Vector2(cameraPosition.x - .5f - halfColumns + cameraPosition.x * -32 % size / 32, cameraPosition.y - .5f - halfRows + cameraPosition.y * -32 % size / 32);
        }

        /// <summary>
        /// Places the hover frame for the cell under the cursor. For Tile and Fill the frame takes
        /// the size of the tile the tool would place. For other tools it wraps the tile already on
        /// ToolLayer, anchored at its main part. An empty cell gives a 1x1 frame at the cursor.
        /// </summary>
        public void UpdateTool(int row, int column)
        {
            UpdateEditTool(tools.EditorState.EditTool);

            // Shows the preview renderer only for the placing tools. The branch below hides it
            // again if the cell is outside the world.
            TileMouseOverRenderer.gameObject.SetActive(tools.EditorState.EditTool == EditTool.Tile || tools.EditorState.EditTool == EditTool.Fill);

            if (tools.World.IsValidPosition(row, column))
            {
                if (tools.EditorState.EditTool == EditTool.Tile || tools.EditorState.EditTool == EditTool.Fill)
                {
                    SetTileMouseOver(row, column, null, tools.EditorState.TileToolTile.Parameters);
                }
                else
                {
                    var tile = tools.World.Get(row, column, tools.EditorState.ToolLayer);
                    SetTileMouseOver(row, column, tile, tile?.Parameters);
                }
            }
            else
            {
                TileMouseOverUI.gameObject.SetActive(false);
                TileMouseOverRenderer.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Right-click closes the palette (flushing any favorites change), and releasing the mouse
        /// finishes and clears a selection or drag in progress. Both hover visuals are always
        /// hidden.
        /// </summary>
        public void UpdateDisableTool()
        {
            if (TorvovikInput.RightMouseDown)
            {
                TogglePalette(false);
            }

            if (!TorvovikInput.MouseHeldDown)
            {
                if (tools.SelectTool.Selecting || tools.SelectTool.Dragging)
                {
                    tools.SelectTool.EndSelect();
                    tools.SelectTool.ResetSelect();
                }
            }

            TileMouseOverUI.gameObject.SetActive(false);
            TileMouseOverRenderer.gameObject.SetActive(false);
        }

        /// <summary>
        /// While Ctrl/Command is held, the Move toggle is disabled unless Move or Wire is already
        /// the tool. With Alt held, the Picker toggle is disabled under the Tile tool and the
        /// Eraser toggle under the Eraser tool. For other tools those two keep whatever
        /// interactable value was last set.
        /// </summary>
        private void UpdateEditTool(EditTool editTool)
        {
            moveToggle.interactable = editTool == EditTool.Move || editTool == EditTool.Wire || !TorvovikInput.CommandOrControl;

            switch (editTool)
            {
                case EditTool.Tile:
                    pickerToggle.interactable = !TorvovikInput.Alt;
                    break;

                case EditTool.Eraser:
                    eraserToggle.interactable = !TorvovikInput.Alt;
                    break;
            }
        }

        /// <summary>
        /// Setting isOn fires the palette toggle listener, which shows or hides the palette. A
        /// pending favorites change is flushed on both opening and closing. The dirty flag is
        /// cleared even without a master server connection, so that change is not sent later.
        /// </summary>
        private void TogglePalette(bool active)
        {
            paletteToggle.isOn = active;

            if (dirtyFavoritePaletteTiles)
            {
                dirtyFavoritePaletteTiles = false;

                if (Main.ClientToMasterServer != null)
                {
                    var message = new ChangeFavoriteTilesMessage
                    {
                        favoriteTiles = DVDataCompressor.Compress(DVJson.ToJson(FavoritePaletteTiles))
                    };

                    Main.ClientToMasterServer.Network.Send(message);
                }
            }
        }

        public void TogglePalette()
        {
            TogglePalette(!paletteToggle.isOn);
        }

        /// <summary>
        /// Width and height default to one tile when parameters are null. The -0.5625 offset is
        /// half a tile (0.5) plus 2/32, matching the 2-unit border on each side added by the +4
        /// below. Example: a 2x1 tile gives a sizeDelta of 68x36.
        /// </summary>
        private void SetTileMouseOver(int row, int column, DVTile tile, DVTileParameters tileParameters)
        {
            var w = tileParameters?.Width ?? 1;
            var h = tileParameters?.Height ?? 1;

            TileMouseOverUI.transform.position = new Vector2((tile?.MainPart.Column ?? column) - .5625f, (tile?.MainPart.Row ?? row) - .5625f);
            TileMouseOverUI.sizeDelta = new Vector2(w * 32 + 4, h * 32 + 4);

            TileMouseOverUI.gameObject.SetActive(true);
        }

        /// <summary>
        /// Both corners are measured in screen space, then the midpoint is converted back to world
        /// space, and the size is divided by the camera scale. Example: anchor at screen (100,100)
        /// and mouse at (40,160) give diff (60,60), dir (-1,1) and a screen center of (70,130).
        /// </summary>
        public void UpdateTileSelectorPosition(Vector2 selectDown)
        {
            selectDown = tools.Camera.WorldToScreenPoint(selectDown);
            var mousePosition = TorvovikInput.MousePosition;

            var diff = new Vector2(Mathf.Abs(mousePosition.x - selectDown.x), Mathf.Abs(mousePosition.y - selectDown.y));
            var dir = new Vector2(selectDown.x < mousePosition.x ? 1 : -1, selectDown.y < mousePosition.y ? 1 : -1);

            var center = cam.ScreenToWorldPoint(new Vector2(selectDown.x + diff.x / 2 * dir.x, selectDown.y + diff.y / 2 * dir.y));

            TileSelector.sizeDelta = diff / DVCamera2D.Instance.Scale;
            TileSelector.transform.position = new Vector2(center.x, center.y);
        }

        /// <summary>
        /// Setting isOn fires the toggle's onValueChanged only when the value actually changes.
        /// Switching a toggle on this way therefore reaches tools.OnSetEditTool through the
        /// On…Toggle handlers, while switching it off does nothing further.
        /// </summary>
        public void ToggleTool(EditTool editTool, bool value = true)
        {
            switch (editTool)
            {
                case EditTool.Tile:
                    tileToggle.isOn = value;
                    break;

                case EditTool.Eraser:
                    eraserToggle.isOn = value;
                    break;

                case EditTool.Move:
                    moveToggle.isOn = value;
                    break;

                case EditTool.Wire:
                    wireToggle.isOn = value;
                    break;

                case EditTool.Picker:
                    pickerToggle.isOn = value;
                    break;
                
                case EditTool.Fill:
                    fillToggle.isOn = value;
                    break;
            }
        }

        /// <summary>
        /// The order matters: EditorWorldUI must exist before the pools and prefabs that are
        /// parented to it.
        /// </summary>
        private void InitTools()
        {
            EventSystem = MainUI.Instance.EventSystem;

            CreateEditorWorldUI();
            InitToolPools();
            InitTilePropertiesManager();
            InstantiateEditorPrefabs();
            InitListeners();
            InitEscapeToggleOff();
            AddEditorUnlockCommand();
        }

        private void CreateEditorWorldUI()
        {
            EditorWorldUI = new GameObject("EditorWorldUI").transform;
            EditorWorldUI.SetParent(MainUI.Instance.worldUI.transform, false);
        }

        /// <summary>
        /// Both grids are sized from the screen at creation time. Grid32 gets 128 extra units (4
        /// tiles), and Grid320 gets 320 extra units (10 tiles, one full repeat period).
        /// </summary>
        private void InstantiateEditorPrefabs()
        {
            TileMouseOverRenderer = Instantiate(tileRendererResource, EditorWorldUI, false).GetComponent<DVTileRendererUI>();
            TileMouseOverRenderer.gameObject.SetActive(false);

            TileMouseOverUI = Instantiate(tileSelectorResource).GetComponent<RectTransform>();
            TileMouseOverUI.SetParent(EditorWorldUI, false);

            // TileSelector reuses the hover-frame prefab with a centered pivot, because
            // UpdateTileSelectorPosition places it by its center.
            TileSelector = Instantiate(tileSelectorResource).GetComponent<RectTransform>();
            TileSelector.SetParent(EditorWorldUI, false);
            TileSelector.pivot = new Vector2(0.5f, 0.5f);

            Grid32 = Instantiate(grid32Resource).GetComponent<RectTransform>();
            Grid32.SetParent(EditorWorldUI, false);
            Grid32.sizeDelta = new Vector2(Screen.width + 128, Screen.height + 128);

            Grid320 = Instantiate(grid320Resource).GetComponent<RectTransform>();
            Grid320.SetParent(EditorWorldUI, false);
            Grid320.sizeDelta = new Vector2(Screen.width + 320, Screen.height + 320);

            InstantiateQuickTileRenderers();
        }

        /// <summary>
        /// Slot 0 is the QuickTileUI on the Tile tool toggle itself; slots 1 to 5 are instantiated
        /// and labelled 2 to 6. Because quickTileUI is declared inside the loop, each click handler
        /// captures its own slot, and clicking an empty slot does nothing.
        /// </summary>
        private void InstantiateQuickTileRenderers()
        {
            var size = 6;
            QuickTileUIs = new QuickTileUI[size];
            var firstQuickTileUI = tileToggle.GetComponent<QuickTileUI>();
            QuickTileUIs[0] = firstQuickTileUI;

            for (var i = 1; i < size; i++)
            {
                var quickTileObject = Instantiate(quickTileResource, quickTilesHolder);
                var quickTileUI = quickTileObject.GetComponent<QuickTileUI>();
                quickTileUI.badgeText.text = $"{i + 1}";

                QuickTileUIs[i] = quickTileUI;
                quickTileUI.button.onClick.AddListener(() =>
                {
                    var tileRendererUI = quickTileUI.tileRendererUI;
                    if (tileRendererUI.Parameters != null)
                    {
                        tools.SelectTile(tileRendererUI.Parameters, tileRendererUI.Properties);
                    }
                });
            }
        }

        /// <summary>
        /// Clears every slot's tile and hides its properties badge, but leaves the renderer objects
        /// in their current active state.
        /// </summary>
        public void ResetQuickTiles()
        {
            for (int i = 0, n = QuickTileUIs.Length; i < n; i++)
            {
                var quickTileUI = QuickTileUIs[i];
                quickTileUI.tileRendererUI.Parameters = null;
                quickTileUI.tileRendererUI.Properties = null;
                quickTileUI.propertiesChangedBadge.SetActive(false);
            }
        }

        private void InitTilePropertiesManager()
        {
            worldEditorTilePropertiesManager.Init();
            // The properties manager is reinitialised every time the camera size changes, as well
            // as once at startup.
            DVCamera2D.Instance.SizeChanged += (w, h) => worldEditorTilePropertiesManager.Init();
        }

        private void InitListeners()
        {
            //Palette
            paletteToggle.onValueChanged.AddListener(b => { palette.SetActive(b); });

            //Tools
            tileToggle.onValueChanged.AddListener(OnTileToggle);
            eraserToggle.onValueChanged.AddListener(OnEraserToggle);
            moveToggle.onValueChanged.AddListener(OnMoveToggle);
            wireToggle.onValueChanged.AddListener(OnWireToggle);
            pickerToggle.onValueChanged.AddListener(OnPickerToggle);
            fillToggle.onValueChanged.AddListener(OnFillToggle);
            gridToggle.onValueChanged.AddListener(OnGridToggle);
            godModeToggle.onValueChanged.AddListener(OnGodModeToggle);
            showWiresToggle.onValueChanged.AddListener(OnShowWiresToggle);

            //Settings
            settingsButton.onClick.AddListener(ToggleSettings);
            saveButton.onClick.AddListener(OnSave);

            saveButtonImage = saveButton.GetComponent<Image>();
            saveButtonTooltip = saveButton.GetComponent<TooltipUI>();

            //World Mode / Background
            InitWorldModeDropdownOptions();
            InitWorldBackgroundDropdownOptions();
            backgroundDropdown.onValueChanged.AddListener(OnBackgroundChanged);

            settingsSaveButton.onClick.AddListener(OnSaveButton);
            settingsResetButton.onClick.AddListener(OnResetButton);

            //Tile properties
            resetTilePropertiesButton.onClick.AddListener(OnResetTileProperties);
            // This sets a static property, so the holder is shared by every
            // WorldEditorTilePropertiesManager.
            WorldEditorTilePropertiesManager.TilePropertiesHolder = tilePropertiesHolder;
        }

        /// <summary>
        /// OnSaveButton and ToggleSettings convert between option index and enum value with a plain
        /// cast. That holds only while the enum values run 0, 1, 2 … in declaration order.
        /// </summary>
        private void InitWorldModeDropdownOptions()
        {
            foreach (var name in Enum.GetNames(typeof(WorldDatumMode)))
            {
                worldModeDropdown.options.Add(new Dropdown.OptionData {text = name});
            }
        }

        /// <summary>
        /// Backgrounds are listed in data order, and option index i stands for BackgroundId i + 1
        /// throughout this class. Labels turn underscores into spaces and use title case, so
        /// "some_name" shows as "Some Name".
        /// </summary>
        private void InitWorldBackgroundDropdownOptions()
        {
            foreach (var background in GameData.Instance.WorldBackgroundData.Backgrounds)
            {
                backgroundDropdown.options.Add(new Dropdown.OptionData {text = VALVOLIX.Localization.DVLocalization.TextInfo.ToTitleCase(background.Art.Replace("_", " "))});
            }
        }

        /// <summary>
        /// Each entry pairs an "is open" check with the method that closes it. Closing the palette
        /// with Escape goes through TogglePalette, so it flushes favorites too.
        /// </summary>
        private void InitEscapeToggleOff()
        {
            EscapeUI.Instance.EscapeToggleOff[tilePropertiesWindow] = (() => tilePropertiesWindow.gameObject.activeInHierarchy, ToggleProperties);
            EscapeUI.Instance.EscapeToggleOff[paletteToggle.gameObject] = (() => paletteToggle.isOn, TogglePalette);
            EscapeUI.Instance.EscapeToggleOff[settings] = (() => settings.gameObject.activeInHierarchy, ToggleSettings);
        }

        /// <summary>
        /// Selected-tile and wire markers share the PoolObjects parent, while pre-selection markers
        /// get their own parent.
        /// </summary>
        private void InitToolPools()
        {
            var poolObjectsParent = new GameObject("PoolObjects").transform;
            poolObjectsParent.SetParent(EditorWorldUI, false);

            TileSelectedPool = new DVPurgeableGameObjectPool(tileSelectedResource);
            TilePreSelectedPool = new DVPurgeableGameObjectPool(tileSelectedResource);
            WireSelectedPool = new DVPurgeableGameObjectPool(tileSelectedResource);

            TileSelectedPool.InitHandler = WireSelectedPool.InitHandler = go => { go.transform.SetParent(poolObjectsParent, false); };

            var tilePreSelectedParent = new GameObject("TilePreSelectedParent").transform;
            tilePreSelectedParent.SetParent(EditorWorldUI, false);
            TilePreSelectedPool.InitHandler = go => { go.transform.SetParent(tilePreSelectedParent, false); };
        }

        /// <summary>
        /// Copies the controls into WorldDatum, saves, then closes the panel. Closing reloads the
        /// background from the new BackgroundId. Scores are reset only when the box is ticked. The
        /// player controller is re-initialised last, so it sees the newly stored mode.
        /// </summary>
        private void OnSaveButton()
        {
            tools.World.WorldDatum.Name = settingsNameInputField.text;
            tools.World.WorldDatum.Status = settingsStatusToggle.isOn ? WorldDatumStatus.Public : WorldDatumStatus.Private;
            tools.World.WorldDatum.BackgroundId = backgroundDropdown.value + 1;
            tools.World.WorldDatum.Mode = (WorldDatumMode) worldModeDropdown.value;

            if (settingsResetScoresToggle.isOn)
            {
                tools.World.WorldDatum.ScoresResetAt = DateTime.UtcNow;
            }

            OnSave();
            ToggleSettings(false);
            tools.EditorMode.WorldMode.PlayerController.InitMode(tools.World.WorldDatum.Mode, tools.World.WorldDatum.IsShooter, true);
        }

        /// <summary>
        /// Discards the panel's edits. ToggleSettings(false) reloads the stored background, undoing
        /// any preview from OnBackgroundChanged, and the controls are refilled from WorldDatum on
        /// the next open.
        /// </summary>
        private void OnResetButton()
        {
            ToggleSettings(false);
        }

        /// <summary>
        /// Reapplies the last selected tile with its stored parameters and properties, which resets
        /// edited properties.
        /// </summary>
        private void OnResetTileProperties()
        {
            tools.SelectTile(tools.LastSelectedTileParameters, tools.LastSelectedTileProperties);
        }

        /// <summary>
        /// The console command is registered only for roles at or above Moderator. It adds every
        /// tile the editor mode allows, and already-listed ids are skipped by AddToPalette.
        /// </summary>
        private void AddEditorUnlockCommand()
        {
            if (UserAuthDatumHolder.UserAuthDatum.UserDatum.Role >= UserRole.Moderator)
            {
                DVConsole.AddCommand((id, values) =>
                {
                    foreach (var kvp in TileData.Data)
                    {
                        var datum = kvp.Value;
                        var parameters = TileData.DataParameters[kvp.Key];
                        if (tools.EditorMode.CanAddToPalette(parameters))
                        {
                            AddToPalette(datum, parameters);
                        }
                    }
                }, DVConsoleCommand.editor_unlock);
            }
        }

        /// <summary>
        /// Previews the chosen background without storing it; only OnSaveButton writes
        /// BackgroundId.
        /// </summary>
        private void OnBackgroundChanged(int index)
        {
            tools.EditorMode.WorldMode.LoadBackground(index + 1);
        }

        /// <summary>
        /// Uses the category text before the first underscore, so "wall_stone" maps to "wall". A
        /// category with no underscore is used whole.
        /// </summary>
        private string GetTileGridKey(ItemDatum datum)
        {
            return datum.Category.Split('_')[0] ?? "";
        }

        /// <summary>
        /// Adds a tile once per id, to its category grid and, for background tiles, also to the
        /// "background" grid. When color is editable, the palette copy is preset to the first
        /// listed color, which must therefore exist. A palette animation frame index other than -1
        /// pins the preview to animation 0 at that frame.
        /// </summary>
        public void AddToPalette(ItemDatum datum, DVTileParameters parameters)
        {
            if (paletteTiles.Contains(parameters.TileId)) return;

            paletteTiles.Add(parameters.TileId);

            DVTileProperties tileProperties = null;

            // The predicate passes when an entry is a substring of "color", for example "color"
            // itself.
            if (parameters.EditableProperties != null && Enumerable.Any(parameters.EditableProperties, "color".Contains))
            {
                tileProperties = parameters.Properties != null
                    ? DVTileProperties.Clone(parameters.Properties)
                    : new DVTileProperties();
                tileProperties.Color = parameters.Colors[0].Value;
            }

            if (parameters.PaletteAnimationFrameIndex != -1)
            {
                if (tileProperties == null)
                {
                    tileProperties = new DVTileProperties();
                }

                tileProperties.AnimationIndex = 0;
                tileProperties.AnimationFrameIndex = parameters.PaletteAnimationFrameIndex;
            }

            // A null Layers list means the tile belongs on every layer, including the main one.
            if (parameters.Layers == null || Enumerable.Contains(parameters.Layers, tools.World.MainLayer.AsInt))
            {
                AddTileToPaletteGrid(GetTileGridKey(datum), datum, parameters, tileProperties);
            }

            if (parameters.Background)
            {
                // The background entry gets its own copy, so setting EditorLayer does not change
                // the properties used by the main-grid entry.
                tileProperties = tileProperties != null ? DVTileProperties.Clone(tileProperties) : new DVTileProperties();
                tileProperties.EditorLayer = tools.World.BackgroundLayer.AsInt;
                AddTileToPaletteGrid("background", datum, parameters, tileProperties);
            }
        }

        private PaletteTile AddTileToPaletteGrid(string gridKey, ItemDatum datum, DVTileParameters parameters, DVTileProperties properties)
        {
            var paletteTileGridSort = CreatePaletteTileGrid(gridKey);
            var paletteTile = paletteTileGridSort.AddTile(gridKey, datum, parameters, properties, paletteGridResource);
            return paletteTile;
        }

        /// <summary>
        /// Returns the existing grid for the key or instantiates a new one under paletteVertical.
        /// Tools is reassigned on every call.
        /// </summary>
        public PaletteGridSort CreatePaletteTileGrid(string gridKey)
        {
            if (!paletteTileGrids.TryGetValue(gridKey, out var paletteTileGridSort))
            {
                paletteTileGrids[gridKey] = paletteTileGridSort = Instantiate(paletteGridSortResource, paletteVertical).GetComponent<PaletteGridSort>();
            }

            paletteTileGridSort.Tools = tools;

            return paletteTileGridSort;
        }

        /// <summary>
        /// Null properties count as layer 0, matching how AddFavoritePaletteTile stores the layer.
        /// </summary>
        bool IsSameFavoriteTile(FavoriteItem favoriteItem, string itemId, DVTileProperties properties)
        {
            return favoriteItem.ItemId == itemId && favoriteItem.Layer == (properties?.EditorLayer ?? 0);
        }

        /// <summary>
        /// Acts as a switch: a tile with no favorite for this id and layer is added, otherwise one
        /// match is removed. Removal happens only if the favorite grid exists. The list is marked
        /// dirty in both cases.
        /// </summary>
        public void AddOrRemoveFavoritePaletteTile(ItemDatum datum, DVTileParameters parameters, DVTileProperties properties)
        {
            var gridKey = "favorite";
            if (FavoritePaletteTiles.All(f => !IsSameFavoriteTile(f, datum.Id, properties)))
            {
                AddFavoritePaletteTile(datum, parameters, properties);
            }
            else
            {
                if (paletteTileGrids.TryGetValue(gridKey, out var paletteTileGridSort))
                {
                    RemoveFavoritePaletteTile(datum, properties, paletteTileGridSort);
                }
            }

            dirtyFavoritePaletteTiles = true;
        }

        /// <summary>
        /// Does not check for duplicates; AddOrRemoveFavoritePaletteTile does that before calling.
        /// </summary>
        public void AddFavoritePaletteTile(ItemDatum datum, DVTileParameters parameters, DVTileProperties properties)
        {
            var paletteTile = AddTileToPaletteGrid("favorite", datum, parameters, properties);

            FavoritePaletteTiles.Add(new FavoriteItem
            {
                ItemId = datum.Id,
                Layer = properties?.EditorLayer ?? 0,
                PaletteTile = paletteTile
            });
        }

        /// <summary>
        /// Scans from the end and removes only the last matching entry, together with its palette
        /// tile.
        /// </summary>
        private void RemoveFavoritePaletteTile(ItemDatum datum, DVTileProperties properties, PaletteGridSort paletteTileGrid)
        {
            for (var i = FavoritePaletteTiles.Count - 1; i >= 0; i--)
            {
                var favoriteItem = FavoritePaletteTiles[i];
                if (IsSameFavoriteTile(favoriteItem, datum.Id, properties))
                {
                    FavoritePaletteTiles.RemoveAt(i);
                    paletteTileGrid.RemoveTile(favoriteItem.PaletteTile);
                    break;
                }
            }
        }

        /// <summary>
        /// Empties the favorite grid and the list but does not mark them dirty, so nothing is sent
        /// to the server because of this.
        /// </summary>
        public void RemoveFavoritePaletteTiles()
        {
            if (paletteTileGrids.TryGetValue("favorite", out var paletteTileGridSort))
            {
                paletteTileGridSort.RemoveTiles();
            }

            FavoritePaletteTiles.Clear();
        }

        /// <summary>
        /// Closes the palette by setting the toggle directly, which skips TogglePalette's favorites
        /// flush.
        /// </summary>
        public void OnSelectTile(DVTileParameters tileParameters, DVTileProperties properties)
        {
            paletteToggle.isOn = false;
            UpdateQuickTile(tileParameters, properties);
        }

        /// <summary>
        /// Keeps the six slots as a recently used list. A match needs the same parameters object,
        /// and properties that are either the same reference or both non-null with equal
        /// EditorLayer and equal JSON. A match is swapped into slot 0, so with [A,B,C] selecting C
        /// gives [C,B,A]. With no match, filled slots shift up one, the sixth drops off, and the
        /// new tile goes in slot 0: [A,B,C] plus D gives [D,A,B,C].
        /// </summary>
        public void UpdateQuickTile(DVTileParameters tileParameters, DVTileProperties properties)
        {
            var notFoundSame = true;
            for (int i = QuickTileUIs.Length - 1; i >= 0; i--)
            {
                var tileRendererUI = QuickTileUIs[i].tileRendererUI;
                if (tileRendererUI != null)
                {
                    if (tileRendererUI.Parameters == tileParameters)
                    {
                        if (tileRendererUI.Properties == properties || (tileRendererUI.Properties != null && properties != null &&
                                                                        tileRendererUI.Properties.EditorLayer == properties.EditorLayer &&
                                                                        DVTileProperties.CompareJson(tileRendererUI.Properties, properties)))
                        {
                            notFoundSame = false;
                            SwapQuickTiles(tileRendererUI, QuickTileUIs[0].tileRendererUI);
                            break;
                        }
                    }
                }
            }

            if (notFoundSame)
            {
                for (int i = QuickTileUIs.Length - 1; i >= 1; i--)
                {
                    var previousTileRendererUI = QuickTileUIs[i - 1].tileRendererUI;
                    var nextTileRendererUI = QuickTileUIs[i].tileRendererUI;
                    if (previousTileRendererUI.Parameters != null)
                    {
                        SwapQuickTiles(previousTileRendererUI, nextTileRendererUI);
                        nextTileRendererUI.gameObject.SetActive(true);
                    }
                }

                var tileRendererUI = QuickTileUIs[0].tileRendererUI;
                tileRendererUI.Init(tileParameters, properties);
                tileRendererUI.gameObject.SetActive(true);
            }

            // The badge marks slots whose tile carries its own properties.
            for (int i = QuickTileUIs.Length - 1; i >= 0; i--)
            {
                var quickTileUI = QuickTileUIs[i];
                quickTileUI.propertiesChangedBadge.SetActive(quickTileUI.tileRendererUI.Properties != null);
            }
        }

        /// <summary>
        /// Moves one's tile into two. one takes two's previous tile only if two had one, so
        /// swapping into an empty slot leaves the tile in both until the next step overwrites it.
        /// </summary>
        private void SwapQuickTiles(DVTileRendererUI one, DVTileRendererUI two)
        {
            var parameters = two.Parameters;
            var properties = two.Properties;
            
            two.Init(one.Parameters, one.Properties);

            if (parameters != null)
            {
                one.Init(parameters, properties);
            }
        }

        /// <summary>
        /// Like the other tool handlers, only the switch to on is forwarded.
        /// </summary>
        private void OnTileToggle(bool toggled)
        {
            if (toggled)
            {
                tools.OnSetEditTool(EditTool.Tile);
            }
        }

        private void OnMoveToggle(bool toggled)
        {
            if (toggled)
            {
                tools.OnSetEditTool(EditTool.Move);
            }
        }

        private void OnWireToggle(bool toggled)
        {
            if (toggled)
            {
                tools.OnSetEditTool(EditTool.Wire);
            }

            // Mirrors the Wire tool state into the show-wires toggle, whose handler refreshes the
            // wire overlay when the value changes.
            showWiresToggle.isOn = toggled;
        }

        private void OnEraserToggle(bool toggled)
        {
            if (toggled)
            {
                tools.OnSetEditTool(EditTool.Eraser);
            }
        }

        private void OnPickerToggle(bool toggled)
        {
            if (toggled)
            {
                tools.OnSetEditTool(EditTool.Picker);
            }
        }
        
        private void OnFillToggle(bool toggled)
        {
            if (toggled)
            {
                tools.OnSetEditTool(EditTool.Fill);
            }
        }

        private void OnGridToggle(bool toggled)
        {
            Grid32.gameObject.SetActive(toggled);
            Grid320.gameObject.SetActive(toggled);
        }

        private void OnGodModeToggle(bool toggled)
        {
            // Writes the stat and then fires its events, so listeners of the god stat react to the
            // change.
            var god = tools.PlayerUnit.Get(UnitStat.god);
            god.BaseValueBool = toggled;
            god.CallEvents();
        }

        private void OnShowWiresToggle(bool toggled)
        {
            WiresUI.RefreshWireUI();
        }

        /// <summary>
        /// Setting isOn triggers OnGodModeToggle only when the value changes, and that writes the
        /// stat. The eraser badge follows the same flag.
        /// </summary>
        public void ToggleGodMode(bool toggled)
        {
            eraserBadge.SetActive(toggled);
            godModeToggle.isOn = toggled;
        }

        public void ToggleProperties(bool active)
        {
            tilePropertiesWindow.SetActive(active);
        }

        private void ToggleSettings()
        {
            ToggleSettings(!settings.activeInHierarchy);
        }

        /// <summary>
        /// Always reloads the stored background first, so closing reverts any preview. Opening
        /// fills the controls from WorldDatum, unticks reset-scores each time and shows that option
        /// only for Runner worlds.
        /// </summary>
        private void ToggleSettings(bool active)
        {
            tools.EditorMode.WorldMode.LoadBackground(tools.World.WorldDatum.BackgroundId);

            if (active)
            {
                settingsNameInputField.text = tools.World.WorldDatum.Name;
                settingsStatusToggle.isOn = tools.World.WorldDatum.Status == WorldDatumStatus.Public;
                backgroundDropdown.value = tools.World.WorldDatum.BackgroundId - 1;
                worldModeDropdown.value = (int) tools.World.WorldDatum.Mode;
                settingsResetScoresToggle.isOn = false;
                settingsResetScoresToggle.gameObject.SetActive(tools.World.WorldDatum.Mode == WorldDatumMode.Runner);
            }

            settings.SetActive(active);
        }

        private void OnSave()
        {
            tools.Saver.Save();
        }

        /// <summary>
        /// NotSaved, Saving and Saved set red, yellow and green. The local states are guarded
        /// unless force is set. SavingLocal replaces only red, and SavedLocal replaces only the
        /// savingLocalColor amber. For example, if the button is already green when SavedLocal
        /// arrives, it stays green.
        /// </summary>
        public void ChangeSaveState(WorldSaveState saveState, bool force = false)
        {
            switch (saveState)
            {
                case WorldSaveState.NotSaved:
                    saveButtonImage.color = Color.red;
                    saveButtonTooltip.SetText(Locale.Get(LocaleKey.EDIT_TOOL_SAVE));
                    break;

                case WorldSaveState.Saving:
                    saveButtonImage.color = Color.yellow;
                    saveButtonTooltip.SetText(Locale.Get(LocaleKey.EDIT_TOOL_SAVING));
                    break;

                case WorldSaveState.Saved:
                    saveButtonImage.color = Color.green;
                    saveButtonTooltip.SetText(Locale.Get(LocaleKey.EDIT_TOOL_SAVED));
                    break;

                case WorldSaveState.SavedLocal:
                    if (force || saveButtonImage.color == savingLocalColor)
                    {
                        saveButtonImage.color = new Color32(255, 127, 0, 255);
                        saveButtonTooltip.SetText(Locale.Get(LocaleKey.EDIT_TOOL_SAVE));
                    }

                    break;

                case WorldSaveState.SavingLocal:
                    if (force || saveButtonImage.color == Color.red)
                    {
                        saveButtonImage.color = savingLocalColor;
                        saveButtonTooltip.SetText(Locale.Get(LocaleKey.EDIT_TOOL_SAVE));
                    }

                    break;
            }
        }
    }
}
