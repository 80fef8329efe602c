/*
 * Turns a Toggle into a control with three states, On, Off and Multiple, showing one of two
 * checkmark objects and notifying the listeners on each change. A click moves Off or Multiple to
 * On, and On to Off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VALVOLIX.UI {
	[RequireComponent(typeof(Toggle))]
	public class StateToggleUI : MonoBehaviour {
		public GameObject checkmark;
		public GameObject checkmarkMultiple;
		public List<System.Action<ToggleState>> StateListeners { get; private set; }
		public ToggleState State { get; private set; }
		private Toggle toggle;
		private bool preventEvent;

		private void Reset() {
			var background = transform.Find("Background");
			if (background != null) {
				var t = background.Find("Checkmark");
				if (t != null) {
					checkmark = t.gameObject;
				}
				t = background.Find("CheckmarkMultiple");
				if (t != null) {
					checkmarkMultiple = t.gameObject;
				}
			}
		}

		private void Awake() {
			toggle = GetComponent<Toggle>();
			StateListeners = new List<System.Action<ToggleState>>();

			// Applies the current State to the visuals; no listener is registered yet, since the
			// list was just created.
			SetState(State);

			toggle.onValueChanged.AddListener(b => {
				if (preventEvent) {
					return;
				}
				if (State == ToggleState.Multiple || State == ToggleState.Off) {
					SetState(ToggleState.On);
				}
				else {
					SetState(ToggleState.Off);
				}
			});
		}

		public void SetState(ToggleState state, bool callListener = true) {
			State = state;

			// preventEvent keeps the isOn write from re-entering the click handler; the Toggle
			// treats Multiple as on.
			preventEvent = true;
			toggle.isOn = state != ToggleState.Off;
			preventEvent = false;
			checkmark.SetActive(state != ToggleState.Multiple);
			checkmarkMultiple.SetActive(state == ToggleState.Multiple);

			if (callListener) {
				foreach (var listener in StateListeners) {
					listener(state);
				}
			}
		}
	}
}
