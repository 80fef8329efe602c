/*
 * Holds a unit's health plus two child HealthStatObjects, shield and stamina, and routes every
 * heal and every hit through them. Init has to run first: it adds the combat stats, creates the
 * children and wires each holder's ApplyDamage to OnApplyDamage, which turns a modifier into a
 * HealthTick. ApplyDamage checks the kill, god, absorb and negation states, then takes damage from
 * the shield before passing any overflow to health, scaled by the element and general resistances.
 * ApplyHealth is where health changes and where damage_taken fires; Kill and Revive toggle
 * IsKilled, clearing effects or resetting all three pools.
 */
using System;
using System.Linq;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using UnityEngine;

namespace Units {
	public class Unit : HealthStatObject {
		
		public HealthStatObject Shield { get; private set; }
		public HealthStatObject Stamina { get; private set; }
		/// <summary>
		/// Looks up a stat in the body's holder by the enum value's name.
		/// </summary>
		public DVStat Get(UnitStat stat) {
			return StatHolder.Get(stat.ToString());
		}

		public bool IsKilled { get; set; }

		protected HealthTick LastHealthTick { get; set; }
		protected HealthTick LastStaminaHealthTick { get; set; }

		/// <summary>
		/// Values above zero are charges, and each blocks one negatable hit; -1 blocks every
		/// negatable hit without spending anything.
		/// </summary>
		private DVStat DamageNegation { get; set; }
		/// <summary>
		/// While true, incoming damage is applied as healing instead.
		/// </summary>
		private DVStat Absorb { get; set; }
		public DVStat Invisible { get; private set; }
		public DVStat God { get; private set; }
		public DVStat StaminaDamageMultiplier { get; private set; }
		private DVStat StaminaHealMultiplier { get; set; }

		protected void Init(float baseShield) {
			
			DamageNegation = new DVStat {
				Id = UnitStat.damage_negation.ToString()
			};
			StatHolder.Add(DamageNegation);
			
			Absorb = new DVStat {
				Id = UnitStat.absorb.ToString()
			};
			StatHolder.Add(Absorb);
			
			Invisible = new DVStat {
				Id = UnitStat.invisible.ToString()
			};
			StatHolder.Add(Invisible);
			
			StatHolder.Add(new DVStat {
				Id = UnitStat.stunned.ToString()
			});
			
			StatHolder.Add(new DVStat {
				Id = UnitStat.speed_multiplier.ToString(),
				BaseValue = 1f
			});
			StatHolder.Add(new DVStat {
				Id = UnitStat.sprint_speed.ToString(),
				BaseValue = 1.25f
			});
			StatHolder.Add(new DVStat {
				Id = UnitStat.sprint_speed_multiplier.ToString(),
				BaseValue = 1f
			});
			
			StaminaDamageMultiplier = new DVStat {
				Id = UnitStat.stamina_damage_multiplier.ToString(),
				BaseValue = 1f
			};
			StatHolder.Add(StaminaDamageMultiplier);

			StaminaHealMultiplier = new DVStat {
				Id = UnitStat.stamina_heal_multiplier.ToString(),
				BaseValue = 1f
			};
			StatHolder.Add(StaminaHealMultiplier);
			
			God = new DVStat {
				Id = UnitStat.god.ToString()
			};
			StatHolder.Add(God);

			//Shield
			var shieldGo = new GameObject("Shield");
			shieldGo.transform.SetParent(transform, false);
			Shield = shieldGo.AddComponent<HealthStatObject>();
			Shield.InitHealth(baseShield, 0.25f, 0f, -1f); //regen 25% of max health per sec

			//Stamina
			var staminaGo = new GameObject("Stamina");
			staminaGo.transform.SetParent(transform, false);
			Stamina = staminaGo.AddComponent<HealthStatObject>();
			Stamina.InitHealth(100, 0.5f, 0.1f, 0); //Base 100, regen 50% of max health per sec, 10% out of combat

			//Events
			StatHolder.ApplyDamage = OnApplyDamage;
			Shield.StatHolder.ApplyDamage = OnApplyDamage;
			Stamina.StatHolder.ApplyDamage = OnApplyDamage;
		}

		/// <summary>
		/// When isPercentageCurrent is set, value is a fraction of that holder's current health,
		/// e.g. 0.1 with 80 health gives 8. Ticks from modifiers are never negatable, so damage
		/// negation only applies to other sources.
		/// </summary>
		private void OnApplyDamage(DVStatHolder statHolder, float value, DVStatModifier modifier, bool isHeal, bool isPercentageCurrent) {
			
			var healthTick = new HealthTick {
				Target = modifier.Target,
				Targets = modifier.Datum.GetTargets,
				
				Source = nameof(DVStatModifier),
				Value = isPercentageCurrent ? value * statHolder.Get(UnitStat.health.ToString()).Current : value,
				
				Element = modifier.Datum.Element,
				OwnerId = modifier.OwnerId,
				Negatable = false,
			};

			if (isHeal) {
				ApplyHeal(healthTick);
			}
			else {
				ApplyDamage(healthTick);
			}
		}

		/// <summary>
		/// Returns true only when the heal was routed to stamina, shield or body; killed units and
		/// non-positive values are refused.
		/// </summary>
		protected bool ApplyHeal(HealthTick healthTick) {

			if (IsKilled) {
				return false;
			}

			if (healthTick.Value <= 0) {
				DVConsole.Log($"[{nameof(Unit)}] Tried to {nameof(ApplyHeal)} with value <= 0: {healthTick.Value}");
				return false;
			}
			
			//Stamina
			if (healthTick.Target == DVStatModifierTarget.stamina) {
				healthTick.Value *= StaminaHealMultiplier.Current;
				ApplyHeal(Stamina.StatHolder, Stamina.Health, Stamina.MaxHealth, healthTick);
				return true;
			}

			//Both
			if (healthTick.Targets is {Length: > 0}  && healthTick.Targets.Contains(DVStatModifierTarget.self) && healthTick.Targets.Contains(DVStatModifierTarget.shield)) {
				if (Health.Current >= MaxHealth.Current) {
					//Health is cap, check if Target also includes self, if so, don't heal to prevent over cap healing
					if (healthTick.Target == DVStatModifierTarget.self) {
						return false;
					}
				}
				//Health is not cap, don't heal shield yet
				else if (healthTick.Target == DVStatModifierTarget.shield) {
					return false;
				}
			}
			
			//Shield
			if (Shield.Health.Current < Shield.MaxHealth.Current && healthTick.Target == DVStatModifierTarget.shield) {
				ApplyHeal(Shield.StatHolder, Shield.Health, Shield.MaxHealth, healthTick);
				return true;
			}
			
			//Self
			if (healthTick.Target == DVStatModifierTarget.self) {
				ApplyHeal(StatHolder, Health, MaxHealth, healthTick);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Clamps to the missing amount, e.g. 90 of 100 health with a 25 heal adds 10; nothing
		/// happens when health is already full.
		/// </summary>
		private void ApplyHeal(DVStatHolder statHolder, DVStat health, DVStat maxHealth, HealthTick healthTick) {
			var value = healthTick.Value;
			if ((health.Current + value) > maxHealth.Current) {
				value = maxHealth.Current - health.Current;
				if (value <= 0) return;
			}
			
			ApplyHealth(statHolder, value);	
		}

		/// <summary>
		/// Tick values are positive and are negated here, so 20 damage becomes -20. Returns true
		/// when damage, or an absorbed heal, was applied.
		/// </summary>
		public bool ApplyDamage(HealthTick healthTick) {

			if (IsKilled) {
				return false;
			}

			if (God.CurrentBool) {
				return false;
			}

			if (Absorb.CurrentBool) {
				ApplyHeal(healthTick);
				return true;
			}

			var value = -healthTick.Value;
			if (value >= 0) {
				DVConsole.Log($"[{nameof(Unit)}] Tried to {nameof(ApplyDamage)} with value >= 0: {value}");
				return false;
			}
			
			//Stamina
			if (healthTick.Target == DVStatModifierTarget.stamina) {
				// Stamina damage is refused once stamina has gone below zero.
				if (Stamina.Health.Current < 0) return false;
				LastStaminaHealthTick = healthTick;
				value *= StaminaDamageMultiplier.Current;
				ApplyHealth(Stamina.StatHolder, value);
				return true;
			}
			
			//Shield
			if (Shield.Health.Current < 0 && healthTick.Target == DVStatModifierTarget.shield) {
				return false;
			}
			
			var noTargets = !(healthTick.Targets is {Length: > 0});
			
			//Both
			if (!noTargets && healthTick.Targets.Contains(DVStatModifierTarget.self) && healthTick.Targets.Contains(DVStatModifierTarget.shield)) {
				if (Shield.Health.Current > 0) {
					//Shield is not depleted, check if Target also includes self, if so, don't damage to prevent instant death
					if (healthTick.Target == DVStatModifierTarget.self) {
						return false;
					}
				} 
				//Shield is depleated
				else if (healthTick.Target == DVStatModifierTarget.shield) {
					return false;
				}
			}

			LastHealthTick = healthTick;

			// Only ticks marked Negatable are checked. A positive charge count is reduced by
			// adding a -1 effect to the holder of the modifier that supplies the stat.
			if (healthTick.Negatable) {
				//Bypass
				if (DamageNegation.Current == -1) {
					return false;
				}
				
				//Consume
				if (DamageNegation.Current > 0) {
					StatHolder.GetModifier(m => Array.Exists(m.Stats, stat => stat == DamageNegation))
						.StatHolder.AddStatEffect(CreateEffect(UnitStat.damage_negation, -1f, DVStatModifierKind.add));
					return false;
				}
			}

			if (Shield.Health.Current > 0) {
				if (noTargets || healthTick.Target == DVStatModifierTarget.shield) {
					// mitigated is a positive amount, e.g. -20 with a shield factor of 0.5 gives
					// 10.
					var mitigated = -MitigateDamage(Shield.StatHolder, value, healthTick.Element);
					if (mitigated <= 0) return false;

					ApplyHealth(Shield.StatHolder, -mitigated);

					var shieldHealth = Shield.Health.Current;
					// Overflow below zero is turned back into raw damage with the shield's factor
					// and then mitigated by the body's own resistances, e.g. -4 / 0.5 = -8 before
					// body resistance.
					if (shieldHealth < 0) {

						if (noTargets || healthTick.Target == DVStatModifierTarget.self) {
							var reversedMitigation = ReverseMitigatedDamage(Shield.StatHolder, shieldHealth, healthTick.Element);
							ApplyHealth(StatHolder, MitigateDamage(StatHolder, reversedMitigation, healthTick.Element));
						}
						
						// The shield is then pinned at zero and its listeners are notified.
						Shield.Health.BaseValue = 0f;
						Shield.Health.CallEvents();
					}

					return true;
				}
			}

			if (noTargets || healthTick.Target == DVStatModifierTarget.self) {
				ApplyHealth(StatHolder, MitigateDamage(StatHolder, value, healthTick.Element));
				return true;
			}

			return false;
		}

		private float MitigateDamage(DVStatHolder statHolder, float value, DVStatModifierElement element) {
			return value * GetMitigationResist(statHolder, element);
		}

		private float ReverseMitigatedDamage(DVStatHolder statHolder, float value, DVStatModifierElement element) {
			return value / GetMitigationResist(statHolder, element);
		}

		private float GetMitigationResist(DVStatHolder statHolder, DVStatModifierElement element) {
			// Multiplies the element's own resistance by the general damage resistance, e.g. 0.2
			// fire and 0.5 damage resist give 0.8 × 0.5 = 0.4.
			return (1 - statHolder.Get(element + "_resist").Current) * (1 - statHolder.Get(UnitStat.damage_resist.ToString()).Current);
		}

		/// <summary>
		/// Adds to the base value, reports damage, then fires the stat events; player units
		/// override it to stamp damage times.
		/// </summary>
		protected virtual void ApplyHealth(DVStatHolder statHolder, float value) {
			var health = statHolder.Get(UnitStat.health.ToString());
			health.BaseValue += value;

			ApplyHealthDamageTaken(statHolder, value, health);

			health.CallEvents();
		}

		private void ApplyHealthDamageTaken(DVStatHolder statHolder, float value, DVStat health) {
			
			if (health.Current < 0) {
				// Only what health actually lost is reported, e.g. 5 health hit by -8 ends at -3
				// and reports -5.
				value -= health.Current; //add the remaining negative health
			}
			
			// Stamina loss never raises damage_taken.
			if (statHolder != Stamina.StatHolder && value < 0) {
				statHolder.TriggerEvent(DVStatModifierTriggerEvent.damage_taken, value);
			}
		}

		private DVStatEffect CreateEffect(UnitStat stat, float value, DVStatModifierKind kind) {
			return new DVStatEffect(new DVStatEffectDatum {
				Modifiers = new DVStatModifierDatum[] {
					new DVStatModifierDatum {
						StatIds = new[] {stat.ToString()},
						Value = value,
						Kind = kind,
					}
				}
			});
		}

		/// <summary>
		/// Returns false when already killed. Otherwise it marks the unit and strips stat effects
		/// from body, shield, stamina and, when the resolver returns one, the weapon holder.
		/// </summary>
		public virtual bool Kill() {
			if (IsKilled) {
				return false;
			}
			
			IsKilled = true;
			
			//Clear Stat Effects
			StatHolder.RemoveStatEffects(null);
			Shield.StatHolder.RemoveStatEffects(null);
			Stamina.StatHolder.RemoveStatEffects(null);
			StatHolder.GetTarget(DVStatModifierTarget.weapon)?.RemoveStatEffects(null);
			
			return true;
		}

		/// <summary>
		/// Returns false unless killed; otherwise health, shield and stamina are all reset.
		/// </summary>
		public virtual bool Revive() {
			
			if (!IsKilled) {
				return false;
			}
			
			IsKilled = false;

			ResetHealth();
			Shield.ResetHealth();
			Stamina.ResetHealth();

			return true;
		}
	}
}
