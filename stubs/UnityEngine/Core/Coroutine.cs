// Stand-in for Unity's UnityEngine.YieldInstruction, Coroutine and WaitForEndOfFrame (coroutines stepped by the frame loop).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool Done;
        internal bool AtEndOfFrame;
        internal int ResumeFrame;
        internal Coroutine WaitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            m_Stack.Push(routine);
        }

        internal bool Ready => !Done && !AtEndOfFrame && (WaitingFor is null ? ResumeFrame <= Time.frameCount : WaitingFor.Done);

        // Runs the routine (and nested routines) up to its next yield.
        internal void Step()
        {
            AtEndOfFrame = false;
            WaitingFor = null;
            while (m_Stack.Count > 0)
            {
                var routine = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    break;
                }
                if (Done)
                    return;
                if (!moved)
                {
                    m_Stack.Pop();
                    continue;
                }
                switch (routine.Current)
                {
                    case IEnumerator nested:
                        m_Stack.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.Done)
                            continue;
                        WaitingFor = other;
                        return;
                    case WaitForEndOfFrame _:
                        AtEndOfFrame = true;
                        return;
                    default:
                        ResumeFrame = Time.frameCount + 1;
                        return;
                }
            }
            Done = true;
            foreach (var waiting in PlayerLoopStandIn.Coroutines.ToArray())
                if (waiting.WaitingFor == this && !waiting.Done)
                    waiting.Step();
        }
    }
}
