/*
 * Bakes the vinyl layers of registered cars into per-group livery textures, loading the layer
 * textures it needs through a cache keyed by path hash. Each Update advances queued async texture
 * loads, then walks the cars in the order they were inserted by camera distance and bakes at most
 * one dirty livery, then unloads textures that have gone unused past a timeout. A bake runs a
 * chain of jobs that splits the layers into per-group batches, then records one command buffer.
 * For each group that buffer draws the batches into temporary targets, dilates them with a compute
 * shader and passes them to a copy or DXT5 post-processor that writes into the livery's arrays.
 * The batch lists are cleared afterwards by jobs, and m_cleanupJobHandle must be completed before
 * they are refilled or disposed.
 */
using System.Collections.Generic;
using CarModelSystem;
using Dxt5GpuCompression;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using VinylSystem.Jobs;
using Texture = UnityEngine.Texture;

namespace VinylSystem
{
    /// <summary>
    /// Implements IVinylWorker and owns all GPU objects, native containers and cached textures it
    /// creates, releasing them in Dispose.
    /// </summary>
    public class VinylWorker : IVinylWorker
    {
        #region Fields

        private readonly int m_albedoPropertyID = Shader.PropertyToID("_VinylAlbedo");
        private readonly int m_material1PropertyID = Shader.PropertyToID("_VinylMaterial1");
        private readonly int m_material2PropertyID = Shader.PropertyToID("_VinylMaterial2");
        private readonly int m_maskPropertyID = Shader.PropertyToID("_GeometryMask");

        /// <summary>
        /// Async loads not yet finished, keyed by the path's string hash; entries leave once the
        /// texture reaches m_loadedTextures.
        /// </summary>
        private readonly Dictionary<int, TextureRequest> m_textureRequests = new Dictionary<int, TextureRequest>();
        /// <summary>
        /// Each issued async request takes this value negated and then increments it, so requests
        /// get priorities 0, -1, -2 and so on; it restarts at 0 whenever the queue drains.
        /// </summary>
        private int m_nextRequestPriority = 0;

        /// <summary>
        /// Loaded textures keyed by the same path hash as m_textureRequests, so a request counts as
        /// finished as soon as its hash appears here.
        /// </summary>
        private readonly Dictionary<int, TextureResource> m_loadedTextures = new Dictionary<int, TextureResource>();

        /// <summary>
        /// Maps a layer's rawId to the two paths returned by the raw-layer callback. The first is
        /// the layer's main texture; the second, when non-empty, is used for mirrored draws.
        /// </summary>
        private readonly Dictionary<int, System.Tuple<string, string>> m_idPathMap = new Dictionary<int, System.Tuple<string, string>>();

        /// <summary>
        /// Scratch list of keys, so that m_textureRequests is not changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<int> m_completedTextureRequestList = new List<int>();
        /// <summary>
        /// Scratch list of keys, so that m_loadedTextures is not changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<int> m_textureToUnload = new List<int>();

        /// <summary>
        /// Registered cars, ordered by camera distance at insertion time; UpdateCarModels serves
        /// them front to back, so nearer cars bake first.
        /// </summary>
        private readonly List<CarModel> m_carModels = new List<CarModel>();

        private readonly CommandBuffer m_buffer;
        private readonly MaterialPropertyBlock m_block;
        private readonly Material m_projMat;
        private readonly Material m_clearMat;
        private readonly Material m_dilateMat;
        private RenderTargetBinding MRTBinding;
        private int m_albedoRTWidth_Old;

        // Dxt5 Build Resources
        private ComputeBuffer m_match5DxtTable;
        /// <summary>
        /// Both DXT lookup tables and the constant buffer are created on the first compressed bake,
        /// reused after that and disposed in Dispose.
        /// </summary>
        private ComputeBuffer m_match6DxtTable;
        private ComputeBuffer m_dxtCbuffer;

        // Vinyl mesh settings
        private readonly int m_groupCount;
        /// <summary>
        /// Private copy of the configured wrap groups; its order defines the group indices used by
        /// the meshes, the barrier arrays and the livery texture arrays.
        /// </summary>
        private readonly VinylSystemConfig.VinylWrapGroup[] m_groupArray;

        #region Deinitialization

        /// <summary>
        /// Combined handle of the jobs that clear the batching lists; it must complete before those
        /// lists are written again or disposed.
        /// </summary>
        private JobHandle m_cleanupJobHandle;

        #endregion

        #region Batching

        /// <summary>
        /// Non-null while a car is in edit mode; texture unloading is paused until CompleteEditMode
        /// clears it.
        /// </summary>
        private CarModel m_editingCarModel;

        /// <summary>
        /// One fragment per livery layer, appended in layer order, so a fragment's index equals the
        /// layer's index in livery.layers.
        /// </summary>
        private NativeList<LayerFragment> m_layerFragmentList;
        /// <summary>
        /// Layer indices grouped by wrap group and concatenated across all groups;
        /// m_layerGroupBarrierArray marks where each group's run ends.
        /// </summary>
        private NativeList<int> m_layerGroupList;
        /// <summary>
        /// Entry i holds the length of m_layerGroupList after group i was appended, so group i
        /// covers the range from entry i-1 (or 0) up to entry i.
        /// </summary>
        private NativeArray<int> m_layerGroupBarrierArray;
        /// <summary>
        /// Cumulative batch-list ends per group, read like m_layerGroupBarrierArray. Example: [2,
        /// 2, 5] gives group 0 batches 0–1, group 1 none and group 2 batches 2–4.
        /// </summary>
        private NativeArray<int> m_batchGroupBarrierArray;
        /// <summary>
        /// Batches for all groups back to back. Each batch holds a pass id and an offset and length
        /// into m_layerGroupList.
        /// </summary>
        private NativeList<LayerBatch> m_batchGroupList;

        #endregion

        #endregion

        #region Constructor

        public VinylWorker()
        {
            // The config is read once here; later changes to the wrap-group count are not seen,
            // because the barrier arrays are sized from it.
            m_config = VinylSystemConfig.config;

            m_groupCount = m_config.wrapGroups.Length;
            m_groupArray = (VinylSystemConfig.VinylWrapGroup[])m_config.wrapGroups.Clone();

            m_buffer = new CommandBuffer { name = "DxtCompression" };
            m_block = new MaterialPropertyBlock();
            m_projMat = new Material(m_config.workerProjectionShader);
            m_clearMat = new Material(m_config.workerClearShader);
            m_dilateMat = new Material(m_config.workerDilateShader);

            m_layerFragmentList = new NativeList<LayerFragment>(m_config.maxLayersCount, Allocator.Persistent);
            m_layerGroupList = new NativeList<int>(m_config.maxLayersCount, Allocator.Persistent);
            // ClearMemory starts every barrier at 0, so a group without layers yields an empty
            // range.
            m_layerGroupBarrierArray = new NativeArray<int>(m_groupCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            m_batchGroupBarrierArray = new NativeArray<int>(m_groupCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            m_batchGroupList = new NativeList<LayerBatch>(Allocator.Persistent);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // The buffer may still hold recorded commands, so it is cleared before its native
            // resources are released.
            if (m_buffer != null)
            {
                m_buffer.Clear();
                m_buffer.Dispose();
            }

            Object.DestroyImmediate(m_projMat);
            Object.DestroyImmediate(m_clearMat);
            Object.DestroyImmediate(m_dilateMat);

            // Pending clear jobs still write these containers; disposing them before Complete
            // would break the job safety rules.
            m_cleanupJobHandle.Complete();
            m_layerFragmentList.Dispose();
            m_layerGroupList.Dispose();
            m_layerGroupBarrierArray.Dispose();
            m_batchGroupBarrierArray.Dispose();
            m_batchGroupList.Dispose();

            // These are null-checked because they exist only after a compressed bake has run.
            m_match5DxtTable?.Dispose();
            m_match6DxtTable?.Dispose();
            m_dxtCbuffer?.Dispose();

            System.GC.SuppressFinalize(this);
        }

        #endregion

        #region Vinyl Compression

        private bool m_compressVinyls = true;

        public void EnableVinylCompression(bool on)
        {
            m_compressVinyls = on;
            // Flipping the mode rebuilds every registered livery right away so the textures match
            // the new setting.
            InvalidateBakedVinyls();
        }

        /// <summary>
        /// For each car with a livery, the livery is invalidated, default textures are restored or
        /// compressed resources are revalidated, and the result is pushed to the car; cars without
        /// a livery are skipped.
        /// </summary>
        private void InvalidateBakedVinyls()
        {
            if (m_carModels == null || m_carModels.Count == 0)
                return;

            for (int i = 0; i < m_carModels.Count; i++)
            {
                var car = m_carModels[i];
                if (car?.livery == null)
                    continue;

                car.livery.Invalidate();
                if (IsNoNeedProcessing(car))
                    car.livery.FillWithDefaultTextures();
                else
                    car.livery.ValidateCompressedResources(m_compressVinyls);
                car.ApplyVinylTextures();
            }
        }

        #endregion

        #region Input

        /// <summary>
        /// Real time is unaffected by time scale, so unload timeouts still expire while the game is
        /// paused.
        /// </summary>
        private float CurrentTime => Time.realtimeSinceStartup;

        public bool InRace { get; private set; }

        #endregion

        #region Resources

        private enum TextureResult { Invalid, Success, Requested }

        /// <summary>
        /// Returns Invalid for a null or empty path. In async mode without force, a cache miss only
        /// queues a request and returns Requested with a null texture. Otherwise a miss loads
        /// synchronously and caches the result, even when it is null.
        /// </summary>
        private TextureResult TryGetTexture(string texturePath, out Texture texture, bool forceFinishInOneFrame)
        {
            texture = null;

            if (string.IsNullOrEmpty(texturePath))
            {
                return TextureResult.Invalid;
            }

            // Paths are identified by hash alone; the same key is used in the request queue and in
            // the loaded cache.
            int texturePathHash = texturePath.GetHashCode();

            // Forced calls always take the synchronous branch below, so with force this method
            // never returns Requested.
            if (m_config.IsAsyncLoadingActive() && !forceFinishInOneFrame)
            {
                if (m_loadedTextures.TryGetValue(texturePathHash, out var textureResource))
                {
                    texture = textureResource.texture;
                    textureResource.lastUsageTime = CurrentTime;
                    return TextureResult.Success;
                }
                if (m_textureRequests.ContainsKey(texturePathHash))
                {
                    return TextureResult.Requested;
                }

                // An empty queue restarts the priority counter so the values stay small.
                if (m_textureRequests.Count == 0)
                {
                    m_nextRequestPriority = 0;
                }

                // Only the path is recorded here; ProceedTextureRequests issues the actual load
                // later, subject to its per-frame cap.
                var request = new TextureRequest(texturePath);
                m_textureRequests.Add(texturePathHash, request);
                return TextureResult.Requested;
            }

            if (!m_loadedTextures.TryGetValue(texturePathHash, out var textureResource2))
            {
                // The synchronous load result is stored even if it is null; FillPropertyBlock
                // falls back to a black texture in that case.
                texture = m_config.resourcesProvider.Load<Texture>(m_config.texturesLocation + texturePath);
                textureResource2 = new TextureResource { texture = texture, lastUsageTime = CurrentTime };
                m_loadedTextures.Add(texturePathHash, textureResource2);
                return TextureResult.Success;
            }
            else
            {
                texture = textureResource2.texture;
                textureResource2.lastUsageTime = CurrentTime;
                return TextureResult.Success;
            }
        }

        /// <summary>
        /// One queued load. request stays null until ProceedTextureRequests issues it, which may
        /// take several frames when the per-frame cap is reached.
        /// </summary>
        private class TextureRequest
        {
            public string path;
            public IResourceRequest<Texture> request;

            public TextureRequest(string path)
            {
                this.path = path;
            }
        }

        /// <summary>
        /// Cache entry; lastUsageTime is refreshed on every lookup and drives the timeout check in
        /// UnloadOldUnusedTextures.
        /// </summary>
        private class TextureResource
        {
            public Texture texture;
            public float lastUsageTime;
        }

        #endregion

        #region Update State

        /// <summary>
        /// True when the livery needs no textures or the car does not support vinyls; such cars are
        /// never baked and only receive default textures.
        /// </summary>
        private bool IsNoNeedProcessing(CarModel carModel)
        {
            return carModel.livery.NoNeedTextures || carModel.vinylsNotSupport;
        }

        /// <summary>
        /// Only a dirty livery whose resources are all available is baked. The true result tells
        /// UpdateCarModels to stop for this frame, which keeps the cost to one bake per Update.
        /// </summary>
        private bool SpawnRequestTexturesAndBake(CarModel carModel)
        {
            var livery = carModel.livery;
            if (livery.IsDirty)
            {
                if (RequestCarResources(carModel))
                {
                    livery.ValidateCompressedResources(m_compressVinyls);
                    BakeCarVinyls(carModel);
                    return true;
                }
            }
            return false;
        }

        public void Update()
        {
            ProceedTextureRequests();

            int pendingCarCount = UpdateCarModels();

            // When racing and every car is settled, all cached textures are dropped at once
            // instead of waiting for timeouts. With no cars registered, 0 == 0 also triggers this.
            bool isPreRace = InRace && pendingCarCount == m_carModels.Count;
            UnloadOldUnusedTextures(isPreRace);
        }

        /// <summary>
        /// Counts cars that need no processing or whose livery is ready. After a bake the loop
        /// breaks, so the cars after it are neither visited nor counted this frame.
        /// </summary>
        private int UpdateCarModels()
        {
            int pendingCarCount = 0;
            CarModel carModel = null;
            for (int i = 0; i < m_carModels.Count; i++)
            {
                carModel = m_carModels[i];

                if (IsNoNeedProcessing(carModel))
                {
                    if (carModel.livery.IsDirty)
                        carModel.livery.FillWithDefaultTextures();
                    pendingCarCount++;
                    continue;
                }

                // Leaving the loop here means a car whose textures are still loading does not
                // block the cars behind it, but a bake does.
                if (SpawnRequestTexturesAndBake(carModel))
                {
                    break;
                }

                // A car that is dirty but still waiting on resources is not counted, which keeps
                // isPreRace false in Update.
                if (carModel.livery.IsReady)
                {
                    pendingCarCount++;
                }
            }

            return pendingCarCount;
        }

        /// <summary>
        /// Advances each queued request: it completes when the hash is already cached, issues a
        /// load under the per-frame cap, or moves a finished load into the cache. Completed keys
        /// are removed after the enumeration.
        /// </summary>
        private void ProceedTextureRequests()
        {
            float currentTime = CurrentTime;

            int requestInOneFrame = 0;

            foreach (var textureRequestElement in m_textureRequests)
            {
                if (m_loadedTextures.TryGetValue(textureRequestElement.Key, out var textureResource))
                {
                    textureResource.lastUsageTime = currentTime;
                    m_completedTextureRequestList.Add(textureRequestElement.Key);
                    continue;
                }

                var request = textureRequestElement.Value.request;
                if (request == null)
                {
                    // At most maxAsyncRequestInOneFrame new loads start per call; the other
                    // requests keep a null request and are retried next frame.
                    if (requestInOneFrame < m_config.maxAsyncRequestInOneFrame)
                    {
                        requestInOneFrame++;
                        request = m_config.resourcesProvider.LoadAsync<Texture>(m_config.texturesLocation + textureRequestElement.Value.path);
                        // Priority decreases with each request issued since the queue was last
                        // empty.
                        request.priority = -(m_nextRequestPriority++);
                        textureRequestElement.Value.request = request;
                    }
                }
                else if (request.isDone)
                {
                    // The finished asset is cached even if it is null.
                    textureResource = new TextureResource { texture = request.asset, lastUsageTime = CurrentTime };
                    m_loadedTextures.Add(textureRequestElement.Key, textureResource);
                    m_completedTextureRequestList.Add(textureRequestElement.Key);
                }
            }

            // Removal is deferred to this point because changing a dictionary during foreach
            // throws.
            for (int i = 0, count = m_completedTextureRequestList.Count; i < count; i++)
            {
                m_textureRequests.Remove(m_completedTextureRequestList[i]);
            }
            m_completedTextureRequestList.Clear();
        }

        /// <summary>
        /// Unloads textures idle longer than workerUnloadReferencesTimeout, or every cached texture
        /// when forceUnload is set. Example: with a timeout of 10 and the current time at 30, an
        /// entry last used at 19 is unloaded and one used at 21 is kept.
        /// </summary>
        private void UnloadOldUnusedTextures(bool forceUnload)
        {
            // Edit mode keeps every texture alive so edits can rebake without reloading.
            if (m_editingCarModel != null) //skip unload in edit mode
            {
                return;
            }

            float currentTime = CurrentTime;
            foreach (var texture in m_loadedTextures)
            {
                if (forceUnload || (currentTime - texture.Value.lastUsageTime) > m_config.workerUnloadReferencesTimeout )
                {
                    m_textureToUnload.Add(texture.Key);
                }
            }
            // Keys are unloaded after the scan because the dictionary cannot change while it is
            // enumerated.
            for (int i = 0, count = m_textureToUnload.Count; i < count; i++)
            {
                int texturePathHash = m_textureToUnload[i];
                m_config.resourcesProvider.UnloadAsset(m_loadedTextures[texturePathHash].texture);
                m_loadedTextures.Remove(texturePathHash);
            }
            m_textureToUnload.Clear();
        }

        #endregion

        #region Input

        public void Register(CarModel carModel)
        {
            // InRace is overwritten on each call, including for cars already registered, so it
            // reflects the last car passed in.
            InRace = carModel.InRace;
            if (!m_carModels.Contains(carModel))
            {
                InsertByDistance(carModel);
            }
        }

        /// <summary>
        /// Inserts the car before the first registered car that is farther from the main camera, so
        /// the list stays sorted by distance at insertion time. With no camera or transform, the
        /// car is appended.
        /// </summary>
        private void InsertByDistance(CarModel carModel)
        {
            var cam = Camera.main;
            if (cam != null && carModel.transform != null)
            {
                var pos = cam.transform.position;
                var sqrDist = (carModel.transform.position - pos).sqrMagnitude;

                for (int i = 0; i < m_carModels.Count; i++)
                {
                    var item = m_carModels[i];
                    if (item == null)
                        continue;

                    // A strict comparison puts a car at the same distance after the existing ones.
                    if (sqrDist < (item.transform.position - pos).sqrMagnitude)
                    {
                        m_carModels.Insert(i, carModel);
                        return;
                    }
                }
            }

            m_carModels.Add(carModel);
        }

        public void Unregister(CarModel carModel)
        {
            if (m_carModels.Contains(carModel))
                m_carModels.Remove(carModel);
        }

        /// <summary>
        /// First syncs each layer's derived data, then queues or loads its textures. Returns true
        /// only when no texture is still requested and, unless forced, the car's parts are no
        /// longer loading.
        /// </summary>
        private bool RequestCarResources(CarModel carModel, bool forceLoadResources = false)
        {
            var livery = carModel.livery;
            for (int i = 0, count = livery.layers.Count; i < count; i++)
            {
                CheckoutLayerChanges(livery.layers[i]);
            }

            // When forced, the texture lookups run synchronously and never report Requested, and
            // the parts check is skipped, so the forced call always returns true.
            if (RequestTextures(livery.layers, forceLoadResources)
                || (!forceLoadResources && carModel.IsCarPartsLoading))
            {
                return false;
            }

            return true;
        }

        #endregion

        #region Vinyl Compression (Job System, Rendering)


        /// <summary>
        /// Batches the layers on jobs, renders every group through one command buffer with either
        /// the copy or the DXT5 post-process, then releases the group meshes and marks the livery
        /// compressed.
        /// </summary>
        private void BakeCarVinyls(CarModel model)
        {
            var livery = model.livery;

            BatchLayers(livery.layers);

            // One mesh per wrap group, indexed like m_groupArray; BuildVinylsGpuCommandsRuntime
            // reads them by group index.
            var meshArray = model.AllocateGroupMeshes(m_groupArray, m_config.excludedPartTypes, true);

            // Uncompressed liveries get a plain copy with gamma correction; the other branch runs
            // the GPU DXT5 encoder.
            if (!model.livery.ShouldCompressVinyls)
            {
                var postProcessor = new VinylCopyPostProcess(m_config.gammaCorrection);
                BuildVinylsGpuCommandsRuntime(m_buffer, m_block, livery, meshArray, ref postProcessor);
            }
            else
            {
                // The tables are built once and reused by every later compressed bake.
                if (m_match5DxtTable == null || m_match6DxtTable == null)
                {
                    (m_match5DxtTable, m_match6DxtTable) = Dxt5CompressionHelper.BuildDxtTables();
                }

                if (m_dxtCbuffer == null) 
                    m_dxtCbuffer = Dxt5CompressionHelper.AllocateCBuffer();

                var postProcessor = new VinylDxt5PostProcess(
                    m_match5DxtTable, m_match6DxtTable, m_dxtCbuffer, 
                    m_config.Dxt5Resources, m_config.CompressionQuality);
                BuildVinylsGpuCommandsRuntime(m_buffer, m_block, livery, meshArray, ref postProcessor);
            }

            // The command buffer has already been executed inside BuildVinylsGpuCommandsRuntime,
            // so the meshes are released only after their draws were submitted.
            model.ReleaseGroupMeshes(false);

            livery.MarkCompressed();
        }

        #endregion

        #region Vinyl Batching

        /// <summary>
        /// Fills the fragment list, then for each group in turn filters its layers, records the
        /// group's end in the layer list, builds its batches and records the batch end. All the
        /// jobs are chained, because every group appends to the same two lists.
        /// </summary>
        private void BatchLayers(List<VinylLayer> layers)
        {
            // The lists written below may still be under a clear job from the previous bake.
            m_cleanupJobHandle.Complete();

            //Prepare input buffer
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                LayerFragment fragment = new LayerFragment()
                {
                    groupMask = layer.groupMask,
                    isSymmetry = (byte)(layer.isSymmetry ? 1 : 0),
                    isOneColor = (byte)(layer.IsOneColor() ? 1 : 0),
                };
                // Fragments are appended in layer order; the group jobs and
                // BuildLayersRenderCommands rely on fragment index == layer index.
                m_layerFragmentList.Add(fragment);
            }

            // A default handle gives the first job of the chain no dependency.
            JobHandle lastJobHandle = new JobHandle();

            //Schedule job processing for every group
            for (int i = 0; i < m_groupCount; i++)
            {
                //Collect layers for group
                lastJobHandle = new LayerGroupFilterJob
                {
                    groupIndex = i,
                    layerArray = m_layerFragmentList
                }.ScheduleAppend(m_layerGroupList, m_layerFragmentList.Length, 64, lastJobHandle);

                //Write final array length
                lastJobHandle = new WriteGroupBarrierJob<int>
                {
                    index = i,
                    array = m_layerGroupList.AsDeferredJobArray(),
                    lengthArray = m_layerGroupBarrierArray
                }.Schedule(lastJobHandle);

                //Build layer batch groups for single part
                lastJobHandle = new LayerGroupBatchingJob
                {
                    passMatrix = VinylSystemConfig.PassMatrix,
                    maxDrawCountPerBatch = VinylSystemConfig.MaxDrawCountPerBatch,
                    layerGroupIndex = i,
                    layerGroupBarrierArray = m_layerGroupBarrierArray,
                    layerGroupArray = m_layerGroupList.AsDeferredJobArray(),
                    layerArray = m_layerFragmentList.AsArray(),
                    batchGroupList = m_batchGroupList
                }.Schedule(lastJobHandle);

                //Write final array length
                lastJobHandle = new WriteGroupBarrierJob<LayerBatch>
                {
                    index = i,
                    array = m_batchGroupList.AsDeferredJobArray(),
                    lengthArray = m_batchGroupBarrierArray
                }.Schedule(lastJobHandle);
            }

            // The main thread reads the barrier arrays and lists right after this, so the whole
            // chain must finish here.
            lastJobHandle.Complete();

            //Prepare for next 
            m_cleanupJobHandle = new NativeListClearJob<LayerFragment>
            {
                list = m_layerFragmentList
            }.Schedule();
        }

        /// <summary>
        /// Clears the group and batch lists once the render commands have read them. The clear jobs
        /// are combined into m_cleanupJobHandle, so the next BatchLayers or Dispose waits for them.
        /// </summary>
        private void ClearLayerBatchGroup()
        {
            //No job dependency for that, execute in parallel with main job
            m_cleanupJobHandle = JobHandle.CombineDependencies(
                m_cleanupJobHandle,
                new NativeListClearJob<int>
                {
                    list = m_layerGroupList
                }.Schedule(),
                new NativeListClearJob<LayerBatch>
                {
                    list = m_batchGroupList
                }.Schedule());
        }

        #endregion

        #region Process Vinyls (Rendering)

        /// <summary>
        /// The four MRT outputs written by the projection shader: albedo, two material targets and
        /// the geometry mask.
        /// </summary>
        private static readonly RenderTargetIdentifier[] MrtColors = {
            ShaderProperties.VinylTmpAlbedo,
            ShaderProperties.VinylTmpMaterial1,
            ShaderProperties.VinylTmpMaterial2,
            ShaderProperties.VinylTmpMask
        };

        private static void DisableRTMips(ref RenderTextureDescriptor descriptor)
        {
            descriptor.mipCount = 0;
            descriptor.useMipMap = false;
            descriptor.autoGenerateMips = false;
        }

        /// <summary>
        /// Creates the two random-write targets that the dilate compute writes, then four mip-less
        /// MRT targets, all with the same size and the R8G8B8A8_UNorm format.
        /// </summary>
        private static void AllocateTempRenderTargets(CommandBuffer buffer, int2 resolution, int mips)
        {
            var descriptor = new RenderTextureDescriptor(
                resolution.x, resolution.y, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, 0, 0)
            {
                sRGB = false,
                enableRandomWrite = true,
                useMipMap = false,
                autoGenerateMips = false,
            };

            // The material descriptor starts as a copy of the albedo one and sets the same format,
            // so both currently describe identical targets.
            var descriptorMat = descriptor;
            descriptorMat.graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
            descriptorMat.sRGB = false;

            buffer.GetTemporaryRT(ShaderProperties.DxtCompressedColorTarget, descriptor);
            buffer.GetTemporaryRT(ShaderProperties.DxtCompressedMaterialTarget, descriptorMat);

            // Mips are turned off only after the DXT targets are allocated, so these changes
            // affect only the four MRT targets.
            DisableRTMips(ref descriptor);
            descriptor.enableRandomWrite = false;

            DisableRTMips(ref descriptorMat);
            descriptorMat.enableRandomWrite = false;

            buffer.GetTemporaryRT(ShaderProperties.VinylTmpAlbedo, descriptor);
            buffer.GetTemporaryRT(ShaderProperties.VinylTmpMaterial1, descriptorMat);
            buffer.GetTemporaryRT(ShaderProperties.VinylTmpMaterial2, descriptorMat);
            buffer.GetTemporaryRT(ShaderProperties.VinylTmpMask, descriptorMat);
        }

        private static void ReleaseTempRenderTargets(CommandBuffer buffer)
        {
            buffer.ReleaseTemporaryRT(ShaderProperties.DxtCompressedColorTarget);
            buffer.ReleaseTemporaryRT(ShaderProperties.DxtCompressedMaterialTarget);

            buffer.ReleaseTemporaryRT(ShaderProperties.VinylTmpAlbedo);
            buffer.ReleaseTemporaryRT(ShaderProperties.VinylTmpMaterial1);
            buffer.ReleaseTemporaryRT(ShaderProperties.VinylTmpMaterial2);
            buffer.ReleaseTemporaryRT(ShaderProperties.VinylTmpMask);
        }

        /// <summary>
        /// Runs kernel 2 of the dilate shader over the whole target. The thread groups are
        /// ceil(size / 8) per axis, so a width of 2048 gives 256 groups and 1001 gives 126.
        /// </summary>
        private static void ClearTarget(CommandBuffer buffer, ComputeShader shader, in int2 resolution, in int target)
        {
            const int computePassClear = 2;
            buffer.SetComputeTextureParam(shader, computePassClear, ShaderProperties.Result, target);

            // Rounding up covers sizes that are not multiples of 8.
            var threadGroup = (int2)math.ceil(resolution / 8.0f);
            buffer.DispatchCompute(shader, computePassClear, threadGroup.x, threadGroup.y, 1);
        }

        private static void DilateDiffuse(CommandBuffer buffer, ComputeShader shader, 
            int2 resolution, float2 uvScale, int result)
        {
            const int diffuseKernel = 0;

            // Packs the per-texel step and the UV scale into one vector. Example: a 1024 group
            // inside 2048 targets has uvScale 0.5, giving (0.5/1024, 0.5/1024, 0.5, 0.5).
            var size = new float4(uvScale / resolution, uvScale);
            buffer.SetComputeVectorParam(shader, ShaderProperties.Size, size);
            buffer.SetComputeTextureParam(shader, diffuseKernel, 
                ShaderProperties.Diffuse, ShaderProperties.VinylTmpAlbedo);
            buffer.SetComputeTextureParam(shader, diffuseKernel, 
                ShaderProperties.GeometryMask, ShaderProperties.VinylTmpMask);
            buffer.SetComputeTextureParam(shader, diffuseKernel, ShaderProperties.Result, result);

            var threadGroup = (int2)math.ceil(resolution / 8.0f);
            buffer.DispatchCompute(shader, diffuseKernel, threadGroup.x, threadGroup.y, 1);
        }

        private static void DilateMaterial(CommandBuffer buffer, ComputeShader shader, 
            int2 resolution, float2 uvScale, int result)
        {
            const int materialsKernel = 1;

            var size = new float4(uvScale / resolution, uvScale);
            buffer.SetComputeVectorParam(shader, ShaderProperties.Size, size);
            buffer.SetComputeTextureParam(shader, materialsKernel, 
                ShaderProperties.VinylMaterial1, ShaderProperties.VinylTmpMaterial1);
            buffer.SetComputeTextureParam(shader, materialsKernel, 
                ShaderProperties.VinylMaterial2, ShaderProperties.VinylTmpMaterial2);
            buffer.SetComputeTextureParam(shader, materialsKernel, 
                ShaderProperties.GeometryMask, ShaderProperties.VinylTmpMask);
            buffer.SetComputeTextureParam(shader, materialsKernel, ShaderProperties.Result, result);

            var threadGroup = (int2)math.ceil(resolution / 8.0f);
            buffer.DispatchCompute(shader, materialsKernel, threadGroup.x, threadGroup.y, 1);
        }

        /// <summary>
        /// Allocates the temporary targets at the largest group size, then for each group renders
        /// its batches into the MRT targets in a viewport of its own size, dilates them, and
        /// post-processes albedo and material into the livery arrays at index i. The buffer is
        /// executed immediately.
        /// </summary>
        private void BuildVinylsGpuCommandsRuntime<T>(CommandBuffer buffer, MaterialPropertyBlock propertyBlock, Livery livery, Mesh[] groupMeshArray, ref T vinylProcessor) where T : struct, IVinylPostProcessor
        {
            const int mipBias = 0;

            var layers = livery.layers;
            
            // The same buffer is reused for every bake, so older commands must be dropped first.
            buffer.Clear();
            var maxTextureSize = new int2(0, 0);
            // The targets are sized to the largest group so one set serves all groups. Example:
            // group sizes 1024 and 2048 give targets of 2048 × 2048.
            for (int i = 0; i < m_groupCount; i++)
            {
                var group = VinylSystemConfig.config.wrapGroups[i];
                var texSize = new int2(group.textureSize, group.textureSize);
                maxTextureSize = math.max(maxTextureSize, texSize);
            }
            AllocateTempRenderTargets(buffer, maxTextureSize, mipBias);
            
            for (int i = 0; i < m_groupCount; i++)
            {
                var mesh = groupMeshArray[i];
                
                var group = VinylSystemConfig.config.wrapGroups[i];
                var textureSize = new int2(group.textureSize, group.textureSize);
                // A group smaller than the targets uses only a corner of them; the dilate shader
                // uses this ratio to address that corner.
                var uvScale = (float2)textureSize / (float2)maxTextureSize;

                #region MRT

                // VinylTmpAlbedo is also passed as the depth argument, and the clear below touches
                // color only.
                buffer.SetRenderTarget(MrtColors, ShaderProperties.VinylTmpAlbedo);
                // The clear runs before the viewport is set, so it covers the full targets and no
                // texels from the previous group remain.
                buffer.ClearRenderTarget(false, true, Color.clear);
                buffer.SetViewport(new Rect(0, 0, textureSize.x, textureSize.y));
                BuildLayersRenderCommands(buffer, propertyBlock, i, mesh, layers);

                #endregion

                #region Dilate

                var dilateCompute = m_config.workerDilateComputeShader;

                // The output is cleared at full target size before each dilate, because the dilate
                // dispatch covers only the group's own size.
                ClearTarget(buffer, dilateCompute, maxTextureSize, ShaderProperties.DxtCompressedColorTarget);
                DilateDiffuse(buffer, dilateCompute, textureSize, uvScale, ShaderProperties.DxtCompressedColorTarget);

                ClearTarget(buffer, dilateCompute, maxTextureSize, ShaderProperties.DxtCompressedMaterialTarget);
                DilateMaterial(buffer, dilateCompute, textureSize, uvScale, ShaderProperties.DxtCompressedMaterialTarget);

                #endregion

                #region DXT Compression Runtime

                var tempAlbedo = new RenderTargetIdentifier(ShaderProperties.DxtCompressedColorTarget);
                // The post-processor writes into the livery's slot for group i; the same processor
                // value, passed by ref, serves both calls.
                vinylProcessor.PostProcess(buffer, tempAlbedo, livery.TextureArray[i], true);

                var tempMaterial = new RenderTargetIdentifier(ShaderProperties.DxtCompressedMaterialTarget);
                vinylProcessor.PostProcess(buffer, tempMaterial, livery.MaterialPropertiesArray[i], false);

                #endregion
            }

            // Temporary targets are released in the buffer itself, after all the commands that use
            // them.
            ReleaseTempRenderTargets(buffer);
            // Execution happens now, so the meshes and lists that the commands read can be
            // released or cleared after this call.
            Graphics.ExecuteCommandBuffer(buffer);

            // Runs only after the batch lists were read while the commands were being recorded.
            ClearLayerBatchGroup();
        }

        /// <summary>
        /// Issues one DrawMesh per batch in this group's range. Each layer fills one property slot,
        /// and a symmetric layer also fills a mirrored slot. Example: batch [A symmetric, B] fills
        /// slot 0 with A, slot 1 with A mirrored and slot 2 with B.
        /// </summary>
        private void BuildLayersRenderCommands(
            CommandBuffer buffer, MaterialPropertyBlock propertyBlock, int groupIndex, Mesh groupMesh, List<VinylLayer> layers)
        {
            // Group 0 starts at batch 0; the others start where the previous group's range ended.
            int firstBatch = (groupIndex > 0) ? m_batchGroupBarrierArray[groupIndex - 1] : 0;
            int lastBatch = m_batchGroupBarrierArray[groupIndex];

            //Execute batches
            for (int batchIndex = firstBatch; batchIndex < lastBatch; batchIndex++)
            {
                LayerBatch batch = m_batchGroupList[batchIndex];

                int propIndex = 0;
                for (int i = batch.offset; i < batch.offset + batch.length; i++)
                {
                    // m_layerGroupList stores layer indices, which match fragment indices because
                    // the fragments were added in layer order.
                    var layer = layers[m_layerGroupList[i]];
                    FillPropertyBlock(propertyBlock, propIndex, layer, false);
                    propIndex++;
                    if (layer.isSymmetry)
                    {
                        FillPropertyBlock(propertyBlock, propIndex, layer, true);
                        propIndex++;
                    }
                }

                buffer.DrawMesh(groupMesh, Matrix4x4.identity, m_projMat, 0, batch.passId, propertyBlock);
                // Clearing prevents slots from a larger previous batch from leaking into the next
                // draw.
                propertyBlock.Clear();
            }
        }

        #endregion

        #region Process Vinyls Shared (CPU, GPU)

        /// <summary>
        /// Requests the main texture of each mapped layer, and the second texture only for
        /// symmetric or horizontally flipped layers with a non-empty second path. Layers without a
        /// path mapping are skipped. Returns true if any lookup is still pending.
        /// </summary>
        private bool RequestTextures(List<VinylLayer> layerList, bool forceInOneFrame)
        {
            bool isInProcess = false;
            for (int i = 0, count = layerList.Count; i < count; i++)
            {
                var layer = layerList[i];
                if (m_idPathMap.TryGetValue(layer.rawId, out var pathPair))
                {
                    Texture texture;
                    if (TryGetTexture(pathPair.Item1, out texture, forceInOneFrame) == TextureResult.Requested)
                    {
                        isInProcess = true;
                    }

                    if (!string.IsNullOrEmpty(pathPair.Item2)
                        && (layer.isSymmetry || layer.isHorizontalFlip)
                        && TryGetTexture(pathPair.Item2, out texture, forceInOneFrame) == TextureResult.Requested)
                    {
                        isInProcess = true;
                    }
                }
            }

            return isInProcess;
        }

        /// <summary>
        /// Refreshes a dirty layer: a RefID change fetches the paths and defaults through the
        /// kernel callback and merges them, and a transformation change rebuilds the final matrix.
        /// The dirty flags are reset only after both steps succeed.
        /// </summary>
        private void CheckoutLayerChanges(VinylLayer layer)
        {
            if (layer.IsDirty())
            {
                if (layer.IsDirty(VinylLayer.DirtyMode.RefID))
                {
                    string albedoPath, maskPath;
                    Color[] colors;
                    int[] materialProps;
                    // When the callback is missing or fails, colors and materialProps are nulled
                    // and the method returns before ResetDirty, so the layer stays dirty and is
                    // retried on the next check.
                    if (VinylSystemKernel.onTryGetRawLayerAction == null
                        || !VinylSystemKernel.onTryGetRawLayerAction.Invoke(layer.rawId, out albedoPath, out maskPath, out colors, out materialProps))
                    {
                        layer.colors = null;
                        layer.materialProps = null;
                        return;
                    }

                    // Only the first path pair seen for a rawId is stored; later results for the
                    // same id do not replace it.
                    if (!m_idPathMap.TryGetValue(layer.rawId, out var pair))
                    {
                        m_idPathMap.Add(layer.rawId, new System.Tuple<string, string>(albedoPath, maskPath));
                    }

                    var layerColors = layer.colors;
                    if (MergeWithDefaults(layerColors, colors, out var resultColors))
                    {
                        layer.colors = layerColors = resultColors;
                    }

                    var layerMaterialProps = layer.materialProps;
                    if (MergeWithDefaults(layerMaterialProps, materialProps, out var resultMaterialProps))
                    {
                        layer.materialProps = layerMaterialProps = resultMaterialProps;
                    }

                    // The two merged arrays follow the lengths of the callback's own arrays, which
                    // may differ. Resize truncates the props, or pads them with 0, to the colors'
                    // length so FillPropertyBlock can index both by color.
                    if (layerMaterialProps.Length != layerColors.Length)
                    {
                        System.Array.Resize(ref layerMaterialProps, layerColors.Length);
                        layer.materialProps = layerMaterialProps;
                    }
                }

                if (layer.IsDirty(VinylLayer.DirtyMode.Transformation))
                {
                    var scale = layer.scale;
                    // The layer's angle is applied as an extra rotation about Z after its
                    // rotation; Z scale stays 1 so the projection depth is unchanged.
                    var result = Matrix4x4.TRS(layer.position, layer.rotation * Quaternion.AngleAxis(layer.angle, Vector3.forward), new Vector3(scale.x, scale.y, 1.0f));

                    layer.SetFinalMatrix(result);
                }

                // Reached only on success; both dirty modes are cleared together.
                layer.ResetDirty();
            }
        }

        /// <summary>
        /// Stands in for layers without a path mapping. Its empty first path makes TryGetTexture
        /// return Invalid, so the layer draws with the black texture.
        /// </summary>
        private static System.Tuple<string, string> m_emptyTuple = new System.Tuple<string, string>(string.Empty, string.Empty);

        /// <summary>
        /// Returns false and leaves data as it is when the lengths match. Otherwise it builds an
        /// array of the default length, taking data's values first and filling the rest from the
        /// defaults, and returns true. Example: data [a, b] and defaults [x, y, z] give [a, b, z].
        /// defaultData must not be null.
        /// </summary>
        internal static bool MergeWithDefaults<T>(in T[] data, in T[] defaultData, out T[] result)
        {
            result = defaultData;
            var dataLen = data == null ? 0 : data.Length;
            var defaultLen = defaultData.Length;
            if (data == null || data.Length != defaultData.Length)
            {
                result = new T[defaultLen];
                for (int i = 0; i < defaultLen; i++)
                {
                    result[i] = (i < dataLen) ? data[i] : defaultData[i];
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes one layer's texture, matrix, pass-through flag, clip shift and per-color paint
        /// values into property slot index. Indices beyond the configured slot count are dropped
        /// without an error.
        /// </summary>
        private void FillPropertyBlock(MaterialPropertyBlock block, int index, VinylLayer layer, bool mirror)
        {
            if (index >= VinylSystemConfig.TexPropertyIDs.Length)
                return;

            if (!m_idPathMap.TryGetValue(layer.rawId, out var pathPair))
            {
                pathPair = m_emptyTuple;
            }

            // A mirrored draw uses the second texture only when one exists; otherwise it reuses
            // the main texture, and GetRenderMatrix is told so.
            var useMirroredTexture = mirror ? !string.IsNullOrEmpty(pathPair.Item2) : false;
            var resUsage = TryGetTexture(useMirroredTexture ? pathPair.Item2 : pathPair.Item1, out var texture, false);
            // Textures that are still loading, unmapped or null render as black, so the bake still
            // proceeds.
            if (resUsage != TextureResult.Success || texture == null)
            {
                texture = Texture2D.blackTexture;
            }
            block.SetTexture(VinylSystemConfig.TexPropertyIDs[index], texture);
            block.SetMatrix(VinylSystemConfig.MatrixPropertyIDs[index], layer.GetRenderMatrix(mirror, useMirroredTexture));
            block.SetFloat(VinylSystemConfig.PassThroughPropertyIDs[index], layer.isPassThrough ? 1.0f : 0.0f);
            block.SetFloat(VinylSystemConfig.ClipMaskShiftPropertyIDs[index], layer.clipMaskShift);

            // materialProps[i] chooses the paint entry and material vector for color i, with x, y,
            // z and w feeding metalness, roughness, clearcoat and laser. It relies on
            // materialProps being at least as long as colors.
            for (int i = 0; layer.colors != null && i < layer.colors.Length; i++)
            {
                var paintIndex = layer.materialProps[i];
                var paint = VinylSystemConfig.config.vinylPaint[paintIndex];
                var color = paint.ModifyColorRGB(layer.colors[i]);
                block.SetColor(VinylSystemConfig.ColorPropertyIDs[index, i], color.gamma);

                var mat = VinylSystemConfig.Materials[paintIndex];
                block.SetFloat(VinylSystemConfig.MetalnessPropertyIDs[index, i], mat.x);
                block.SetFloat(VinylSystemConfig.RoughnessPropertyIDs[index, i], mat.y);
                block.SetFloat(VinylSystemConfig.ClearcoatPropertyIDs[index, i], mat.z);
                block.SetFloat(VinylSystemConfig.LaserPropertyIDs[index, i], mat.w);
            }
        }

        #endregion

        /// <summary>
        /// Only a registered car can be edited; otherwise this throws.
        /// </summary>
        public void StartEditMode(CarModel carModel)
        {
            if (!m_carModels.Contains(carModel))
            {
                throw new System.Exception("This car was not registered.");
            }

            m_editingCarModel = carModel;
        }

        /// <summary>
        /// A forced resource request always succeeds, so a dirty livery is baked synchronously
        /// here. Edit mode then ends even if nothing was dirty.
        /// </summary>
        public void CompleteEditMode()
        {
            if (m_editingCarModel != null)
            {
                if (m_editingCarModel.livery.IsDirty)
                {
                    if (RequestCarResources(m_editingCarModel, true))
                    {
                        m_editingCarModel.livery.ValidateCompressedResources(m_compressVinyls);
                        BakeCarVinyls(m_editingCarModel);
                    }
                }

                m_editingCarModel = null;
            }
        }

        #region Settings

        /// <summary>
        /// Set once in the constructor from VinylSystemConfig.config.
        /// </summary>
        private VinylSystemConfig m_config;

        #endregion

        /// <summary>
        /// Property IDs for the temporary targets and the dilate compute parameters, resolved once
        /// per type.
        /// </summary>
        private static class ShaderProperties
        {
            public static readonly int VinylTmpAlbedo = Shader.PropertyToID("VinylTmpAlbedo");
            public static readonly int VinylTmpMaterial1 = Shader.PropertyToID("VinylTmpMaterial1");
            public static readonly int VinylTmpMaterial2 = Shader.PropertyToID("VinylTmpMaterial2");
            public static readonly int VinylTmpMask = Shader.PropertyToID("VinylTmpMask");

            public static readonly int DxtCompressedColorTarget = Shader.PropertyToID("DxtCompressedColorTarget");
            public static readonly int DxtCompressedMaterialTarget = Shader.PropertyToID("DxtCompressedMaterialTarget");

            public static readonly int Diffuse = Shader.PropertyToID("Diffuse");
            public static readonly int GeometryMask = Shader.PropertyToID("GeometryMask");
            public static readonly int VinylMaterial1 = Shader.PropertyToID("VinylMaterial1");
            public static readonly int VinylMaterial2 = Shader.PropertyToID("VinylMaterial2");
            public static readonly int Result = Shader.PropertyToID("Result");
            public static readonly int Size = Shader.PropertyToID("Size");
        }
    }
}
