/*
 * Builds the rim from a stored prefab; Instantiate only records the reference. Complete clones the
 * prefab under the wheel's spacer and wires its renderers to master materials. It hides the cap
 * renderer but keeps the cap's transform and mesh for the wheel's motion proxy, and it reads the
 * spokes' x position as the rim offset. SetupDimensions scales the rim by its width and diameter
 * relative to the defaults, and the scaled offset feeds the wheel's transform layout.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace CarModelSystem
{
    public class CarWheelRimPart : CarWheelPart, ICarPart, IDisposable, IMaterialPropertyBlockRecivier
    {
        public Transform capTransform { get; private set; }
        public Mesh capMeshReference { get; private set; }

        public float offset => m_rimScaledOffset;

        private Transform m_rimTransform;
        /// <summary>
        /// The spokes' x position as modeled; zero when there is no spokes renderer.
        /// </summary>
        private float m_rimOffset;
        /// <summary>
        /// The offset after width scaling, which the wheel model reads through offset.
        /// </summary>
        private float m_rimScaledOffset;

        public string assetName { get; set; }

        public bool useModelRoot { get; set; }

        public MasterMaterials materials => m_masterMaterials;
        private readonly MasterMaterials m_masterMaterials;

        public List<Renderer> renderers { get; } = new(3);
        public List<MaterialPropertyBlockRecivier> materialRecivierList { get; } = new(3);

        private GameObject m_reference;

        public CarWheelRimPart(CarWheelModel wheelModel)
        {
            m_wheelModel = wheelModel;
            m_masterMaterials = new MasterMaterials(wheelModel.materials, this);
        }

        public void Dispose()
        {
            Destroy(m_rimTransform);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing is built here. Complete does the cloning, so the rim stays unchanged until
        /// Complete is called.
        /// </summary>
        public void Instantiate(GameObject reference, bool external)
        {
            m_reference = reference;
        }

        public void Complete()
        {
            // Any earlier rim is removed and the cap and offset are reset, so a failed clone
            // leaves no cap for the proxy.
            Destroy(m_rimTransform);
            capTransform = null;
            capMeshReference = null;
            m_rimOffset = 0f;

            if (!Instantiate(m_reference, m_wheelModel.spacer, true, out var transform))
            {
                return;
            }

            m_rimTransform = transform;
            // The renderers list is refilled from the new clone, and it includes the cap.
            m_rimTransform.GetComponentsInChildren(renderers);

            for (var i = 0; i < renderers.Count; ++i)
            {
                var r = renderers[i];
                r.motionVectorGenerationMode = Data.CarModelConfig.config.motionVectorMode;
                r.gameObject.layer = m_wheelModel.layer;

                // Renderers that map to a master material type get the master material, a receiver
                // for later property-block updates, the current block if one exists, and an LOD
                // pointer unless one is already there.
                if (CarBodyPart.TryFindMasterMaterialType(r, out var type, out var lodMax))
                {
                    if (Data.CarModelConfig.config.TryGetMasterMaterial(type, out Material masterMaterial) && masterMaterial != null)
                    {
                        r.sharedMaterial = masterMaterial;
                    }

                    var component = r.gameObject.AddComponent<MaterialPropertyBlockRecivier>();
                    component.renderer = r;
                    component.masterMaterialType = type;
                    component.materialIndex = 0;
                    materialRecivierList.Add(component);

                    if (m_masterMaterials.TryGetBlock(type, out var block))
                    {
                        r.SetPropertyBlock(block);
                    }

                    if (r.gameObject.GetComponent<LODLevelPointer>() == null)
                    {
                        r.gameObject.AddComponent<LODLevelPointer>().max = lodMax;
                    }
                }

                // The cap is not drawn on the rim. Its mesh and transform are what the motion
                // proxy merges with the tire.
                if (r.name == "cap")
                {
                    r.enabled = false;
                    capTransform = r.transform;
                    capMeshReference = r.GetComponent<MeshFilter>().sharedMesh;
                    continue;
                }

                if (r.name == "spokes")
                {
                    m_rimOffset = r.transform.localPosition.x;
                }
            }

            // Scaling must follow the offset read above. OnPartChanged then marks the proxy for a
            // rebuild.
            SetupDimensions();
            m_wheelModel.OnPartChanged(this);
        }

        public void Reload()
        {
        }

        public override void SetupDimensions()
        {
            if (m_rimTransform == null)
            {
                return;
            }

            // Example: a rim diameter twice the default with the default width gives a scale of
            // (1, 2, 2). A spokes offset of 0.02 with a width ratio of 1.5 becomes 0.03.
            var t = new Vector3
            {
                x = m_wheelModel.rimWidth / Data.CarModelConfig.DefaultRimWidth,
                y = m_wheelModel.rimDiameter / Data.CarModelConfig.DefaultRimDiameter,
                z = m_wheelModel.rimDiameter / Data.CarModelConfig.DefaultRimDiameter
            };

            m_rimTransform.localScale = t;
            m_rimScaledOffset = m_rimOffset * t.x;
        }

        /// <summary>
        /// Receivers that Unity has destroyed compare equal to null and are skipped.
        /// </summary>
        public void SetMaterialPropertyBlock(TypeID masterMaterialType, MaterialPropertyBlock propertyBlock)
        {
            foreach (var r in materialRecivierList)
            {
                if (r == null)
                {
                    continue;
                }

                if (r.masterMaterialType != masterMaterialType)
                {
                    continue;
                }

                r.renderer.SetPropertyBlock(propertyBlock, r.materialIndex);
            }
        }
    }
}
