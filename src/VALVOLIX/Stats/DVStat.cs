/*
 * A named numeric stat whose current value can move away from its base. Changes to Current set a
 * dirty flag and are reported once when CallEvents runs.
 */
namespace VALVOLIX.Stats {
	public class DVStat {
		public string Id {
			get => id;
			set => id = value;
		}
		
		public float PreviousCurrent { get; private set; }

		public float BaseValue {
			get => baseValue;
			set {
				if (baseValue == value) {
					return;
				}
				baseValue = value;
				// Changing the base resets Current to it, which discards any modification.
				Current = BaseValue;
			}
		}
		public bool BaseValueBool {
			get => BaseValue > 0;
			set => BaseValue = value ? 1 : 0;
		}

		public float Current {
			get => current;
			set {
				if (current == value) {
					return;
				}

				current = value;
				currentDirty = true;
			}
		}

		public bool CurrentBool {
			get => Current > 0;
			set => Current = value ? 1 : 0;
		}

		public event DVStatCurrentChangedHandler CurrentChanged;

		private string id;
		private float baseValue;
		private float current;

		private bool currentDirty;

		public void CallEvents() {
			if (currentDirty) {
				currentDirty = false;
				CurrentChanged?.Invoke(this);
				// Recorded after the event, so handlers can still read the previous value from
				// PreviousCurrent.
				PreviousCurrent = Current;
			}
		}
	}
}
