/*
 * Project-wide vinyl settings, stored as an asset and loaded once from Resources, together with
 * static shader property ID tables shared by the vinyl rendering code. The wrap groups fix the
 * order and size of each livery's texture arrays. The static tables give each draw slot of a
 * batch, and each colour of a slot, its own property ID.
 */
using System;
using CarModelSystem;
using CarModelSystem.Data;
using Dxt5GpuCompression;
using Unity.Mathematics;
using UnityEngine;

namespace VinylSystem
{
    [CreateAssetMenu(fileName = "VinylSystemConfig", menuName = "Vinyls/Config")]
    public class VinylSystemConfig : ScriptableObject
    {
        [Serializable]
        public struct VinylWrapGroup
        {
            public string masterMaterialType;
            public int textureSize;
        }

        private static VinylSystemConfig s_config;

        public static VinylSystemConfig config
        {
            get
            {
                // A missing asset leaves the cache null, so the load is tried again on the next
                // access.
                if (s_config == null)
                {
                    s_config = Resources.Load<VinylSystemConfig>("VinylSystemConfig");
                }
                return s_config;
            }
        }

        public int version;
        public int maxLayersCount = 100;
        /// <summary>
        /// Their order is the index order of Livery's texture arrays and of CarModel's group
        /// meshes; textureSize is the side of a square texture.
        /// </summary>
        public VinylWrapGroup[] wrapGroups = new VinylWrapGroup[0];

        public string texturesLocation;
        public string previewsLocation;
        public Material previewMaterial;

        public Shader workerProjectionShader;
        public Shader workerClearShader;
        public Shader workerDilateShader;
        public ComputeShader workerDilateComputeShader;

        public int maxAsyncRequestInOneFrame = 4;
        public float workerUnloadReferencesTimeout = 30f;
        public string[] excludedPartTypes = new string[0];

        public bool gammaCorrection;
        public CarPaint[] vinylPaint = new CarPaint[0];

        public Dxt5Resources Dxt5Resources;
        public CompressionQuality CompressionQuality;

        public bool asyncLoading = true;

        [SerializeField]
        private ResourcesProvider m_resourceProvider = null;

        public IResourcesProvider resourcesProvider
        {
            get
            {
                // Without a serialized provider, a ResourcesProvider instance is created on first
                // use and kept.
                if (m_resourceProvider == null)
                {
                    m_resourceProvider = CreateInstance<ResourcesProvider>();
                }
                return m_resourceProvider;
            }
        }

        /// <summary>
        /// CarModelConfig can force sync loading whatever this asset says.
        /// </summary>
        public bool IsAsyncLoadingActive() => asyncLoading && !CarModelConfig.forcedSyncLoading;

        /// <summary>
        /// The per-slot ID tables below have this many entries, one per draw in a batch. PassMatrix
        /// is indexed by column and then by draw count - 1, so three multi-colour layers select
        /// PassMatrix[1][2], which is pass 6.
        /// </summary>
        public const int MaxDrawCountPerBatch = 4;

        // Projection shader passes by draw count - 1: column 0 one-colour layers, column 1 multi-colour layers.
        public static readonly int4x2 PassMatrix = new int4x2(new int4(0, 1, 2, 3), new int4(4, 5, 6, 7));

        /// <summary>
        /// Colours per layer, matching the three UIColorPropertyIDs.
        /// </summary>
        private const int MaxColorsCount = 3;

        /// <summary>
        /// These tables depend only on the constants above, so they are ready as soon as the class
        /// is first used.
        /// </summary>
        public static readonly int[] TexPropertyIDs = LayerIDs("_VinylTex");
        public static readonly int[] MatrixPropertyIDs = LayerIDs("_VinylMatrix");
        public static readonly int[] PassThroughPropertyIDs = LayerIDs("_VinylPassThrough");
        public static readonly int[] ClipMaskShiftPropertyIDs = LayerIDs("_VinylClipMaskShift");

        /// <summary>
        /// Indexed by draw slot and then by colour.
        /// </summary>
        public static readonly int[,] ColorPropertyIDs = LayerColorIDs("_VinylColor");
        public static readonly int[,] MetalnessPropertyIDs = LayerColorIDs("_VinylMetalness");
        public static readonly int[,] RoughnessPropertyIDs = LayerColorIDs("_VinylRoughness");
        public static readonly int[,] ClearcoatPropertyIDs = LayerColorIDs("_VinylClearcoat");
        public static readonly int[,] LaserPropertyIDs = LayerColorIDs("_VinylLaser");

        public static readonly int[] UIColorPropertyIDs =
        {
            Shader.PropertyToID("_Color0"), Shader.PropertyToID("_Color1"), Shader.PropertyToID("_Color2")
        };

        // Per vinyl paint index: (metalness, roughness, clearcoat, laser).
        public static readonly Vector4[] Materials =
        {
            new Vector4(0f, 0.35f, 1f, 0f), // gloss
            new Vector4(0f, 0.85f, 0f, 0f), // matte
            new Vector4(1f, 0.3f, 1f, 0f), // metallic
            new Vector4(1f, 0.05f, 1f, 0f), // chrome
            new Vector4(0.5f, 0.25f, 1f, 1f), // laser
        };

        /// <summary>
        /// One ID per draw slot, the name followed by the slot index: _VinylTex0 to _VinylTex3.
        /// </summary>
        private static int[] LayerIDs(string name)
        {
            var ids = new int[MaxDrawCountPerBatch];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = Shader.PropertyToID(name + i);
            }
            return ids;
        }

        private static int[,] LayerColorIDs(string name)
        {
            var ids = new int[MaxDrawCountPerBatch, MaxColorsCount];
            for (int i = 0; i < MaxDrawCountPerBatch; i++)
            {
                for (int c = 0; c < MaxColorsCount; c++)
                {
                    // The slot and the colour are joined by an underscore, so slot 2, colour 1 of
                    // "_VinylColor" is "_VinylColor2_1".
                    ids[i, c] = Shader.PropertyToID(name + i + "_" + c);
                }
            }
            return ids;
        }
    }
}
