// Stand-in for Unity's Unity.Jobs and Unity.Burst types: a plain working replacement, not Unity's code.
using System;
using Unity.Collections;

namespace Unity.Jobs
{
    /// <summary>
    /// Schedule and ScheduleAppend run the job at once on the calling thread, and ScheduleAppend
    /// ignores innerloopBatchCount.
    /// </summary>
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelForFilter
    {
        bool Execute(int index);
    }

    // Jobs run synchronously when scheduled, so every handle is already complete.
    public struct JobHandle
    {
        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return default;
        }
    }

    public static class IJobParallelForFilterExtensions
    {
        public static JobHandle ScheduleAppend<T>(this T jobData, NativeList<int> indices, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelForFilter
        {
            dependsOn.Complete();
            for (int i = 0; i < arrayLength; i++)
            {
                if (jobData.Execute(i))
                {
                    indices.Add(i);
                }
            }
            return default;
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }
}
