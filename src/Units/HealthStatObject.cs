/*
 * Adds health, max health and two regeneration stats to a DVStatObject. It also adds a zero resist
 * stat per resist-named UnitStat and per element. It records when health last dropped. For objects
 * outside a player unit, Update regenerates health each frame, with an extra out-of-combat rate
 * after the configured delay.
 */
using System;
using System.Linq;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using UnityEngine;

namespace Units {
	public class HealthStatObject : DVStatObject {

		public DVStat Health { get; private set; }
		public DVStat MaxHealth { get; private set; }
		public DVStat HealthRegenPercentage { get; private set; }
		public DVStat HealthRegenOutOfCombatPercentage { get; private set; }

		//Players regenerate in PlayerUnitNetwork.RegenUpdate
		private bool selfRegen;
		private float outOfCombatDelay;
		private float lastDamagedTime;

		//outOfCombatDelay: seconds without damage before out of combat regen, < 0 never
		public void InitHealth(float maxHealth, float regenPercentage = 0f, float regenOutOfCombatPercentage = 0f, float outOfCombatDelay = -1f) {
			this.outOfCombatDelay = outOfCombatDelay;
			// GetComponentInParent also checks this object itself.
			selfRegen = GetComponentInParent<PlayerUnitNetwork>() == null;

			Health = AddStat(UnitStat.health.ToString(), maxHealth);
			MaxHealth = AddStat(UnitStat.max_health.ToString(), maxHealth);
			HealthRegenPercentage = AddStat(UnitStat.health_regen_percentage.ToString(), regenPercentage);
			HealthRegenOutOfCombatPercentage = AddStat(UnitStat.health_regen_out_of_combat_percentage.ToString(), regenOutOfCombatPercentage);

			//Resists read by Unit.GetMitigationResist
			foreach (var id in Enum.GetNames(typeof(UnitStat)).Where(s => s.EndsWith("_resist"))
				         .Union(Enum.GetNames(typeof(DVStatModifierElement)).Select(e => e + "_resist"))) {
				AddStat(id, 0f);
			}

			Health.CurrentChanged += stat => {
				// Any drop in current health counts as damage and restarts the out-of-combat
				// delay.
				if (stat.Current < stat.PreviousCurrent) lastDamagedTime = Time.time;
			};
		}

		private DVStat AddStat(string id, float value) {
			var stat = new DVStat {
				Id = id,
				BaseValue = value
			};
			StatHolder.Add(stat);
			return stat;
		}

		public void ResetHealth() {
			// Refills to the current max, including modifiers, then fires the change events.
			Health.BaseValue = MaxHealth.Current;
			Health.CallEvents();
		}

		protected override void Update() {
			base.Update();

			if (selfRegen && Health != null) Regen(Time.deltaTime);
		}

		private void Regen(float deltaTime) {
			// Killed units do not regenerate.
			if (this is Unit { IsKilled: true }) return;

			var percentage = HealthRegenPercentage.Current;
			// lastDamagedTime starts at 0. So out-of-combat regen applies from the start once
			// Time.time passes the delay, unless damage has occurred.
			if (outOfCombatDelay >= 0 && Time.time - lastDamagedTime > outOfCombatDelay) {
				percentage += HealthRegenOutOfCombatPercentage.Current;
			}

			// Percentages are fractions of max health per second. Example: 0.02 × 100 × 0.5 s
			// gives 1. At health 99.5 the cap gives 0.5.
			var value = Mathf.Min(percentage * MaxHealth.Current * deltaTime, MaxHealth.Current - Health.Current);
			if (value <= 0) return;

			Health.BaseValue += value;
			Health.CallEvents();
		}
	}
}
