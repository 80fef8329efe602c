/*
 * Drives the world editor of a signed-in client end to end. Each test reaches the editor through
 * OpenEditor or another entry point, then calls tools, windows and console commands directly, and
 * checks the tile world, the editor state or the database store. The static accessors all read
 * through WorldEditorMode.Tools, so they only hold the open editor after WaitForEditor has
 * returned. Private tool members are reached by reflection through Member, Call and Handler.
 * Frames advances the loop with a fixed step for work that only settles over frames, such as wire
 * lines, autosave and animators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using Data;
using GameModes;
using GameModes.Tools;
using GameModes.UI;
using Matches;
using Tiles;
using Torvovik.UI;
using Units;
using UnityEngine;
using UnityEngine.UI;
using VALVOLIX;
using VALVOLIX.IO;
using VALVOLIX.UI;
using Xunit;

namespace Torvovik.Tests
{
    // The world editor (jobs.md §6.1) on a signed-in client, without a game server. Input has nothing pressed, so the tests call
    // what the keys and the mouse call: the tools' methods with a tile position (the pointer rests at the screen's corner), the UI's widgets.
    public class EditorTests : ClientTest
    {
        /// <summary>
        /// Colour values compared with DVTileProperties.Color. Red is passed in when a tile is
        /// selected; Blue is the value that Scroll, the colour button and the picker are expected
        /// to produce.
        /// </summary>
        private const uint Red = 4278190335, Blue = 65535;

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one. The
        /// static Pool is set to null through reflection.
        /// </summary>
        public EditorTests()
        {
            // A new program: the property widgets' pools are made again.
            typeof(WorldEditorTilePropertyBool).GetProperty(nameof(WorldEditorTilePropertyBool.Pool)).SetValue(null, null);
        }

        /// <summary>
        /// Every accessor below goes through the static WorldEditorMode.Tools, so each read sees
        /// the current editor and not one captured earlier.
        /// </summary>
        private static WorldEditorTools Tools => WorldEditorMode.Tools;
        private static DVTileWorld World => Tools.World;
        private static WorldEditorUI UI => Tools.EditorUI;
        /// <summary>
        /// The match the client is in, as the master-server connection reports it. It changes when
        /// the client moves between the lobby and the editor, so each read is fresh.
        /// </summary>
        private static Match Current => Main.MainClientToMasterServer.Match;

        /// <summary>
        /// Member searches with these flags only, so it finds no public member. Call adds Public.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        // What the keys and the mouse reach inside the tools.
        private static object Member(object target, string name) => target.GetType().GetProperty(name, Hidden)?.GetValue(target) ?? target.GetType().GetField(name, Hidden).GetValue(target);

        /// <summary>
        /// Picks the single method, public or private, with this name and argument count. Single
        /// throws when no method matches or when two overloads have the same count. The boxed
        /// arguments must fit the parameter types for Invoke.
        /// </summary>
        private static object Call(object target, string method, params object[] args) => target.GetType().GetMethods(Hidden | BindingFlags.Public)
            .Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);

        /// <summary>
        /// Binds a private instance method that takes a list of (row, column) pairs to its target.
        /// The result is the callback handed to the fill tool's methods.
        /// </summary>
        private static Action<List<(int, int)>> Handler(object target, string method) => target.GetType().GetMethod(method, Hidden).CreateDelegate<Action<List<(int, int)>>>(target);

        /// <summary>
        /// The tile and move tools are private members of the tools object, looked up again on
        /// every access.
        /// </summary>
        private static object TileTool => Member(Tools, "TileTool");
        private static object MoveTool => Member(Tools, "MoveTool");

        // The tile the pointer is on: the screen's corner, where the stand-in's mouse rests.
        private static Vector3 Corner => Tools.Camera.ScreenToWorldPoint(Vector3.zero);
        /// <summary>
        /// Rounds the corner's world position to a tile, with y as the row and x as the column, the
        /// same mapping SelectTo uses with new Vector3(column, row). For example, a corner at
        /// (494.4, 497.6) gives row 498, column 494.
        /// </summary>
        private static (int Row, int Column) Pointer => (Mathf.RoundToInt(Corner.y), Mathf.RoundToInt(Corner.x));

        /// <summary>
        /// Reads the main layer unless another layer is given. An empty cell reads as null, which
        /// is how the erase, undo and resize checks see removed tiles.
        /// </summary>
        private static DVTile At(int row, int column, DVTileWorldLayer layer = null) => World.Get(row, column, layer ?? World.MainLayer);

        /// <summary>
        /// What a click with the tile tool does: OnTile places the tool's current tile at the cell.
        /// </summary>
        private static void Paint(int row, int column) => Call(TileTool, "OnTile", row, column);

        /// <summary>
        /// Selects the tile id once, so every listed cell is painted with that same tool tile.
        /// </summary>
        private static void Paint(int tileId, params (int, int)[] cells)
        {
            Tools.SelectTile(tileId);
            Array.ForEach(cells, cell => Paint(cell.Item1, cell.Item2));
        }

        /// <summary>
        /// Runs count frames with a fixed step of the given seconds, then clears the override. For
        /// example, Frames(10, 0.1f) advances one second of fixed time.
        /// </summary>
        private static void Frames(int count, float seconds = 0.02f)
        {
            PlayerLoopStandIn.FixedDeltaTime = seconds;
            for (int i = 0; i < count; i++)
            {
                PlayerLoopStandIn.RunFrame();
            }
            PlayerLoopStandIn.FixedDeltaTime = null;
        }

        // The editor once its player has spawned and the camera has come to rest.
        private static Match WaitForEditor()
        {
            // Waits up to 20 s for the client to be in an editor match whose world is the tools'
            // world and whose player unit exists and is alive. The null-conditional reads keep the
            // check from throwing while the match is still loading.
            Pump(() => Current?.MatchDatum.Editor == true && Current.WorldMode?.PlayerController != null && Tools?.World == Current.WorldMode.World && Tools.PlayerUnit != null && !Tools.PlayerUnit.IsKilled, 20000);
            // Then runs single frames until one frame moves the camera by less than 0.001, so
            // Corner and Pointer read a camera at rest.
            Pump(() =>
            {
                Vector3 before = Tools.Camera.transform.position;
                Frames(1);
                return (Tools.Camera.transform.position - before).magnitude < 0.001f;
            });
            return Current;
        }

        // Signs in, plays the lobby and opens a new world with the lobby's editor button.
        private static Match OpenEditor(JsonNode user = null)
        {
            // Uses a fresh user unless one is given, and waits for the lobby match before pressing
            // the menu's editor button.
            SignIn(user ?? NewUser());
            WaitForMatch();
            WorldMenuUI.Instance.JoinEditor();
            return WaitForEditor();
        }

        /// <summary>
        /// Reads the world with this id from the database's worlds array. Single fails the call if
        /// the id is missing or repeated.
        /// </summary>
        private static JsonObject StoredWorld(string id) => Dvdb.Store["worlds"].AsArray().Single(w => (string)w["id"] == id).AsObject();

        // A rectangle selection with the move tool, from the pointer to (row, column).
        private static void SelectTo(int row, int column)
        {
            Tools.SelectTool.BeginSelect();
            // UpdateSelect takes a screen point, so the target tile is converted with x as the
            // column and y as the row. It is passed the select tool's own set, the UI's highlight
            // pool and the select tool's colour.
            Tools.SelectTool.UpdateSelect(Tools.SelectTool.SelectedTiles, UI.TileSelectedPool, Tools.SelectTool.TileSelectedColor, Tools.Camera.WorldToScreenPoint(new Vector3(column, row)));
            Tools.SelectTool.EndSelect();
        }

        // A right click with the tile tool: the tile-properties window.
        private static void RightClick() => UI.ToggleProperties(!UI.tilePropertiesWindow.activeSelf && Tools.PropertiesTool.UpdateProperties());

        /// <summary>
        /// Finds the one active row in the properties holder whose Label text matches. Inactive
        /// rows are skipped, so a property hidden for the current tile is not found and Single
        /// throws.
        /// </summary>
        private static GameObject Property(string label) => UI.tilePropertiesHolder.Cast<Transform>()
            .Single(t => t.gameObject.activeSelf && t.Find("Label").GetComponent<Text>().text == label).gameObject;

        [Fact]
        public void OpensANewWorldFromTheLobby()
        {
            var match = OpenEditor();

            // A world opened from the lobby is new, so it is not yet in the database.
            Assert.False(match.MatchDatum.WorldDatum.ExistsInDB);
            Assert.True(UI.gameObject.activeInHierarchy);
            Assert.Equal((EditTool.Tile, 3, true), (Tools.EditorState.EditTool, Tools.EditorState.TileToolTile.Id, Tools.PlayerUnit.Get(UnitStat.god).BaseValueBool));
            // The bottom-left cell of the main layer holds tile 2, so a new world starts with
            // tiles in it.
            Assert.Equal(2, At(World.Bottom, World.Left).Id);
        }

        [Fact]
        public void OpensAWorldFromTheCommandLine()
        {
            // Restarts the program with the editor flag and the lobby's world id. Signing in then
            // leads straight to that world in the editor, with no lobby step.
            Restart("-sqlx-match-editor", "--sqlx-match-world=" + Dvdb.Lobby);
            SignIn();
            WaitForEditor();

            Assert.Equal(Dvdb.Lobby, World.WorldDatum.Id);
            // The lobby world's Finish cache holds exactly one entry once it is loaded in the
            // editor.
            Assert.Single(World.Cache.GetOrCreate(DVTileCacheId.Finish));
        }

        [Fact]
        public void TileToolPaintsLinesAndRectanglesScrollsAndWiresDoors()
        {
            OpenEditor();
            var (row, column) = Pointer;
            var line = (WorldEditorLineTool)Member(TileTool, "LineTool");

            // Activation anchors the line tool at the pointer. LineFill then draws from LastSetRow
            // and LastSetColumn to column + 4, which paints five cells of the row.
            line.Activate(row, column);
            Paint(3, (row, column));
            WorldEditorLineTool.LineFill(row, column + 4, line.LastSetRow, line.LastSetColumn, Paint);
            // RectangleFill reaches (row + 2, column + 2) from the anchor. The checks below cover
            // only its diagonal cells.
            line.RectangleFill(row + 2, column + 2, Paint);
            Assert.All(Enumerable.Range(column, 5), c => Assert.Equal(3, At(row, c).Id));
            Assert.All(new[] { (row + 1, column + 1), (row + 2, column + 2) }, p => Assert.Equal(3, At(p.Item1, p.Item2).Id));

            // The tool tile starts as 62 in Red, and one Scroll changes its properties. The
            // painted tile shows the result: animation index 1, rotation 270 and Blue.
            Tools.SelectTile(62, new DVTileProperties { Color = Red });
            Tools.PropertiesTool.Scroll(Tools.EditorState.TileToolTile);
            Paint(row + 4, column);
            var crystal = At(row + 4, column).Properties;
            Assert.Equal((1, 270, Blue), (crystal.AnimationIndex, crystal.Rotation, crystal.Color));

            // Painting 33 at two cells of a row wires the first to the second: the first's Wires
            // list holds only the second's position.
            Paint(33, (row + 6, column), (row + 6, column + 4));
            Assert.Equal(new[] { At(row + 6, column + 4).Position }, At(row + 6, column).Properties.Wires);
        }

        [Fact]
        public void EraserErasesDragsRectanglesAndFloods()
        {
            OpenEditor();
            var (row, column) = Pointer;
            var line = (WorldEditorLineTool)Member(TileTool, "LineTool");
            line.Activate(row, column);
            // The far corner of the block gets a 3 with EditorLayer 2. Tile 3 is then selected
            // again without properties before the rectangle from the pointer to that corner is
            // filled.
            Tools.SelectTile(3, new DVTileProperties { EditorLayer = 2 });
            Paint(row + 3, column + 4);
            Tools.SelectTile(3);
            line.RectangleFill(row + 3, column + 4, Paint);

            // The eraser has its own line tool, anchored at the pointer in the same way as the
            // tile tool's.
            UI.ToggleTool(EditTool.Eraser);
            var eraser = Tools.EraserTool;
            var eraserLine = (WorldEditorLineTool)Member(eraser, "LineTool");
            eraserLine.Activate(row, column);
            eraser.OnEraser(row, column);
            WorldEditorLineTool.LineFill(row, column + 4, eraserLine.LastSetRow, eraserLine.LastSetColumn, (r, c) => eraser.OnEraser(r, c));
            Assert.All(Enumerable.Range(column, 5), c => Assert.Null(At(row, c)));
            // The rectangle erase stops at column + 2, so (row + 1, column + 3) still holds its 3.
            eraserLine.RectangleFill(row + 1, column + 2, (r, c) => eraser.OnEraser(r, c));
            Assert.Equal((null, 3), (At(row + 1, column + 2)?.Id, At(row + 1, column + 3)?.Id));

            // The flood erase from the far corner passes the eraser's private OnFillEraser as the
            // callback. Afterwards GetRect finds no tile in the whole block.
            Tools.FillTool.OnFillEraser(row + 3, column + 4, Handler(eraser, "OnFillEraser"));
            Assert.Empty(World.GetRect(row, column, row + 3, column + 4, null, null));
        }

        [Fact]
        public void FillReplacesTheLinkedTiles()
        {
            OpenEditor();
            var (row, column) = Pointer;
            // Three joined 3s, plus a fourth at column + 3 that is cut off from them by the empty
            // cell at column + 2.
            Paint(3, (row, column), (row, column + 1), (row + 1, column + 1), (row, column + 3));
            Tools.SelectTile(20);
            UI.ToggleTool(EditTool.Fill);

            // Fills from the pointer through the fill tool's private OnFill, which hands the found
            // cells to OnFillEditorToolLayer. Only the connected cells become 20; the gap stays
            // empty and the cut-off 3 stays 3.
            Call(Tools.FillTool, "OnFill", row, column, Handler(Tools.FillTool, "OnFillEditorToolLayer"));

            Assert.Equal(new int?[] { 20, 20, 20, null, 3 }, new[] { (row, column), (row, column + 1), (row + 1, column + 1), (row, column + 2), (row, column + 3) }.Select(p => At(p.Item1, p.Item2)?.Id));
        }

        [Fact]
        public void MoveSelectsRectanglesAndLinkedTilesDragsThemWithTheirWiresAndDeletes()
        {
            OpenEditor();
            var (row, column) = Pointer;
            // A run of three 3s at row + 3, then a 50 at the pointer and a 33 at (row + 1, column
            // + 2), wired as lever to door.
            Paint(3, (row + 3, column), (row + 3, column + 1), (row + 3, column + 2));
            Paint(50, (row, column));
            Paint(33, (row + 1, column + 2));
            var (lever, door) = (At(row, column), At(row + 1, column + 2));
            Tools.WireTool.AddWireTo(lever, door);
            UI.ToggleTool(EditTool.Move);

            // The rectangle from the pointer to the door selects only those two tiles, since the
            // run of 3s is two rows further down.
            SelectTo(row + 1, column + 2);
            Assert.Equal(new[] { lever, door }.ToHashSet(), Tools.SelectTool.SelectedTiles.ToHashSet());
            // SelectFill on one 3 adds its connected run to the selection, so all three are
            // selected.
            Call(MoveTool, "SelectFill", row + 3, column);
            Assert.Equal(3, Tools.SelectTool.SelectedTiles.Count(t => t.Id == 3));

            // This SelectFill leaves the door selected without the lever. MoveBy(2, 3) adds 2 to
            // its row and 3 to its column: (row + 1, column + 2) becomes (row + 3, column + 5).
            // The lever stays at the pointer and its wire now points at the new cell.
            Call(MoveTool, "SelectFill", row + 1, column + 2);
            Call(MoveTool, "MoveBy", 2, 3);
            Assert.Equal(33, At(row + 3, column + 5)?.Id);
            Assert.Equal(new[] { At(row + 3, column + 5).Position }, At(row, column).Properties.Wires);

            // Deleting the selection empties the door's new cell.
            Tools.SelectTool.DeleteSelected();
            Assert.Null(At(row + 3, column + 5));
        }

        [Fact]
        public void WireToolWiresShowsAndRemovesWires()
        {
            OpenEditor();
            var (row, column) = Pointer;
            Paint(50, (row, column));
            Paint(33, (row, column + 3));
            Frames(2);
            UI.ToggleTool(EditTool.Wire);
            // Counts the active children of the editor's Wires object, one for each wire line
            // drawn.
            Func<int> lines = () => Tools.EditorMode.transform.Find("Wires").Cast<Transform>().Count(t => t.gameObject.activeSelf);

            // A drag from the lever to the door, as a mouse press and release would call it.
            Call(Tools.WireTool, "BeginSelectDrag", row, column);
            Call(Tools.WireTool, "EndSelectDrag", row, column + 3);
            Assert.Equal(new[] { At(row, column + 3).Position }, At(row, column).Properties.Wires);
            // Making a wire turns the show-wires toggle on, which is why one line is counted.
            Assert.True(UI.showWiresToggle.isOn);
            Assert.Equal(1, lines());

            // Removing the lever's wires also hides the drawn line.
            Call(Tools.WireTool, "RemoveWiresFromTile", row, column);
            Assert.Empty(At(row, column).Properties.Wires);
            Assert.Equal(0, lines());
        }

        [Fact]
        public void PickerPicksTheTileWithItsPropertiesAndLayer()
        {
            OpenEditor();
            var (row, column) = Pointer;
            // A 62 at the pointer with Blue and rotation 90, a 3 with EditorLayer 2 beside it, and
            // tile 5 left in the tool so that each pick shows as a change.
            Tools.SelectTile(62, new DVTileProperties { Color = Blue, Rotation = 90 });
            Paint(row, column);
            Tools.SelectTile(3, new DVTileProperties { EditorLayer = 2 });
            Paint(row, column + 1);
            Tools.SelectTile(5);
            UI.ToggleTool(EditTool.Picker);

            // The first pick turns the tool tile into the painted 62 with its rotation and colour,
            // and keeps the tile tool chosen.
            Tools.PickerTool.OnPicker(row, column, EditTool.Tile, true);
            var picked = Tools.EditorState.TileToolTile;
            Assert.Equal((62, 90, Blue, EditTool.Tile), (picked.Id, picked.Properties.Rotation, picked.Properties.Color, Tools.EditorState.EditTool));

            // Picking the 3 that was painted with EditorLayer 2 sets the tool layer to the world's
            // background layer.
            Tools.PickerTool.OnPicker(row, column + 1, EditTool.Tile, false);
            Assert.Equal((3, World.BackgroundLayer), (Tools.EditorState.TileToolTile.Id, Tools.EditorState.ToolLayer));
        }

        [Fact]
        public void TilePropertiesWindowEditsTheToolsTileAndResets()
        {
            OpenEditor();
            Tools.SelectTile(62, new DVTileProperties { Color = Red });
            // Holds the tool tile's properties object, so the window's edits are checked on this
            // same instance.
            var properties = Tools.EditorState.TileToolTile.Properties;

            // RightClick opens the window only when it is closed and UpdateProperties returns
            // true.
            RightClick();
            Assert.True(UI.tilePropertiesWindow.activeSelf);
            // The second button of the Color row sets the colour to Blue.
            Property("Color").transform.Find("Buttons").GetChild(1).GetComponent<Button>().onClick.Invoke();
            Property("Invisible").GetComponent<Toggle>().isOn = true;
            // Each variation button carries an animator. The third one's frame must change over
            // ten frames of 0.1 s, so the previews animate.
            var variations = Property("Variation").transform.Find("Buttons").Cast<Transform>().Select(t => t.GetComponent<WorldEditorTilePropertyAnimator>()).ToList();
            Assert.Equal(3, variations.Count);
            int frame = variations[2].Animator.Frame;
            Frames(10, 0.1f);
            Assert.NotEqual(frame, variations[2].Animator.Frame);
            // Clicking the third variation sets AnimationIndex to 1.
            variations[2].Button.onClick.Invoke();
            Assert.Equal((Blue, true, 1), (properties.Color, properties.Invisible, properties.AnimationIndex));

            // After the edits the reset button is shown. Pressing it brings back Red, visible, and
            // AnimationIndex -1.
            Assert.True(UI.resetTilePropertiesButton.gameObject.activeSelf);
            UI.resetTilePropertiesButton.onClick.Invoke();
            Assert.Equal((Red, false, -1), (Tools.EditorState.TileToolTile.Properties.Color, Tools.EditorState.TileToolTile.Properties.Invisible, Tools.EditorState.TileToolTile.Properties.AnimationIndex));

            // Tile 61 has a Tooltip row. Its text is committed through onEndEdit, as leaving the
            // input field does.
            Tools.SelectTile(61);
            RightClick();
            Property("Tooltip").transform.Find("InputField").GetComponent<InputField>().onEndEdit.Invoke("Hello");
            Assert.Equal("Hello", Tools.EditorState.TileToolTile.Properties.Tooltip);
        }

        [Fact]
        public void TilePropertiesWindowEditsTheSelectedTilesTogether()
        {
            OpenEditor();
            var (row, column) = Pointer;
            // Two 60s side by side and a 62 under the first. The two frames are run before the
            // move tool is chosen.
            Paint(60, (row, column), (row, column + 1));
            Paint(62, (row + 1, column));
            Frames(2);
            UI.ToggleTool(EditTool.Move);

            // Selecting with the move tool opens the properties window without a right click.
            SelectTo(row, column + 1);
            Assert.True(UI.tilePropertiesWindow.activeSelf);
            // Setting the slider value changes WireOnPower on both selected tiles at once.
            Property("ON Power").GetComponent<SliderNumberInputUI>().slider.value = 40;
            Assert.Equal(new[] { 40, 40 }, new[] { At(row, column), At(row, column + 1) }.Select(t => t.Properties.WireOnPower));

            Tools.SelectTool.ResetSelect();
            // The new rectangle covers the first 60 and the 62. Color is marked as not
            // multi-editable for this mix, while Invisible still applies to both.
            SelectTo(row + 1, column);
            Assert.Equal("property cannot be multi-edited", Property("Color").transform.Find("Label2").GetComponent<Text>().text);
            Property("Invisible").GetComponent<Toggle>().isOn = true;
            Assert.True(At(row, column).Properties.Invisible && At(row + 1, column).Properties.Invisible);

            Tools.SelectTool.ResetSelect();
            // Painting 61 over the two 60s gives a pair of tiles that both have the Tooltip row.
            Paint(61, (row, column), (row, column + 1));
            Frames(2);
            SelectTo(row, column + 1);
            Property("Tooltip").transform.Find("InputField").GetComponent<InputField>().onEndEdit.Invoke("Hello");
            Assert.Equal(new[] { "Hello", "Hello" }, new[] { At(row, column), At(row, column + 1) }.Select(t => t.Properties.Tooltip));
        }

        [Fact]
        public void UndoAndRedoRestoreTheWorld()
        {
            OpenEditor();
            var (row, column) = Pointer;
            // A stroke is painted between frames and closed with MouseUp. The history list is
            // private and is waited on through Pump, because its second entry can arrive on a
            // later frame.
            Frames(2);
            Paint(3, (row, column));
            Frames(2);
            Tools.UndoRedoTool.MouseUp();
            Pump(() => ((System.Collections.IList)Member(Tools.UndoRedoTool, "undoRedoHistory")).Count == 2);

            // Undo empties the painted cell and Redo puts the 3 back.
            Tools.UndoRedoTool.Undo();
            Assert.Null(At(row, column));
            Tools.UndoRedoTool.Redo();
            Assert.Equal(3, At(row, column)?.Id);
        }

        [Fact]
        public void QuickTilesKeepTheRecentTiles()
        {
            OpenEditor();
            // The most recently chosen quick tile comes first: 20, then 5, then the starting tile
            // 3.
            Tools.SelectTile(5);
            Tools.SelectTile(20, new DVTileProperties { Invisible = true });

            Assert.Equal(new[] { 20, 5, 3 }, UI.QuickTileUIs.Take(3).Select(q => q.tileRendererUI.Parameters.TileId));
            // The 20 was chosen with changed properties, and the first slot's badge shows that.
            Assert.True(UI.QuickTileUIs[0].propertiesChangedBadge.activeSelf);
            UI.QuickTileUIs[2].button.onClick.Invoke();
            Assert.Equal((3, EditTool.Tile), (Tools.EditorState.TileToolTile.Id, Tools.EditorState.EditTool));
        }

        [Fact]
        public void PaletteShowsTheUsersTilesAndSavesFavourites()
        {
            var user = NewUser();
            // Sets the user's palette items in the database before sign-in, so the editor reads
            // them when it opens.
            Dvdb.Call(HttpMethod.Put, $"users/{user["id"]}", "{\"user\":{\"palette_items\":[\"tile_3\",\"tile_35\",\"tile_62\"]}}");
            OpenEditor(user);

            UI.TogglePalette();
            Assert.True(UI.palette.activeSelf);
            var tiles = UI.paletteVertical.GetComponentsInChildren<PaletteTile>(true);
            // The three palette entries render tile ids 3, 3 and 62, so no entry renders 35.
            Assert.Equal(new[] { 3, 3, 62 }, tiles.Select(t => t.tileRenderer.Parameters.TileId).OrderBy(id => id));
            tiles.Single(t => t.tileRenderer.Parameters.TileId == 62).button.onClick.Invoke();
            // Choosing the 62 from the palette brings the palette's Red with it and closes the
            // palette.
            Assert.Equal((62, Red), (Tools.EditorState.TileToolTile.Id, Tools.EditorState.TileToolTile.Properties.Color));
            Assert.False(UI.palette.activeSelf);

            // The favourite is added while the palette is open, then the palette is closed again.
            UI.TogglePalette();
            UI.AddOrRemoveFavoritePaletteTile(TileData.Get(3), TileData.GetParameters(3), new DVTileProperties { EditorLayer = 2 });
            UI.TogglePalette();
            // The favourite reaches the stored user later, so the wait is on the store. It holds
            // one entry, tile_3, with the layer taken from EditorLayer 2.
            Func<JsonArray> favourites = () => Dvdb.Store["users"].AsArray().Single(u => (string)u["id"] == (string)user["id"])["favorite_tiles"].AsArray();
            Pump(() => favourites().Count == 1);
            Assert.Equal(("tile_3", 2), ((string)favourites()[0]["item_id"], (int)favourites()[0]["layer"]));
        }

        [Fact]
        public void GodModeAndGridsToggle()
        {
            OpenEditor();

            // The god toggle's handler clears the god stat. ToggleGodMode(true) sets it again and
            // also shows the eraser badge.
            UI.godModeToggle.isOn = false;
            Assert.False(Tools.PlayerUnit.Get(UnitStat.god).BaseValueBool);
            UI.ToggleGodMode(true);
            Assert.True(Tools.PlayerUnit.Get(UnitStat.god).BaseValueBool && UI.eraserBadge.activeSelf);

            UI.gridToggle.isOn = true;
            // Grid32 and Grid320 are private RectTransforms of the UI, and the grid toggle shows
            // both.
            Assert.True(((RectTransform)Member(UI, "Grid32")).gameObject.activeSelf && ((RectTransform)Member(UI, "Grid320")).gameObject.activeSelf);
        }

        [Fact]
        public void SettingsAreSavedAndARunnerWithoutFinishStaysPrivate()
        {
            OpenEditor();
            UI.settingsButton.onClick.Invoke();
            Assert.True(UI.settings.activeSelf);

            UI.settingsNameInputField.text = "Castle";
            UI.settingsStatusToggle.isOn = true;
            // The runner mode is chosen through the dropdown's integer value. Background value 2
            // is stored as background 3.
            UI.worldModeDropdown.value = (int)WorldDatumMode.Runner;
            UI.backgroundDropdown.value = 2;
            UI.settingsResetScoresToggle.isOn = true;
            UI.settingsSaveButton.onClick.Invoke();
            // The save button turning green marks a finished save. The wait allows up to 10 s.
            Pump(() => UI.saveButton.GetComponent<Image>().color == Color.green, 10000);

            var stored = StoredWorld(World.WorldDatum.Id);
            // A missing status counts as 0. The status stays 0 although its toggle was turned on,
            // because this runner world has no finish.
            Assert.Equal(("Castle", 0, 1, 3), ((string)stored["name"], (int?)stored["status"] ?? 0, (int)stored["mode"], (int)stored["background"]));
            // Resetting scores stamps scores_reset_at with the current UTC time; the check allows
            // one minute.
            Assert.True(DateTime.UtcNow - (DateTime)stored["scores_reset_at"] < TimeSpan.FromMinutes(1));
            Assert.False(UI.settings.activeSelf);
        }

        [Fact]
        public void EditsItsOwnWorldFromTheWorldBrowserAndSavesItWithSaveWorld()
        {
            var user = NewUser();
            var world = Dvdb.Call(HttpMethod.Get, "worlds/" + Dvdb.Lobby).AsObject();
            // Copies the lobby world without its id, owned by the new user and with status 0, so
            // the database stores it as a new world under that user.
            world.Remove("id");
            (world["name"], world["creator"], world["creator_id"], world["status"]) = ("Mine", (string)user["username"], (string)user["id"], 0);
            string id = (string)Dvdb.Call(HttpMethod.Post, "worlds", world.ToJsonString())["id"];
            SignIn(user);
            WaitForMatch();

            Func<IEnumerable<WorldBoxUI>> boxes = () => UnityEngine.Object.FindObjectsOfType<WorldBoxUI>();
            // Opens every menu registered to open on escape, which brings up the world boxes.
            EscapeUI.Instance.EscapeToggleOn.ForEach(open => open(true));
            Pump(() => boxes().Any());
            var myWorlds = WorldMenuUI.Instance.transform.Find("Canvas/Sidebars/Menus/Worlds/MyWorlds").GetComponent<Toggle>();
            // Turning My worlds off and on again makes the list show the user's own worlds,
            // including the copy.
            myWorlds.isOn = false;
            myWorlds.isOn = true;
            Pump(() => boxes().Any(box => box.name.text == "Mine"));
            boxes().Single(box => box.name.text == "Mine").transform.Find("Controls/Edit").GetComponent<Button>().onClick.Invoke();
            WaitForEditor();
            Assert.Equal(id, World.WorldDatum.Id);

            // Paints a 20 near the top-left corner, so the saved tiles differ from the copy.
            Paint(20, (World.Top - 2, World.Left + 1));
            DVConsole.CommandRaw("save_world");
            // The stored tiles are base64 text of compressed CSV. The wait ends once they decode
            // to the world's current CSV.
            Pump(() => DVDataCompressor.Decompress(Convert.FromBase64String((string)StoredWorld(id)["tiles"])) == World.ToCSV(), 10000);
        }

        [Fact]
        public void AutosavesADraftAndOffersItBack()
        {
            OpenEditor();
            var (row, column) = Pointer;
            Frames(2);
            Paint(3, (row, column));
            // After the paint, 120 frames of 0.05 s give six seconds of fixed time. That is enough
            // for the autosave to write the local draft.
            Frames(120, 0.05f);
            Pump(() => DVData.Exists("worlds/LOCAL_DRAFT"));

            // Going to the lobby and back opens a fresh editor, empty at the painted cell.
            Main.MainClientToMasterServer.JoinLobby();
            Pump(() => Current?.MatchDatum.Editor == false);
            WaitForMatch();
            WorldMenuUI.Instance.JoinEditor();
            WaitForEditor();
            Assert.Null(At(row, column));
            var popup = UnityEngine.Object.FindObjectOfType<Popup>();
            // The first button of the popup that then appears restores the draft and brings back
            // the 3.
            popup.buttonsHolder.GetChild(0).GetComponent<PopupButton>().button.onClick.Invoke();
            Assert.Equal(3, At(row, column)?.Id);
        }

        [Fact]
        public void PlaysTheWorldOfflineInTheEditor()
        {
            OpenEditor();
            var (row, column) = Pointer;
            // A floor of three 3s at the pointer's row, a 1 three rows up and a 28 one row up, in
            // the pointer's column.
            Paint(3, (row, column - 1), (row, column), (row, column + 1));
            Paint(1, (row + 3, column));
            Paint(28, (row + 1, column));

            UI.godModeToggle.isOn = false;
            DVConsole.Command(DVConsoleCommand.restart);
            // With god mode off, the restart command plays the world. The wait ends once the
            // player's weapon has a datum, and the player then stands in the pointer's column.
            Pump(() => Tools.PlayerUnit.ShootingWeapon.StatObject.Datum != null, 10000);
            Assert.Equal(column, Mathf.RoundToInt(Tools.PlayerUnit.transform.position.x));
        }

        [Fact]
        public void DevResizeWorldCutsTheWorld()
        {
            // The resize is run as a developer after painting 3 at the pointer and at (540, 540).
            OpenEditor(NewUser(UserRole.Developer));
            var (row, column) = Pointer;
            Paint(3, (row, column), (540, 540));

            // Cuts 20 from every side. The result is top 520, right 520, bottom 480 and left 480,
            // so (540, 540) is dropped while row 480 holds tile 2.
            DVConsole.CommandRaw("dev_resize_world 20 20 20 20");

            Assert.Equal((520, 520, 480, 480), (World.Top, World.Right, World.Bottom, World.Left));
            Assert.Equal((3, null, 2), (At(row, column)?.Id, At(540, 540)?.Id, At(480, column)?.Id));
        }

        [Fact]
        public void EditorUnlockPutsEveryTileInThePalette()
        {
            OpenEditor(NewUser(UserRole.Moderator));

            // After editor_unlock as a moderator, the palette holds every id in TileData except
            // 35, 42 and 43.
            DVConsole.CommandRaw("editor_unlock");

            var ids = UI.paletteVertical.GetComponentsInChildren<PaletteTile>(true).Select(t => t.tileRenderer.Parameters.TileId).ToHashSet();
            Assert.Equal(TileData.DataParameters.Keys.Except(new[] { 35, 42, 43 }).ToHashSet(), ids);
        }
    }
}
