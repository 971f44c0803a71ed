/*
 * Clears a NativeList inside a Burst-compiled job, so the clear can be ordered after other jobs
 * through its dependency handle.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

namespace VinylSystem.Jobs
{
    [BurstCompile]
    internal struct NativeListClearJob<T> : IJob
        where T : unmanaged
    {
        public NativeList<T> list;

        public void Execute()
        {
            list.Clear();
        }
    }
}
