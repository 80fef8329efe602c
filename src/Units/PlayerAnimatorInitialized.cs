/*
 * Declares a parameterless callback for when the player animator has initialized.
 */
using UnityEngine.UI;

namespace Units
{
    public delegate void PlayerAnimatorInitialized();
}
