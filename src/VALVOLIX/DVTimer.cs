/*
 * Raises DVUpdate roughly every updateRate seconds of frame time.
 */
using UnityEngine;

namespace VALVOLIX {
    public sealed class DVTimer : MonoBehaviour {
        public delegate void DVUpdateHandler();
        public event DVUpdateHandler DVUpdate;

        public float updateRate;
        private float time;

        public void Init(float updateRate) {
            this.updateRate = updateRate;
        }

        private void Update() {
            time += Time.deltaTime;
            if(time >= updateRate) {
                // Subtracting keeps the leftover time, and at most one event fires per frame:
                // delta 1.2 with rate 0.5 fires now and again next frame.
                time -= updateRate;
                DVUpdate?.Invoke();
            }
        }
    }
}
