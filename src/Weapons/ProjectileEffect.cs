/*
 * Spawns the short-lived effect left at a projectile hit point: it can deal area damage straight
 * away and, on a client, plays an animation and a sound. Every instance comes from one lazily
 * created static pool whose init handler adds the component and, on clients, a child sprite
 * renderer. Spawn takes an object from that pool and calls Init. The object goes back to the pool
 * when its animation ends on a client, or at once without a client.
 */
using UnityEngine;
using Data;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using Torvovik;
using Stats = VALVOLIX.Stats;
using Torvovik.Audio;

namespace Weapons
{
    public class ProjectileEffect : MonoBehaviour
    {
        public string ART_PATH = "Art/Weapons/Projectiles/Effects/";

        private static DVGameObjectPool pool;
        /// <summary>
        /// Created on first use and shared by all effects. The init handler runs for newly made
        /// pool objects, so the sprite child exists only in client builds.
        /// </summary>
        private static DVGameObjectPool Pool => pool ?? (pool = new DVGameObjectPool(null)
        {
            InitHandler = (go) =>
            {
                ProjectileEffect effect = go.AddComponent<ProjectileEffect>();

                if (Main.IsClient)
                {
                    //-----------------------------
                    // Main animator
                    GameObject animatorGo = new GameObject("Animator");
                    animatorGo.transform.SetParent(go.transform);
                    SpriteRenderer spriteRenderer = animatorGo.AddComponent<SpriteRenderer>();
                    spriteRenderer.sortingLayerName = "Projectile";
                    effect.spriteRenderer = spriteRenderer;
                }
            }
        });

        private SpriteRenderer spriteRenderer;
        private DVAnimator animator;

        private int ownerId;
        /// <summary>
        /// Animation clock in local seconds, reset to zero by each Init.
        /// </summary>
        private float time;

        public void Init(Vector2 point, ProjectileEffectDatum datum, int ownerId, int teamId, float damageMultiplier, int[] statEffectIds)
        {
            this.ownerId = ownerId;

            transform.position = point;
            time = 0;

            //-----------------
            // Deal Damage
            if (datum.Kind == ProjectileEffectKind.AOE_RADIUS)
            {
                // The datum radius is divided by 32 to get the overlap radius, and only Unit-layer
                // colliders are tested.
                Collider2D[] colliders = GetAOERadius(point, datum.Radius / 32f, LayerMask.GetMask("Unit"));
                foreach (Collider2D collider in colliders)
                {
                    Units.Unit unit = collider.GetComponentInChildren<Units.Unit>();
                    if (unit != null)
                    {
                        Units.PlayerNetwork playerNetwork = collider.GetComponent<Units.PlayerNetwork>();
                        // Skips teammates who are not the owner, so the owner can still be caught
                        // in their own blast.
                        if (playerNetwork != null && playerNetwork.Id != ownerId && playerNetwork.TeamId == teamId)
                        {
                            continue;
                        }

                        if (unit.ApplyDamage(new Units.HealthTick { Source = nameof(ProjectileEffect), Value = (datum.Damage * damageMultiplier), Element = datum.DamageElement, OwnerId = ownerId }) && statEffectIds != null)
                        {
                            foreach (int statEffectId in statEffectIds)
                            {
                                unit.AddStatEffect(DVStatEffectData.Get((statEffect) => statEffect.Id == statEffectId), ownerId);
                            }
                        }
                    }
                }
            }

            //-----------------
            // Play Animation && SFX
            if (Main.IsClient)
            {
                DVAnimatorDatum animatorDatum = datum.Animator;

                // A new animator is built on every reuse, so the AnimationEnded subscription below
                // belongs to this flight only.
                animator = new DVAnimator(spriteRenderer, DVResources<Sprite>.LoadAll(ART_PATH + datum.Art), animatorDatum);

                animator.Play(animatorDatum.Animations[UnityEngine.Random.Range(0, animatorDatum.Animations.Length)]);

                animator.AnimationEnded += OnAnimationEnded;

                AudioPlayer audioPlayer = AudioManager.AddSFX("ProjectileEffects/" + datum.Art);
                audioPlayer.transform.position = point;
            }
            else
            {
                // Without a client there is nothing to animate, so the object returns to the pool
                // right after the damage step.
                OnAnimationEnded(null);
            }
        }

        private void OnAnimationEnded(DVAnimationDatum animation)
        {
            Pool.Pool(gameObject);
        }

        private void Update()
        {
            time += Time.deltaTime;

            animator.Sync(time);
        }

        public static void Spawn(Vector2 point, ProjectileEffectDatum datum, int ownerId, int teamId, float damageMultiplier, int[] statEffectIds)
        {
            Pool.Get().GetComponent<ProjectileEffect>().Init(point, datum, ownerId, teamId, damageMultiplier, statEffectIds);
        }

        public static Collider2D[] GetAOERadius(Vector2 point, float radius, int layerMask)
        {
            return Physics2D.OverlapCircleAll(point, radius, layerMask);
        }
    }
}
