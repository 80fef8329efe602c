/*
 * Reuses GameObjects. Get pops a pooled object and reactivates it, or creates a new one, and Pool
 * deactivates an object and pushes it back on a stack. DVPurgeableGameObjectPool also records each
 * object it hands out so PoolAll can return them all at once.
 */
using System.Collections.Generic;

using UnityEngine;

namespace VALVOLIX {
    public class DVGameObjectPool {
        public delegate void DVGameObjectPoolInitHandler(GameObject gameObject);

        public readonly GameObject Reference;
        public DVGameObjectPoolInitHandler InitHandler { get; set; }

        private readonly Stack<GameObject> available = new Stack<GameObject>();

        public DVGameObjectPool(GameObject reference = null) {
            Reference = reference;
        }

        public virtual GameObject Get() {
            GameObject go;
            if(available.Count > 0) {
                go = available.Pop();
                // Objects destroyed while pooled compare equal to null in Unity, so they are
                // skipped and the next one is tried.
                if(go == null) {
                    return Get();
                }

                go.SetActive(true);
            } else {
                // InitHandler runs only for newly created objects, not for reused ones.
                go = Reference != null ? Object.Instantiate(Reference) : new GameObject();
                InitHandler?.Invoke(go);
            }
            return go;
        }

        public virtual void Pool(GameObject go) {
            Deactivate(go);
            SetAvailable(go);
        }

        private static void Deactivate(GameObject go) {
            go.SetActive(false);
        }

        private void SetAvailable(GameObject go) {
            available.Push(go);
        }
    }

    public class DVPurgeableGameObjectPool : DVGameObjectPool {
        private readonly List<GameObject> spawned = new List<GameObject>();

        public DVPurgeableGameObjectPool(GameObject reference = null) : base(reference) {
        }

        public override GameObject Get() {
            var go = base.Get();
            // A reused object may still be listed, so it is added only once.
            if(!spawned.Contains(go)) {
                spawned.Add(go);
            }
            return go;
        }

        public override void Pool(GameObject go) {
            spawned.Remove(go);
            base.Pool(go);
        }

        public void PoolAll() {
            foreach(var go in spawned) {
                // Calls the base method, because the override removes from spawned and would
                // change the list during the foreach.
                base.Pool(go);
            }
            Clear();
        }

        private void Clear() {
            spawned.Clear();
        }
    }
}
