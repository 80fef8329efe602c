/*
 * Keeps undo/redo history as full world snapshots, each holding the world CSV and a copy of its
 * CSV cache dictionary. The constructor records the initial state and listens for dirty-world
 * changes. A mouse-up after such a change queues a new snapshot. undoRedoIndex points at the
 * current entry; Undo and Redo move it and reload that snapshot, and a new snapshot discards
 * entries after the index.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Data;
using Tiles;

namespace GameModes.Tools
{
    public class WorldEditorUndoRedoDatum
    {
        public string CSV { get; set; }
        public Dictionary<int, List<DVTileWorld.CSVCache>> CSVCacheDictionary { get; set; }
    }
    public class WorldEditorUndoRedoTool
    {
        private int undoRedoIndex;
        private bool addingUndoRedo;
        private bool dirtyWorldChanged;
        public WorldEditorUndoRedoTool(WorldEditorTools tools)
        {
            Tools = tools;
            World = tools.World;
            // A change only sets a flag, and the snapshot waits for MouseUp so that a whole drag
            // becomes one undo step.
            World.Dirty.DirtyWorldChanged += _ =>
            {
                dirtyWorldChanged = true;
            };
            AddUndoRedoHistory();
        }
        private WorldEditorTools Tools { get; }
        private DVTileWorld World { get; }
        public void MouseUp()
        {
            if (!addingUndoRedo && dirtyWorldChanged)
            {
                dirtyWorldChanged = false;
                if (!addingUndoRedo)
                {
                    BeardedManStudios.Threading.Task.Queue(AddUndoRedoHistory, 0);
                }
            }
        }
        public void Undo()
        {
            // At index 0, Undo restores the index and applies nothing.
            undoRedoIndex--;
            if (undoRedoIndex >= 0)
            {
                ApplyUndoRedo();
            }
            else
            {
                undoRedoIndex = 0;
            }
        }
        public void Redo()
        {
            undoRedoIndex++;
            // Past the newest entry, the index is clamped back and nothing is applied.
            if (undoRedoIndex <= undoRedoHistory.Count - 1)
            {
                ApplyUndoRedo();
            }
            else
            {
                undoRedoIndex = undoRedoHistory.Count - 1;
            }
        }
        private void ApplyUndoRedo()
        {
            var datum = undoRedoHistory[undoRedoIndex];
            // The cache dictionary is set before LoadCSV runs, and the selection is cleared after
            // the reload.
            World.CSVCacheDictionary = datum.CSVCacheDictionary;
            World.LoadCSV(datum.CSV, true);
            Tools.SelectTool.EndSelect(null, null);
            Tools.SelectTool.ResetSelect();
        }
        public void AddUndoRedoHistory()
        {
            // This drops the redo branch: with 5 entries at index 2, entries 3 and 4 are removed
            // and the new snapshot becomes index 3.
            if (undoRedoIndex < undoRedoHistory.Count - 1)
            {
                undoRedoHistory.RemoveRange(undoRedoIndex + 1, undoRedoHistory.Count - undoRedoIndex - 1);
            }
            var csv = World.ToCSV();
            var csvCacheDictionary = ToCSVCacheDictionary();
            var datum = new WorldEditorUndoRedoDatum { CSV = csv, CSVCacheDictionary = csvCacheDictionary };
            undoRedoHistory.Add(datum);
            undoRedoIndex = undoRedoHistory.Count - 1;
            addingUndoRedo = false;
        }
        private readonly List<WorldEditorUndoRedoDatum> undoRedoHistory = new List<WorldEditorUndoRedoDatum>();
        private Dictionary<int, List<DVTileWorld.CSVCache>> ToCSVCacheDictionary()
        {
            // StringBuilders are rebuilt from their text and the lists are copied, so later world
            // edits do not touch this snapshot's builders or lists; the list elements themselves
            // are shared.
            return World.CSVCacheDictionary.ToDictionary(csvCacheDictionaryKV => csvCacheDictionaryKV.Key,
                csvCacheDictionaryKV =>
                {
                    var list = new List<DVTileWorld.CSVCache>();
                    var csvCacheList = csvCacheDictionaryKV.Value;
                    for (int i = 0, n = csvCacheDictionaryKV.Value.Count; i < n; i++)
                    {
                        var csvCache = csvCacheList[i];
                        var newCsvCache = new DVTileWorld.CSVCache
                        { StringBuilder = new StringBuilder(csvCache.StringBuilder.ToString()), WorldTileProperties = new List<WorldTilePropertiesDatum>(csvCache.WorldTileProperties) };
                        list.Add(newCsvCache);
                    }
                    return list;
                });
        }
    }
}
