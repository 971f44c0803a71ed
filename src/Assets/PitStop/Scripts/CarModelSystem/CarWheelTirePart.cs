/*
 * Manages the tire piece of a wheel. It instantiates the tire prefab with the wheel model's spacer
 * and replaces the prefab's mesh with one fitted to the wheel's rim and tire sizes. It also feeds
 * deformation parameters to the tire renderer through a property block. SetupTireDeformation fills
 * a six-vector parameter array and Update uploads it, so the shader sees whatever the last
 * SetupTireDeformation call wrote. The new tire stays inactive until Complete is called, and
 * Dispose releases the instanced materials, the fitted mesh and the assigned material.
 */
using System;
using UnityEngine;
using CarModelSystem.Data;

namespace CarModelSystem {
    public class CarWheelTirePart : CarWheelPart, ICarPart, IDisposable {

        /// <summary>
        /// Renderer whose name starts with "tire_"; only this renderer receives the deformation
        /// property block in Update.
        /// </summary>
        Renderer m_tireRenderer;

        /// <summary>
        /// Mesh taken from the prefab and kept as the source that SetupDimensions fits to the
        /// current sizes; the fitted copy goes into tireMesh.
        /// </summary>
        Mesh m_tireMeshReference;

        public Transform tireTransform { get; private set; }

        public Mesh tireMesh { get; private set; }

        public string assetName { get; set; }

        public bool useModelRoot { get; set; }

        public ICarPartMaterial material {
            get => m_material;
            // Assigning a non-null material applies its customization to this part at once;
            // assigning null only clears the field.
            set {
                m_material = value;
                if (m_material != null) {
                    m_material.ApplyCustomize(this);
                }
            }
        }

        readonly MaterialPropertyBlock m_tirePropertyBlock = new MaterialPropertyBlock();

        /// <summary>
        /// The six vectors hold: [0] blend and height terms, [1] reciprocals, [2] deformation
        /// plane, [3] patchCnt, [4] lateral and [5] longitudinal deformation. The w of [3] to [5]
        /// is never written in this class and stays 0.
        /// </summary>
        readonly Vector4[] m_tireMaterialParams = new Vector4[6];

        CarModelConfig m_config;

        /// <summary>
        /// Instantiate refills this list with GetComponentsInChildren, which clears it first, so it
        /// lists only the current prefab's renderers.
        /// </summary>
        public System.Collections.Generic.List<Renderer> renderers { get; } = new System.Collections.Generic.List<Renderer>(1);

        private ICarPartMaterial m_material = null;

        //------ tire deformation related -----
        public float blendAmount; // 0(rigid tire) ~ 1(soft tire), can not be minus value.

        //-------------------------------------

        public CarWheelTirePart(CarWheelModel wheelModel) {
            m_wheelModel = wheelModel;
            m_config = CarModelConfig.config;
        }


        public void Dispose() {
            foreach (var renderer in renderers) {
                DisposeInstancedMaterials(renderer);
            }
            Destroy(tireTransform);

            if (tireMesh != null) {
                UnityEngine.Object.Destroy(tireMesh);
            }

            material?.Dispose();
            GC.SuppressFinalize(this);
        }

        void DisposeInstancedMaterials(Renderer render) {
            if (render != null) {
                var material = render.sharedMaterial;

                // Only materials whose name ends in "(Instance)", the suffix Unity gives
                // per-renderer copies, are destroyed; shared material assets are left alone.
                if (material.name.EndsWith("(Instance)")) {
                    UnityEngine.Object.Destroy(material);
                }
            }
        }


        public void Instantiate(GameObject reference, bool external) {
            Destroy(tireTransform);

            // When the base Instantiate returns false, nothing below runs and tireTransform, the
            // reference mesh and the renderer list keep their earlier values.
            if (Instantiate(reference, m_wheelModel.spacer, false, out var tirePart)) {
                tireTransform = tirePart;
                m_tireMeshReference = tireTransform.GetComponentInChildren<MeshFilter>(true).sharedMesh;

                tireTransform.GetComponentsInChildren<Renderer>(renderers);
                for (var i = 0; i < renderers.Count; i++) {
                    var renderer = renderers[i];
                    renderer.motionVectorGenerationMode = CarModelConfig.config.motionVectorMode;
                    renderer.gameObject.layer = m_wheelModel.layer;
                    var name = renderer.name;
                    // If several renderers carry the "tire_" prefix, the last one in the list
                    // wins.
                    if (name.StartsWith("tire_")) {
                        m_tireRenderer = renderer;
                    }
                }

                // SetupDimensions needs tireTransform and m_tireMeshReference, so it must run
                // after they are assigned above.
                SetupDimensions();
                m_wheelModel.OnPartChanged(this);

                // The tire stays hidden until Complete activates it.
                tireTransform.gameObject.SetActive(false);
            }
        }

        public void ApplyCustomize() {
            if (material != null) {
                material.ApplyCustomize(this);
            }
        }

        public void ApplyColor(CarPaintColor color, TireStickerIndex index) {
            material?.ApplyColor(this, color, index);
        }


        public void Complete() {
            // Does nothing when no tire has been instantiated.
            tireTransform?.gameObject.SetActive(true);
        }

        public void Reload() {
        }

        public void SetupTireDeformation(bool hasContact, Vector3 patchCnt, Vector3 latDeformVec, Vector3 longDeformVec, Plane vertDeformPlane) {
            // no contact means set to default values('kRigidTire')
            if (!hasContact) {
                // The plane and vectors are value copies, so these overrides change only the
                // parameters written below, not the caller's values.
                vertDeformPlane.normal = Vector3.up;
                vertDeformPlane.distance = m_wheelModel.totalRadius;
                latDeformVec.Set(0.0f, 0.0f, 0.0f); // set to all zero
                longDeformVec.Set(0.0f, 0.0f, 0.0f); // set to all zero
            }

            // Worked with the default sizes (18 in rim, 225 width, 50 height): rim radius 18 ×
            // 0.0254 × 0.5 = 0.2286, inflated height 0.225 × 0.5 = 0.1125, radius 0.3411.
            float tire_rimRadius = m_wheelModel.rimDiameter * CarModelConfig.Inch2Unit * 0.5f;
            float tire_tireInflatedHeight = (m_wheelModel.tireWidth / 1000.0f) * (m_wheelModel.tireHeight / 100.0f);
            float tire_radius = tire_rimRadius + tire_tireInflatedHeight;

            // This is how far the plane sits inside the undeformed radius; in the no-contact case
            // it is this radius minus the model's totalRadius.
            float deformedHeight = tire_radius - vertDeformPlane.distance;

            float tire_invDiameter = 1.0f / (tire_radius * 2.0f);
            float tire_invTireInflatedHeight = 1.0f / (tire_tireInflatedHeight * 3.0f);
            float tire_invTireInflatedHeight2 = 1.0f / (tire_tireInflatedHeight * 4.0f);
            // Radius minus rim radius equals the inflated height, so with the default sizes this
            // is 1 / 0.1125 ≈ 8.89.
            float tire_invRimSizeToRadius = 1.0f / (tire_radius - tire_rimRadius);

            // A blendAmount of 0.5 becomes 0.125, and 1 stays 1.
            m_tireMaterialParams[0].x = blendAmount * blendAmount * blendAmount; // compute co->to cubic, because patch length change v.s. deformation height change is non-linear
            m_tireMaterialParams[0].y = tire_rimRadius;
            m_tireMaterialParams[0].z = tire_tireInflatedHeight;
            m_tireMaterialParams[0].w = deformedHeight;
            m_tireMaterialParams[1].x = tire_invDiameter;
            m_tireMaterialParams[1].y = tire_invTireInflatedHeight;
            m_tireMaterialParams[1].z = tire_invTireInflatedHeight2;
            m_tireMaterialParams[1].w = tire_invRimSizeToRadius;

            m_tireMaterialParams[2].x = vertDeformPlane.normal.x;
            m_tireMaterialParams[2].y = vertDeformPlane.normal.y;
            m_tireMaterialParams[2].z = vertDeformPlane.normal.z;
            m_tireMaterialParams[2].w = vertDeformPlane.distance;

            m_tireMaterialParams[3].x = patchCnt.x;
            m_tireMaterialParams[3].y = patchCnt.y;
            m_tireMaterialParams[3].z = patchCnt.z;

            m_tireMaterialParams[4].x = latDeformVec.x;
            m_tireMaterialParams[4].y = latDeformVec.y;
            m_tireMaterialParams[4].z = latDeformVec.z;

            m_tireMaterialParams[5].x = longDeformVec.x;
            m_tireMaterialParams[5].y = longDeformVec.y;
            m_tireMaterialParams[5].z = longDeformVec.z;
        }


        public void Update() {
            if (m_tireRenderer != null) {
                // Emulated array properties take one SetVector per element, each with its own
                // property ID; otherwise the whole array goes in one SetVectorArray call.
                if (m_config.tireParamsProperty.emulated) {
                    for (int i = 0, count = m_tireMaterialParams.Length; i < count; i++) {
                        m_tirePropertyBlock.SetVector(m_config.tireParamsProperty[i], m_tireMaterialParams[i]);
                    }
                }
                else {
                    m_tirePropertyBlock.SetVectorArray((MaterialProperty)m_config.tireParamsProperty, m_tireMaterialParams);
                }
                // The block is reapplied on every call, so changes to m_tireMaterialParams show on
                // the next Update.
                m_tireRenderer.SetPropertyBlock(m_tirePropertyBlock);
            }
        }

        public override void SetupDimensions() {
            // Returns early when no tire has been instantiated yet.
            if (tireTransform == null || m_tireMeshReference == null) {
                return;
            }

            if (tireMesh != null) {
                // The previous fitted mesh is destroyed at once so that repeated size changes
                // don't pile up meshes.
                UnityEngine.Object.DestroyImmediate(tireMesh);
            }

            // The mesh is always fitted from the prefab's reference mesh, never from the previous
            // fitted mesh, so successive fits don't build on each other.
            tireMesh = CarMeshUtility.CreateFittedTireMesh(m_tireMeshReference, m_wheelModel.rimDiameter, m_wheelModel.rimWidth, m_wheelModel.tireWidth, m_wheelModel.tireHeight, false);

            tireTransform.GetComponentInChildren<MeshFilter>().sharedMesh = tireMesh;
        }

    }
}
