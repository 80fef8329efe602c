/*
 * Shows particle systems loaded from a prefab on the holder targeted by a modifier, using pooled
 * objects. Spawn binds a pooled object to the modifier and creates either one system or one per
 * whole unit of the modifier's value. In value mode, ModifierUpdate trims systems as the
 * modifier's own stat drops below their count and spreads the rest evenly over the emission cycle.
 * On the modifier's Ended event, the object returns to the pool and its parent is removed from the
 * target's particle list.
 */
using System.Collections.Generic;
using VALVOLIX.Data;
using UnityEngine;

namespace VALVOLIX.Stats
{
    public class DVStatModifierParticles : MonoBehaviour
    {
        public static bool ParticlesEnabled { private get; set; } = true;

        public const string ART_PATH = "Prefabs/Particles/";

        private readonly List<ParticleSystem> particlesList = new List<ParticleSystem>();

        private DVStatModifier modifier;

        private GameObject parent;

        private static DVGameObjectPool pool;
        private static DVGameObjectPool Pool
        {
            get
            {
                return pool ?? (pool = new DVGameObjectPool(null)
                {
                    InitHandler = go => {
                        var modifierParticles = go.AddComponent<DVStatModifierParticles>();
                        // Each pooled object sits under its own parent object. That parent is what
                        // gets attached to the target and registered with it.
                        modifierParticles.parent = new GameObject("DVStatModifierParticlesParent");
                        modifierParticles.transform.SetParent(modifierParticles.parent.transform, false);
                    }
                });
            }
        }

        public bool IsEnded { get; private set; }

        public static DVStatModifierParticles Spawn(DVStatModifier modifier)
        {
            if (!ParticlesEnabled)
            {
                return null;
            }

            var go = Pool.Get();

            var modifierParticles = go.GetComponent<DVStatModifierParticles>();
            modifierParticles.Init(modifier);

            return modifierParticles;
        }

        private void Init(DVStatModifier modifier)
        {
            this.modifier = modifier;

            IsEnded = false;

            int particlesCount;
            // A pooled object may still hold systems from its previous modifier, so those are
            // destroyed before new ones are built.
            if (particlesList.Count > 0)
            {
                foreach (var particles in particlesList)
                {
                    Destroy(particles.gameObject);
                }

                particlesList.Clear();
            }

            {
                // In instances mode a single system is made. Otherwise the count is the truncated
                // value, so 3.7 gives 3.
                particlesCount = modifier.Datum.Particles == DVStatModifierParticlesKind.instances ? 1 : (int)modifier.Datum.Value;

                for (var i = 0; i < particlesCount; i++)
                {
                    GameObject prefab;
                    prefab = DVResources<GameObject>.Load(ART_PATH + modifier.Datum.ParticlesArt);

                    if (prefab != null)
                    {
                        var particlesGo = Instantiate(prefab, transform);
                        var particles = particlesGo.GetComponent<ParticleSystem>();
                        particlesList.Add(particles);

                        if (modifier.Datum.Particles == DVStatModifierParticlesKind.value)
                        {
                            // Value-mode systems are staggered so their emissions spread across
                            // one cycle.
                            UpdateParticlesTime(particles, i, particlesCount);
                        }
                    }
                }
            }

            modifier.Ended += Ended;

            parent.transform.SetParent(modifier.TargetStatHolder.Transform, false);

            modifier.TargetStatHolder.ModifierParticlesInit?.Invoke(parent);
        }

        private void UpdateParticlesTime(ParticleSystem particleSystem, int index, int particlesCount)
        {
            // Advances system index out of particlesCount by that share of its duration. Index 1
            // of 3 with duration 2 starts 0.667 seconds in.
            particleSystem.Simulate(index * (1f / particlesCount) * particleSystem.main.duration);
            particleSystem.Play();
        }

        public void ModifierUpdate(float time)
        {
            if (IsEnded)
            {
                return;
            }

            if (time < 0 || time < modifier.Datum.Delay)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);

            if (modifier.Datum.Particles == DVStatModifierParticlesKind.value)
            {
                // Reads the first stat id on the modifier's own holder, not on the target. With 3
                // systems and a current value of 1.5, the loop removes two and re-staggers the
                // remaining one.
                var currentValue = modifier.StatHolder.Get(modifier.Datum.GetStatIds[0]).Current;
                while (particlesList.Count > 0 && currentValue < particlesList.Count)
                {
                    var particlesIndex = particlesList.Count - 1;
                    var particles = particlesList[particlesIndex];
                    Destroy(particles.gameObject);
                    particlesList.RemoveAt(particlesIndex);

                    for (var i = 0; i < particlesList.Count; i++)
                    {
                        UpdateParticlesTime(particlesList[i], i, particlesList.Count);
                    }
                }
            }
        }

        private void Ended()
        {
            // Set first so ModifierUpdate stops touching this object even before it is reused.
            IsEnded = true;

            modifier.Ended -= Ended;

            Pool.Pool(gameObject);
            modifier.TargetStatHolder.ModifierParticlesEnd?.Invoke(parent);
        }

        /// <summary>
        /// The staggered start is reapplied when the object becomes active again, for example after
        /// it was hidden during the modifier's delay.
        /// </summary>
        private void OnEnable()
        {
            if (modifier != null)
            {
                if (modifier.Datum.Particles == DVStatModifierParticlesKind.value)
                {
                    for (var i = 0; i < particlesList.Count; i++)
                    {
                        UpdateParticlesTime(particlesList[i], i, particlesList.Count);
                    }
                }
            }
        }
    }
}
