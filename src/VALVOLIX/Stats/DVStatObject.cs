/*
 * Unity component that owns a stat holder for its GameObject, drives it every frame and turns
 * effect data into live stat effects. Awake builds and initialises the holder, and Update advances
 * it with the frame time. AddStatEffect creates one modifier per target listed by each modifier
 * datum and groups them by target. It then adds one effect per target group to the holder that
 * target resolves to.
 */
using System;
using System.Collections.Generic;
using VALVOLIX.Data;
using UnityEngine;

namespace VALVOLIX.Stats
{
    public class DVStatObject : MonoBehaviour
    {
        [SerializeField]
        private DVStatHolder statHolder;
        public DVStatHolder StatHolder
        {
            get { return statHolder; }
            private set { statHolder = value; }
        }

        protected virtual void Awake()
        {
            // The holder is given the GameObject and Transform so that animators, particles and
            // error messages can refer to this object.
            StatHolder = new DVStatHolder
            {
                GameObject = gameObject,
                Transform = transform
            };

            StatHolder.Init();
        }

        protected virtual void Update()
        {
            StatHolder.Update(Time.deltaTime);
        }

        public List<DVStatEffect> AddStatEffect(DVStatEffectDatum datum, int sourceId) => AddStatEffect(datum, sourceId, null, 0);

        public virtual List<DVStatEffect> AddStatEffect(DVStatEffectDatum datum, int ownerId, Action<DVStatEffect> statEffectAction, float startTime)
        {
            var statEffectList = new List<DVStatEffect>();
            var modifierTargetDict = new Dictionary<DVStatModifierTarget, List<DVStatModifier>>();

            // A modifier datum listing several targets yields a separate DVStatModifier for each,
            // so the modifiers never share tick or end state across targets.
            for (int i = 0, count = datum.Modifiers.Length; i < count; i++)
            {
                var modifierDatum = datum.Modifiers[i];

                foreach (var target in modifierDatum.GetTargets)
                {
                    if (!modifierTargetDict.ContainsKey(target))
                    {
                        modifierTargetDict[target] = new List<DVStatModifier>();
                    }

                    var modifier = DVStatModifier.Get(modifierDatum);
                    modifier.OwnerId = ownerId;
                    modifier.Target = target;
                    modifierTargetDict[target].Add(modifier);
                }
            }

            foreach (var kv in modifierTargetDict)
            {
                var statEffect = AddStatEffect(datum, kv.Key, kv.Value.ToArray());

                if (statEffect != null)
                {
                    // The callback runs after the effect has been added to its holder and
                    // initialised. Groups whose holder could not be resolved are left out of the
                    // returned list.
                    statEffectAction?.Invoke(statEffect);
                    statEffectList.Add(statEffect);
                }
            }

            return statEffectList;
        }

        private DVStatEffect AddStatEffect(DVStatEffectDatum datum, DVStatModifierTarget modifierTarget, DVStatModifier[] modifiers)
        {
            // Without a GetTarget resolver, every target kind lands on this object's own holder. A
            // resolver that returns null makes the whole group be skipped.
            var statHolder = StatHolder.GetTarget != null ? StatHolder.GetTarget(modifierTarget) : StatHolder;

            if (statHolder == null)
            {
                return null;
            }

            var statEffect = new DVStatEffect(datum, modifiers);
            statHolder.AddStatEffect(statEffect);

            return statEffect;
        }
    }
}
