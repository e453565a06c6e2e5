// Stand-in for Unity's Object (UnityEngine): names, instance ids, Unity's null, Destroy and the live-object registry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        static int nextInstanceId;
        static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        // The live colliders again, so that the physics step (which looks them up every step) needn't walk every object.
        static readonly SortedDictionary<int, Object> liveColliders = new SortedDictionary<int, Object>();

        // Counts objects made and destroyed, activations and re-parentings, so a query may keep what it found
        // while nothing has changed (the physics queries keep their list of live colliders so).
        internal static int engineChanges;

        internal int engineId;
        internal bool engineAlive;
        internal string engineName = "";

        public Object() { RegisterObject(); }

        // Gives the object its id and makes it live (also used for clones made without a constructor).
        internal void RegisterObject()
        {
            engineId = ++nextInstanceId;
            engineAlive = true;
            if (engineName == null) engineName = "";
            live[engineId] = this;
            engineChanges++;
            if (this is Collider) liveColliders[engineId] = this;
        }

        // Stand-in only: every live Object in creation order (for FindObjectsOfType and Resources).
        public static IEnumerable<Object> AllLive => new List<Object>(live.Values);

        public string name
        {
            get => this is Component c && (object)c.gameObject != null ? c.gameObject.engineName : engineName;
            set
            {
                if (this is Component c && (object)c.gameObject != null) c.gameObject.engineName = value;
                else engineName = value;
            }
        }

        public int GetInstanceID() => engineId;

        static bool IsNull(Object o) => (object)o == null || !o.engineAlive;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode() => engineId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Takes effect at the end of the frame (after `t` seconds).
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, Time.now + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.EngineDestroy();
        }

        // Marks this object destroyed; GameObject and Component extend it with their lifecycles.
        internal virtual void EngineDestroy() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            engineAlive = false;
            live.Remove(engineId);
            liveColliders.Remove(engineId);
            engineChanges++;
        }

        // Only objects on active GameObjects (like Unity; assets and plain objects always count).
        static bool IsFindable(Object o)
        {
            if (o is Component c) return (object)c.gameObject != null && c.gameObject.activeInHierarchy;
            if (o is GameObject g) return g.activeInHierarchy;
            return true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in (typeof(Collider).IsAssignableFrom(typeof(T)) ? liveColliders : live).Values)
                if (o is T t && IsFindable(o)) found.Add(t);
            return found.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in live.Values)
                if (o is T t && IsFindable(o)) return t;
            return null;
        }

        // Stand-in only: forget every object (Engine.Reset).
        internal static void ClearRegistry()
        {
            foreach (Object o in new List<Object>(live.Values)) o.engineAlive = false;
            live.Clear();
            liveColliders.Clear();
            nextInstanceId = 0;
        }
    }
}
