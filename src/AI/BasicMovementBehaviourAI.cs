/*
 * Moves a tile back and forth along its row as a pure function of time. Refresh scans outward from
 * the tile's column to the world edges or to the first column that PathEndCondition marks as an
 * end. Sync maps the elapsed time onto that span as a triangle wave. Sync calls Refresh itself on
 * first use, so Init only has to set the speed.
 */
using System;
using Tiles;

namespace AI
{
    // Patrols the row of its tile between both path ends, starting to the right
    public class BasicMovementBehaviourAI : DVTileAI
    {
        public Func<DVTilePosition, bool> PathEndCondition { get; set; }

        private float movementSpeed;
        private bool refreshed;
        private int leftColumn;
        private int rightColumn;

        public void Init(DVTile tile, float movementSpeed)
        {
            Init(tile);
            this.movementSpeed = movementSpeed;
        }

        public override void Refresh()
        {
            var world = Tile.World;
            leftColumn = rightColumn = Tile.Column;

            // Columns stop at world.Left and world.Right - 1, so Right is treated as exclusive.
            // The flagged end column itself is never entered.
            while (leftColumn > world.Left && !IsPathEnd(leftColumn - 1))
            {
                leftColumn--;
            }

            while (rightColumn < world.Right - 1 && !IsPathEnd(rightColumn + 1))
            {
                rightColumn++;
            }

            refreshed = true;
        }

        private bool IsPathEnd(int column)
        {
            // With no condition set, only the world edges bound the path.
            return PathEndCondition != null && PathEndCondition(new DVTilePosition(Tile.Row, column, Tile.Layer));
        }

        public override void Sync(float time)
        {
            if (!refreshed)
            {
                Refresh();
            }

            var propertiesSession = Tile.PropertiesSession;
            propertiesSession.Y = Tile.Row;

            float length = rightColumn - leftColumn;
            // A one-column span leaves the tile standing on its own column.
            if (length <= 0)
            {
                propertiesSession.X = Tile.Column;
                return;
            }

            // Example: left 2, right 6 gives length 4. With column 3, speed 1 and time 5, distance
            // is (1+5)%8 = 6. That is past 4, so the tile moves left and X = 2+8-6 = 4. Negative
            // time counts as 0.
            var distance = (Tile.Column - leftColumn + movementSpeed * Math.Max(time, 0f)) % (length * 2);
            propertiesSession.Direction = distance <= length;
            propertiesSession.X = leftColumn + (propertiesSession.Direction ? distance : length * 2 - distance);
        }
    }
}
