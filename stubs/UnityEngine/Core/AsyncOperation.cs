// Stand-in for Unity's UnityEngine.AsyncOperation: completed by the stand-in's frame loop, firing completed.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> onCompleted;

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value(this);
                }
                else
                {
                    onCompleted += value;
                }
            }
            remove { onCompleted -= value; }
        }

        internal void Complete()
        {
            isDone = true;
            onCompleted?.Invoke(this);
        }
    }
}
