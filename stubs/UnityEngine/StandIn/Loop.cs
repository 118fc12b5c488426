// Stand-in engine state: the objects, behaviours and coroutines that UnityEngine.StandIn.Engine drives frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    internal static class Loop
    {
        internal enum Msg
        {
            Awake,
            OnEnable,
            Start,
            Update,
            FixedUpdate,
            LateUpdate,
            OnDisable,
            OnDestroy,
            OnApplicationQuit,
            OnApplicationFocus,
            OnRectTransformDimensionsChange
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> startQueue = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();
        internal static bool quitRequested;
        internal static Thread mainThread;
        internal static readonly List<(AsyncOperation op, Action action, int frame)> pendingOps = new List<(AsyncOperation, Action, int)>();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();

        internal static T NextFrame<T>(Action action, T op) where T : AsyncOperation
        {
            pendingOps.Add((op, action, Time.frameCount));
            return op;
        }

        internal static AsyncOperation NextFrame(Action action) => NextFrame(action, new AsyncOperation());

        internal static void CompleteOperations()
        {
            foreach ((AsyncOperation op, Action action, int frame) p in pendingOps.ToArray())
            {
                // An operation queued in frame N completes all at once at the start of the first
                // later Step; Unity may spread a load over several frames, with progress in
                // between.
                if (p.frame < Time.frameCount)
                {
                    pendingOps.Remove(p);
                    try
                    {
                        p.action();
                        p.op.Complete();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        internal static void Register(GameObject go)
        {
            go.sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            objects.Add(go);
        }

        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T g)
                {
                    yield return g;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (c is T t)
                    {
                        yield return t;
                    }
                }
            }
        }

        static MethodInfo[] Methods(Type type)
        {
            lock (messages)
            {
                if (!messages.TryGetValue(type, out MethodInfo[] found))
                {
                    string[] names = Enum.GetNames(typeof(Msg));
                    found = new MethodInfo[names.Length];
                    for (int i = 0; i < names.Length; i++)
                    {
                        for (Type t = type; found[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        {
                            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            {
                                if (m.Name == names[i] && !m.IsGenericMethod && m.GetParameters().Length == (i == (int)Msg.OnApplicationFocus ? 1 : 0))
                                {
                                    found[i] = m;
                                }
                            }
                        }
                    }
                    messages[type] = found;
                }
                return found;
            }
        }

        internal static void Send(MonoBehaviour b, Msg msg, object arg = null)
        {
            MethodInfo m = Methods(b.GetType())[(int)msg];
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, arg == null ? null : new[] { arg }, null);
                // Any message method that returns an IEnumerator runs as a coroutine, Update
                // included; Unity accepts this for Start but logs an error for Update.
                if (result is IEnumerator routine)
                {
                    b.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, b);
            }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            if (!b.msgAwake)
            {
                b.msgAwake = true;
                Send(b, Msg.Awake);
            }
            if (!b.destroyed && b.enabled && !b.msgOn && b.go.activeInHierarchy)
            {
                b.msgOn = true;
                Send(b, Msg.OnEnable);
                if (!b.msgStarted)
                {
                    startQueue.Add(b);
                }
            }
        }

        static void TurnOff(MonoBehaviour b)
        {
            StopCoroutines(b);
            if (b.msgOn)
            {
                b.msgOn = false;
                Send(b, Msg.OnDisable);
            }
        }

        internal static void EnabledChanged(MonoBehaviour b)
        {
            if (b.destroyed || !b.go.activeInHierarchy)
            {
                return;
            }
            if (b.enabled)
            {
                Awaken(b);
            }
            else if (b.msgOn)
            {
                b.msgOn = false;
                Send(b, Msg.OnDisable);
            }
        }

        internal static void HierarchyActiveChanged(GameObject go, bool was)
        {
            if (go.activeInHierarchy != was)
            {
                if (was)
                {
                    DeactivateTree(go);
                }
                else
                {
                    ActivateTree(go);
                }
            }
        }

        internal static void ActivateTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed && go.activeInHierarchy)
                {
                    Awaken(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.go.activeInHierarchy)
                {
                    ActivateTree(child.go);
                }
            }
        }

        static void DeactivateTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed)
                {
                    TurnOff(b);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.go.activeSelf)
                {
                    DeactivateTree(child.go);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                {
                    DeactivateTree(go);
                }
                DestroyTree(go);
                go.transform.parentT?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                // A Transform is left in place with no message; Unity logs an error when asked to
                // destroy one.
                if (c is Transform)
                {
                    return;
                }
                if (c is MonoBehaviour b)
                {
                    TurnOff(b);
                    if (b.msgAwake)
                    {
                        Send(b, Msg.OnDestroy);
                    }
                }
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else
            {
                obj.destroyed = true;
            }
        }

        static void DestroyTree(GameObject go)
        {
            if (go.destroyed)
            {
                return;
            }
            go.destroyed = true;
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour b && b.msgAwake && !b.destroyed)
                {
                    Send(b, Msg.OnDestroy);
                }
                c.destroyed = true;
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                DestroyTree(child.go);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines)
            {
                if (c.owner == (object)owner)
                {
                    c.done = true;
                }
            }
        }

        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    c.done = true;
                    Debug.LogException(e, c.owner);
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    c.done |= c.stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.wait = top.Current;
                c.waitFrame = Time.frameCount;
                return;
            }
        }

        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || !c.owner)
                {
                    c.done = true;
                    continue;
                }
                bool ready;
                if (c.wait is WaitForEndOfFrame)
                {
                    ready = endOfFrame;
                }
                else if (endOfFrame || Time.frameCount <= c.waitFrame)
                {
                    ready = false;
                }
                else
                {
                    // A wait value that is not a Coroutine, an AsyncOperation or a
                    // WaitForEndOfFrame resumes one frame later, whatever Unity would have it wait
                    // for; an IEnumerator never gets here, as it was pushed as nested.
                    ready = c.wait switch
                    {
                        Coroutine other => other.done,
                        AsyncOperation op => op.isDone,
                        _ => true
                    };
                }
                if (ready)
                {
                    Advance(c);
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void RunStarts()
        {
            while (startQueue.Count > 0)
            {
                MonoBehaviour[] batch = startQueue.ToArray();
                startQueue.Clear();
                foreach (MonoBehaviour b in batch)
                {
                    if (!b.destroyed && b.msgOn && !b.msgStarted)
                    {
                        b.msgStarted = true;
                        Send(b, Msg.Start);
                        if (Time.frameCount <= 1)
                        {
                            Send(b, Msg.OnApplicationFocus, true);
                        }
                    }
                }
            }
        }

        internal static void DimensionsChanged(RectTransform rt)
        {
            if (!rt.go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in rt.go.components.ToArray())
            {
                if (c is MonoBehaviour b && b.msgOn)
                {
                    Send(b, Msg.OnRectTransformDimensionsChange);
                }
            }
            foreach (Transform child in rt.children.ToArray())
            {
                if (child is RectTransform r && r.anchorMin != r.anchorMax)
                {
                    DimensionsChanged(r);
                }
            }
        }

        internal static void Broadcast(Msg msg, object arg = null)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.destroyed && b.msgOn && (b.msgStarted || msg == Msg.OnApplicationQuit))
                {
                    Send(b, msg, arg);
                }
            }
        }

        internal static void FlushDestroys(bool all)
        {
            if (pendingDestroy.Count > 0)
            {
                (Object obj, float time)[] due = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach ((Object obj, float time) in due)
                {
                    if (all || time <= Time.time)
                    {
                        DestroyNow(obj);
                    }
                    else
                    {
                        pendingDestroy.Add((obj, time));
                    }
                }
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
        }
    }
}
