// Stand-in for Forge Networking Remastered's BeardedManStudios.Forge.Networking.Unity.MainThreadManager: actions queued from any thread run on the main thread in the next Update.
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace BeardedManStudios.Forge.Networking.Unity
{
    public class MainThreadManager : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();

        public static MainThreadManager Instance { get; private set; }

        public static void Create()
        {
            if (Instance != null)
            {
                return;
            }
            Instance = new GameObject("Main Thread Manager").AddComponent<MainThreadManager>();
        }

        public static void Run(Action action)
        {
            mainThreadActions.Enqueue(action);
        }

        // Runs what was queued before this frame; actions queued meanwhile wait for the next one.
        protected virtual void Update()
        {
            for (int count = mainThreadActions.Count; count > 0 && mainThreadActions.TryDequeue(out Action action); count--)
            {
                action();
            }
        }
    }
}
