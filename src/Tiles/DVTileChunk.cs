/*
 * A pooled scene object covering a rows-by-columns block of the world grid. It lends pooled tile
 * objects to the tiles in that block and takes them back. The first Init stores the world, block
 * size and pools. Init(position) then moves the chunk and refreshes every valid cell on every
 * world layer. Pool returns all the block's tile objects and then the chunk itself. The link
 * between tile and object is kept in the tile's TileObject and TileObjectExists, set on lending
 * and cleared on return.
 */
using System;
using Data;
using VALVOLIX;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;

namespace Tiles
{
    public class DVTileChunk : MonoBehaviour
    {
        private DVTileWorld world;
        private int rows;
        private int columns;
        private DVGameObjectPool chunkPool;
        private DVGameObjectPool tilePool;

        public (int, int) Position { get; private set; }

        public void Init(DVTileWorld world, int rows, int columns, DVGameObjectPool chunkPool,
            DVGameObjectPool tilePool)
        {
            this.world = world;
            this.rows = rows;
            this.columns = columns;
            this.chunkPool = chunkPool;
            this.tilePool = tilePool;
        }

        public void Init((int, int) position)
        {
            Position = position;
            // X comes from the column and Y from the row: chunk (2, 3) with 16 rows and 16 columns
            // lands at (48, 32). The placement must come before ForEach, which reads its start
            // cell back from the transform.
            transform.position = new Vector2(position.Item2 * columns, position.Item1 * rows);
            ForEach(Refresh);
        }

        public DVTileObject Get(DVTile tile)
        {
            // A tile without an object gets a fresh one from the pool; otherwise its current
            // object is reused.
            if (!tile.TileObjectExists)
            {
                return RefreshCreateTileObject(tile);
            }

            return tile.TileObject;
        }

        private void Refresh(int row, int column, DVTileWorldLayer layer)
        {
            var tile = world.Get(row, column, layer);
            if (tile != null)
            {
                // Only single-part tiles and main parts get an object, so the other parts of a
                // multi-part tile stay without one.
                if (!tile.Parameters.HasManyParts || tile.Properties.MainPart)
                {
                    Refresh(tile, Get(tile), true);
                }
            }
        }

        public void Refresh(DVTile tile, DVTileObject tileObject, bool useThreadingForAnimator)
        {
            var position = tile.Position;
            var parameters = tile.Parameters;
            if (parameters.Wire || parameters.Wirable)
            {
                world.Wires.SetDirtyWireAndWirable(tile);
            }

            tileObject.PreInit(world, tile, useThreadingForAnimator);
            // Editor-layer and spawner tiles are set up only to render, background-layer tiles
            // without a collider, and all others with their full collider setup.
            if (position.Layer == world.EditorLayer.AsInt || parameters.Spawner)
            {
                tileObject.InitAsRenderer();
            }
            else if (position.Layer == world.BackgroundLayer.AsInt)
            {
                tileObject.InitAsBackground();
            }
            else
            {
                tileObject.Init(tile);
            }
        }

        private DVTileObject RefreshCreateTileObject(DVTile tile)
        {
            var tileObject = tilePool.Get().GetComponent<DVTileObject>();

            tile.TileObject = tileObject;
            tile.TileObjectExists = true;

            // The object is placed at world coordinates (column, row), matching the chunk's axis
            // mapping.
            tileObject.transform.position = new Vector2(tile.Column, tile.Row);

            return tileObject;
        }

        public void RefreshRemove(DVTile tile)
        {
            if (tile.TileObjectExists)
            {
                Pool(tile.TileObject);
            }
        }

        public void Pool()
        {
            ForEach(Pool);
            chunkPool.Pool(gameObject);
        }

        private void Pool(int row, int column, DVTileWorldLayer layer)
        {
            var tile = world.Get(row, column, layer);
            if (tile != null)
            {
                if (tile.TileObjectExists)
                {
                    Pool(tile.TileObject);
                }
            }
        }

        private void Pool(DVTileObject tileObject)
        {
            Pool(tileObject, this.tilePool);
        }

        public static void Pool(DVTileObject tileObject, DVGameObjectPool tilePool)
        {
            tilePool.Pool(tileObject.gameObject);
            // Clearing the link makes the next Get take a new pooled object instead of a returned
            // one.
            tileObject.Tile.TileObject = null;
            tileObject.Tile.TileObjectExists = false;
        }

        private void ForEach(Action<int, int, DVTileWorldLayer> action)
        {
            world.ForEachLayer(layer =>
            {
                ForEach((r, c) => action.Invoke(r, c, layer));
            });
        }

        private void ForEach(Action<int, int> action)
        {
            var transformPosition = transform.position;
            // The casts truncate, but chunk positions are whole multiples of the block size, so a
            // chunk at (48, 32) with 16 rows and columns covers rows 32 to 47 and columns 48 to
            // 63.
            var startRow = (int) transformPosition.y;
            var startColumn = (int) transformPosition.x;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    var row = startRow + r;
                    var column = startColumn + c;
                    // Cells beyond the world's edge are skipped, so edge chunks visit only their
                    // in-bounds cells.
                    if (world.IsValidPosition(row, column))
                    {
                        action.Invoke(row, column);
                    }
                }
            }
        }
    }
}
