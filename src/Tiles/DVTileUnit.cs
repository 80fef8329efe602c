/*
 * Makes a tile act as a damageable world unit: it adds collision and animation to the tile's
 * object, an optional weapon and shooting network, and movement AI for spawner tiles. Init must
 * run first, because Update, the health handler, Kill and Revive all use the Tile, TileObject and
 * collider it sets up. Every frame, spawner units hand elapsed time to their AI and copy the
 * position the AI keeps in the tile's session state. When health drops to zero on the server, or
 * when the match does not require a server, Kill either breaks the tile in place or destroys the
 * object. The server also sends each alive-state change as a world sync message.
 */
using Data;
using VALVOLIX.Stats;
using Matches;
using Torvovik;
using Torvovik.Network;
using Units;
using UnityEngine;
using Weapons;
using AI;

namespace Tiles
{
    public class DVTileUnit : WorldUnit
    {
        public DVTile Tile { get; private set; }
        public DVTileUnitDatum Datum { get; private set; }
        private DVTileObject TileObject { get; set; }
        private BoxCollider2D Collider2D { get; set; }

        public int Id { get; set; }

        private float SpawnTime { get; set; }
        private UnitHitTint unitHitTint;
        public Weapon Weapon { get; private set; }
        public TileUnitShootingWeaponNetwork TileUnitShootingWeaponNetwork { get; private set; }
        public DVTileAI TileAI { get; private set; }


        /// <summary>
        /// Raised only after a successful Kill, once broken state, destruction and server sync have
        /// been set up.
        /// </summary>
        public event DVTileUnitKilled TileUnitKilled;

        /// <summary>
        /// spawnTime is in the same clock as world.Time; UpdateSpawner subtracts it to give the AI
        /// the time elapsed since spawn.
        /// </summary>
        public void Init(DVTile tile, DVTileUnitDatum datum, float spawnTime)
        {
            Tile = tile;
            Datum = datum;
            SpawnTime = spawnTime;
            InitWorldUnit(datum.Health, 0);

            transform.position = Tile.Position.AsVector2;

            TileObject = gameObject.AddComponent<DVTileObject>();
            TileObject.Collider = gameObject.AddComponent<BoxCollider2D>();

            DVTileWorld world = Tile.World;
            gameObject.AddComponent<MatchCollider>().MatchNetwork = world.MatchNetwork;

            // PreInit must come before Init, and Collider2D is read back only afterwards, so it
            // points at the collider the tile object ends up using.
            TileObject.PreInit(world, Tile, false);
            TileObject.Init(Tile);
            Collider2D = TileObject.Collider;
            Collider2D.gameObject.layer = LayerMask.NameToLayer("Unit");

            if (Datum.Weapon != null)
            {
                // AttackSpeed reads Datum on every call, so a change to the datum's weapon speed
                // shows up without rebuilding the weapon.
                Weapon = new Weapon
                {
                    AttackSpeed = () => Datum.Weapon.AttackSpeed,
                };
            }
            if (Datum.BehaviourWeapon != null)
            {
                GameObject tileUnitShootingWeaponNetworkObj = new GameObject("TileUnitShootingWeaponNetwork");
                tileUnitShootingWeaponNetworkObj.transform.SetParent(transform, false);
                TileUnitShootingWeaponNetwork = tileUnitShootingWeaponNetworkObj.AddComponent<TileUnitShootingWeaponNetwork>();
                TileUnitShootingWeaponNetwork.Init(Datum.BehaviourWeapon, 0);
                TileUnitShootingWeaponNetwork.Init(null, world.WorldModeNetwork);
                TileUnitShootingWeaponNetwork.Init(Tile);
            }

            InitAI();

            // Subscribed after the AI and weapon are set up, so a health change can safely reach
            // Kill, which uses Collider2D and Tile.
            Health.CurrentChanged += OnHealthChanged;

            // On the client the animator is updated once at world time, so the first frame shows
            // the correct sprite, and the hit tint component is added only on the client.
            if (Main.IsClient)
            {
                TileObject.UpdateDirtyAnimator();
                TileObject.TileObjectAnimator.Update(world.Time);
                unitHitTint = gameObject.AddComponent<UnitHitTint>();
            }
        }

        /// <summary>
        /// Only spawner tiles get AI, and the behaviour comes from the tile's first SpawnerUnits
        /// entry. Behaviours other than flying, walking and always_attacking leave TileAI null.
        /// </summary>
        private void InitAI()
        {
            DVTileParameters tileParameters = Tile.Parameters;
            if (tileParameters.Spawner)
            {
                DVTileUnitDatum datum = tileParameters.SpawnerUnits[0];
                if (datum.Behaviour == DVTileUnitBehaviour.flying || datum.Behaviour == DVTileUnitBehaviour.walking)
                {
                    BasicMovementBehaviourAI behaviourAI = new BasicMovementBehaviourAI();
                    behaviourAI.Init(Tile, datum.MovementSpeed);
                    if (datum.Behaviour == DVTileUnitBehaviour.flying)
                    {
                        // A flying path ends only at a collidable tile; empty positions return
                        // false and do not stop it.
                        behaviourAI.PathEndCondition = (tPos) =>
                        {
                            // endpoint is where a collidable tile is
                            DVTile tile = Tile.World.Get(tPos);
                            if (tile != null)
                            {
                                return tile.Parameters.IsCollidable;
                            }
                            return false;
                        };
                    }
                    else if (datum.Behaviour == DVTileUnitBehaviour.walking)
                    {
                        // A walking path ends at a collidable tile, or above a position one row
                        // down (Row - 1) that is empty or not collidable, which is where the
                        // ground runs out.
                        behaviourAI.PathEndCondition = (tPos) =>
                        {
                            DVTile tile = Tile.World.Get(tPos);
                            if (tile != null && tile.Parameters.IsCollidable)
                            {
                                return true;
                            }
                            else
                            {
                                tile = Tile.World.Get(tPos.Row - 1, tPos.Column, Tile.World.GetLayer(tPos.Layer));
                                return tile == null || !tile.Parameters.IsCollidable;
                            }
                        };
                    }
                    TileAI = behaviourAI;
                }
                else if (datum.Behaviour == DVTileUnitBehaviour.always_attacking)
                {
                    AlwaysAttackingDVTileUnitBehaviourAI alwaysAttackingDVTileUnitBehaviourAI = new AlwaysAttackingDVTileUnitBehaviourAI();
                    alwaysAttackingDVTileUnitBehaviourAI.Init(Tile);
                    alwaysAttackingDVTileUnitBehaviourAI.Init(this);
                    TileAI = alwaysAttackingDVTileUnitBehaviourAI;
                    // Seeds the session position from the tile, with column as X and row as Y,
                    // because UpdateSpawner moves the transform to these values.
                    Tile.PropertiesSession.X = Tile.Position.Column;
                    Tile.PropertiesSession.Y = Tile.Position.Row;
                }
            }
        }

        protected override void Update()
        {
            base.Update();

            DVTile tile = Tile;
            if (tile.Parameters.Spawner)
            {
                UpdateSpawner(tile);
            }
        }

        private void UpdateSpawner(DVTile tile)
        {
            DVTilePropertiesSession propertiesSession = tile.PropertiesSession;

            // The AI works from time elapsed since spawn and writes its position and direction
            // into the session state, which the next lines read.
            TileAI.Sync(tile.World.Time - SpawnTime);

            // sync the position from world
            transform.position = new Vector2(propertiesSession.X, propertiesSession.Y);
            if (Main.IsClient)
            {
                // Direction false flips the sprite.
                TileObject.TileObjectAnimator.SpriteRenderer.flipX = !propertiesSession.Direction;
            }
        }

        private void OnHealthChanged(DVStat stat)
        {
            // Only the server may kill a unit, unless the match does not require a server. On a
            // client in a server-required match, health reaching zero only tints the unit.
            if (Main.IsServer || !Tile.World.MatchNetwork.MatchDatum.RequireServer)
            {
                if (stat.Current <= 0)
                {
                    // Returning here skips the hit tint for the killing blow.
                    Kill();
                    return;
                }
            }
            // Tints only when health went down, so healing or a revive does not flash.
            if (Main.IsClient && stat.Current < stat.PreviousCurrent)
            {
                unitHitTint.BeginTint(TileObject.TileObjectAnimator.SpriteRenderer);
            }
        }

        /// <summary>
        /// Runs only when base.Kill reports a change. BREAK tiles stay in the world as broken,
        /// untriggered and non-colliding, so Revive can restore them. Any other effect destroys the
        /// object after 0.14 s.
        /// </summary>
        public override bool Kill()
        {
            bool killed = base.Kill();
            if (killed)
            {
                if (Tile.Parameters.KilledEffect == TileKilledEffect.BREAK)
                {
                    Tile.PropertiesSession.Broken = true;
                    Tile.SetTriggered(false, true);
                    Collider2D.enabled = false;
                }
                else
                {
                    Destroy(gameObject, 0.14f);
                }
                if (Main.IsServer)
                {
                    SendAliveState(false);
                }

                TileUnitKilled?.Invoke(this);
            }
            return killed;
        }

        /// <summary>
        /// Reverses the BREAK state, and restores the triggered flag from the saved Properties
        /// rather than any state from before the kill.
        /// </summary>
        public override bool Revive()
        {
            bool revived = base.Revive();
            if (revived)
            {
                if (Tile.Parameters.KilledEffect == TileKilledEffect.BREAK)
                {
                    Tile.PropertiesSession.Broken = false;
                    Tile.SetTriggered(Tile.Properties.Triggered, true);
                    Collider2D.enabled = true;
                }
                if (Main.IsServer)
                {
                    SendAliveState(true);
                }
            }
            return revived;
        }

        /// <summary>
        /// Sends a one-entry world sync: parallel arrays for a single tile's row, column and
        /// TileUnitAlive kind, with 1 for alive and 0 for dead. ids is set only when Id is
        /// non-zero, and the message goes to the WorldModeServer above the world with a null
        /// sender.
        /// </summary>
        private void SendAliveState(bool alive)
        {
            WorldSyncMessage msg = new WorldSyncMessage
            {
                rows = new[] { Tile.Row },
                columns = new[] { Tile.Column },
                syncKinds = new[] { (int)WorldSyncKind.TileUnitAlive },
                syncValues = new[] { alive ? 1 : 0 }
            };
            if (Id != 0)
            {
                msg.ids = new[] { Id };
            }

            Tile.World.GetComponentInParent<GameModes.WorldModeServer>().OnWorldSyncMessage(msg, null);
        }
    }
}
