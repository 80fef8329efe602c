/*
 * When the submit button is clicked, the form gathers every input field's text in array order,
 * clears password fields after reading them, and raises Submit with the values. In the editor,
 * Reset fills both references from child components.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Torvovik.UI {
	public class MenuFormUI : MonoBehaviour {
		public InputField[] inputFields;
		public Button submitButton;

		public event MenuFormSubmitHandler Submit;

		void Reset() {
			inputFields = GetComponentsInChildren<InputField>();
			submitButton = GetComponentInChildren<Button>();
		}

		void Awake() {
			submitButton.onClick.AddListener(() => {
				string[] inputs = new string[inputFields.Length];

				for (int i = 0, iC = inputs.Length; i < iC; i++) {
					InputField inputField = inputFields[i];

					inputs[i] = inputField.text;

					if (inputField.contentType == InputField.ContentType.Password) inputField.text = "";
				}

				Submit?.Invoke(inputs);
			});
		}
	}
}
