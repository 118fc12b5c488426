// Stand-in for Unity's UnityEngine.Object: names, Unity's null for destroyed objects, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Keeps Unity's rule that a destroyed object compares equal to null and converts to false.
    /// Destroy only queues the object with a due time of Time.time plus t, and the frame loop
    /// removes it later.
    /// </summary>
    public class Object
    {
        internal static readonly ConditionalWeakTable<Object, object> all = new ConditionalWeakTable<Object, object>();
        static int lastId;
        [NonSerialized] int id;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";

        public Object()
        {
            all.Add(this, null);
        }

        public string name
        {
            get { return this is Component c ? c.gameObject.name : objectName; }
            set
            {
                if (this is Component c)
                {
                    c.gameObject.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id != 0 ? id : id = Interlocked.Increment(ref lastId);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other == null ? this == null : other is Object o && this == o;
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj)
            {
                Loop.pendingDestroy.Add((obj, Time.time + t));
            }
        }

        public static void DestroyImmediate(Object obj) => Loop.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in Loop.FindAll<T>())
            {
                return found;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => new List<T>(Loop.FindAll<T>()).ToArray();
    }
}
