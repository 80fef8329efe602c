/*
 * Shared base for server and client components: it raises connection and message events and runs
 * actions queued by Post on Unity's main thread. Post may be called from any thread, and Update
 * drains the queue each frame in order.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace VALVOLIX.DVN
{
    public abstract class DVNNode : MonoBehaviour
    {
        /// <summary>
        /// A concurrent queue, because actions are enqueued from other threads while Update
        /// dequeues them.
        /// </summary>
        private readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();

        public event DVNConnectedHandler Connected;
        public event DVNDisconnectedHandler Disconnected;
        public event DVNMessageHandler Message;

        internal void Post(Action action)
        {
            pending.Enqueue(action);
        }

        internal virtual void OnConnected(DVNConnection connection)
        {
            Connected?.Invoke(connection);
        }

        internal virtual void OnDisconnected(DVNConnection connection)
        {
            Disconnected?.Invoke(connection);
        }

        internal void OnMessage(DVNConnection connection, DVNMessage message)
        {
            Message?.Invoke(connection, message);
        }

        protected virtual void Update()
        {
            // Actions posted while draining run in this same frame; if an action throws, the rest
            // wait for the next Update.
            while (pending.TryDequeue(out Action action))
            {
                action();
            }
        }
    }
}
