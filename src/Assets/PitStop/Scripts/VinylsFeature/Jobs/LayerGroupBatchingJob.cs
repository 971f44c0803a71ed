/*
 * Splits one layer group into draw batches. The barrier array gives the group's range in
 * layerGroupArray, and layerGroupArray holds indexes into layerArray. Consecutive fragments merge
 * while they share isOneColor and their summed draw count stays within maxDrawCountPerBatch; a
 * symmetric fragment counts 2 and any other counts 1. Each finished batch records its offset and
 * length within layerGroupArray, plus a pass id looked up in passMatrix by colour mode and draw
 * count, and is appended to batchGroupList.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace VinylSystem.Jobs
{
    [BurstCompile]
    public struct LayerGroupBatchingJob : IJob
    {
        /// <summary>
        /// Column 0 serves one-colour fragments and column 1 the rest. Row drawCount-1 gives the
        /// pass, so draw counts must be 1 to 4.
        /// </summary>
        [ReadOnly] public int4x2 passMatrix;
        [ReadOnly] public int maxDrawCountPerBatch;

        [ReadOnly] public int layerGroupIndex;
        
        [ReadOnly] public NativeArray<int> layerGroupBarrierArray;
        [ReadOnly] public NativeArray<int> layerGroupArray;
        [ReadOnly] public NativeArray<LayerFragment> layerArray;
        
        [WriteOnly] public NativeList<LayerBatch> batchGroupList;
        
        int GetPassID(int passColorMode, int drawCountPerBatch)
        {
            return passMatrix[passColorMode][drawCountPerBatch - 1];
        }
        
        public void Execute()
        {
            // Barriers hold each group's end offset, so group g spans barrier[g-1] up to
            // barrier[g], and group 0 starts at 0. An empty range yields no batch.
            var startLayerBarrier = layerGroupIndex > 0 ? layerGroupBarrierArray[layerGroupIndex - 1] : 0;
            var endLayerBarrier = layerGroupBarrierArray[layerGroupIndex];
            var layerCount = endLayerBarrier - startLayerBarrier;
            if (layerCount == 0)
            {
                return;
            }

            var layerBatch = new LayerBatch();
            var fragment = layerArray[layerGroupArray[startLayerBarrier]];
            layerBatch.offset = startLayerBarrier;
            layerBatch.length++;
            
            // The first fragment opens the batch. fragment holds the colour mode of the batch
            // being built and changes only when that mode changes.
            var drawCount = fragment.isSymmetry > 0 ? 2 : 1;
            for (int i = startLayerBarrier + 1, endPointBarrier = endLayerBarrier; i < endPointBarrier; i++)
            {
                var nextPoint = layerArray[layerGroupArray[i]];
                if (nextPoint.isOneColor == fragment.isOneColor)
                {
                    var nextDrawCount = drawCount + (nextPoint.isSymmetry > 0 ? 2 : 1);
                    // A batch that exactly reaches the limit closes with the new fragment
                    // included, and the next batch starts after it with drawCount 0. With a limit
                    // of 4, two symmetric fragments give 2+2=4, which makes one batch of length 2.
                    if (nextDrawCount == maxDrawCountPerBatch)
                    {
                        layerBatch.length++;

                        var passCountMode = fragment.isOneColor > 0 ? 0 : 1;
                        layerBatch.passId = GetPassID(passCountMode, nextDrawCount);
                        
                        batchGroupList.Add(layerBatch);
                        
                        layerBatch = new LayerBatch
                        {
                            offset = i + 1
                        };

                        drawCount = 0;
                        continue;
                    }

                    // On overflow the current batch closes without this fragment, which opens a
                    // new batch, and drawCount becomes that fragment's own count. With a limit of
                    // 4, 3 plus a symmetric 2 gives 5, so the new batch starts at 2.
                    if (nextDrawCount > maxDrawCountPerBatch)
                    {
                        var passCountMode = fragment.isOneColor > 0 ? 0 : 1;
                        layerBatch.passId = GetPassID(passCountMode, drawCount);
                        
                        batchGroupList.Add(layerBatch);
                        
                        layerBatch = new LayerBatch
                        {
                            offset = i
                        };
                        
                        layerBatch.length++;
                        drawCount = nextDrawCount - drawCount;
                        continue;
                    }

                    layerBatch.length++;
                    drawCount = nextDrawCount;
                    continue;
                }
                
                // A colour-mode change closes any non-empty batch. After an exact fill drawCount
                // is 0, and the empty batch already opened is reused.
                if (drawCount > 0)
                {
                    var passCountMode = fragment.isOneColor > 0 ? 0 : 1;
                    layerBatch.passId = GetPassID(passCountMode, drawCount);
                    batchGroupList.Add(layerBatch);
                    layerBatch = new LayerBatch
                    {
                        offset = i,
                    };
                }
                layerBatch.length++;
                drawCount = nextPoint.isSymmetry > 0 ? 2 : 1;
                
                fragment = nextPoint;
            }

            // Flushes the last open batch unless an exact fill has already closed it.
            if (drawCount > 0)
            {
                var passCountMode = fragment.isOneColor > 0 ? 0 : 1;
                layerBatch.passId = GetPassID(passCountMode, drawCount);
                batchGroupList.Add(layerBatch);
            }
        }
    }
}
