// Stand-in for Unity's Object.Instantiate (UnityEngine): copies a GameObject hierarchy with its components' serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object =>
            (T)Clone(original, c => Place(c.src, c.dst, null, true));

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Clone(original, c => Place(c.src, c.dst, parent, instantiateInWorldSpace));

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, c =>
            {
                c.dst.localScaleValue = c.src.localScaleValue;
                if ((object)parent != null && parent.engineAlive) c.dst.Link(parent);
                c.dst.position = position;
                c.dst.rotation = rotation;
            });

        // No parent: the copy stands where the original stands in the world. With a parent: at the original's
        // world pose (instantiateInWorldSpace) or with the original's local values under the parent.
        static void Place(Transform src, Transform dst, Transform parent, bool worldSpace)
        {
            if ((object)parent != null && !parent.engineAlive) parent = null;
            if ((object)parent != null && !worldSpace)
            {
                dst.localPositionValue = src.localPositionValue;
                dst.localRotationValue = src.localRotationValue;
                dst.localScaleValue = src.localScaleValue;
                dst.Link(parent);
                return;
            }
            dst.localPositionValue = src.position;
            dst.localRotationValue = src.rotation;
            dst.localScaleValue = (object)parent == null ? src.localScaleValue : src.lossyScale;
            if ((object)parent != null) dst.Reparent(parent, true);
        }

        struct RootPair
        {
            public Transform src;
            public Transform dst;
        }

        static Object Clone(Object original, Action<RootPair> place)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject;
            if ((object)srcRoot == null && original is Component comp) srcRoot = comp.gameObject;
            if ((object)srcRoot == null)
            {
                Object copy = (Object)Engine.CreateInstance(original.GetType());
                Cloner.CopyFields(original, copy, null, 0);
                copy.engineName = original.engineName + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(Cloner.ByReference.Instance);
            GameObject dstRoot = CloneTree(srcRoot, null, map);
            dstRoot.engineName = srcRoot.engineName + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) Cloner.CopyFields(pair.Key, pair.Value, map, 0);
            place(new RootPair { src = srcRoot.transform, dst = dstRoot.transform });
            if (dstRoot.activeInHierarchy) dstRoot.ActivateTree();
            return map[original];
        }

        // Makes the objects and components (no messages yet) and records original -> copy.
        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject dst = new GameObject(src.engineName);
            if (src.transform.GetType() != typeof(Transform))
                dst.ReplaceTransform((Transform)Engine.CreateInstance(src.transform.GetType()));
            dst.activeSelfValue = src.activeSelfValue;
            dst.layer = src.layer;
            dst.tag = src.tag;
            Transform st = src.transform, dt = dst.transform;
            dt.localPositionValue = st.localPositionValue;
            dt.localRotationValue = st.localRotationValue;
            dt.localScaleValue = st.localScaleValue;
            if ((object)parent != null) dt.Link(parent);
            map[src] = dst;
            map[st] = dt;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component copy = (Component)Engine.CreateInstance(c.GetType());
                copy.EngineAttach(dst);
                if (c is Behaviour b) ((Behaviour)copy).engineEnabled = b.engineEnabled;
                map[c] = copy;
            }
            foreach (Transform child in st.children) CloneTree(child.engineGameObject, dt, map);
            return dst;
        }
    }

    // Field copying with Unity's serialization rules: public or [SerializeField] fields (every field of the
    // stand-ins' own types), not [NonSerialized], static or readonly; Objects remapped into the copy;
    // arrays, List<T>, plain classes and structs copied; delegates, dictionaries and other runtime-only
    // types keep the value the copy's constructor gave.
    static class Cloner
    {
        const int MaxDepth = 10;
        static readonly Assembly StubsAssembly = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> refCache = new Dictionary<Type, bool>();

        internal sealed class ByReference : IEqualityComparer<Object>
        {
            public static readonly ByReference Instance = new ByReference();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
        }

        static bool IsEngineBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(Transform) || t == typeof(GameObject);

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsSystem(Type t)
        {
            string ns = t.Namespace ?? "";
            return ns == "System" || ns.StartsWith("System.");
        }

        // Types whose fields Unity would not serialize.
        static bool IsSkipped(Type t)
        {
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(YieldInstruction).IsAssignableFrom(t) || t.IsPointer) return true;
            if (t.IsArray) return IsSkipped(t.GetElementType());
            if (IsList(t)) return IsSkipped(t.GetGenericArguments()[0]);
            if (IsSystem(t)) return !(t.IsPrimitive || t.IsEnum || t.IsValueType || t == typeof(string) || t == typeof(object));
            return false;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            List<FieldInfo> fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || IsSkipped(f.FieldType)) continue;
                    if (t.Assembly != StubsAssembly && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    fields.Add(f);
                }
            }
            return fieldCache[type] = fields.ToArray();
        }

        // Whether a struct holds references (else it is copied as is).
        static bool HasReferences(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (!t.IsValueType) return true;
            if (refCache.TryGetValue(t, out bool cached)) return cached;
            refCache[t] = false;
            bool any = false;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.FieldType == typeof(string) ? false : HasReferences(f.FieldType)) { any = true; break; }
            return refCache[t] = any;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in Fields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null stays null, even in a field of a plain class type; Unity gives such a field
            // of a [Serializable] class without [SerializeReference] a new default instance in the
            // copy.
            if (value == null) return null;
            if (value is Object o) return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is string) return value;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum) return value;
            if (t.IsArray)
            {
                Array array = (Array)value;
                Type element = t.GetElementType();
                // Arrays of rank above one are cloned here and copied into the clone, whereas
                // Unity does not serialize multidimensional arrays, so in Unity the copy would
                // keep the value its constructor gave.
                if (array.Rank != 1 || element == typeof(string) || !HasReferences(element)) return array.Clone();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                return copy;
            }
            if (IsList(t))
            {
                Type element = t.GetGenericArguments()[0];
                if (element == typeof(string) || !HasReferences(element)) return Activator.CreateInstance(t, value);
                IList copy = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map, depth));
                return copy;
            }
            if (IsSystem(t) || depth >= MaxDepth) return value;
            if (t.IsValueType)
            {
                if (!HasReferences(t)) return value;
                object boxed = RuntimeHelpers.GetObjectValue(value);
                CopyFields(value, boxed, map, depth + 1);
                return boxed;
            }
            // Any class outside the System namespaces is rebuilt here by its runtime type, even
            // without [Serializable] and even when the field is declared as a base class; Unity
            // copies only [Serializable] classes and, unless the field has [SerializeReference],
            // rebuilds them as the declared type.
            object clone = Engine.CreateInstance(t);
            CopyFields(value, clone, map, depth + 1);
            return clone;
        }
    }
}
