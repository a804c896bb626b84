// Stand-in for the engine's player loop (not the real engine code): the host runs frames and quits through EngineHost.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Seconds each frame adds to the clock.</summary>
        public static float FrameSeconds { get; set; } = 0.02f;

        /// <summary>
        /// One frame: Start on new scripts, FixedUpdate, trigger messages, Update, due Invoke timers, coroutines, LateUpdate,
        /// OnRenderObject per camera, OnGUI, end-of-frame coroutines, then pending Destroy calls; input "this frame" states clear.
        /// </summary>
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame();
            }
        }

        private static void RunFrame()
        {
            Time.Advance(FrameSeconds);
            GL.Lines.Clear();

            foreach (MonoBehaviour behaviour in Live())
            {
                if (!behaviour.m_started && IsRunning(behaviour))
                {
                    behaviour.m_started = true;
                    behaviour.SendEngineMessage("Start");
                }
            }
            // FixedUpdate runs exactly once per frame in this stub, unlike Unity, which runs it
            // zero or more times per frame depending on the fixed timestep.
            Send("FixedUpdate");
            Physics.SimulateTriggers();
            Send("Update");
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.m_invokes.Count > 0 && behaviour.m_gameObject != null && behaviour.m_gameObject.activeInHierarchy)
                {
                    behaviour.RunDueInvokes();
                }
            }
            RunCoroutines(false);
            Send("LateUpdate");
            Render();
            GUI.BeginFrameRecording();
            Send("OnGUI");
            RunCoroutines(true);
            Object.ProcessPendingDestroys();
            Input.EndFrame();
        }

        /// <summary>Quits: every remaining game object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.m_awoken)
                {
                    behaviour.SendEngineMessage("OnApplicationQuit");
                }
            }
            foreach (Object o in Object.s_live.ToArray())
            {
                if (o is GameObject go && !go.m_destroyed && go.transform.m_parent == null)
                {
                    go.DestroyImmediateInternal();
                }
            }
            Object.s_pendingDestroy.Clear();
        }

        // Rendering: for each enabled camera, OnRenderObject with Camera.current set.
        private static void Render()
        {
            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                Camera.current = camera;
                Send("OnRenderObject");
            }
            Camera.current = null;
        }

        private static MonoBehaviour[] Live()
        {
            return MonoBehaviour.s_all.ToArray();
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return !behaviour.m_destroyed && behaviour.m_enabledState && behaviour.m_gameObject != null && behaviour.m_gameObject.activeInHierarchy;
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.m_started && IsRunning(behaviour))
                {
                    behaviour.SendEngineMessage(message);
                }
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.m_coroutines.Count == 0 || behaviour.m_destroyed)
                {
                    continue;
                }
                foreach (Coroutine coroutine in behaviour.m_coroutines.ToArray())
                {
                    if (coroutine.IsReady(endOfFrame))
                    {
                        coroutine.Step();
                    }
                }
            }
        }
    }
}
