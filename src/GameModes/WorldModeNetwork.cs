/*
 * Awake builds a child "World" object with a DVTileWorld on the "Tile" layer, initializes it with
 * this component and 20, 20, then creates a pool for linear projectiles. The pool's init handler
 * parents each pooled object under the world and wires a child sprite renderer into its
 * LinearProjectile.
 */
using UnityEngine;
using Tiles;
using VALVOLIX;
using Weapons;

namespace GameModes
{
    public class WorldModeNetwork : MonoBehaviour
    {
        public DVTileWorld World { get; private set; }
        public DVGameObjectPool LinearProjectilePool { get; private set; }

        protected void Awake()
        {
            var goWorld = new GameObject("World", typeof(DVTileWorld));
            World = goWorld.GetComponent<DVTileWorld>();
            World.gameObject.layer = LayerMask.NameToLayer("Tile");
            World.transform.SetParent(this.transform);
            World.Init(this, 20, 20);

            // The init handler reads World when it runs, so the world must be assigned first.
            LinearProjectilePool = CreateLinearProjectilePool();
        }

        private DVGameObjectPool CreateLinearProjectilePool()
        {
            return new DVGameObjectPool(null) {
                InitHandler = (go) =>
                {
                    go.transform.SetParent(World.transform);

                    var goAnimator = new GameObject("Animator");
                    goAnimator.transform.SetParent(go.transform);

                    var spriteRenderer = goAnimator.AddComponent<SpriteRenderer>();
                    spriteRenderer.sortingLayerName = "Projectile";

                    // The renderer sits on the child "Animator" object, so the projectile is
                    // handed it directly.
                    var projectile = go.AddComponent<LinearProjectile>();
                    projectile.SpriteRenderer = spriteRenderer;
                }
            };

        }

    }
}
