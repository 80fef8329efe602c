/*
 * A running effect built from a datum with one modifier per datum entry. Init binds every modifier
 * to a stat holder; after that, each Update advances Time and marks the effect ended once all
 * modifiers report done.
 */
using System.Linq;
using VALVOLIX.Data;

namespace VALVOLIX.Stats {
	public class DVStatEffect {
		public float Time { get; set; }
		public DVStatEffectDatum Datum { get; }
		public DVStatModifier[] Modifiers { get; }
		public bool IsEnded {
			get => isEnded;
			set {
				if (isEnded == value) {
					return;
				}

				isEnded = value;
				// Ended is raised only on the change from false to true, not when true is assigned
				// again.
				if (value) {
					Ended?.Invoke();
				}
			}
		}

		private bool isEnded;
		public event DVStatEffectEnd Ended;

		public DVStatEffect(DVStatEffectDatum datum) {
			Datum = datum;
			Modifiers = datum.Modifiers.Select(DVStatModifier.Get).ToArray();
		}

		public DVStatEffect(DVStatEffectDatum datum, DVStatModifier[] modifiers) {
			Datum = datum;
			Modifiers = modifiers;
		}

		public void Init(DVStatHolder statHolder) {
			foreach (var modifier in Modifiers) {
				modifier.Init(statHolder);
			}
		}

		public bool Update(float deltaTime, bool modifiersCanApply) {
			Time += deltaTime;
			// Count runs the lambda on every modifier without stopping early, so all of them
			// update on each call; if two of three modifiers are done, IsEnded stays false.
			return IsEnded = Modifiers.Count(modifier => modifier.Update(Time, deltaTime, modifiersCanApply)) == Modifiers.Length;
		}

		public void EndAll() {
			foreach (var modifier in Modifiers) {
				modifier.IsEnded = true;
			}
		}
	}
}
