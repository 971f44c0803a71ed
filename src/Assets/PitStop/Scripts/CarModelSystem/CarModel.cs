/*
 * Assembles a car's visual model at runtime: Awake builds the skeleton, master materials, lights
 * and four wheel models, and LoadPart then fills in parts by type, either at once or through a
 * queue that Update drains within per-frame limits. Non-wheel parts live in one dictionary keyed
 * by type, and wheel parts live in each wheel's own map, so material blocks and disposal must walk
 * both stores. The vinyl worker holds the model while it is enabled. Update hands the livery's
 * baked textures to the materials once the livery is ready, and AllocateGroupMeshes and
 * ReleaseGroupMeshes build and destroy the per-group meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CarModelSystem.Data;
using CarSuspensionSystem;
using UnityEngine;
using VinylSystem;

namespace CarModelSystem {
    // The car that the engine starts: a child of the vehicle that holds the physical wheels.
    // It builds its skeleton, materials, lights and wheels, loads its parts and hands its paint on to them.
    public class CarModel : MonoBehaviour, IMaterialPropertyBlockRecivier {
        /// <summary>
        /// Lights belong to the model itself, so LoadPart rejects this type instead of loading it
        /// as a part.
        /// </summary>
        static readonly TypeID s_lightsType = new TypeID("lights");

        // In the order that CarBlobShadowComponent reads them.
        static readonly (string name, CarWheelID id)[] s_wheels = {
            (CarModelConfig.WheelTransformFLName, CarWheelID.FrontLeft),
            (CarModelConfig.WheelTransformFRName, CarWheelID.FrontRight),
            (CarModelConfig.WheelTransformRLName, CarWheelID.RearLeft),
            (CarModelConfig.WheelTransformRRName, CarWheelID.RearRight),
        };

        /// <summary>
        /// Its transform defines the space in which AllocateGroupMeshes places every group mesh.
        /// </summary>
        [SerializeField] Collider m_vinylsWrapCollider = null;

        public bool vinylsNotSupport;

        public CarSkeleton skeleton { get; private set; }
        public MasterMaterials materials { get; private set; }
        public CarLightsController lights { get; private set; }
        public CarWheelModel[] carWheels { get; private set; }
        /// <summary>
        /// A new livery starts dirty, so UpdateVinylTextures hands nothing on until the livery is
        /// marked compressed or filled with defaults.
        /// </summary>
        public Livery livery { get; set; } = new Livery();
        public Collider vinylsWrapCollider => m_vinylsWrapCollider;
        public bool InRace { get; private set; }
        /// <summary>
        /// Stays true from the first queued request until UpdateRequests completes the whole batch,
        /// so it also covers parts that are instantiated but not yet completed.
        /// </summary>
        public bool IsCarPartsLoading => m_requests.Count > 0;

        /// <summary>
        /// Holds one part per non-wheel type; wheel parts live in each wheel's partMap instead, so
        /// code that must reach every part walks both.
        /// </summary>
        readonly Dictionary<TypeID, ICarPart> m_parts = new Dictionary<TypeID, ICarPart>();
        readonly List<PartAssetRequest> m_requests = new List<PartAssetRequest>();
        /// <summary>
        /// Starts empty, so calling ReleaseGroupMeshes before any allocation destroys nothing.
        /// </summary>
        Mesh[] m_groupMeshes = new Mesh[0];

        /// <summary>
        /// Materials are built first because the lights' change callback and every wheel use them.
        /// Each wheel model wraps the transform named in s_wheels under this object's parent, so
        /// the model must sit below the vehicle that owns those transforms.
        /// </summary>
        void Awake() {
            var layer = CarModelConfig.config.carLayerID;
            skeleton = new CarSkeleton(transform, name);
            materials = new MasterMaterials(null, this);
            lights = new CarLightsController { onChanged = materials.Setup };
            carWheels = Array.ConvertAll(s_wheels, wheel => new CarWheelModel(wheel.id, transform.parent.Find(wheel.name), transform, materials, layer));
        }

        void OnEnable() {
            VinylSystemKernel.instance.worker.Register(this);
        }

        /// <summary>
        /// The kernel may already be destroyed when this runs, and then there is nothing to
        /// unregister from.
        /// </summary>
        void OnDisable() {
            if (VinylSystemKernel.instance != null) {
                VinylSystemKernel.instance.worker.Unregister(this);
            }
        }

        void OnDestroy() {
            foreach (var part in m_parts.Values) {
                part.Dispose();
            }
            foreach (var wheel in carWheels) {
                wheel.Dispose();
            }
        }

        public void SwitchToRaceMode() {
            InRace = true;
        }

        public void SwitchToNormalMode() {
            InRace = false;
        }

        /// <summary>
        /// Reloads every part of the given type with the named asset; for a wheel behaviour, one
        /// call gives all four wheels the same path. The path is locationFormat with assetName put
        /// in place of {0}.
        /// </summary>
        public void LoadPart(TypeID type, string assetName) {
            if (InRace) {
                Debug.LogError(CarModelConfig.RaceModeErrorMsg);
                return;
            }
            if (type == s_lightsType) {
                Debug.LogError(CarModelConfig.LightsLoadErrorMsg);
                return;
            }

            var config = CarModelConfig.config;
            if (!config.TryGetPartLocationFormat(type, out var locationFormat) || !config.TryGetPartBehaviourType(type, out var behaviourType)) {
                Debug.LogError($"Unknown car part type {type.id}.");
                return;
            }

            var path = string.Format(locationFormat, assetName);
            var useModelRoot = Array.Find(config.partDefinitions, definition => (TypeID)definition.type == type).useModelRoot;
            // GetParts is lazy, so each part is created and stored just before it is loaded.
            foreach (var part in GetParts(type, behaviourType)) {
                part.assetName = assetName;
                part.useModelRoot = useModelRoot;
                Load(part, path);
            }
        }

        /// <summary>
        /// BehaviourType values below WheelTire are single parts of the car, and every value from
        /// WheelTire on is per wheel, so the enum's order decides this split.
        /// </summary>
        IEnumerable<ICarPart> GetParts(TypeID type, PartDefinition.BehaviourType behaviourType) {
            if (behaviourType < PartDefinition.BehaviourType.WheelTire) {
                if (!m_parts.TryGetValue(type, out var part)) {
                    m_parts.Add(type, part = CreatePart(type, behaviourType));
                }
                yield return part;
                yield break;
            }

            foreach (var wheel in carWheels) {
                if (!wheel.partMap.TryGetValue(type, out var part)) {
                    wheel.partMap.Add(type, part = CreateWheelPart(wheel, behaviourType));
                }
                yield return part;
            }
        }

        /// <summary>
        /// Any non-wheel behaviour other than Suspension and BlobShadow, Body included, gets a
        /// CarBodyPart.
        /// </summary>
        ICarPart CreatePart(TypeID type, PartDefinition.BehaviourType behaviourType) {
            var layer = CarModelConfig.config.carLayerID;
            switch (behaviourType) {
                case PartDefinition.BehaviourType.Suspension:
                    return new CarSuspensionComponent(this, materials, type, OnPartInstanceChanged, layer);
                case PartDefinition.BehaviourType.BlobShadow:
                    return new CarBlobShadowComponent(transform, carWheels);
                default:
                    return new CarBodyPart(this, materials, type, OnPartInstanceChanged, layer);
            }
        }

        /// <summary>
        /// Tire, rim and caliper parts are also kept in the wheel's named slots; the rotor, the
        /// fallback case, lives only in partMap.
        /// </summary>
        static ICarPart CreateWheelPart(CarWheelModel wheel, PartDefinition.BehaviourType behaviourType) {
            switch (behaviourType) {
                case PartDefinition.BehaviourType.WheelTire:
                    return wheel.tirePart = new CarWheelTirePart(wheel);
                case PartDefinition.BehaviourType.WheelRim:
                    return wheel.rimPart = new CarWheelRimPart(wheel);
                case PartDefinition.BehaviourType.WheelBrakeCaliper:
                    return wheel.caliperPart = new CarWheelBrakeCaliperPart(wheel);
                default:
                    return new CarWheelBrakeRotorPart(wheel);
            }
        }

        /// <summary>
        /// In async mode the request records whether an external loader existed at queue time, and
        /// UpdateRequests starts the load later. Otherwise the asset is loaded, instantiated and
        /// completed at once, with the external loader taking precedence over the resources
        /// provider.
        /// </summary>
        void Load(ICarPart part, string path) {
            var config = CarModelConfig.config;
            if (config.IsAsyncLoadingActive()) {
                m_requests.Add(new PartAssetRequest { part = part, path = path, external = CarModelConfig.ExternalLoaderAsync != null });
                return;
            }

            var external = CarModelConfig.ExternalLoader != null;
            part.Instantiate(external ? CarModelConfig.ExternalLoader(path) : config.resourcesProvider.Load<GameObject>(path), external);
            part.Complete();
        }

        // Starts at most maxAsyncLoadRequestPerUpdate loads, instantiates what is loaded while maxInstantiateTimePerUpdate lasts,
        // and completes every request together once all are instanced.
        void UpdateRequests() {
            var config = CarModelConfig.config;
            var loadsStarted = 0;
            var instantiateEndTime = Time.realtimeSinceStartup + config.maxInstantiateTimePerUpdate;
            // Requests are walked in queue order, so earlier parts get the load slots and the
            // instantiation time first. Only new starts are capped: a request started in an
            // earlier frame is still polled, and a limit of zero starts none.
            foreach (var request in m_requests) {
                if (request.state == PartAssetRequest.State.Requested) {
                    if (request.resourceRequest == null && request.externalAssetRequest == null) {
                        if (loadsStarted == config.maxAsyncLoadRequestPerUpdate) {
                            continue;
                        }
                        loadsStarted++;
                        if (request.external) {
                            request.externalAssetRequest = CarModelConfig.ExternalLoaderAsync(request.path);
                        }
                        else {
                            request.resourceRequest = config.resourcesProvider.LoadAsync<GameObject>(request.path);
                        }
                    }
                    // A load that finishes here moves to Loaded and can be instantiated in this
                    // same pass, since the check below follows directly.
                    if (request.external ? request.externalAssetRequest.isDone : request.resourceRequest.isDone) {
                        request.reference = request.external ? request.externalAssetRequest.asset : request.resourceRequest.asset;
                        request.state = PartAssetRequest.State.Loaded;
                    }
                }
                // The time budget is checked before each instantiation, so the last one may run
                // past it. With a 5 ms budget and 3 ms per part, two of three loaded parts are
                // instanced this frame and the third waits in Loaded for the next.
                if (request.state == PartAssetRequest.State.Loaded && Time.realtimeSinceStartup <= instantiateEndTime) {
                    request.part.Instantiate(request.reference, request.external);
                    request.state = PartAssetRequest.State.Instanced;
                }
            }

            // Nothing completes until the whole queue is instanced, so the parts of one batch
            // appear together, and a request queued mid-batch delays all of them. On an empty list
            // TrueForAll is true and the clear does nothing.
            if (m_requests.TrueForAll(request => request.state == PartAssetRequest.State.Instanced)) {
                foreach (var request in m_requests) {
                    request.part.Complete();
                    request.state = PartAssetRequest.State.Completed;
                }
                m_requests.Clear();
            }
        }

        // A part that brings or drops *_root transforms reloads the parts of those types.
        void OnPartInstanceChanged(TypeID type) {
            // The changed type itself is not used; the skeleton reports which types need a reload,
            // and only non-wheel parts are reloaded.
            var reloadTypes = new List<TypeID>();
            if (skeleton.Update(reloadTypes)) {
                foreach (var reloadType in reloadTypes) {
                    if (m_parts.TryGetValue(reloadType, out var part)) {
                        part.Reload();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the block to every body and wheel part that can take one and skips the others.
        /// </summary>
        public void SetMaterialPropertyBlock(TypeID masterMaterialType, MaterialPropertyBlock propertyBlock) {
            foreach (var part in m_parts.Values.Concat(carWheels.SelectMany(wheel => wheel.partMap.Values))) {
                (part as IMaterialPropertyBlockRecivier)?.SetMaterialPropertyBlock(masterMaterialType, propertyBlock);
            }
        }

        /// <summary>
        /// Pending loads advance first, then lights, wheels and updatable parts, and the livery
        /// textures are checked last.
        /// </summary>
        void Update() {
            UpdateRequests();
            lights.Update();
            foreach (var wheel in carWheels) {
                wheel.Update();
            }
            foreach (var part in m_parts.Values) {
                (part as ICarPartUpdatable)?.Update();
            }
            UpdateVinylTextures();
        }

        // A baked livery whose textures the materials don't hold yet.
        void UpdateVinylTextures() {
            // Only a livery that is no longer dirty has textures to hand on.
            if (!livery.IsReady) {
                return;
            }
            var groups = VinylSystemConfig.config.wrapGroups;
            for (var i = 0; i < groups.Length; i++) {
                // If the lookup fails, textures keeps its default, so the group counts as changed
                // whenever the livery has a texture for it.
                materials.TryGetTexture(groups[i].masterMaterialType, out var textures);
                if (textures.Item1 != livery.TextureArray[i]) {
                    // One changed group reapplies every group, which leaves them all matching, so
                    // later frames return early.
                    ApplyVinylTextures();
                    return;
                }
            }
        }

        // One mesh per wrap group: the car's part meshes of the group's master material, in the wrap collider's space.
        public Mesh[] AllocateGroupMeshes(VinylSystemConfig.VinylWrapGroup[] groups, string[] excludedPartTypes, bool includeInactive) {
            // Mesh vertices go from renderer local space to world space and then into the
            // collider's local space, the space that vinyl layer positions use.
            var toWrap = m_vinylsWrapCollider.transform.worldToLocalMatrix;
            // The array is replaced, so ReleaseGroupMeshes destroys only the meshes of the latest
            // call.
            m_groupMeshes = new Mesh[groups.Length];
            for (var i = 0; i < groups.Length; i++) {
                TypeID groupType = groups[i].masterMaterialType;
                var combine = new List<CombineInstance>();
                // Only non-wheel parts contribute; parts without renderers, or whose type is in
                // excludedPartTypes, are skipped.
                foreach (var part in m_parts) {
                    if (part.Value.renderers == null || Array.Exists(excludedPartTypes, excluded => (TypeID)excluded == part.Key)) {
                        continue;
                    }
                    foreach (var renderer in part.Value.renderers) {
                        var recivier = renderer.GetComponent<MaterialPropertyBlockRecivier>();
                        var meshFilter = renderer.GetComponent<MeshFilter>();
                        // A renderer counts for this group only if it has a receiver with the
                        // group's master material type and a mesh; inactive objects count only
                        // when includeInactive is set.
                        if (recivier != null && recivier.masterMaterialType == groupType && meshFilter != null && meshFilter.sharedMesh != null
                            && (includeInactive || renderer.gameObject.activeInHierarchy)) {
                            combine.Add(new CombineInstance { mesh = meshFilter.sharedMesh, transform = toWrap * renderer.transform.localToWorldMatrix });
                        }
                    }
                }
                // A group with no matching renderers still gets a mesh combined from nothing, so
                // the result has one entry per group.
                m_groupMeshes[i] = new Mesh { name = groups[i].masterMaterialType };
                m_groupMeshes[i].CombineMeshes(combine.ToArray());
            }
            return m_groupMeshes;
        }

        /// <summary>
        /// Pass immediate when Destroy's end-of-frame deferral won't do, as in edit mode, or when
        /// the meshes must be gone at once.
        /// </summary>
        public void ReleaseGroupMeshes(bool immediate) {
            foreach (var mesh in m_groupMeshes) {
                if (immediate) {
                    DestroyImmediate(mesh);
                }
                else {
                    Destroy(mesh);
                }
            }
            m_groupMeshes = new Mesh[0];
        }

        /// <summary>
        /// The livery arrays are indexed like wrapGroups, and the livery sizes them to the same
        /// length when it validates them or fills them with defaults.
        /// </summary>
        public void ApplyVinylTextures() {
            var groups = VinylSystemConfig.config.wrapGroups;
            for (var i = 0; i < groups.Length; i++) {
                materials.SetupTexture(groups[i].masterMaterialType, livery.TextureArray[i], livery.MaterialPropertiesArray[i]);
            }
        }
    }
}
