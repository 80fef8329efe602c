// Stand-in for Unity's UnityEngine.MonoBehaviour (lifecycle state, Invoke, coroutines).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_OnEnableCalled;
        internal bool m_Started;

        public void Invoke(string methodName, float time)
        {
            PlayerLoopStandIn.Invokes.Add(new PlayerLoopStandIn.Invocation { Target = this, Method = methodName, Due = Time.time + time });
        }

        public void CancelInvoke(string methodName)
        {
            PlayerLoopStandIn.Invokes.RemoveAll(i => ReferenceEquals(i.Target, this) && i.Method == methodName);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            PlayerLoopStandIn.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        // Delivers Awake (first time the object is active) and OnEnable/OnDisable when active-and-enabled changes.
        internal void RefreshState()
        {
            var go = m_GameObject;
            if (m_Destroyed || go is null)
                return;
            if (!m_Awoken && go.activeInHierarchy)
            {
                m_Awoken = true;
                PlayerLoopStandIn.Send(this, "Awake");
            }
            bool on = m_Enabled && go.activeInHierarchy;
            if (!go.activeInHierarchy)
                PlayerLoopStandIn.StopCoroutines(this);
            if (on == m_OnEnableCalled)
                return;
            m_OnEnableCalled = on;
            PlayerLoopStandIn.Send(this, on ? "OnEnable" : "OnDisable");
        }
    }
}
