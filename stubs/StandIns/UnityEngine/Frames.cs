// Stand-in for Unity's player loop: Frames steps Time, Start/Update/coroutines/LateUpdate and deferred destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        private static readonly List<Object> s_Objects = new List<Object>();
        private static readonly List<Component> s_Components = new List<Component>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();

        /// <summary>One frame: Time, Start (components not started yet, in creation order), Update,
        /// coroutines, LateUpdate, then the destroys queued since the last flush.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            // Unlike Unity's player loop, a step sends no FixedUpdate and runs no physics; it
            // drives only Start, Update, coroutines and LateUpdate.
            Time.Advance(deltaTime);
            var components = s_Components.ToArray();
            foreach (var c in components)
            {
                if (c.m_Destroyed || !c.m_Live || c.m_Started) continue;
                c.m_Started = true;
                Lifecycle.Send(c, "Start");
            }
            foreach (var c in components)
                if (!c.m_Destroyed && c.m_Live && c.m_Started) Lifecycle.Send(c, "Update");
            foreach (var co in s_Coroutines.ToArray())
                if (!co.m_Done && co.Ready) co.Advance();
            s_Coroutines.RemoveAll(co => co.m_Done);
            foreach (var c in components)
                if (!c.m_Destroyed && c.m_Live && c.m_Started) Lifecycle.Send(c, "LateUpdate");
            FlushDestroys();
        }

        /// <summary>Steps until at least the given unscaled time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            if (deltaTime <= 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            double end = Time.s_UnscaledTime + seconds - 1e-6;
            while (Time.s_UnscaledTime < end) Step(deltaTime);
        }

        /// <summary>Runs every queued Object.Destroy now (OnDisable, OnDestroy, detach, mark destroyed).</summary>
        public static void FlushDestroys()
        {
            int guard = 0;
            while (s_PendingDestroy.Count > 0 && guard++ < 100)
            {
                var batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var o in batch)
                {
                    o.m_DestroyPending = false;
                    Object.DestroyNow(o);
                }
            }
            Compact();
        }

        private static void Compact()
        {
            s_Objects.RemoveAll(o => o.m_Destroyed);
            s_Components.RemoveAll(c => c.m_Destroyed);
        }

        internal static void RegisterObject(Object o) => s_Objects.Add(o);
        internal static void RegisterComponent(Component c)
        {
            if (!(c is Transform)) s_Components.Add(c);
        }
        internal static void RegisterCoroutine(Coroutine co) => s_Coroutines.Add(co);
        internal static void QueueDestroy(Object o) => s_PendingDestroy.Add(o);

        /// <summary>Live objects of a type; components and GameObjects only when active in hierarchy unless includeInactive.</summary>
        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            foreach (var o in s_Objects.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                if (o is GameObject go)
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                }
                else if (o is Component c)
                {
                    if (c.m_GameObject == null || (!includeInactive && !c.m_GameObject.activeInHierarchy)) continue;
                }
                yield return o;
            }
        }
    }

    /// <summary>Lifecycle messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) found by
    /// reflection on components and ScriptableObjects: any access level, declared on the type or a base,
    /// the most-derived declaration wins (a virtual is invoked virtually, so base.X() chains work).</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static MethodInfo Find(Type type, string message)
        {
            var key = (type, message);
            if (s_Methods.TryGetValue(key, out var m)) return m;
            m = null;
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(message, Flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract) break;
                m = null;
            }
            s_Methods[key] = m;
            return m;
        }

        /// <summary>Calls the message if the type has it; an exception is printed and swallowed, like Unity.</summary>
        internal static void Send(Object target, string message)
        {
            var m = Find(target.GetType(), message);
            if (m == null) return;
            object result;
            try
            {
                result = m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // Exceptions are written to the process's standard error stream, whereas Unity
                // writes them to its own log.
                Console.Error.WriteLine("Exception in " + target.GetType().FullName + "." + message + ": " + (e.InnerException ?? e));
                return;
            }
            // Here any lifecycle method that returns an IEnumerator is started as a coroutine,
            // whatever its name. Unity does this for Start, but it does not run Update or
            // LateUpdate as coroutines.
            if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        /// <summary>Awake on first activity, then OnEnable/OnDisable so that the component is live exactly while it is
        /// active in hierarchy, enabled and not being destroyed. Coroutines stop when the object goes inactive.</summary>
        internal static void Refresh(Component c)
        {
            if (c is Transform || c.m_Destroyed) return;
            var go = c.m_GameObject;
            if (go == null) return;
            bool active = !c.m_Dying && !go.m_Dying && !go.m_Destroyed && go.activeInHierarchy;
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                Send(c, "Awake");
                if (c.m_Destroyed) return;
                active = !c.m_Dying && !go.m_Dying && !go.m_Destroyed && go.activeInHierarchy;
            }
            bool want = active && c.EnabledForMessages;
            if (want && !c.m_Live)
            {
                c.m_Live = true;
                Send(c, "OnEnable");
            }
            else if (!want && c.m_Live)
            {
                c.m_Live = false;
                Send(c, "OnDisable");
            }
            if (!active && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }

    public static class Time
    {
        internal static double s_Time, s_UnscaledTime;

        public static float time => (float)s_Time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            // The step is used as given, with no cap like Unity's maximumDeltaTime. So at
            // timeScale 1, Step(1f) moves both clocks forward a full second. Time and frameCount
            // change only when Step is called.
            deltaTime = dt * timeScale;
            s_UnscaledTime += dt;
            s_Time += deltaTime;
            frameCount++;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>A running routine: a stack of enumerators (a yielded IEnumerator runs nested, at once).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal bool m_Done;
        private int m_WaitFrame;
        private double m_ResumeAt;
        private Coroutine m_WaitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        /// <summary>Resumes in a later frame, once the scaled time and the awaited coroutine allow.</summary>
        internal bool Ready => Time.frameCount > m_WaitFrame
                               && Time.s_Time >= m_ResumeAt
                               && (m_WaitingOn == null || m_WaitingOn.m_Done);

        internal void Advance()
        {
            if (m_Owner.m_Destroyed || m_Owner.m_Dying || !m_Owner.gameObject.activeInHierarchy)
            {
                Stop();
                return;
            }
            while (!m_Done)
            {
                var top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Exception in coroutine of " + m_Owner.GetType().FullName + ": " + e);
                    Finish();
                    return;
                }
                if (m_Done) return; // stopped from inside
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Finish(); return; }
                    continue;
                }
                var y = top.Current;
                m_WaitFrame = Time.frameCount;
                m_ResumeAt = double.NegativeInfinity;
                m_WaitingOn = null;
                switch (y)
                {
                    case IEnumerator nested:
                        m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        m_ResumeAt = Time.s_Time + w.m_Seconds;
                        return;
                    case Coroutine other:
                        if (!other.m_Done)
                        {
                            m_WaitingOn = other;
                            other.m_Waiters.Add(this);
                        }
                        return;
                    default:
                        return; // null or anything else: next frame
                }
            }
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Owner.m_Coroutines?.Remove(this);
        }

        private void Finish()
        {
            Stop();
            // A coroutine waiting on this one resumes right away, like Unity.
            foreach (var w in m_Waiters.ToArray())
            {
                if (w.m_Done || w.m_WaitingOn != this) continue;
                w.m_WaitingOn = null;
                w.m_WaitFrame = -1;
                w.Advance();
            }
            m_Waiters.Clear();
        }
    }
}
