/*
 * Keeps a layer index when bit groupIndex of its groupMask is set. For example, groupIndex 2 tests
 * the value 4, so mask 5 is kept and mask 3 is not.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

namespace VinylSystem.Jobs
{
    [BurstCompile]
    public struct LayerGroupFilterJob : IJobParallelForFilter
    {
        [ReadOnly] public int groupIndex;
        [ReadOnly] public NativeArray<LayerFragment> layerArray;
        
        public bool Execute(int index)
        {
            return (layerArray[index].groupMask & (1 << groupIndex)) != 0;
        }
    }
}
