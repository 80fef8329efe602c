/*
 * Tracks timed stat-effect powerups. Init builds the DVStatEffects with the time already elapsed
 * since a given world time and registers it in the static PowerupsDict, which holds every
 * initialised powerup. TryApplyTo filters by who is picking it up. Applying a powerup-kind effect
 * first strips same-id effects of other powerups from that stat object and prunes ended entries
 * from the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using VALVOLIX;
using VALVOLIX.Data;
using VALVOLIX.Stats;
using Tiles;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Units {
	public class Powerup {
		public static readonly Dictionary<Powerup, DVStatEffects> PowerupsDict = new Dictionary<Powerup, DVStatEffects>();

		public DVStatEffects StatEffects { get; private set; }
		
		public void Init(DVTileWorld world, DVStatEffectDatum datum, float time) {
			// E.g. world.Time 12 and time 10 mean the effect starts with 2 seconds already used.
			var elapsedTime = world.Time - time;
			
			StatEffects = new DVStatEffects(datum, elapsedTime);

			// Dictionary.Add throws when this instance is already registered, so Init runs once
			// per powerup.
			PowerupsDict.Add(this, StatEffects);
		}
		
		public void TryApplyTo(DVStatObject statObject, int ownerId, bool owner, bool isPlayerController, DVStatEffectDatum datum) {

			// One matching target anywhere cancels the whole application: self, shield or stamina
			// when the receiver is not the owner, weapon unless the receiver is both the owner and
			// the player controller, and enemies when the receiver is the owner.
			if (datum.Modifiers.Any(modifierDatum => modifierDatum.GetTargets.Any(modifierTarget =>
                (modifierTarget != DVStatModifierTarget.self || !owner) && //self
                (modifierTarget != DVStatModifierTarget.shield || !owner) && //shield
                (modifierTarget != DVStatModifierTarget.stamina || !owner) && //stamina
                (modifierTarget != DVStatModifierTarget.weapon || !isPlayerController || !owner) && //weapon
                (modifierTarget != DVStatModifierTarget.enemies || owner)))) { //enemies
				return;
			}
			
			ApplyTo(statObject, ownerId, datum);
		}

		private void ApplyTo(DVStatObject statObject, int ownerId, DVStatEffectDatum datum) {
			if (datum.Kind == DVStatEffectKind.powerup) RemovePowerups(statObject);
			
			StatEffects.ApplyTo(statObject, ownerId);
		}

		private void RemovePowerups(DVStatObject statObject) {
				
			var endedPowerups = new List<Powerup>();
			// Ended entries are collected and removed after the loop, because the dictionary
			// cannot change while it is being enumerated.
			foreach (var powerupKV in PowerupsDict.Where(powerupKV => this != powerupKV.Key)) {
				if (powerupKV.Key.StatEffects.Datum.Id == StatEffects.Datum.Id &&
				    powerupKV.Key.StatEffects.StatObject == statObject) {
					powerupKV.Key.StatEffects.RemoveFrom(statObject);
				}

				if (powerupKV.Value.IsEnded) {
					endedPowerups.Add(powerupKV.Key);
				}
			}

			foreach (var endedPowerup in endedPowerups) {
				PowerupsDict.Remove(endedPowerup);
			}
		}

		/// <summary>
		/// Picks uniformly among powerup effects; with a null weapon, only effects that have at
		/// least one non-weapon target qualify.
		/// </summary>
		public static DVStatEffectDatum GetRandom(string weapon) {
			var powerups = DVStatEffectData.Instance.StatEffects.Where(statEffect =>
				statEffect.Kind == DVStatEffectKind.powerup && (weapon != null || statEffect.Modifiers.Any(m => m.GetTargets.Any(target => target != DVStatModifierTarget.weapon)))).ToList();

			return powerups[Random.Range(0, powerups.Count)];
		}
	}
}
