// Stand-in only (no Unity counterpart): the frame driver that plays Unity's player loop for example/ and tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static class Engine
    {
        sealed class PendingInvoke
        {
            public MonoBehaviour owner;
            public string method;
            public double at;
            public float rate; // < 0: once
            public bool cancelled;
        }

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        static readonly List<KeyValuePair<Object, double>> pendingDestroys = new List<KeyValuePair<Object, double>>();
        static double fixedAccumulator;

        // Exceptions thrown by script messages, coroutines and invokes (logged and kept going, as Unity does).
        public static readonly List<Exception> Exceptions = new List<Exception>();

        // One frame: Start (once), FixedUpdate and a physics step (per fixed step), Update, due Invokes, coroutines, LateUpdate,
        // then the Destroys that are due.
        public static void RunFrame(float dt = 0.02f)
        {
            Time.Advance(dt);
            behaviours.RemoveAll(b => !b.engineAlive);
            MonoBehaviour[] frame = behaviours.ToArray();

            foreach (MonoBehaviour b in frame)
            {
                if (!b.engineAlive || b.engineStarted || !b.engineAwoken || !b.isActiveAndEnabled) continue;
                b.engineStarted = true;
                if (b.CallMessage("Start") is IEnumerator routine) b.StartCoroutine(routine);
            }

            fixedAccumulator += dt;
            int steps = 0;
            Time.SetDelta(Time.fixedDeltaTime);
            // At most 50 fixed steps run in one frame, and any time left over stays in the
            // accumulator for later frames; Unity instead limits the catch-up through
            // Time.maximumDeltaTime. Example: with an empty accumulator, a fixed step of 0.02 and
            // dt of 2, this runs 50 steps and carries about 1 second into the following frames.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6 && steps++ < 50)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Send(frame, "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            if (fixedAccumulator < 0) fixedAccumulator = 0;
            Time.SetDelta(dt);

            Send(frame, "Update");
            RunInvokes();
            RunCoroutines();
            Send(frame, "LateUpdate");
            RunDestroys();
        }

        public static void RunFrames(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++) RunFrame(dt);
        }

        public static void RunFor(float seconds, float dt = 0.02f)
        {
            double end = Time.now + seconds - 1e-6;
            while (Time.now < end) RunFrame(dt);
        }

        // Destroys every object (OnDisable/OnDestroy run) and resets Time, Random and the loop's state.
        public static void Reset()
        {
            foreach (Object o in Object.AllLive)
                if (o is GameObject go && go.engineAlive && (object)go.transform.parentTransform == null) go.EngineDestroy();
            Object.ClearRegistry();
            behaviours.Clear();
            coroutines.Clear();
            invokes.Clear();
            pendingDestroys.Clear();
            Exceptions.Clear();
            fixedAccumulator = 0;
            Time.Reset();
            Random.InitState(0);
        }

        static void Send(MonoBehaviour[] frame, string message)
        {
            foreach (MonoBehaviour b in frame)
                if (b.engineAlive && b.engineStarted && b.isActiveAndEnabled) b.CallMessage(message);
        }

        internal static void RegisterBehaviour(MonoBehaviour b) => behaviours.Add(b);

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        internal static object Call(object target, MethodInfo method, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (Exception e)
            {
                Report(e);
                return null;
            }
        }

        // A new instance through its parameterless constructor (any access), else an uninitialized one.
        internal static object CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) return ctor.Invoke(null);
            object o = FormatterServices.GetUninitializedObject(type);
            if (o is Object uo) uo.RegisterObject();
            if (o is Behaviour b) b.engineEnabled = true;
            return o;
        }

        // --- Destroy ---

        internal static void ScheduleDestroy(Object obj, double at) => pendingDestroys.Add(new KeyValuePair<Object, double>(obj, at));

        static void RunDestroys()
        {
            for (int round = 0; round < 10; round++)
            {
                List<KeyValuePair<Object, double>> due = pendingDestroys.FindAll(p => p.Value <= Time.now + 1e-6);
                if (due.Count == 0) return;
                pendingDestroys.RemoveAll(p => p.Value <= Time.now + 1e-6);
                foreach (KeyValuePair<Object, double> p in due)
                    if (p.Key) p.Key.EngineDestroy();
            }
        }

        // --- Coroutines ---

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be engineStarted because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(owner, routine);
            coroutines.Add(c);
            c.Step();
            return c;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && routine.owner == owner) routine.Stop();
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines)
                if (ReferenceEquals(c.owner, owner)) c.Stop();
        }

        // Each waiting coroutine resumes at most once a frame; one waiting on another resumes in the frame
        // the other ends.
        static void RunCoroutines()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                bool anyEnded = false;
                foreach (Coroutine c in coroutines.ToArray())
                {
                    if (c.finished) continue;
                    if (!c.owner || !c.owner.gameObject.activeInHierarchy)
                    {
                        c.Stop();
                        continue;
                    }
                    if (c.lastStepFrame < Time.frameCount && c.Ready)
                    {
                        c.Step();
                        anyEnded |= c.finished;
                    }
                }
                coroutines.RemoveAll(c => c.finished);
                if (!anyEnded) return;
            }
        }

        // --- Invoke ---

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float rate)
        {
            invokes.Add(new PendingInvoke { owner = owner, method = method, at = Time.now + delay, rate = rate });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            foreach (PendingInvoke p in invokes)
                if (ReferenceEquals(p.owner, owner) && (method == null || p.method == method)) p.cancelled = true;
            invokes.RemoveAll(p => p.cancelled);
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            invokes.Exists(p => !p.cancelled && ReferenceEquals(p.owner, owner) && p.method == method);

        // Due invokes run whether or not the behaviour is enabled, until cancelled or destroyed.
        static void RunInvokes()
        {
            foreach (PendingInvoke p in invokes.ToArray())
            {
                for (int n = 0; n < 1000 && !p.cancelled && p.at <= Time.now + 1e-6; n++)
                {
                    if (!p.owner)
                    {
                        p.cancelled = true;
                        break;
                    }
                    if (p.rate < 0) p.cancelled = true;
                    else p.at += Math.Max(p.rate, 1e-3);
                    MethodInfo m = MonoBehaviour.FindMethod(p.owner.GetType(), p.method, 0);
                    if (m == null)
                    {
                        Debug.LogError("Trying to Invoke method: " + p.owner.GetType().Name + "." + p.method + " couldn't be called.");
                        p.cancelled = true;
                        break;
                    }
                    Call(p.owner, m, null);
                }
            }
            invokes.RemoveAll(p => p.cancelled);
        }
    }
}
