// Stand-in for Unity's UnityEngine.Component: a part of a GameObject, with the component lookups.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        /// <summary>
        /// Undefined tags compare false; Unity throws instead.
        /// </summary>
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }
}
