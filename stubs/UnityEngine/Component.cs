// Stand-in for Unity's Component (UnityEngine): something attached to a GameObject; forwards lookups to it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject engineGameObject;

        public GameObject gameObject => engineGameObject;
        public Transform transform => (object)engineGameObject != null ? engineGameObject.transform : null;

        public string tag
        {
            get => engineGameObject.tag;
            set => engineGameObject.tag = value;
        }

        /// <summary>
        /// The string is compared as given, so an undefined tag simply gives false here, while
        /// Unity reports an error for a tag that is not defined in the project.
        /// </summary>
        public bool CompareTag(string tag) => (object)engineGameObject != null && engineGameObject.tag == tag;

        internal void EngineAttach(GameObject go)
        {
            engineGameObject = go;
            go.components.Add(this);
            if (this is MonoBehaviour mb) Engine.RegisterBehaviour(mb);
        }

        internal override void EngineDestroy()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour mb)
            {
                mb.EngineDeactivate();
                if (mb.engineAwoken) mb.CallMessage("OnDestroy");
            }
            if ((object)engineGameObject != null) engineGameObject.components.Remove(this);
            MarkDestroyed();
        }

        public Component GetComponent(Type type) => engineGameObject.GetComponent(type);
        public T GetComponent<T>() => engineGameObject.GetComponent<T>();
        public T[] GetComponents<T>() => engineGameObject.GetComponents<T>();
        public Component GetComponentInChildren(Type t) => engineGameObject.GetComponentInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => engineGameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => engineGameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => engineGameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => engineGameObject.GetComponentInParent<T>(includeInactive);
    }
}
