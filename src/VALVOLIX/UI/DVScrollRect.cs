/*
 * Keeps a ScrollRect reference, filled from the same object when Unity calls Reset in the editor.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VALVOLIX.UI {
    public class DVScrollRect : MonoBehaviour {
        public ScrollRect scrollRect;
        
        private void Reset() {
            scrollRect = GetComponent<ScrollRect>();
        }

        private void Awake() {
            
        }
    }
}
