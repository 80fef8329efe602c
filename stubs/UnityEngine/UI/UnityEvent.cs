// Stand-in for Unity's UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T0>): runtime and persistent listeners, really invoked.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private struct PersistentCall
        {
            public Object Target;
            public string MethodName;
            public object Argument;
            public bool HasArgument;
        }

        private readonly List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        private readonly List<Delegate> m_Calls = new List<Delegate>();

        // Stand-in hook for views (an inspector-wired call): target.methodName() with the event's arguments, or with one fixed argument.
        internal void AddPersistentListener(Object target, string methodName)
        {
            m_PersistentCalls.Add(new PersistentCall { Target = target, MethodName = methodName });
        }

        internal void AddPersistentListener(Object target, string methodName, object argument)
        {
            m_PersistentCalls.Add(new PersistentCall { Target = target, MethodName = methodName, Argument = argument, HasArgument = true });
        }

        public void RemoveAllListeners()
        {
            m_Calls.Clear();
        }

        private protected void AddCall(Delegate call)
        {
            m_Calls.Add(call);
        }

        // A clone's own event: the persistent calls copied with their targets remapped, no runtime listeners (as Instantiate does).
        internal T CloneFor<T>(Func<Object, Object> remap) where T : UnityEventBase, new()
        {
            var clone = new T();
            foreach (var call in m_PersistentCalls)
            {
                var copy = call;
                copy.Target = call.Target is null ? null : remap(call.Target);
                clone.m_PersistentCalls.Add(copy);
            }
            return clone;
        }

        // Runs the persistent calls, then gives the runtime listeners to call, skipping those whose target Object is destroyed.
        private protected IEnumerable<T> InvokePersistentAndGetCalls<T>(object[] args) where T : Delegate
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.Target == null)
                {
                    continue;
                }
                object[] callArgs = call.HasArgument ? new[] { call.Argument } : args;
                MethodInfo method = FindMethod(call.Target.GetType(), call.MethodName, callArgs.Length);
                if (method == null && (method = FindMethod(call.Target.GetType(), call.MethodName, 0)) != null)
                {
                    callArgs = Array.Empty<object>();
                }
                if (method == null)
                {
                    Debug.LogWarning($"Missing persistent listener {call.Target.GetType().Name}.{call.MethodName}");
                    continue;
                }
                method.Invoke(method.IsStatic ? null : call.Target, BindingFlags.DoNotWrapExceptions, null, callArgs, null);
            }
            // This list is copied only after the persistent calls have run, so a listener they add
            // runs in this same Invoke and one they remove does not; Unity fixes the whole call
            // list before any call runs.
            foreach (var call in m_Calls.ToArray())
            {
                var target = call.Target as Object;
                if (ReferenceEquals(target, null) || target != null)
                {
                    yield return (T)call;
                }
            }
        }

        private static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            for (; type != null; type = type.BaseType)
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Matching is by name and parameter count only; Unity also checks the
                    // parameter types.
                    if (method.Name == name && method.GetParameters().Length == parameterCount)
                    {
                        return method;
                    }
                }
            }
            return null;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            AddCall(call);
        }

        public void Invoke()
        {
            foreach (var call in InvokePersistentAndGetCalls<UnityAction>(Array.Empty<object>()))
            {
                call();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            AddCall(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (var call in InvokePersistentAndGetCalls<UnityAction<T0>>(new object[] { arg0 }))
            {
                call(arg0);
            }
        }
    }
}
