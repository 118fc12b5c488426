using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welremex
{
    /// <summary>
    /// The program's own quit sequence. Kill first waits for the work handed to
    /// StartAsyncQuitToComplete, then runs the OnQuit hooks from low to high priority (equal
    /// priorities in registration order), each hook's exception logged.
    /// </summary>
    public static class Application
    {
        static readonly List<(int priority, Action action, string name)> quitHooks = new List<(int, Action, string)>();
        static readonly List<Action> quitWork = new List<Action>();
        static volatile bool isQuitQueued;
        static volatile bool isAlive = true;

        /// <summary>
        /// Set by QueueKill or Kill; loops on other threads stop on it.
        /// </summary>
        public static bool IsQuitQueued { get { return isQuitQueued; } }

        /// <summary>
        /// True until Kill runs.
        /// </summary>
        public static bool IsAlive { get { return isAlive; } }

        public static void OnQuit(int priority, Action action, string name)
        {
            lock (quitHooks)
            {
                int index = quitHooks.Count;
                while (index > 0 && quitHooks[index - 1].priority > priority)
                    index--;
                quitHooks.Insert(index, (priority, action, name));
            }
        }

        /// <summary>
        /// Work that must be done before the program ends (such as writing a file); it is started
        /// on a worker when the program quits, and Kill waits for it.
        /// </summary>
        public static void StartAsyncQuitToComplete(Action action)
        {
            lock (quitWork)
            {
                quitWork.Add(action);
            }
        }

        /// <summary>
        /// Asks for a quit; GameManager.Update acts on it the next frame.
        /// </summary>
        public static void QueueKill()
        {
            isQuitQueued = true;
        }

        /// <summary>
        /// Runs the quit sequence once; later calls do nothing.
        /// </summary>
        public static void Kill()
        {
            lock (quitHooks)
            {
                if (!isAlive)
                    return;
                isAlive = false;
            }
            isQuitQueued = true;

            Task[] tasks;
            lock (quitWork)
            {
                tasks = quitWork.ConvertAll(work => Task.Run(work)).ToArray();
                quitWork.Clear();
            }
            try
            {
                Task.WaitAll(tasks);
            }
            catch (AggregateException e)
            {
                Log.WriteException("Exception in work to complete on quit:", e);
            }

            (int priority, Action action, string name)[] hooks;
            lock (quitHooks)
            {
                hooks = quitHooks.ToArray();
                quitHooks.Clear();
            }
            foreach (var hook in hooks)
            {
                try
                {
                    hook.action();
                }
                catch (Exception e)
                {
                    Log.WriteException("Exception in quit hook {0}:", e, hook.name);
                }
            }
        }
    }
}
