/*
 * Base for 2D movers: Move passes a delta to ApplyMove, and MoveAbsolute turns a target into the
 * offset from the current position.
 */
using UnityEngine;

namespace VALVOLIX.Units {
    public abstract class DVController2DBase : MonoBehaviour {
        public abstract void ApplyMove(Vector2 delta);

        public virtual void Move(Vector2 delta) {
            ApplyMove(delta);
        }

        public virtual void MoveAbsolute(Vector2 position) {
            Move(position - (Vector2)transform.position);
        }
    }
}
