/*
 * Scene object that shows one tile and carries its collider. PreInit binds the world and tile. On
 * a client it creates the animator once (reused when the object returns from the pool); elsewhere
 * it disables the component so Update never runs. One of Init, InitAsBackground or InitAsRenderer
 * then configures the collider and queues an animator setup. Update performs that setup on the
 * next frame in place of the animator's normal Update(World.Time), which runs on later frames.
 */
using Data;
using VALVOLIX;
using Matches;
using Torvovik;
using UnityEngine;
using Weapons;
using Object = System.Object;

namespace Tiles
{
    public class DVTileObject : MonoBehaviour
    {
        /// <summary>
        /// 0 means nothing is pending; 1, 2 and 3 queue the animator's full, background or renderer
        /// setup.
        /// </summary>
        private int dirtyAnimatorKind;

        public BoxCollider2D Collider { get; set; }

        public DVTileWorld World { get; private set; }
        public bool MatchIsEditor { get; private set; }
        public DVTileParameters TileParameters { get; private set; }
        public DVTile Tile { get; private set; }
        public DVTileObjectAnimator TileObjectAnimator { get; private set; }

        public void PreInit(DVTileWorld world, DVTile tile, bool useThreadingForAnimator)
        {
            World = world;
            Tile = tile;
            if (Main.IsClient)
            {
                if (TileObjectAnimator == null)
                {
                    TileObjectAnimator = new DVTileObjectAnimator(this);
                }

                TileObjectAnimator.UseThreading = useThreadingForAnimator;
                MatchIsEditor = Main.MainClientToMasterServer.Match.MatchDatum.Editor;
            }
            else
            {
                enabled = false;
            }

            TileParameters = tile.Parameters;
        }

        public void Init(DVTile tile)
        {
            TileParameters.InitCollider(Collider);
            // The physics collider follows the static Collidable flag, while the MatchCollider
            // follows the current state, so a triggered gate is treated as a trigger there.
            Collider.isTrigger = !tile.Parameters.Collidable;

            Collider.GetComponent<MatchCollider>().IsTrigger = !tile.IsCurrentlyCollidable;
            Collider.enabled = true;

            if (Main.IsClient)
            {
                dirtyAnimatorKind = 1;

                enabled = true;
            }
        }

        public void InitAsBackground()
        {
            Collider.enabled = false;

            if (Main.IsClient)
            {
                dirtyAnimatorKind = 2;

                enabled = true;
            }
        }

        public void InitAsRenderer()
        {
            Collider.enabled = false;

            if (Main.IsClient)
            {
                dirtyAnimatorKind = 3;

                enabled = true;
            }
        }

        private void Update()
        {
            if (UpdateDirtyAnimator())
            {
                return;
            }

            TileObjectAnimator.Update(World.Time);
        }

        public bool UpdateDirtyAnimator()
        {
            // Returns true after consuming a pending setup, so Update skips the animator update
            // for that frame.
            switch (dirtyAnimatorKind)
            {
                case 1:
                    dirtyAnimatorKind = 0;
                    TileObjectAnimator.Init();
                    return true;
                case 2:
                    dirtyAnimatorKind = 0;
                    TileObjectAnimator.InitAsBackground();
                    return true;
                case 3:
                    dirtyAnimatorKind = 0;
                    TileObjectAnimator.InitAsRenderer(MatchIsEditor);
                    return true;
            }

            return false;
        }
    }
}
