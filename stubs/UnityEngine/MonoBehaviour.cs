// Stand-in for Unity's MonoBehaviour (UnityEngine): script messages found by reflection, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool engineAwoken;
        internal bool engineEnableCalled;
        internal bool engineStarted;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);

        // The object became active in the hierarchy: Awake once, then OnEnable if enabled.
        internal void EngineActivate()
        {
            if (!engineAwoken)
            {
                engineAwoken = true;
                CallMessage("Awake");
                if (!engineAlive) return;
            }
            if (engineEnabled && !engineEnableCalled && engineGameObject.activeInHierarchy)
            {
                engineEnableCalled = true;
                CallMessage("OnEnable");
            }
        }

        // The object left the hierarchy's active part (or is being destroyed).
        internal void EngineDeactivate()
        {
            Engine.StopAllCoroutines(this);
            if (!engineEnableCalled) return;
            engineEnableCalled = false;
            CallMessage("OnDisable");
        }

        internal void EngineEnabledChanged()
        {
            if (!engineAlive || (object)engineGameObject == null || !engineGameObject.activeInHierarchy) return;
            if (engineEnabled)
            {
                if (!engineAwoken) EngineActivate();
                else if (!engineEnableCalled)
                {
                    engineEnableCalled = true;
                    CallMessage("OnEnable");
                }
            }
            else if (engineEnableCalled)
            {
                engineEnableCalled = false;
                CallMessage("OnDisable");
            }
        }

        static readonly Dictionary<(Type, string, int), MethodInfo> messageCache = new Dictionary<(Type, string, int), MethodInfo>();

        // The most derived instance method of that name (any access) taking no argument or one argument.
        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (messageCache.TryGetValue(key, out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == argCount && !m.ContainsGenericParameters)
                    {
                        found = m;
                        break;
                    }
                }
            }
            messageCache[key] = found;
            return found;
        }

        // Calls a Unity message if this script declares it; exceptions are logged like Unity does.
        internal object CallMessage(string name)
        {
            MethodInfo m = FindMethod(GetType(), name, 0);
            return m == null ? null : Engine.Call(this, m, null);
        }

        internal void CallMessage(string name, object arg)
        {
            MethodInfo m = FindMethod(GetType(), name, 1);
            if (m != null)
            {
                Type p = m.GetParameters()[0].ParameterType;
                if (arg == null || p.IsInstanceOfType(arg)) Engine.Call(this, m, new[] { arg });
                return;
            }
            m = FindMethod(GetType(), name, 0);
            if (m != null) Engine.Call(this, m, null);
        }
    }
}
