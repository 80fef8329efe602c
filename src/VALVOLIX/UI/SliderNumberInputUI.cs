/*
 * Keeps a slider and an integer input field showing the same value and reports user changes from
 * either one through onValueChanged. The ignoreListeners flag is set around writes made in code,
 * so one control's update does not bounce back into the other's handler.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVOLIX.UI {
	public class SliderNumberInputUI : MonoBehaviour {
		public Slider slider;
		public InputField inputField;
		public System.Action<int> onValueChanged;

		private bool altInteractable;

		public bool AltInteractable {
			get { return altInteractable; }
			set {
				altInteractable = value;
				// When set, Update runs every frame to gate both controls; when cleared, updates
				// stop and both controls stay interactable.
				enabled = value;
				if (!value) {
					slider.interactable = inputField.interactable = true;
				}
			}
		}

		private bool ignoreListeners;

		private void Reset() {
			slider = transform.Find("Slider").GetComponent<Slider>();
			slider.maxValue = 100000;
			slider.wholeNumbers = true;
			inputField = transform.Find("InputField").GetComponent<InputField>();
			inputField.contentType = InputField.ContentType.IntegerNumber;
			inputField.characterLimit = 6;
		}

		private void Awake() {
			// update() is not neccesary most of the time
			enabled = false;

			slider.onValueChanged.AddListener(f => OnSliderValueChanged((int)f));
			inputField.onEndEdit.AddListener(OnInputFieldValueChanged);
		}

		private void Update() {
			// Input is allowed only while AltInteractable is set and TorvovikInput.Alt is true.
			slider.interactable = inputField.interactable = AltInteractable && Torvovik.TorvovikInput.Alt;
		}

		/// <summary>
		/// By default no callback fires, because ignoreListeners stays true through both writes.
		/// </summary>
		public void SetValue(int value, bool ignoreListeners = true) {
			this.ignoreListeners = ignoreListeners;
			slider.value = value;
			inputField.text = slider.value.ToString();
			this.ignoreListeners = false;
		}

		private void OnSliderValueChanged(int value) {
			if (ignoreListeners || !gameObject.activeInHierarchy) {
				return;
			}

			ignoreListeners = true;
			inputField.text = value.ToString();
			ignoreListeners = false;

			onValueChanged?.Invoke(value);
		}

		private void OnInputFieldValueChanged(string value) {
			if (ignoreListeners || !gameObject.activeInHierarchy) {
				return;
			}

			if (int.TryParse(value, out var result)) {
				ignoreListeners = true;
				// The slider clamps the parsed number, and the text is rewritten from the slider:
				// with maxValue 100000, typing 250000 shows and reports 100000.
				slider.value = result;
				inputField.text = slider.value.ToString();
				ignoreListeners = false;

				onValueChanged?.Invoke((int)slider.value);
			}
		}
	}
}
