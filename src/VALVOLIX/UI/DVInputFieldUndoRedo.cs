/*
 * Keeps text snapshots of the InputField on the same object and steps through them on the undo and
 * redo inputs. An edit only sets a dirty flag; while the field is focused and dirty, a snapshot is
 * taken every 0.2 seconds, so fast typing is grouped into a few entries.
 */
using System.Collections.Generic;
using Torvovik;
using UnityEngine;
using UnityEngine.UI;

namespace VALVOLIX.UI {
    public class DVInputFieldUndoRedo : MonoBehaviour {
        private InputField inputField;
        private readonly List<string> undoRedoHistory = new List<string>();
        private int undoRedoIndex;

        private bool dirty;
        private float timer;
        private const float UndoRedoHistoryInterval = .2f;

        private void Awake() {
            inputField = GetComponent<InputField>();
            inputField.onValueChanged.AddListener(OnValueChanged);
        }

        private void Start() {
            // Records the starting text so that index 0 is the state before any edit.
            AddUndoRedoHistory(inputField.text);
        }

        private void Update() {
            if (!inputField.isFocused) {
                return;
            }
            if (dirty) {
                timer += Time.deltaTime;
                if (timer >= UndoRedoHistoryInterval) {
                    timer = 0f;
                    AddUndoRedoHistory(inputField.text);
                    dirty = false;
                }
            }
            else {
                timer = 0f;
            }

            if (TorvovikInput.Undo) {
                Undo();
            }
            else if (TorvovikInput.Redo) {
                Redo();
            }
        }

        private void Undo() {
            --undoRedoIndex;
            // At index 0 the index is clamped back and nothing is applied.
            if (undoRedoIndex < 0) {
                undoRedoIndex = 0;
            }
            else {
                ApplyUndoRedo();
            }
        }

        private void Redo() {
            ++undoRedoIndex;
            if (undoRedoIndex > undoRedoHistory.Count - 1) {
                undoRedoIndex = undoRedoHistory.Count - 1;
            }
            else {
                ApplyUndoRedo();
            }
        }

        private void AddUndoRedoHistory(string s) {
            // A new snapshot taken after an undo drops the redo branch: with [a, b, c] at index 1,
            // adding d gives [a, b, d] at index 2.
            if (undoRedoIndex < undoRedoHistory.Count - 1) {
                undoRedoHistory.RemoveRange(undoRedoIndex + 1, undoRedoHistory.Count - undoRedoIndex - 1);
            }

            undoRedoHistory.Add(s);
            undoRedoIndex = undoRedoHistory.Count - 1;
        }

        private void ApplyUndoRedo() {
            inputField.text = undoRedoHistory[undoRedoIndex];
            // Setting text fires onValueChanged, which sets dirty, so clearing the flag afterward
            // keeps the restored text from being saved as a new snapshot.
            dirty = false;
        }

        private void OnValueChanged(string s) {
            dirty = true;
        }
    }
}
