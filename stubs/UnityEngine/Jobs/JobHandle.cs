// Stand-in for Unity's Unity.Jobs.JobHandle: no job system, nothing to schedule.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public static void ScheduleBatchedJobs()
        {
        }
    }
}
