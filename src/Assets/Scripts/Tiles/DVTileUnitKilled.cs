using JetBrains.Annotations;
using Torvovik.Effects;
using Torvovik.Model;
using UnityEngine;

namespace Tiles {
    public delegate void DVTileUnitKilled(DVTileUnit tileUnit);
}
