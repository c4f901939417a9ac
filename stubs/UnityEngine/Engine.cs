// Stand-in for the part of the Unity engine that drives scripts: it calls the Unity messages of
// live behaviours by name and steps Time. The host side (example, tests) calls Frame and FixedStep.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        private static readonly List<(float time, Action action)> Scheduled = new List<(float, Action)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Behaviour b) => Behaviours.Add(b);

        internal static void Schedule(float time, Action action) => Scheduled.Add((time, action));

        /// <summary>Calls a parameterless Unity message (public or not, declared on any base class).</summary>
        internal static void Send(Behaviour b, string message)
        {
            MethodInfo method = Find(b.GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception thrown by a script and goes on with the next one.
                Debug.LogException(e.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            return method;
        }

        private static List<Behaviour> Live()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            return Behaviours.Where(b => b.isActiveAndEnabled).ToList();
        }

        private static void StartPending(List<Behaviour> live)
        {
            foreach (Behaviour b in live.Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
        }

        /// <summary>One rendered frame of deltaTime seconds (scaled by Time.timeScale): Start, Update, LateUpdate, then OnGUI once per IMGUI event.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            List<Behaviour> live = Live();
            StartPending(live);
            RunScheduled();
            foreach (Behaviour b in Live())
            {
                Send(b, "Update");
            }

            foreach (Behaviour b in Live())
            {
                Send(b, "LateUpdate");
            }

            Gui(Event.current ?? new Event { type = EventType.Repaint });
            Input.EndFrame();
        }

        /// <summary>Runs OnGUI on every live behaviour for one IMGUI event.</summary>
        public static void Gui(Event e)
        {
            Event.current = e;
            GUI.Drawn.Clear();
            foreach (Behaviour b in Live())
            {
                Send(b, "OnGUI");
            }

            Event.current = null;
        }

        /// <summary>One physics step of Time.fixedDeltaTime: FixedUpdate on every live behaviour; none while Time.timeScale is 0.</summary>
        public static void FixedStep()
        {
            if (Time.timeScale == 0f)
            {
                return;
            }

            Time.AdvanceFixed();
            List<Behaviour> live = Live();
            StartPending(live);
            foreach (Behaviour b in Live())
            {
                Send(b, "FixedUpdate");
            }
        }

        private static void RunScheduled()
        {
            foreach (var entry in Scheduled.Where(s => s.time <= Time.time).ToList())
            {
                Scheduled.Remove(entry);
                entry.action();
            }
        }

        /// <summary>Destroys every game object and forgets all behaviours, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToList())
            {
                if (go && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }

            Behaviours.Clear();
            Scheduled.Clear();
            Time.Reset();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float fixedTime { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedUnscaledTime { get; private set; }

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void AdvanceFixed()
        {
            fixedTime += fixedDeltaTime * timeScale;
            fixedUnscaledTime += fixedDeltaTime;
            deltaTime = fixedDeltaTime * timeScale;
            time = Math.Max(time, fixedTime);
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = fixedUnscaledTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
