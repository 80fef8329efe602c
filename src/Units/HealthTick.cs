/*
 * One health change: its value, element, targets, owner and source.
 */
using VALVOLIX.Data;

namespace Units {
	public class HealthTick {
		public float Value { get; set; }
		public DVStatModifierElement Element { get; set; }
		public DVStatModifierTarget Target { get; set; }
		public DVStatModifierTarget[] Targets { get; set; }
		public int OwnerId { get; set; } = -1;
		public string Source { get; set; }
		public bool Negatable { get; set; } = true;

		public override string ToString() {
			// An unset owner prints as "Player--1".
			return Source ?? $"Player-{OwnerId}";
		}
	}
}
