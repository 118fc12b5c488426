// Stand-in for Unity's UnityEngine.GameObject: components, activation, tags and lookups, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Keeps an ordered component list whose first entry is the transform, which is swapped in
    /// place when a RectTransform replaces it. Lookups scan that list and walk children depth-first
    /// through the transform, skipping objects not active in the hierarchy unless includeInactive
    /// is set where offered. Objects that are not assets register with the frame loop. The loop
    /// wakes a MonoBehaviour added to an active object and is told of each activation change along
    /// with the prior hierarchy state.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal bool isAsset;
        internal int sceneHandle;
        Transform transformField;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false, typeof(Transform))
        {
        }

        public GameObject(string name, params Type[] components) : this(name, false, Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform))
        {
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        internal GameObject(string name, bool asset, Type transformType)
        {
            this.name = name;
            isAsset = asset;
            SetTransform((Transform)Activator.CreateInstance(transformType, true));
            if (!asset)
            {
                Loop.Register(this);
            }
        }

        internal void SetTransform(Transform t)
        {
            t.go = this;
            if (transformField == null)
            {
                components.Add(t);
            }
            else
            {
                components[components.IndexOf(transformField)] = t;
                transformField.destroyed = true;
            }
            transformField = t;
        }

        public Transform transform => transformField;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws for a tag the project doesn't define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !isAsset && activeSelfField && (transformField.parentT == null || transformField.parentT.go.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfField == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            activeSelfField = value;
            Loop.HierarchyActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            if (componentType == typeof(RectTransform))
            {
                if (transformField is RectTransform rt)
                {
                    return rt;
                }
                Transform old = transformField;
                RectTransform n = new RectTransform { go = this };
                n.CopyFrom(old);
                SetTransform(n);
                return n;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Loop.behaviours.Add(mb);
                if (activeInHierarchy)
                {
                    Loop.Awaken(mb);
                }
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        void Collect<T>(List<T> list)
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    list.Add(t);
                }
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null)
                {
                    return own;
                }
            }
            foreach (Transform child in transformField.children)
            {
                T found = child.go.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            if (includeInactive || activeInHierarchy)
            {
                Collect(result);
            }
            foreach (Transform child in transformField.children)
            {
                child.go.GetComponentsInChildren(includeInactive, result);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transformField; t != null; t = t.parentT)
            {
                if (t.go.activeInHierarchy)
                {
                    T found = t.go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            string[] path = name.Trim('/').Split('/');
            foreach (GameObject go in Loop.objects)
            {
                if (go.destroyed || !go.activeInHierarchy || go.name != path[path.Length - 1])
                {
                    continue;
                }
                Transform t = go.transformField;
                int i = path.Length - 1;
                while (i > 0 && t.parentT != null && t.parentT.go.name == path[i - 1])
                {
                    t = t.parentT;
                    i--;
                }
                if (i == 0 && (!name.StartsWith("/") || t.parentT == null))
                {
                    return go;
                }
            }
            return null;
        }
    }
}
