/*
 * Swaps a car part's model in two phases. Instantiate clones a new prefab under every root from
 * GetRoots into an inactive intermediate set, while the current instance set stays visible.
 * Complete then destroys the old set, swaps the two sets and activates the new one. Renderers,
 * material receivers and property-block calls follow whichever set is current, which is the
 * intermediate one while a swap is pending. Each clone gets the part's layer, CarComponentRoot
 * markers on transforms whose names contain "_root" after the first character, and master
 * materials chosen by the configured name rules.
 */
using System;
using System.Collections.Generic;
using CarModelSystem.Data;
using Unity.Mathematics;
using UnityEngine;

namespace CarModelSystem
{
    public abstract class IntermediateStatePart : ICarPart, IDisposable, IMaterialPropertyBlockRecivier
    {
        /// <summary>
        /// One set of clones together with the renderers and receivers found on them. Two such sets
        /// are swapped rather than reallocated.
        /// </summary>
        protected class BodyObjects
        {
            public GameObject[] objectArray;
            public List<Renderer> rendererList;
            public List<Renderer> lightRendererList;
            public HashSet<MaterialPropertyBlockRecivier> materialRecivierList;
        }

        public bool useModelRoot { get; set; } = false;
        public TypeID typeID { get; }
        public string assetName { get; set; } = string.Empty;

        public MasterMaterials materials { get; }

        /// <summary>
        /// Holds the pending clones between Instantiate and Complete. After Complete, it is the
        /// emptied former instance set, reused for the next swap.
        /// </summary>
        private BodyObjects m_intermediateObjects = new()
        {
            objectArray = new GameObject[0],
            rendererList = new(3),
            lightRendererList = new(0),
            materialRecivierList = new(),
        };

        private BodyObjects m_instanceObjects = new()
        {
            objectArray = new GameObject[0],
            rendererList = new(3),
            lightRendererList = new(0),
            materialRecivierList = new(),
        };

        public List<Renderer> renderers => GetObjects().rendererList;

        /// <summary>
        /// True from Instantiate until Complete; it selects which set GetObjects returns.
        /// </summary>
        private bool m_intermediateState = false;

        private readonly Action<TypeID> m_onInstanceChanged;
        private readonly int m_layer;

        private GameObject m_reference;
        private bool m_external;

        public void Dispose()
        {
            Cleanup(ref m_intermediateObjects);
            Cleanup(ref m_instanceObjects);
            GC.SuppressFinalize(this);
        }

        private BodyObjects GetObjects()
        {
            return m_intermediateState ? m_intermediateObjects : m_instanceObjects;
        }

        /// <summary>
        /// Rebuilds only the current set from the last reference. An intermediate set is kept
        /// inactive, so the pending swap still happens in Complete. BodyObjects is a class, so
        /// cleaning and refilling the local variable changes the stored set itself.
        /// </summary>
        public void Reload()
        {
            var objects = m_intermediateState ? m_intermediateObjects : m_instanceObjects;
            Cleanup(ref objects);
            Instantiate(m_reference, ref objects);

            if (m_intermediateState)
            {
                for (var i = 0; i < m_intermediateObjects.objectArray.Length; ++i)
                {
                    m_intermediateObjects.objectArray[i].SetActive(false);
                }
            }

            m_onInstanceChanged.Invoke(typeID);
        }

        public void Instantiate(GameObject reference, bool external)
        {
            // CarComponentRoot markers are removed from the visible instance, so the outgoing
            // model no longer carries them once the incoming clones get their own.
            for (var i = 0; i < m_instanceObjects.objectArray.Length; ++i)
            {
                var go = m_instanceObjects.objectArray[i];

                if (go == null)
                {
                    continue;
                }

                var transforms = go.GetComponentsInChildren<Transform>();
                for (var j = 0; j < transforms.Length; ++j)
                {
                    var root = transforms[j].GetComponent<CarComponentRoot>();
                    if (root == null)
                    {
                        continue;
                    }

                    UnityEngine.Object.DestroyImmediate(root);
                }
            }

            // Any earlier pending swap that never completed is discarded here.
            Cleanup(ref m_intermediateObjects);

            Instantiate(reference, ref m_intermediateObjects);
            m_intermediateState = true;
            // The callback fires after the new clones are built, but before subclasses initialize
            // them and before they are hidden.
            m_onInstanceChanged.Invoke(typeID);

            for (var i = 0; i < m_intermediateObjects.objectArray.Length; ++i)
            {
                Initialize(m_intermediateObjects.objectArray[i]);
                m_intermediateObjects.objectArray[i].SetActive(false);
            }
        }

        protected virtual void Initialize(GameObject gameObject)
        {
        }

        /// <summary>
        /// Expects a preceding Instantiate. It destroys the visible set and shows whatever the
        /// intermediate set holds, which is nothing otherwise.
        /// </summary>
        public void Complete()
        {
            if (m_instanceObjects?.objectArray == null)
            {
                return;
            }

            Cleanup(ref m_instanceObjects);

            // The swap leaves the emptied old set as the next intermediate container, so no
            // BodyObjects is allocated per change.
            var t = m_intermediateObjects;
            m_intermediateObjects = m_instanceObjects;
            m_instanceObjects = t;
            m_intermediateState = false;

            for (var i = 0; i < m_instanceObjects.objectArray.Length; ++i)
            {
                var go = m_instanceObjects.objectArray[i];
                if (go == null)
                {
                    continue;
                }

                go.SetActive(true);
            }
        }

        /// <summary>
        /// The reference is remembered even when null. In that case no clones are made and the set
        /// stays as the caller left it.
        /// </summary>
        protected virtual void Instantiate(GameObject reference, ref BodyObjects objects)
        {
            m_reference = reference;

            if (m_reference == null)
            {
                return;
            }

            var roots = GetRoots();
            // One clone per root, e.g. three roots give three instances in slot order.
            if (objects.objectArray.Length != roots.Count)
            {
                Array.Resize(ref objects.objectArray, roots.Count);
            }

            for (var i = 0; i < roots.Count; ++i)
            {
                var instance = UnityEngine.Object.Instantiate(m_reference, roots[i], false);

                // With useModelRoot, the prefab's own local pose is kept; otherwise each clone
                // sits exactly on its root.
                if (!useModelRoot)
                {
                    var instanceTransform = instance.transform;
                    instanceTransform.localPosition = Vector3.zero;
                    instanceTransform.localRotation = Quaternion.identity;
                    instanceTransform.localScale = Vector3.one;
                }

                objects.objectArray[i] = instance;
            }

            objects.rendererList.Clear();
            objects.lightRendererList.Clear();
            objects.materialRecivierList.Clear();

            for (var i = 0; i < objects.objectArray.Length; ++i)
            {
                var go = objects.objectArray[i];
                go.layer = m_layer;

                var transforms = go.GetComponentsInChildren<Transform>();
                for (var j = 0; j < transforms.Length; ++j)
                {
                    var t = transforms[j];
                    // A transform named "door_root" gets a CarComponentRoot with TypeID "door";
                    // the match ignores case. Names that start with "_root", lack it, or are
                    // already marked are skipped.
                    var index = t.name.IndexOf("_root", StringComparison.OrdinalIgnoreCase);
                    if (index <= 0 || t.gameObject.GetComponent<CarComponentRoot>() != null)
                    {
                        continue;
                    }

                    var component = t.gameObject.AddComponent<CarComponentRoot>();
                    component.typeID = new TypeID(t.name.Substring(0, index));
                }

                var renderers = go.GetComponentsInChildren<Renderer>();
                for (var r = 0; r < renderers.Length; ++r)
                {
                    // Only the clone's root and its renderer objects get the layer; other children
                    // keep their own.
                    renderers[r].gameObject.layer = m_layer;
                }

                objects.rendererList.AddRange(renderers);
                // Receivers already present on the prefab, including inactive ones, are gathered,
                // and the HashSet keeps each one once.
                objects.materialRecivierList.UnionWith(go.GetComponentsInChildren<MaterialPropertyBlockRecivier>(true));
            }

            for (var i = 0; i < objects.rendererList.Count; ++i)
            {
                var r = objects.rendererList[i];
                r.motionVectorGenerationMode = CarModelConfig.config.motionVectorMode;
                // Renderers that no definition matches keep their own material and get no
                // receiver.
                if (!TryFindMasterMaterialType(r, out var type))
                {
                    continue;
                }

                if (CarModelConfig.config.TryGetMasterMaterial(type, out Material masterMaterial) && masterMaterial != null)
                {
                    r.sharedMaterial = masterMaterial;
                }

                var component = r.gameObject.AddComponent<MaterialPropertyBlockRecivier>();
                component.renderer = r;
                component.masterMaterialType = type;
                component.materialIndex = 0;
                objects.materialRecivierList.Add(component);
                // The block already held for this type is applied at once, so the new clone
                // matches the current settings.
                if (materials.TryGetBlock(type, out var block))
                {
                    r.SetPropertyBlock(block);
                }
            }
        }

        /// <summary>
        /// Wires a single renderer the same way Instantiate does, for callers outside this class,
        /// but without applying a property block.
        /// </summary>
        public static void SetupRenderer(Renderer r, List<MaterialPropertyBlockRecivier> materialRecivierList)
        {
            if (!TryFindMasterMaterialType(r, out var type))
            {
                return;
            }

            if (CarModelConfig.config.TryGetMasterMaterial(type, out Material masterMaterial) && masterMaterial != null)
            {
                r.sharedMaterial = masterMaterial;
            }

            var component = r.gameObject.AddComponent<MaterialPropertyBlockRecivier>();
            component.renderer = r;
            component.masterMaterialType = type;
            component.materialIndex = 0;
            materialRecivierList.Add(component);
        }

        /// <summary>
        /// Checks the configured definitions in order and returns the first match. Each rule
        /// compares, ignoring case, against either the renderer's name or its shared material's
        /// name. Example: a Contains rule with the pattern "glass" matches a renderer named
        /// "Window_Glass_L".
        /// </summary>
        public static bool TryFindMasterMaterialType(Renderer renderer, out TypeID masterMaterialType)
        {
            var name = renderer.name;
            var materialName = renderer.sharedMaterial?.name ?? string.Empty;
            var partMaterialDefinitions = CarModelConfig.config.partMaterialDefinitions;

            for (var i = 0; i < partMaterialDefinitions.Length; ++i)
            {
                var r = partMaterialDefinitions[i];
                var target = r.useMaterialName ? materialName : name;
                var match = false;

                switch (r.matchMethod)
                {
                    case PartMaterialDefinition.MatchMethod.Equals:
                        match = target.Equals(r.namePattern, StringComparison.OrdinalIgnoreCase);
                        break;

                    case PartMaterialDefinition.MatchMethod.Contains:
                        match = target.IndexOf(r.namePattern, StringComparison.OrdinalIgnoreCase) >= 0;
                        break;

                    case PartMaterialDefinition.MatchMethod.StartWith:
                        match = target.StartsWith(r.namePattern, StringComparison.OrdinalIgnoreCase);
                        break;

                    case PartMaterialDefinition.MatchMethod.EndWith:
                        match = target.EndsWith(r.namePattern, StringComparison.OrdinalIgnoreCase);
                        break;

                    default:
                        break;
                }

                if (!match)
                {
                    continue;
                }

                masterMaterialType = r.masterMaterialType;
                return true;
            }

            // No match yields type 0 and false.
            masterMaterialType = 0u;
            return false;
        }

        /// <summary>
        /// Supplies the parent transforms; their count decides how many clones each set holds.
        /// </summary>
        protected abstract IReadOnlyList<Transform> GetRoots();

        /// <summary>
        /// Destroys each live clone immediately, then empties the array and lists so the set can be
        /// refilled.
        /// </summary>
        private void Cleanup(ref BodyObjects objects)
        {
            for (var i = 0; i < objects.objectArray.Length; ++i)
            {
                if (objects.objectArray[i] == null)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(objects.objectArray[i]);
            }

            Array.Resize(ref objects.objectArray, 0);

            objects.rendererList.Clear();
            objects.lightRendererList.Clear();
            objects.materialRecivierList.Clear();
        }

        /// <summary>
        /// Walks the current set, so a block sent during a pending swap reaches the hidden
        /// intermediate clones rather than the visible ones.
        /// </summary>
        public void SetMaterialPropertyBlock(TypeID masterMaterialType, MaterialPropertyBlock propertyBlock)
        {
            foreach (var r in GetObjects().materialRecivierList)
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
