/*
 * Abstract tile AI base: Init stores the tile; subclasses implement Refresh and Sync.
 */
namespace Tiles
{
    public abstract class DVTileAI
    {
        protected DVTile Tile;

        public abstract void Refresh();
        public abstract void Sync(float time);

        public void Init(DVTile tile)
        {
            Tile = tile;
        }
    }
}
