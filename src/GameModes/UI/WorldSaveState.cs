/*
 * Tracks a world's save progress, with separate states for local saving and saved.
 */
using UnityEngine;

namespace GameModes.UI {
    public enum WorldSaveState {
        NotSaved, Saving, Saved, SavedLocal, SavingLocal
    }
}
