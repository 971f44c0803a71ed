/*
 * Writes the current length of array into lengthArray at slot index. It works for any struct
 * element type and changes nothing else.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

namespace VinylSystem.Jobs
{
    [BurstCompile]
    public struct WriteGroupBarrierJob<T> : IJob
        where T : struct
    {
        [ReadOnly] public int index;
        [ReadOnly] public NativeArray<T> array;
        [WriteOnly] public NativeArray<int> lengthArray;

        public void Execute()
        {
            lengthArray[index] = array.Length;
        }
    }
}
