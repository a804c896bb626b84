// Stand-in for the engine's script component (not the real engine code): messages found by name, coroutines, Invoke timers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        // Every script component ever created and not yet destroyed, in creation order (the frame loop walks it).
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        [NonSerialized] internal bool m_awoken;
        [NonSerialized] internal bool m_started;
        // OnEnable has run and OnDisable has not run since.
        [NonSerialized] internal bool m_enabledState;
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        [NonSerialized] internal readonly List<InvokeEntry> m_invokes = new List<InvokeEntry>();

        public MonoBehaviour()
        {
            s_all.Add(this);
        }

        internal sealed class InvokeEntry
        {
            public string methodName;
            public float time;
            public float repeatRate;
        }

        // ---- messages ----

        /// <summary>The parameterless method of that name the engine would call, declared anywhere in the class chain.</summary>
        internal static MethodInfo FindMessage(Type type, string name)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, name);
            if (s_messages.TryGetValue(key, out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == name && method.GetParameters().Length == 0 && !method.IsGenericMethodDefinition)
                    {
                        found = method;
                        break;
                    }
                }
                if (found != null)
                {
                    break;
                }
            }
            s_messages[key] = found;
            return found;
        }

        /// <summary>Calls the message if the class has it; an exception is logged, as the engine does.</summary>
        internal bool SendEngineMessage(string name)
        {
            MethodInfo method = FindMessage(GetType(), name);
            if (method == null)
            {
                return false;
            }
            try
            {
                object result = method.Invoke(this, null);
                if (result is IEnumerator routine && !m_destroyed)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
            return true;
        }

        /// <summary>Calls a one-argument message (such as OnTriggerStay(Collider)) if the class has it; an exception is logged.</summary>
        internal void SendEngineMessage(string name, object argument)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name != name || parameters.Length != 1 || !parameters[0].ParameterType.IsInstanceOfType(argument))
                    {
                        continue;
                    }
                    try
                    {
                        method.Invoke(this, new[] { argument });
                    }
                    catch (TargetInvocationException exception)
                    {
                        Debug.LogException(exception.InnerException ?? exception);
                    }
                    return;
                }
            }
        }

        internal void AwakeAndEnable()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                SendEngineMessage("Awake");
            }
            if (enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy)
            {
                Enable();
            }
        }

        internal void Enable()
        {
            if (!m_enabledState)
            {
                m_enabledState = true;
                SendEngineMessage("OnEnable");
            }
        }

        internal void Disable()
        {
            if (m_enabledState)
            {
                m_enabledState = false;
                SendEngineMessage("OnDisable");
            }
        }

        internal void CallDestroyMessage()
        {
            if (m_awoken && !m_destroyed)
            {
                m_awoken = false;
                SendEngineMessage("OnDestroy");
            }
            m_invokes.Clear();
            s_all.Remove(this);
        }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            // The routine starts even when the component's game object is inactive, unlike Unity,
            // which logs an error and returns null in that case.
            Coroutine coroutine = new Coroutine(this, routine);
            m_coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.m_done = true;
                m_coroutines.Remove(routine);
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine coroutine in m_coroutines.ToArray())
            {
                if (coroutine.m_stack.Count > 0 && coroutine.m_stack.ToArray()[coroutine.m_stack.Count - 1] == routine)
                {
                    StopCoroutine(coroutine);
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in m_coroutines)
            {
                coroutine.m_done = true;
            }
            m_coroutines.Clear();
        }

        // ---- Invoke timers ----

        public void Invoke(string methodName, float time)
        {
            m_invokes.Add(new InvokeEntry { methodName = methodName, time = Time.time + time, repeatRate = -1f });
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            // A repeatRate of zero or less makes a one-shot timer in this stub, because
            // RunDueInvokes repeats only for a positive rate, unlike Unity, which throws a
            // UnityException for such a rate.
            m_invokes.Add(new InvokeEntry { methodName = methodName, time = Time.time + time, repeatRate = repeatRate });
        }

        public void CancelInvoke()
        {
            m_invokes.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            m_invokes.RemoveAll(entry => entry.methodName == methodName);
        }

        /// <summary>Runs the Invoke timers that are due (once per frame).</summary>
        internal void RunDueInvokes()
        {
            foreach (InvokeEntry entry in m_invokes.ToArray())
            {
                if (m_destroyed || !m_invokes.Contains(entry) || entry.time > Time.time)
                {
                    continue;
                }
                if (entry.repeatRate > 0f)
                {
                    entry.time += entry.repeatRate;
                }
                else
                {
                    m_invokes.Remove(entry);
                }
                // A name with no parameterless method is skipped silently, since SendEngineMessage
                // just returns false, unlike Unity, which logs an error that the method couldn't
                // be called.
                SendEngineMessage(entry.methodName);
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        // What the routine waits for: null (next frame), a time, the end of the frame, or another coroutine.
        internal float m_resumeTime;
        internal int m_resumeFrame;
        internal bool m_waitEndOfFrame;
        internal Coroutine m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal bool IsReady(bool endOfFrame)
        {
            if (m_done || m_waitEndOfFrame != endOfFrame)
            {
                return false;
            }
            if (m_waitFor != null && !m_waitFor.m_done)
            {
                return false;
            }
            return Time.frameCount >= m_resumeFrame && Time.time >= m_resumeTime;
        }

        /// <summary>Runs the routine to its next yield.</summary>
        internal void Step()
        {
            m_waitFor = null;
            m_waitEndOfFrame = false;
            m_resumeTime = 0f;
            m_resumeFrame = Time.frameCount + 1;
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    Finish();
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0)
                    {
                        Finish();
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait)
                {
                    m_resumeTime = Time.time + wait.m_Seconds;
                }
                else if (current is WaitForEndOfFrame)
                {
                    m_waitEndOfFrame = true;
                    m_resumeFrame = Time.frameCount;
                }
                else if (current is Coroutine other)
                {
                    m_waitFor = other;
                }
                // null or anything else: the next frame.
                return;
            }
        }

        private void Finish()
        {
            m_done = true;
            m_owner.m_coroutines.Remove(this);
        }
    }
}
