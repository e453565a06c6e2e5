// Stand-in for Unity's GameObject (UnityEngine): components, activation (Awake/OnEnable/OnDisable cascades), destruction.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool destroying;
        Transform transformValue;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            engineName = name;
            Transform t = new Transform();
            t.EngineAttach(this);
            transformValue = t;
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => transformValue;

        /// <summary>
        /// Any int is kept in this stub; Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored in this stub; Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformValue; (object)t != null; t = t.parentTransform)
                    if (!t.engineGameObject.activeSelfValue || !t.engineGameObject.engineAlive) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || !engineAlive) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            engineChanges++;
            bool after = activeInHierarchy;
            if (before == after) return;
            if (after) ActivateTree();
            else DeactivateTree();
        }

        // Awake (first time) and OnEnable for every behaviour that has just become active in the hierarchy.
        internal void ActivateTree()
        {
            foreach (Component c in components.ToArray())
            {
                if (!activeInHierarchy) return;
                if (c is MonoBehaviour mb && mb.engineAlive) mb.EngineActivate();
            }
            foreach (Transform child in transformValue.children.ToArray())
                if (child.engineGameObject.activeSelfValue && activeInHierarchy) child.engineGameObject.ActivateTree();
        }

        // OnDisable for every enabled behaviour below; their coroutines stop.
        internal void DeactivateTree()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && mb.engineAlive) mb.EngineDeactivate();
            foreach (Transform child in transformValue.children.ToArray())
                if (child.engineGameObject.activeSelfValue) child.engineGameObject.DeactivateTree();
        }

        internal override void EngineDestroy()
        {
            if (destroying) return;
            destroying = true;
            if (activeInHierarchy) DeactivateTree();
            Transform parent = transformValue.parentTransform;
            if ((object)parent != null) parent.children.Remove(transformValue);
            DestroyTree();
        }

        void DestroyTree()
        {
            destroying = true;
            foreach (Transform child in transformValue.children.ToArray()) child.engineGameObject.DestroyTree();
            // Every OnDestroy runs while the object's other components are still there, as in Unity.
            Component[] all = components.ToArray();
            foreach (Component c in all)
                if (c is MonoBehaviour mb && mb.engineAwoken) mb.CallMessage("OnDestroy");
            foreach (Component c in all) c.MarkDestroyed();
            MarkDestroyed();
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: " + componentType + " is not a component type");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformValue)) return transformValue;
                ReplaceTransform((Transform)Engine.CreateInstance(componentType));
                return transformValue;
            }
            // Components the type requires come first, when the object lacks them.
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { required.m_Type0, required.m_Type1, required.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            // There is no DisallowMultipleComponent check in this stub, so a second instance of
            // such a type is added; Unity refuses it, logs an error and returns null.
            Component component = (Component)Engine.CreateInstance(componentType);
            component.EngineAttach(this);
            if (component is MonoBehaviour mb && activeInHierarchy) mb.EngineActivate();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Swaps the Transform for a subclass (RectTransform), keeping place and children.
        internal void ReplaceTransform(Transform t)
        {
            Transform old = transformValue;
            t.localPositionValue = old.localPositionValue;
            t.localRotationValue = old.localRotationValue;
            t.localScaleValue = old.localScaleValue;
            t.parentTransform = old.parentTransform;
            if ((object)old.parentTransform != null)
                old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = t;
            t.children = old.children;
            foreach (Transform child in t.children) child.parentTransform = t;
            old.children = new List<Transform>();
            old.parentTransform = null;
            t.engineGameObject = this;
            components[components.IndexOf(old)] = t;
            transformValue = t;
            old.MarkDestroyed();
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        // Depth-first over this object and its children; inactive objects only when asked.
        internal void Collect(Type type, bool includeInactive, List<Component> found, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            CollectBelow(type, includeInactive, found, firstOnly);
        }

        bool CollectBelow(Type type, bool includeInactive, List<Component> found, bool firstOnly)
        {
            foreach (Component c in components)
            {
                if (!type.IsInstanceOfType(c)) continue;
                found.Add(c);
                if (firstOnly) return true;
            }
            foreach (Transform child in transformValue.children)
            {
                if (!includeInactive && !child.engineGameObject.activeSelfValue) continue;
                if (child.engineGameObject.CollectBelow(type, includeInactive, found, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            Collect(type, includeInactive, found, true);
            return found.Count > 0 ? found[0] : null;
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            Collect(type, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            Collect(typeof(T), includeInactive, found, true);
            return found.Count > 0 ? (T)(object)found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            Collect(typeof(T), includeInactive, found, false);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++) result[i] = (T)(object)found[i];
            return result;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transformValue; (object)t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.engineGameObject.activeInHierarchy) continue;
                foreach (Component c in t.engineGameObject.components)
                    if (c is T found) return found;
            }
            return default;
        }

        // Calls the named method (any access, with this one argument or none) on every MonoBehaviour here,
        // e.g. OnTriggerEnter from the physics stand-in.
        public void SendMessage(string methodName, object value = null)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && mb.engineAlive) mb.CallMessage(methodName, value);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = new Mesh();
            mesh.name = type.ToString();
            // In this stub the mesh gets only a name and bounds, whereas Unity's primitives come
            // with full vertex and triangle data.
            mesh.bounds = new Bounds(Vector3.zero, PrimitiveSize(type));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        static Vector3 PrimitiveSize(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: return new Vector3(1f, 2f, 1f);
                case PrimitiveType.Plane: return new Vector3(10f, 0f, 10f);
                case PrimitiveType.Quad: return new Vector3(1f, 1f, 0f);
                default: return Vector3.one;
            }
        }
    }
}
