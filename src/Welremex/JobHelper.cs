using System;
using System.Threading.Tasks;
using UnityEngine.Profiling;

namespace Welremex
{
    /// <summary>
    /// Background jobs written as managed classes.
    /// </summary>
    public static class JobHelper
    {
        /// <summary>
        /// A job that runs Execute on a worker thread once per Schedule. The owner calls Complete
        /// (which waits and rethrows a failure) before scheduling it again.
        /// </summary>
        public abstract class ManagedJobBase : IDisposable
        {
            Task task;
            CustomSampler sampler;

            /// <summary>
            /// Name of the job's profiler sample.
            /// </summary>
            public abstract string ProfilerEntry { get; }

            public abstract void Execute();

            public bool IsScheduled { get { return task != null; } }

            public bool IsCompleted { get { return task == null || task.IsCompleted; } }

            public void Schedule()
            {
                if (sampler == null)
                    sampler = CustomSampler.Create(ProfilerEntry);
                task = Task.Run(() =>
                {
                    sampler.Begin();
                    try
                    {
                        Execute();
                    }
                    finally
                    {
                        sampler.End();
                    }
                });
            }

            public void Complete()
            {
                Task done = task;
                task = null;
                done?.GetAwaiter().GetResult();
            }

            /// <summary>
            /// Waits for a scheduled run to end.
            /// </summary>
            public void Dispose()
            {
                Complete();
            }
        }
    }
}
