/*
 * Moves a single straight-line projectile and resolves what it hits. The static Spawn looks up the
 * projectile data and, for each projectile in a volley, takes an object from the pool and calls
 * Init, which sets the fixed start point, speed and angle, wires hit events and attaches
 * particles. Each frame, Update works out the position from elapsed world time and then either
 * ends the projectile at the world bounds or sweeps the path just travelled with HitCast. Every
 * hit goes through Hit, which raises ProjectileHit, uses up pierce, and calls HitPool to return
 * the object and reset its per-flight state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using GameModes;
using Matches;
using Torvovik;
using Stats = VALVOLIX.Stats;
using Torvovik.Audio;
using Tiles;

namespace Weapons
{
    public class LinearProjectile : MonoBehaviour
    {
        public SpriteRenderer SpriteRenderer { get; set; }

        private const string ART_PATH = "Art/Weapons/Projectiles/";

        /// <summary>
        /// Stays null when the datum has no animator; Update then skips syncing.
        /// </summary>
        private DVAnimator animator;
        private ProjectileDatum datum;
        public LayerMask hitLayers;
        private int ownerId;
        private int teamId;
        private Vector2 startPosition;
        private float speed;
        private float angle;
        private float damage;
        private float damageMultiplier;
        private float size;
        private float length;
        private int pierce;
        private float startTime;
        private float time;
        private float localStartTime;
        /// <summary>
        /// Colliders already damaged this flight, so a piercing projectile damages each collider
        /// once. HitPool clears it so a pooled object starts empty.
        /// </summary>
        private readonly List<Collider2D> hitColliders = new List<Collider2D>();
        private Vector2 prevPosition;
        private bool rotation;
        /// <summary>
        /// Passed on to both the directly hit unit and any hit effect spawned by the event
        /// handlers.
        /// </summary>
        private int[] hitStatEffectIds;
        /// <summary>
        /// Particle objects are created under the projectile's parent, not under the projectile, so
        /// they can outlive it after it is pooled; Update moves them along with it.
        /// </summary>
        private readonly List<GameObject> particles = new List<GameObject>();
        private string[] particleIds;
        private DVTileWorld world;
        private DVGameObjectPool pool;
        /// <summary>
        /// Shared result buffer for the casts; any hits past 30 in one sweep are dropped.
        /// </summary>
        private readonly RaycastHit2D[] raycastHits = new RaycastHit2D[30];

        public event ProjectileHitHandler ProjectileHit;

        /// <summary>
        /// Pooled objects are reused, so every per-flight field is set again here. It must run
        /// after the object is taken from the pool and placed, and HitPool must have cleared the
        /// earlier flight's event handlers and hit list.
        /// </summary>
        private void Init(ProjectileDatum datum,
                          DVTileWorld world,
                          DVGameObjectPool pool,
                          LayerMask hitLayers,
                          int ownerId,
                          int teamId,
                          Vector2 startPosition,
                          float speed,
                          int angle,
                          float damage,
                          float damageMultiplier,
                          int pierce,
                          float startTime,
                          int[] hitStatEffectIds,
                          string[] particleIds)
        {
            this.datum = datum;
            this.world = world;
            this.pool = pool;
            this.hitLayers = hitLayers;
            this.ownerId = ownerId;
            this.teamId = teamId;
            this.startPosition = startPosition;
            this.speed = speed;
            // The angle arrives in degrees and is kept in radians for GetDirection; Update
            // converts it back to degrees for the rotation.
            this.angle = angle * Mathf.Deg2Rad;
            this.damage = damage;
            this.damageMultiplier = damageMultiplier;
            this.pierce = pierce;
            this.startTime = startTime;
            this.hitStatEffectIds = hitStatEffectIds;
            this.particleIds = particleIds;

            particles.Clear();

            // Size and length from the datum are divided by 32 before use as the cast radius and
            // the cast's backward extension.
            size = this.datum.Size / 32f;
            length = this.datum.Length / 32f;

            rotation = this.datum.Rotation;

            transform.position = startPosition;
            transform.rotation = rotation ? Quaternion.AngleAxis(angle, Vector3.forward) : Quaternion.identity;

            // Local clock start, used only by HitCast to choose between a line cast and a circle
            // cast.
            localStartTime = Time.time;

            DVAnimatorDatum animatorDatum = datum.Animator;
            if (animatorDatum == null)
            {
                SpriteRenderer.sprite = DVResources<Sprite>.Load(ART_PATH + datum.Art);
                animator = null;
            }
            else
            {
                animator = new DVAnimator(SpriteRenderer, DVResources<Sprite>.LoadAll(ART_PATH + datum.Art), animatorDatum);
                // Picks one of the datum's animations at random, so projectiles of the same type
                // can look different.
                animator.Play(animatorDatum.Animations[UnityEngine.Random.Range(0, animatorDatum.Animations.Length)]);
            }

            //------------------------------------------
            // Events
            if (datum.Events != null)
            {
                foreach (ProjectileEventDatum eventDatum in datum.Events)
                {
                    if (eventDatum.Trigger == ProjectileEventTrigger.PROJECTILE_HIT)
                    {
                        // Subscribes one handler per PROJECTILE_HIT event. The lambda captures
                        // eventDatum, ownerId, teamId, damageMultiplier and hitStatEffectIds, and
                        // looks the effect up again by its Art on every hit.
                        ProjectileHit += (point) =>
                        {
                            ProjectileEffectDatum effectDatum = ProjectileData.GetEffect((e) => e.Art == eventDatum.ProjectileEffect);
                            if (effectDatum != null)
                            {
                                ProjectileEffect.Spawn(point, effectDatum, ownerId, teamId, damageMultiplier, hitStatEffectIds);
                            }
                            else
                            {
                                DVConsole.LogWarning("[" + nameof(LinearProjectile) + "] Projectile effect: " + eventDatum.ProjectileEffect + " does not exist");
                            }
                        };
                    }
                }
            }

            //-------------------------------
            // Particles
            if (particleIds != null)
            {
                foreach (string particleId in particleIds)
                {
                    GameObject particlePrefab = DVResources<GameObject>.Load("Prefabs/Particles/" + particleId);
                    if (particlePrefab != null)
                    {
                        // Prefabs that fail to load are skipped without a warning.
                        GameObject particle = Instantiate(particlePrefab, transform.parent);
                        particles.Add(particle);
                    }
                }
            }
        }

        private Vector2 GetDirection => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

        private void Update()
        {
            // startTime is in world time, so a projectile spawned with a later time stays in place
            // until the world clock reaches it.
            time = world.Time - startTime;

            if (time < 0)
            {
                return;
            }

            prevPosition = transform.position;

            if (rotation) transform.rotation = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, Vector3.forward);

            Vector2 direction = GetDirection * speed;
            // Position comes straight from the start point plus velocity times elapsed time, not
            // from adding steps, so it depends only on world time and not on frame rate. For
            // example, a start of (0,0), speed 10 and angle 0 at time 0.5 gives (5,0).
            transform.position = new Vector2(startPosition.x + (direction.x * time), startPosition.y + (direction.y * time));

            //---------------------------
            // Hit bounds
            float left = world.Left - 0.5f;
            // Bounds extend half a unit past the outer tiles; with Left 0 and Right 20 the allowed
            // x range is -0.5 to 19.5.
            float right = world.Right - 1 + 0.5f;
            float bottom = world.Bottom - 0.5f;
            float top = world.Top - 1 + 0.5f;

            if (transform.position.x < left || transform.position.x > right || transform.position.y < bottom || transform.position.y > top)
            {
                // Leaving the bounds always ends the projectile, because canPierce is false.
                Hit(transform.position, false);
            }
            else
            {
                // Sweeps from last frame's position to the new one so fast projectiles can't pass
                // through thin colliders between frames.
                HitCast(prevPosition, transform.position);
            }

            animator?.Sync(time);

            //------------------------------
            // Particles
            foreach (GameObject particle in particles)
            {
                particle.transform.position = transform.position;
            }
        }

        private const float CAST_THRESHOLD = 0.05f;

        private void HitCast(Vector2 start, Vector2 end)
        {
            int count = 0;
            // For the first 0.05 seconds of local time a thin line cast is used. After that it is
            // a circle cast of radius size that starts half a length behind the segment and is
            // made half a length longer, so the back of the projectile is covered too.
            if (Time.time - localStartTime >= CAST_THRESHOLD)
            {
                count = Physics2D.CircleCastNonAlloc(start - (GetDirection * (length / 2f)), size, end - start, raycastHits, Vector2.Distance(end, start) + (length / 2f), hitLayers);
            }
            else
            {
                count = Physics2D.LinecastNonAlloc(start, end, raycastHits, hitLayers);
            }

            for (int i = 0; i < count; i++)
            {
                RaycastHit2D hit = raycastHits[i];

                Collider2D collider = hit.collider;

                //-------------------------------
                // Check if it's own client collider
                if (Main.IsServer)
                {
                    // On the server, colliders without a MatchCollider, or whose MatchCollider
                    // belongs to a different match network, are ignored.
                    MatchCollider matchCollider = collider.GetComponent<MatchCollider>();
                    if (matchCollider == null || matchCollider.MatchNetwork != world.MatchNetwork)
                    {
                        continue;
                    }
                }

                if (collider.gameObject.layer == LayerMask.NameToLayer("Unit"))
                {
                    Units.Unit unit = collider.GetComponentInChildren<Units.Unit>();
                    if (unit == null)
                    {
                        // A Unit-layer collider without a Unit behaves like a solid obstacle: the
                        // projectile ends there.
                        Hit(hit.point, false);
                        return;
                    }

                    Units.PlayerNetwork playerNetwork = collider.GetComponent<Units.PlayerNetwork>();
                    // Skips the shooter and anyone whose team id equals the projectile's teamId.
                    if (playerNetwork != null && (playerNetwork.Id == ownerId || playerNetwork.TeamId == teamId))
                    {
                        continue;
                    }

                    DVTileUnit tileUnit = collider.GetComponent<DVTileUnit>();
                    // Skips the tile unit whose id, made as 10000 plus its tile index, equals
                    // ownerId.
                    if (tileUnit != null && 10000 + (DVTileWorld.ToIndex(tileUnit.Tile.Row, tileUnit.Tile.Column)) == ownerId)
                    {
                        continue;
                    }

                    // HitUnit returns true only once the projectile has been pooled, so the scan
                    // continues while pierce lets it pass through.
                    if (HitUnit(collider, hit.point, unit))
                    {
                        return;
                    }
                }
                else if (!collider.isTrigger)
                {
                    MatchCollider matchCollider = collider.GetComponent<MatchCollider>();
                    // Non-trigger physics colliders that a MatchCollider marks as triggers are
                    // passed over.
                    if (matchCollider != null && matchCollider.IsTrigger) continue;

                    if (collider.gameObject.layer == LayerMask.NameToLayer("Tile"))
                    {
                        // Tiles flagged to ignore projectiles are passed through.
                        if (collider.GetComponent<Tiles.DVTileObject>().TileParameters.IgnoreProjectiles) continue;
                        if (Hit(hit.point, false)) return;
                    }
                    else
                    {
                        if (Hit(hit.point, false)) break;
                    }
                }
            }
        }

        private bool HitUnit(Collider2D collider, Vector2 point, Units.Unit unit)
        {
            // Units with god mode on neither take damage nor use up pierce.
            if (unit.God.CurrentBool) return false;
            if (hitColliders.Contains(collider)) return false;

            hitColliders.Add(collider);

            // Stat effects are applied only when ApplyDamage returns true.
            if (unit.ApplyDamage(new Units.HealthTick { Source = nameof(LinearProjectile), Value = damage * damageMultiplier, OwnerId = ownerId }) &&
                hitStatEffectIds != null)
            {
                foreach (int statEffectId in hitStatEffectIds)
                {
                    unit.AddStatEffect(DVStatEffectData.Get((statEffect) => statEffect.Id == statEffectId), ownerId);
                }
            }

            // Reports true if this hit used up the projectile and it was pooled.
            return Hit(point, true);
        }

        private bool Hit(Vector2 point, bool canPierce)
        {
            // Runs on every hit, including ones the projectile pierces, so each pierced unit can
            // trigger an effect.
            ProjectileHit?.Invoke(point);

            if (canPierce)
            {
                // A pierce of -1 means no limit. Otherwise each pierceable hit uses one charge:
                // with pierce 2, the first two unit hits pass through and the third ends the
                // projectile.
                if (pierce == -1) return false;

                if (pierce > 0)
                {
                    pierce -= 1;
                    return false;
                }
            }

            HitPool();

            return true;
        }

        /// <summary>
        /// The default delay of 5 seconds keeps detached particles alive for a while after the
        /// projectile is gone; a delay of 0 removes them at once.
        /// </summary>
        public void HitPool(float particlesDestroyDelay = 5)
        {
            pool.Pool(gameObject);

            hitColliders.Clear();

            // Removes the handlers Init added with +=; otherwise a reused object would stack
            // handlers from earlier flights and spawn effects more than once.
            ProjectileHit = null;

            foreach (GameObject particle in particles)
            {
                Destroy(particle, particlesDestroyDelay);
            }
        }

        public static void Spawn(DVTileWorld world,
                                 DVGameObjectPool pool,
                                 int id,
                                 int[] hitStatEffectIds,
                                 int ownerId,
                                 int teamId,
                                 float x,
                                 float y,
                                 float speed,
                                 int angle,
                                 float damage,
                                 float damageMultiplier,
                                 int projectiles,
                                 int projectileSpread,
                                 int pierce,
                                 float time,
                                 string[] particles = null,
                                 Action<LinearProjectile> onSpawn = null)
        {
            // Spawning with an unknown id logs a warning and creates nothing.
            ProjectileDatum datum = ProjectileData.Get((pd) => pd.Id == id);

            if (datum == null)
            {
                DVConsole.LogWarning($"[{nameof(LinearProjectile)}] Failed to Spawn, Id: {id} does not exist");
                return;
            }

            Vector2 position = new Vector2(x, y);

            for (int i = 0; i < projectiles; i++)
            {
                //-------------------------------
                // Pool
                GameObject gameObject = pool.Get();
                gameObject.transform.position = position;

                LinearProjectile lp = gameObject.GetComponent<LinearProjectile>();
                // Volleys are spread evenly around the aim angle using integer math. With 3
                // projectiles and spread 10 the offsets are -10, 0 and +10. With 2 projectiles and
                // spread 15 they are -7 and +7, because the division truncates. Only the Unit and
                // Tile layers are cast against.
                lp.Init(datum, world, pool, LayerMask.GetMask("Unit") | LayerMask.GetMask("Tile"), ownerId, teamId, gameObject.transform.position, speed, angle + ((2 * i - (projectiles - 1)) * projectileSpread / 2), damage, damageMultiplier, pierce, time, hitStatEffectIds, particles);
                onSpawn?.Invoke(lp);
            }
        }
    }
}
