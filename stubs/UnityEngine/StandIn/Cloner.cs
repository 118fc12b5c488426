// Stand-in for Unity's Instantiate: copies an object, or a GameObject with its children, remapping references inside the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        static readonly Assembly Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent)
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original is Material m ? new Material(m) : (Object)CopyValue(original, map, true);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            GameObject root = CloneTree(source, map, pairs);
            foreach ((Component from, Component to) in pairs)
            {
                CopyFields(from, to, map);
            }
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if (parent != null)
            {
                t.parentT = parent;
                parent.children.Add(t);
            }
            else
            {
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
            }
            if (root.activeInHierarchy)
            {
                Loop.ActivateTree(root);
            }
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            GameObject go = new GameObject(source.name, false, source.transform.GetType());
            go.activeSelfField = source.activeSelfField;
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            foreach (Component c in source.components)
            {
                Component n = c is Transform ? go.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                if (!(c is Transform))
                {
                    n.go = go;
                    go.components.Add(n);
                    if (n is MonoBehaviour b)
                    {
                        Loop.behaviours.Add(b);
                    }
                }
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (Transform child in source.transform.children)
            {
                Transform ct = CloneTree(child.go, map, pairs).transform;
                ct.parentT = go.transform;
                go.transform.children.Add(ct);
            }
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engineType = t.Assembly == Engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly && !engineType)
                    {
                        continue;
                    }
                    if (engineType || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                    {
                        f.SetValue(to, CopyValue(f.GetValue(from), map, engineType));
                    }
                }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.Assembly == Engine || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            }
            if (t.IsGenericType)
            {
                return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            }
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object CopyValue(object value, Dictionary<object, object> map, bool engineType)
        {
            // A null field stays null; Unity instead fills a null field of a serializable class
            // with a new instance.
            if (value == null || value is Delegate)
            {
                return null;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Type)
            {
                return value;
            }
            // Through the map, two fields that share one plain object also share one copy; Unity
            // serializes such objects by value, so each field gets its own copy.
            if (map.TryGetValue(value, out object mapped))
            {
                return mapped;
            }
            if (value is Object && map.Count > 0)
            {
                return value;
            }
            if (value is Array a)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    copy.SetValue(CopyValue(a.GetValue(i), map, engineType), i);
                }
                return copy;
            }
            // A struct is kept as it is, so Object references inside it still point into the
            // original tree; Unity remaps them like other fields.
            if (t.IsValueType)
            {
                return value;
            }
            object result = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            map[value] = result;
            if (value is IList list && t.IsGenericType)
            {
                IList target = (IList)result;
                target.Clear();
                foreach (object item in list)
                {
                    if (!(item is Delegate))
                    {
                        target.Add(CopyValue(item, map, engineType));
                    }
                }
            }
            else
            {
                CopyFields(value, result, map);
            }
            return result;
        }
    }
}
