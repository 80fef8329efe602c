/*
 * Applies one modifier datum to a target holder over time, with its own private holder that
 * carries one stat per listed id, each with Datum.Value as its base value. The owning effect calls
 * Init with the target and then calls Update every frame with the elapsed time. Update handles the
 * delay, duration and tick counting, and then Apply writes the target stats or queues damage or
 * healing on the target. Ending is signalled through IsEnded, whose Ended event releases the
 * spawned animator and particles.
 */
using System;
using System.Linq;
using VALVOLIX.Data;
using UnityEngine;

namespace VALVOLIX.Stats
{
    [Serializable]
    public class DVStatModifier
    {
        public event DVStatModifierEndHandler Ended;

        /// <summary>
        /// Private holder whose stats hold this modifier's own value. GetCurrent and the self
        /// condition target read from it.
        /// </summary>
        public DVStatHolder StatHolder { get; }

        public DVStatHolder TargetStatHolder { get; set; }

        public DVStatModifierDatum Datum { get; }

        public int OwnerId { get; set; }

        public DVStatModifierTarget Target { get; set; }

        /// <summary>
        /// The target's stats for Datum.GetStatIds, index-aligned with those ids. A missing stat is
        /// left as null here.
        /// </summary>
        public DVStat[] Stats { get; private set; }

        public bool IsEnded
        {
            get => isEnded;
            // Ended fires only on the false-to-true transition. Setting true again does nothing,
            // while setting false re-arms it.
            set
            {
                if (isEnded == value)
                {
                    return;
                }

                isEnded = value;

                if (isEnded)
                {
                    Ended?.Invoke();
                }
            }
        }

        public bool DisplayBuffUI { get; private set; }

        private DVStatModifierAnimator Animator { get; set; }

        private DVStatModifierParticles Particles { get; set; }

        /// <summary>
        /// Counts how often each entry of Datum.Actions has run, by the same index. It stays null
        /// when the datum has no actions.
        /// </summary>
        private readonly int[] actionApplyTimes;

        /// <summary>
        /// Starts at 1 while previousTick starts at 0, so the first applying update deals one tick
        /// of damage even when TickSpeed is 0. After that, previousTick equals currentTick and a
        /// tickless damage modifier never repeats.
        /// </summary>
        private int currentTick = 1;
        private int previousTick;

        private bool isEnded;

        private bool hasAnimator;
        private bool hasParticles;

        public DVStatModifier(DVStatModifierDatum datum)
        {
            Datum = datum;

            if (Datum.Actions != null)
            {
                actionApplyTimes = new int[Datum.Actions.Length];
            }

            StatHolder = new DVStatHolder();
            StatHolder.Init();

            foreach (var statId in Datum.GetStatIds)
            {
                var stat = new DVStat
                {
                    Id = statId,
                    BaseValue = Datum.Value
                };

                StatHolder.Add(stat);
            }
        }

        public static DVStatModifier Get(DVStatModifierDatum datum)
        {
            return new DVStatModifier(datum);
        }

        public void Init(DVStatHolder statHolder)
        {
            // Stores the holder as the target and resolves the stats in one step, so Init must
            // come before any Update or Apply.
            Stats = (TargetStatHolder = statHolder).Get(Datum.GetStatIds);

            if (Datum.Animator != null)
            {
                Animator = DVStatModifierAnimator.Spawn(this);
                // Spawn returns null when spawning is globally disabled, so the flags, rather than
                // the datum, decide whether updates are forwarded.
                hasAnimator = Animator != null;
            }
            if (!string.IsNullOrEmpty(Datum.ParticlesArt))
            {
                Particles = DVStatModifierParticles.Spawn(this);
                hasParticles = Particles != null;
            }
        }

        private float GetCurrent(string statId)
        {
            return StatHolder.Get(statId).Current;
        }

        private float GetCurrent(DVStat stat)
        {
            return GetCurrent(stat.Id);
        }

        /// <summary>
        /// self reads this modifier's own value. player and shield are resolved through the target
        /// holder's GetTarget, and target reads the target holder directly. Any other value logs an
        /// error and yields 0.
        /// </summary>
        private float GetTargetCurrent(DVStatModifierTarget target, string statId)
        {
            switch (target)
            {
                case DVStatModifierTarget.self:
                    return GetCurrent(statId);
                case DVStatModifierTarget.player:
                case DVStatModifierTarget.shield:
                    return TargetStatHolder.GetTarget(target).Get(statId).Current;
                case DVStatModifierTarget.target:
                    return TargetStatHolder.Get(statId).Current;
                default:
                    DVConsole.LogError($"[{nameof(DVStatModifier)}] Invalid {nameof(Target)}: {target}");
                    return default;
            }
        }

        public bool Update(float time, float deltaTime, bool canApply = true)
        {
            // The visuals are updated before the delay check because they hide themselves while
            // time is still inside the delay.
            if (hasAnimator)
            {
                Animator.ModifierUpdate(time);
            }
            if (hasParticles && !Particles.IsEnded)
            {
                Particles.ModifierUpdate(time);
            }

            if (time < 0 || time < Datum.Delay)
            {
                return false;
            }

            DisplayBuffUI = CheckConditions(Datum.Conditions);

            // A nonzero Duration ends the modifier once time reaches it. Zero means the modifier
            // is not ended by time.
            IsEnded |= Datum.Duration != 0 && time >= Datum.Duration;

            if (!IsEnded && Datum.TickSpeed != 0)
            {
                // Worked example: TickSpeed 0.5 and time 1.2 give (int)2.4 + 1 = 3. If Ticks is 2,
                // the tick is clamped to 2, and with Duration 0 reaching the tick cap is what ends
                // the modifier.
                currentTick = (int)(time / Datum.TickSpeed) + 1;

                if (Datum.Ticks != 0 && currentTick > Datum.Ticks)
                {
                    currentTick = Datum.Ticks;
                    IsEnded |= Datum.Duration == 0;
                }
            }

            if (IsEnded) return IsEnded;

            // Trigger-applied modifiers never apply on their own. They run only when
            // DVStatHolder.TriggerEvent calls Apply.
            if (Datum.AppliedByTrigger) return false;

            StatHolder.Update(deltaTime);

            if (canApply)
            {
                Apply();
            }

            // Only advanced when the update reaches this point, so the tick delta used by the
            // damage kinds counts ticks since the last applying update.
            previousTick = currentTick;

            return IsEnded;
        }

        public void Apply(float valueMultiplier = 1f)
        {
            if (CheckConditions(Datum.Conditions))
            {
                var customMultiplier = 1f;

                if (Datum.CustomValueMultiplier == DVStatCustomValueMultiplier.missing_health_percentage)
                {
                    // Fraction of health missing on the player target. For example, health 30 of
                    // max_health 100 gives 0.7.
                    customMultiplier = 1 - GetTargetCurrent(DVStatModifierTarget.player, "health") / GetTargetCurrent(DVStatModifierTarget.player, "max_health");
                }

                switch (Datum.Kind)
                {
                    case DVStatModifierKind.set:
                        // These four kinds scale by currentTick. add with value 2 at tick 3 adds 6
                        // on top of the value the holder reset this pass, so the effect grows per
                        // tick without compounding across frames.
                        ApplyAll((s) => s.Current = GetCurrent(s) * valueMultiplier * customMultiplier * currentTick);
                        break;
                    case DVStatModifierKind.add:
                        ApplyAll((s) => s.Current += GetCurrent(s) * valueMultiplier * customMultiplier * currentTick);
                        break;
                    case DVStatModifierKind.multiply:
                        ApplyAll((s) => s.Current *= GetCurrent(s) * valueMultiplier * customMultiplier * currentTick);
                        break;
                    case DVStatModifierKind.multiply_percentage:
                        // Reduces the stat by a fraction. A value of 0.2 at tick 1 multiplies
                        // Current by 0.8.
                        ApplyAll((s) => s.Current *= (1 - GetCurrent(s) * valueMultiplier * customMultiplier * currentTick));
                        break;
                    case DVStatModifierKind.damage:
                        // Damage and heal are sized by the ticks elapsed since the last applying
                        // update. Value 5 going from tick 1 to tick 3 queues 10 in one call. The
                        // last two arguments mark heal and whether the amount is relative to the
                        // current value.
                        if (previousTick < currentTick)
                        {
                            TargetStatHolder.ApplyDamageImpl?.Invoke(TargetStatHolder, Datum.Value * valueMultiplier * customMultiplier * (currentTick - previousTick), this, false, false);
                        }
                        break;
                    case DVStatModifierKind.damage_percentage_current:
                        if (previousTick < currentTick)
                        {
                            TargetStatHolder.ApplyDamageImpl?.Invoke(TargetStatHolder, Datum.Value * valueMultiplier * customMultiplier * (currentTick - previousTick), this, false, true);
                        }
                        break;
                    case DVStatModifierKind.heal:
                        if (previousTick < currentTick)
                        {
                            TargetStatHolder.ApplyDamageImpl?.Invoke(TargetStatHolder, Datum.Value * valueMultiplier * customMultiplier * (currentTick - previousTick), this, true, false);
                        }
                        break;
                    case DVStatModifierKind.heal_percentage_current:
                        if (previousTick < currentTick)
                        {
                            TargetStatHolder.ApplyDamageImpl?.Invoke(TargetStatHolder, Datum.Value * valueMultiplier * customMultiplier * (currentTick - previousTick), this, true, true);
                        }
                        break;
                    default:
                        DVConsole.LogWarning($"[{nameof(DVStatModifier)}] Unknown {nameof(DVStatModifierKind)}: {Datum.Kind}");
                        break;
                }
            }

            // Actions run even when the modifier's own conditions fail, because each action is
            // gated only by its own conditions.
            ApplyActions();
        }

        private void ApplyAll(Action<DVStat> action)
        {
            for (var i = 0; i < Stats.Length; i++)
            {
                var stat = Stats[i];

                if (stat != null)
                {
                    action(stat);
                }
                else
                {
                    // A stat missing on the target ends the whole modifier, while the other stats
                    // in this same pass are still written.
                    IsEnded = true;

                    DVConsole.LogError($"[{nameof(DVStatModifier)}] {(TargetStatHolder.GameObject != null ? TargetStatHolder.GameObject.name : TargetStatHolder.ToString())} does not have the stat: {Datum.GetStatIds[i]}!");
                }
            }
        }

        private void ApplyActions()
        {
            if (Datum.Actions != null)
            {
                for (int i = 0, count = Datum.Actions.Length; i < count; i++)
                {
                    var action = Datum.Actions[i];
                    // RepeatTimes of 0 or less means the action may run on every apply.
                    if (action.RepeatTimes > 0 && actionApplyTimes[i] >= action.RepeatTimes)
                    {
                        continue;
                    }
                    if (CheckConditions(action.Conditions))
                    {
                        ApplyAction(action, i);
                    }
                }
            }
        }

        private void ApplyAction(DVStatModifierActionDatum action, int actionIndex)
        {
            switch (action.Target)
            {
                case DVStatModifierTarget.self:
                    OnDVStatModifierAction(action);
                    break;
                case DVStatModifierTarget.target:
                    if (TargetStatHolder.GameObject != null)
                    {
                        // SendMessage calls any method with this name on the target GameObject's
                        // components.
                        TargetStatHolder.GameObject.SendMessage(nameof(OnDVStatModifierAction), action);
                    }
                    else
                    {
                        DVConsole.LogWarning($"[{nameof(DVStatModifier)}] TargetStatHolder has no {nameof(GameObject)}, cannot trigger");
                    }
                    break;
            }

            // The run is counted whatever the target, including when no GameObject was found or
            // the target kind has no case above.
            actionApplyTimes[actionIndex]++;
        }

        private void OnDVStatModifierAction(DVStatModifierActionDatum action)
        {
            switch (action.Kind)
            {
                case DVStatModifierActionKind.destroy:
                    IsEnded = true;
                    break;
            }
        }

        private bool CheckConditions(DVStatModifierConditionDatum[] conditions)
        {
            // A null or empty condition array passes. Unknown condition kinds fail, and equal
            // compares floats exactly.
            return conditions == null || conditions.All(CheckCondition);
        }

        private bool CheckCondition(DVStatModifierConditionDatum condition)
        {
            var statId = condition.StatId;
            var kind = condition.Kind;
            var value = condition.Value;

            switch (kind)
            {
                case DVStatModifierConditionKind.equal:
                    return GetTargetCurrent(condition.Target, statId) == value;
                case DVStatModifierConditionKind.less_or_equal:
                    return GetTargetCurrent(condition.Target, statId) <= value;
                case DVStatModifierConditionKind.more_or_equal:
                    return GetTargetCurrent(condition.Target, statId) >= value;
                default:
                    DVConsole.LogWarning($"[{nameof(DVStatModifier)}] Unknown {nameof(DVStatModifierConditionKind)}: {kind}");
                    return false;
            }
        }
    }
}
