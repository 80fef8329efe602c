/*
 * Keeps the tile chunks around each view transform loaded, taking chunks from a pool as views move
 * and returning ones outside the window to that pool. The window size in chunks comes from the
 * screen and camera size on a client, or from a fixed size otherwise. Each LateUpdate rebuilds the
 * list of wanted chunk coordinates, adds any missing chunk at once and raises ChunksUpdated when
 * it did. Chunks outside the window are pooled only every PoolInterval updates, or all at once
 * when there are no views. Chunks and their tiles come from two shared game-object pools built in
 * the constructor.
 */
using System.Collections.Generic;
using VALVOLIX;
using JetBrains.Annotations;
using Matches;
using UnityEngine;

namespace Tiles
{
    public class DVTileWorldChunks
    {
        private DVTileWorld World { get; }

        public event DVTileWorldChunksUpdatedHandler ChunksUpdated;

        private readonly int rowsPerChunk;

        private readonly int columnsPerChunk;

        public DVGameObjectPool TilePool { get; private set; }

        [NotNull]
        public readonly List<Transform> Views = new List<Transform>();
        /// <summary>
        /// Loaded chunks keyed by (chunk row, chunk column), the same pair a chunk reports as its
        /// Position.
        /// </summary>
        private readonly Dictionary<(int, int), DVTileChunk> chunkDict = new Dictionary<(int, int), DVTileChunk>();
        /// <summary>
        /// Wanted chunk coordinates for the current update, gathered from every view. It can hold
        /// duplicates where view windows overlap, and it is cleared at the end of each
        /// UpdateChunks.
        /// </summary>
        private readonly List<(int, int)> chunkVectorList = new List<(int, int)>();

        private int activeChunkRows;
        private int activeChunkColumns;
        /// <summary>
        /// Scratch value that UpdateChunks sets for each view just before UpdateChunkVectorList
        /// reads it.
        /// </summary>
        private (int, int) viewChunkPosition;

        /// <summary>
        /// Staging stack that is filled before PoolChunks runs, then emptied by PoolChunks.
        /// </summary>
        private readonly Stack<DVTileChunk> chunksToRemove = new Stack<DVTileChunk>();
        private DVGameObjectPool chunkPool;

        public DVTileWorldChunks(DVTileWorld world, int rowsPerChunk, int columnsPerChunk)
        {
            this.World = world;
            this.rowsPerChunk = rowsPerChunk;
            this.columnsPerChunk = columnsPerChunk;
            // Pools are created before the window size is set and before any chunk can be
            // requested.
            InitPools(rowsPerChunk, columnsPerChunk);
            InitActiveChunks();
            InitConsoleCommands();
        }

        private void InitConsoleCommands()
        {
            // The refresh_world command pools every loaded chunk and forgets it, so the
            // UpdateChunks call right after rebuilds every chunk in view from the pool.
            DVConsole.AddCommand((cmdId, cmdValues) =>
            {
                foreach (DVTileChunk chunk in chunkDict.Values)
                {
                    chunk.Pool();
                }

                chunkDict.Clear();
                UpdateChunks();
            }, DVConsoleCommand.refresh_world);
        }

        private void InitPools(int rowsPerChunk, int columnsPerChunk)
        {
            chunkPool = new DVGameObjectPool(null)
            {
                InitHandler = go =>
                {
                    // The lambda reads the TilePool property when it runs, not when it is created,
                    // so it sees the TilePool assigned below.
                    go.AddComponent<DVTileChunk>().Init(World, rowsPerChunk, columnsPerChunk, chunkPool, TilePool);
                    go.transform.SetParent(World.transform, false);
                }
            };
            TilePool = new DVGameObjectPool(null)
            {
                InitHandler = go =>
                {
                    go.AddComponent<DVTileObject>().Collider = go.AddComponent<BoxCollider2D>();
                    go.AddComponent<MatchCollider>().MatchNetwork = World.MatchNetwork;
                    go.transform.SetParent(World.transform, false);
                }
            };
        }

        private void InitActiveChunks()
        {
            // On a client the window follows the screen and later camera size changes; otherwise
            // it is sized once from a fixed width and height.
            if (Torvovik.Main.IsClient)
            {
                SetActiveChunks(Screen.width, Screen.height);
                DVCamera2D.Instance.SizeChanged += OnCameraSizeChanged;
            }
            else
            {
                SetActiveChunks(5120, 2880);
            }
        }

        public void Destroy()
        {
            if (Torvovik.Main.IsClient)
            {
                // Only a client subscribed in InitActiveChunks, so only a client unsubscribes
                // here.
                DVCamera2D.Instance.SizeChanged -= OnCameraSizeChanged;
            }
        }

        private void OnCameraSizeChanged(int width, int height)
        {
            SetActiveChunks(width, height);
        }

        private void SetActiveChunks(int width, int height)
        {
            // Pixels are divided by 32 and then by the chunk size, rounded up, and two chunks are
            // added. For example, height 1080 with 16 rows per chunk gives 1080/32 = 33.75, then
            // /16 ≈ 2.11, rounded up to 3, plus 2 = 5 chunk rows.
            activeChunkRows = Mathf.CeilToInt(height / 32f / rowsPerChunk) + 2;
            activeChunkColumns = Mathf.CeilToInt(width / 32f / columnsPerChunk) + 2;
        }

        public void LateUpdate()
        {
            // With no views nothing is wanted, so every loaded chunk is pooled right away instead
            // of waiting for the pool interval.
            if (Views.Count == 0)
            {
                foreach (DVTileChunk chunk in chunkDict.Values)
                {
                    chunksToRemove.Push(chunk);
                }

                PoolChunks();
                return;
            }

            UpdateChunks();
        }

        private const int PoolInterval = 300;
        private int frames;

        private void UpdateChunks()
        {
            frames++;
            foreach (Transform view in Views)
            {
                Vector2 position = view.position;
                // The view's world position is divided by the chunk size and rounded to the
                // nearest whole number. For example, x = 37 with 16 columns per chunk gives 2.31,
                // which becomes chunk column 2.
                viewChunkPosition = (
                    Mathf.RoundToInt(position.y / rowsPerChunk),
                    Mathf.RoundToInt(position.x / columnsPerChunk)
                );
                UpdateChunkVectorList();
            }

            // Removal runs only once every 300 updates, so chunks a view has just left stay loaded
            // for a while. Additions run on every update.
            if (frames >= PoolInterval)
            {
                frames = 0;
                UpdatePoolChunks();
            }

            UpdateAddChunks();
            // The list must be cleared only after both the pooling pass and the adding pass have
            // read it.
            chunkVectorList.Clear();
        }

        private void UpdateChunkVectorList()
        {
            for (int r = 0; r < activeChunkRows; r++)
            {
                for (int c = 0; c < activeChunkColumns; c++)
                {
                    // Centres the window on the view chunk. With 5 active rows the offset is 2,
                    // giving rows view−2 to view+2. With 4 rows the offset is also 2, giving
                    // view−2 to view+1.
                    int row = viewChunkPosition.Item1 + r - (activeChunkRows / 2);
                    int column = viewChunkPosition.Item2 + c - (activeChunkColumns / 2);
                    chunkVectorList.Add((row, column));
                }
            }
        }

        private void UpdatePoolChunks()
        {
            foreach (DVTileChunk chunk in chunkDict.Values)
            {
                // A linear search of the wanted list for each loaded chunk.
                if (!chunkVectorList.Contains(chunk.Position))
                {
                    chunksToRemove.Push(chunk);
                }
            }
            
            PoolChunks();
        }

        private void UpdateAddChunks()
        {
            bool updated = false;
            foreach ((int, int) position in chunkVectorList)
            {
                if (!chunkDict.ContainsKey(position))
                {
                    chunkDict.Add(position, GenerateChunk(position));
                    updated = true;
                }
            }

            if (updated)
            {
                ChunksUpdated?.Invoke();
            }
        }

        private void PoolChunks()
        {
            foreach (DVTileChunk chunk in chunksToRemove)
            {
                // Only chunks still registered are pooled, so a chunk already removed is not
                // pooled a second time.
                if (chunkDict.Remove(chunk.Position))
                {
                    chunk.Pool();
                }
            }
            
            chunksToRemove.Clear();
        }

        private DVTileChunk GenerateChunk((int, int) position)
        {
            var chunk = chunkPool.Get().GetComponent<DVTileChunk>();
            chunk.Init(position);
            return chunk;
        }

        private DVTileChunk GetChunk((int, int) position)
        {
            // Returns null when no chunk is loaded at that position.
            this.chunkDict.TryGetValue(position, out DVTileChunk chunk);
            return chunk;
        }

        public DVTileChunk GetChunk(int row, int column)
        {
            // Integer division truncates toward zero. For example, row 37 with 16 rows per chunk
            // gives chunk row 2, and row −5 gives chunk row 0.
            return GetChunk((row / rowsPerChunk, column / columnsPerChunk));
        }
    }
}
