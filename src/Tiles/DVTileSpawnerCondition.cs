/*
 * Base for spawn rules: it holds the world set by Init, a list of checks that must all pass, and a
 * position cache that stays null until a subclass fills it.
 */
using System;
using System.Collections.Generic;

namespace Tiles
{
    public abstract class DVTileSpawnerCondition
    {
        protected DVTileWorld World { get; private set; }
        protected List<DVTilePosition> cachedPossiblePositions;
        public readonly List<Func<bool>> Conditions = new List<Func<bool>>();

        public void Init(DVTileWorld world)
        {
            World = world;
        }

        public virtual List<DVTilePosition> GetPossiblePositions()
        {
            return cachedPossiblePositions;
        }
    }
}
