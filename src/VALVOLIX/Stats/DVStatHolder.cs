/*
 * Keeps a set of named stats and the timed stat effects acting on them, and rebuilds the stats'
 * current values from scratch on each dirty update. Each pass clears the stack counts and resets
 * every stat to its base value. It then lets each effect update and possibly apply its modifiers,
 * drops the effects that reported completion, and replays queued damage through the ApplyDamage
 * handler. Finally it fires each stat's events. Modifiers push damage into a queue via
 * ApplyDamageImpl, so Init must run before any effect is updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVOLIX.Data;
using UnityEngine;

namespace VALVOLIX.Stats
{
    public class DVStatHolder
    {
        public GameObject GameObject { get; set; }

        public SpriteRenderer SpriteRenderer { get; set; }

        public Transform Transform { get; set; }

        /// <summary>
        /// Outward damage handler that receives the queued entries during UpdateApplyDamage. If it
        /// is unset, the queued damage is discarded when the list is cleared.
        /// </summary>
        public DVStatModifierApplyDamageHandler ApplyDamage { get; set; }

        /// <summary>
        /// Enqueues damage instead of applying it, so damage produced while effects are iterated is
        /// delivered only after removals, in the order it was raised.
        /// </summary>
        public DVStatModifierApplyDamageHandler ApplyDamageImpl { get; private set; }

        public DVStatModifierGetTargetHandler GetTarget { get; set; }

        public DVStatModifierAnimatorInitHandler ModifierAnimatorInit { get; private set; }

        public DVStatModifierAnimatorEndHandler ModifierAnimatorEnd { get; private set; }

        public DVStatModifierParticlesInitHandler ModifierParticlesInit { get; private set; }

        public DVStatModifierParticlesEndHandler ModifierParticlesEnd { get; private set; }

        public List<DVAnimator> ModifierAnimators { get; } = new List<DVAnimator>();

        public List<GameObject> ModifierParticles { get; } = new List<GameObject>();

        /// <summary>
        /// Set by AddStatEffect. Update refreshes it from the effect count before processing, so
        /// one last pass runs after the final effect is removed.
        /// </summary>
        private bool dirty;

        private readonly Dictionary<string, DVStat> statsDict = new Dictionary<string, DVStat>();

        private List<DVStatEffect> statEffects = new List<DVStatEffect>();

        private readonly List<DVStatEffect> removeStatEffectsList = new List<DVStatEffect>();

        /// <summary>
        /// Rebuilt each pass. It maps an effect datum id to the effects of that id seen so far this
        /// pass, in list order.
        /// </summary>
        private readonly Dictionary<int, List<DVStatEffect>> statEffectStacks = new Dictionary<int, List<DVStatEffect>>();

        private readonly List<(DVStatHolder, float, DVStatModifier, bool, bool)> applyDamageList = new List<(DVStatHolder, float, DVStatModifier, bool, bool)>();

        /// <summary>
        /// Wires the animator and particle registries and the damage queue. Both DVStatObject.Awake
        /// and the DVStatModifier constructor call this right after construction.
        /// </summary>
        public void Init()
        {
            ModifierAnimatorInit = animator => { ModifierAnimators.Add(animator); };
            ModifierAnimatorEnd = animator => { ModifierAnimators.Remove(animator); };

            ModifierParticlesInit = particles => { ModifierParticles.Add(particles); };
            ModifierParticlesEnd = particles => { ModifierParticles.Remove(particles); };

            ApplyDamageImpl = (statHolder, value, modifier, isHeal, isPercentageCurrent) =>
            {
                applyDamageList.Add((statHolder, value, modifier, isHeal, isPercentageCurrent));
            };
        }

        /// <summary>
        /// Returns null for an unknown id, after logging an error. Callers such as
        /// DVStatModifier.ApplyAll treat a null entry as a missing stat.
        /// </summary>
        public DVStat Get(string statId)
        {
            if (!statsDict.TryGetValue(statId, out var stat))
            {
                DVConsole.LogError($"[{nameof(DVStatHolder)}] {(GameObject != null ? GameObject.name : ToString())} does not have the stat: {statId}!");
            }

            return stat;
        }

        /// <summary>
        /// Result entries line up with statIds by index, and missing ids leave a null in their
        /// slot.
        /// </summary>
        public DVStat[] Get(string[] statIds)
        {
            var stats = new DVStat[statIds.Length];

            for (var i = 0; i < stats.Length; i++)
            {
                stats[i] = Get(statIds[i]);
            }

            return stats;
        }

        /// <summary>
        /// Dictionary.Add throws if a stat with the same Id is already present.
        /// </summary>
        public void Add(DVStat stat)
        {
            statsDict.Add(stat.Id, stat);
        }

        public void Update(float deltaTime)
        {
            if (!dirty) return;

            // Computed before the steps below run, so effects removed in this pass still leave
            // dirty true. The next call then finds zero effects, clears dirty and does one more
            // full pass, which puts every stat back to its base value.
            dirty = statEffects.Count > 0;

            UpdateResetStacks();
            // Stats are reset each pass so modifiers re-apply against the base value rather than
            // compounding onto last pass's result.
            UpdateResetStats();
            UpdateStatEffects(deltaTime);
            UpdateRemoveStatEffects();
            UpdateApplyDamage();
            UpdateCallEvents();
        }

        private void UpdateResetStacks()
        {
            statEffectStacks.Clear();
        }

        private void UpdateResetStats()
        {
            foreach (var stat in statsDict.Values)
            {
                stat.Current = stat.BaseValue;
            }
        }

        private void UpdateStatEffects(float deltaTime)
        {
            // Count is captured once, and completed effects are only collected here and removed
            // afterwards, so the list is never changed while it is walked.
            for (int i = 0, count = statEffects.Count; i < count; i++)
            {
                var statEffect = statEffects[i];

                if (statEffect.Update(deltaTime, CanApply(statEffect)))
                {
                    removeStatEffectsList.Add(statEffect);
                }
            }
        }

        private bool CanApply(DVStatEffect statEffect)
        {
            // Stacks of 0 means no limit.
            return statEffect.Datum.Stacks == 0 || CanApplyStack(statEffect);
        }

        /// <summary>
        /// Registers the effect in its id's stack before comparing, so earlier effects in
        /// statEffects win the slots. With Stacks = 2, the third effect of that id sees Count 3 and
        /// is not applied this pass.
        /// </summary>
        private bool CanApplyStack(DVStatEffect statEffect)
        {
            if (!statEffectStacks.TryGetValue(statEffect.Datum.Id, out var stack))
            {
                statEffectStacks.Add(statEffect.Datum.Id, stack = new List<DVStatEffect>());
            }

            stack.Add(statEffect);

            return statEffect.Datum.Stacks >= stack.Count;
        }

        private void UpdateRemoveStatEffects()
        {
            for (int i = 0, count = removeStatEffectsList.Count; i < count; i++)
            {
                statEffects.Remove(removeStatEffectsList[i]);
            }

            removeStatEffectsList.Clear();
        }

        private void UpdateApplyDamage()
        {
            foreach (var (statHolder, value, modifier, isHeal, isPercentageCurrent) in applyDamageList)
            {
                ApplyDamage?.Invoke(statHolder, value, modifier, isHeal, isPercentageCurrent);
            }

            applyDamageList.Clear();
        }

        private void UpdateCallEvents()
        {
            foreach (var stat in statsDict.Values)
            {
                stat.CallEvents();
            }
        }

        public void TriggerEvent(DVStatModifierTriggerEvent modifierTriggerEvent, float value)
        {
            switch (modifierTriggerEvent)
            {
                case DVStatModifierTriggerEvent.damage_taken:
                    // For each damage_taken trigger, each listed index picks a modifier datum from
                    // the effect's datum. The first live modifier with that exact datum, found on
                    // the holder GetTarget(self) returns, is applied with the event value as its
                    // multiplier. GetTarget is called here without a null check, so it has to be
                    // assigned before this event fires.
                    foreach (var statEffect in statEffects)
                    {
                        foreach (var modifier in statEffect.Modifiers)
                        {
                            if (modifier.Datum.Triggers == null) continue;

                            foreach (var trigger in modifier.Datum.Triggers)
                            {
                                if (trigger.Event != DVStatModifierTriggerEvent.damage_taken) continue;

                                foreach (var modifierIndex in trigger.ModifierIndices)
                                {
                                    var triggerModifier = GetTarget(DVStatModifierTarget.self)
                                        .GetModifier((DVStatModifier m) => m.Datum == statEffect.Datum.Modifiers[modifierIndex]);
                                    if (triggerModifier != null)
                                    {
                                        triggerModifier.Apply(value);
                                    }
                                    else
                                    {
                                        DVConsole.LogWarning($"[{nameof(DVStatHolder)}] {nameof(DVStatModifier)}:{statEffect.Datum.Id} (Index:{modifierIndex}) not found in {this}");
                                    }
                                }
                            }
                        }
                    }

                    break;
                default:
                    DVConsole.LogWarning($"[{nameof(DVStatHolder)}] Unknown {nameof(DVStatModifierTriggerEvent)}: {modifierTriggerEvent}");
                    break;
            }
        }

        public void AddStatEffect(DVStatEffect statEffect)
        {
            // With reset_duration stacking, adding a new instance restarts the timer of every
            // existing effect with the same datum id, so the whole stack lasts as long as the
            // newest one.
            if (statEffect.Datum.Stacks > 0 && statEffect.Datum.StacksKind == DVStatEffectStacksKind.reset_duration)
            {
                foreach (var se in statEffects.Where(se => se.Datum.Id == statEffect.Datum.Id))
                {
                    se.Time = 0;
                }
            }

            statEffects.Add(statEffect);

            // Init runs after the effect is already in the list.
            statEffect.Init(this);

            dirty = true;
        }

        public void RemoveStatEffect(DVStatEffect statEffect)
        {
            statEffects.Remove(statEffect);

            statEffect.EndAll();
            statEffect.IsEnded = true;
        }

        public void RemoveStatEffects(Func<DVStatEffect, bool> condition = null)
        {
            // Walks backwards so removing the current entry does not shift entries not yet
            // visited. A null condition removes every effect.
            for (var i = statEffects.Count - 1; i >= 0; i--)
            {
                var statEffect = statEffects[i];

                if (condition == null || condition(statEffect))
                {
                    RemoveStatEffect(statEffect);
                }
            }
        }

        /// <summary>
        /// Searches modifiers across effects in insertion order and returns the first match, or
        /// null.
        /// </summary>
        public DVStatModifier GetModifier(Func<DVStatModifier, bool> condition)
        {
            return statEffects.SelectMany(statEffect => statEffect.Modifiers).FirstOrDefault(condition);
        }
    }
}
