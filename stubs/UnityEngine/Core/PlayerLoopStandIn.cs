// Stand-in for Unity's player loop: runs frames (Start, Update, coroutines, Invoke, LateUpdate, end of frame, destruction), message dispatch, Reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoopStandIn
    {
        internal sealed class Invocation
        {
            internal MonoBehaviour Target;
            internal string Method;
            internal float Due;
        }

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> Invokes = new List<Invocation>();
        internal static readonly List<Object> PendingDestroys = new List<Object>();
        internal static readonly List<(Object, float)> DelayedDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), (MethodInfo, int)> s_Methods = new Dictionary<(Type, string), (MethodInfo, int)>();
        private static double s_LastFrameSeconds;

        // When set, every frame advances Time by this many seconds instead of the real elapsed time.
        public static float? FixedDeltaTime { get; set; }

        public static void RunFrame()
        {
            Application.MainThreadId = Environment.CurrentManagedThreadId;
            Application.FlushThreadedLogs();
            double now = Time.Clock.Elapsed.TotalSeconds;
            // Elapsed real time is capped at 0.1 s here, while Unity caps Time.deltaTime at
            // Time.maximumDeltaTime, which defaults to a third of a second.
            float delta = FixedDeltaTime ?? (float)Math.Clamp(now - s_LastFrameSeconds, 0, 0.1);
            s_LastFrameSeconds = now;
            Time.frameCount++;
            Time.unscaledDeltaTime = delta;
            Time.deltaTime = delta * Time.timeScale;
            Time.time += Time.deltaTime;

            try
            {
                Physics2D.SendTriggerMessages();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            for (bool started = true; started;)
            {
                started = false;
                foreach (var mono in Behaviours.ToArray())
                    if (!mono.m_Started && mono.m_OnEnableCalled && !mono.m_Destroyed)
                    {
                        mono.m_Started = started = true;
                        Send(mono, "Start");
                    }
            }
            SendToStarted("Update");
            foreach (var coroutine in Coroutines.ToArray())
                if (coroutine.Ready)
                    coroutine.Step();
            foreach (var invocation in Invokes.ToArray())
                if (invocation.Due <= Time.time && Invokes.Remove(invocation) && !invocation.Target.m_Destroyed && !Send(invocation.Target, invocation.Method))
                    Debug.LogError("Trying to Invoke method: " + invocation.Target.GetType().Name + "." + invocation.Method + " couldn't be called.");
            SendToStarted("LateUpdate");
            foreach (var coroutine in Coroutines.ToArray())
                if (!coroutine.Done && coroutine.AtEndOfFrame)
                    coroutine.Step();
            Coroutines.RemoveAll(c => c.Done);

            for (int i = DelayedDestroys.Count - 1; i >= 0; i--)
                if (DelayedDestroys[i].Item2 <= Time.time)
                {
                    PendingDestroys.Add(DelayedDestroys[i].Item1);
                    DelayedDestroys.RemoveAt(i);
                }
            while (PendingDestroys.Count > 0)
            {
                var batch = PendingDestroys.ToArray();
                PendingDestroys.Clear();
                foreach (var obj in batch)
                    DestroyNow(obj);
            }
            Objects.RemoveAll(o => o.m_Destroyed);
            Behaviours.RemoveAll(b => b.m_Destroyed);
        }

        // Runs frames at Application.targetFrameRate (60 when unset) until Application.Quit(), then sends OnApplicationQuit.
        public static void Run()
        {
            while (!Application.QuitRequested)
            {
                double start = Time.Clock.Elapsed.TotalSeconds;
                RunFrame();
                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = 1.0 / rate - (Time.Clock.Elapsed.TotalSeconds - start);
                if (!Application.QuitRequested && wait > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            foreach (var mono in Behaviours.ToArray())
                if (mono.m_Awoken && !mono.m_Destroyed)
                    Send(mono, "OnApplicationQuit");
        }

        // Destroys every object and clears the engine's state (objects, loop, Time, quit flag, targetFrameRate, Resources cache); the calling thread becomes the main thread.
        public static void Reset()
        {
            // OnDisable/OnDestroy may create objects (a database call makes the MainThreadManager): those go too.
            for (int pass = 0; pass < 10 && Objects.Exists(go => !go.m_Destroyed); pass++)
                foreach (var go in Objects.ToArray())
                    if (go.transform.m_Parent is null)
                        DestroyNow(go);
            Objects.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            Invokes.Clear();
            PendingDestroys.Clear();
            DelayedDestroys.Clear();
            Resources.Cache.Clear();
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
            Time.frameCount = 0;
            s_LastFrameSeconds = Time.Clock.Elapsed.TotalSeconds;
            Application.QuitRequested = false;
            Application.targetFrameRate = -1;
            Application.MainThreadId = Environment.CurrentManagedThreadId;
        }

        private static void SendToStarted(string message)
        {
            foreach (var mono in Behaviours.ToArray())
                if (mono.m_Started && mono.m_OnEnableCalled && !mono.m_Destroyed)
                    Send(mono, message);
        }

        // Calls the named method (any access, found up the class chain, cached per type); returns false when there is none.
        internal static bool Send(MonoBehaviour target, string message, object argument = null, bool hasArgument = false)
        {
            var key = (target.GetType(), message);
            if (!s_Methods.TryGetValue(key, out var found))
            {
                for (var type = key.Item1; found.Item1 == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        int count = method.GetParameters().Length;
                        if (method.Name == message && count <= 1 && !method.IsGenericMethodDefinition && (found.Item1 == null || count < found.Item2))
                            found = (method, count);
                    }
                s_Methods[key] = found;
            }
            if (found.Item1 == null || (found.Item2 == 1 && !hasArgument))
                return false;
            try
            {
                if (found.Item1.Invoke(target, found.Item2 == 0 ? null : new[] { argument }) is IEnumerator routine)
                    target.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (ArgumentException e)
            {
                Debug.LogException(e);
            }
            return true;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var coroutine in Coroutines)
                if (ReferenceEquals(coroutine.Owner, owner))
                    coroutine.Done = true;
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed)
                return;
            if (obj is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                return;
            }
            if (obj is Component component)
            {
                Finish(component as MonoBehaviour);
                component.m_GameObject.m_Components.Remove(component);
                component.m_Destroyed = true;
                return;
            }
            if (!(obj is GameObject go))
            {
                obj.m_Destroyed = true;
                return;
            }
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mono && mono.m_OnEnableCalled)
                    {
                        mono.m_OnEnableCalled = false;
                        Send(mono, "OnDisable");
                    }
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    Finish(c as MonoBehaviour);
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            go.transform.m_Parent = null;
            foreach (var g in all)
            {
                g.m_Destroyed = true;
                foreach (var c in g.m_Components)
                    c.m_Destroyed = true;
            }
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var child in go.transform.m_Children)
                Collect(child.m_GameObject, all);
        }

        // OnDisable (if enabled) and OnDestroy (if it ever woke) of one MonoBehaviour; its coroutines and invokes end.
        private static void Finish(MonoBehaviour mono)
        {
            if (mono is null || mono.m_Destroyed)
                return;
            StopCoroutines(mono);
            Invokes.RemoveAll(i => ReferenceEquals(i.Target, mono));
            if (mono.m_OnEnableCalled)
            {
                mono.m_OnEnableCalled = false;
                Send(mono, "OnDisable");
            }
            if (mono.m_Awoken)
                Send(mono, "OnDestroy");
            StopCoroutines(mono);
        }
    }
}
