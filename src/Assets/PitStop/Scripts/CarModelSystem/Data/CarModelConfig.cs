/*
 * Project-wide settings asset for the car model system: shader property handles, light
 * intensities, layer name, part and master-material definitions, loading limits and wheel size
 * defaults. The static config getter loads the asset named "CarModelConfig" from Resources on
 * first use, and InitConfig can install another instance instead. Each install, and each editor
 * OnValidate, runs ResetCache. ResetCache clears cached shader IDs and the layer ID and, only in
 * play mode, rebuilds the TypeID maps read by the TryGet methods. Outside play mode those methods
 * return false.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace CarModelSystem.Data {
    [CreateAssetMenu(fileName = "CarModelConfig", menuName = "Car Model/Config")]
    public class CarModelConfig : ScriptableObject {
        private static CarModelConfig s_config = null;

        /// <summary>
        /// Static hooks for loading external assets by name, either directly or as a request; they
        /// are shared by every config instance.
        /// </summary>
        public static Func<string, GameObject> ExternalLoader;
        public static Func<string, IExternalAssetRequest> ExternalLoaderAsync;

        /// <summary>
        /// Static switch that turns async loading off whatever the asset's asyncLoading flag says;
        /// see IsAsyncLoadingActive.
        /// </summary>
        public static bool forcedSyncLoading;

        public static CarModelConfig config {
            get {
                if (s_config == null) {
                    InitConfig(Resources.Load<CarModelConfig>("CarModelConfig"));
                }

                return s_config;
            }
        }

        /// <summary>
        /// Replaces the active config and rebuilds its caches; the argument must be non-null,
        /// because ResetCache reads its fields.
        /// </summary>
        public static void InitConfig(CarModelConfig config) {
            s_config = config;
            ResetCache(s_config);
        }

        public MaterialProperty materialColorProperty;
        public MaterialProperty materialSecondaryColorProperty;
        public MaterialProperty materialThirdColorProperty;
        public MaterialProperty materialLiveryTextureProperty;
        public MaterialProperty materialPBRTextureProperty;

        public MaterialFloatProperty materialRoughnessProperty;
        public MaterialFloatProperty materialMetalnessProperty;
        public MaterialFloatProperty materialClearcoatProperty;
        public MaterialFloatProperty materialAlphaProperty;

        /// <summary>
        /// Array property for the six tire deformation vectors; CarWheelTirePart writes it per
        /// element when emulated, otherwise as one vector array.
        /// </summary>
        public MaterialArrayProperty tireParamsProperty;
        public MaterialProperty wheelAngularVelocityProperty;

        [Space]
        public MaterialFloatProperty drivingLightsProperty;
        public MaterialFloatProperty brakingLightsProperty;
        public MaterialFloatProperty reversingLightsProperty;
        public MaterialFloatProperty turningLightsProperty;

        [Space]
        public Material wheelMotionProxyMaterial;
        public float wheelMotionAngularVelocityScale;
        public float wheelMotionAngularVelocityMin;

        public string carLayerName;

        public MasterMaterialDefinition[] masterMaterialDefinitions;
        public CarPaintUtility carPaintUtility;

        public PartDefinition[] partDefinitions = null;
        public PartMaterialDefinition[] partMaterialDefinitions = null;

        public string[] additionalScripts = null;

        /// <summary>
        /// The layer is looked up through LayerMask.NameToLayer and cached. An unknown name gives
        /// -1, which is also the unset marker, so it is looked up again on every read.
        /// </summary>
        public int carLayerID => GetID(carLayerName, ref m_carLayerID, LayerMask.NameToLayer);

        public float drivingLightIlluminance = 7f;
        public float brakingLightIlluminance = 7f;
        public float reversingLightIlluminance = 2.5f;
        public float turningLightIlluminance = 3.5f;
        public float interiorEmission = 10f;
        public MotionVectorGenerationMode motionVectorMode = MotionVectorGenerationMode.ForceNoMotion;

        public bool asyncLoading = true;
        public float maxInstantiateTimePerUpdate = 0.002f;
        public int maxAsyncLoadRequestPerUpdate = 8;

        public float[] lodGroupPercentages = { };

        public Type[] additionalScriptTypes => m_additionalScriptTypes;

        /// <summary>
        /// When no provider is serialized, a default ResourcesProvider is created, stored and
        /// reused.
        /// </summary>
        public IResourcesProvider resourcesProvider {
            get {
                if (m_resourceProvider == null) {
                    m_resourceProvider = CreateInstance<ResourcesProvider>();
                }
                return m_resourceProvider;
            }
        }

        /// <summary>
        /// -1 means not resolved yet; ResetCache sets it back to -1.
        /// </summary>
        private int m_carLayerID = -1;

        [SerializeField]
        private ResourcesProvider m_resourceProvider = null;

        /// <summary>
        /// TypeID lookup maps that ResetCache fills in play mode and the TryGet methods read.
        /// </summary>
        Dictionary<TypeID, string> m_partLocationFormatMap = new Dictionary<TypeID, string>();
        Dictionary<TypeID, PartDefinition.BehaviourType> m_partBehaviourTypeMap = new Dictionary<TypeID, PartDefinition.BehaviourType>();
        Dictionary<TypeID, Material> m_masterMaterialMap = new Dictionary<TypeID, Material>();
        Dictionary<TypeID, MasterMaterialDefinition.Ability> m_masterMaterialAbilityMap = new Dictionary<TypeID, MasterMaterialDefinition.Ability>();

        /// <summary>
        /// Types resolved from additionalScripts, in the same order; the array starts empty and is
        /// only filled in play mode.
        /// </summary>
        Type[] m_additionalScriptTypes = Array.Empty<Type>();

        public const string RaceModeErrorMsg =
            "CarModel in Race Mode. Call SwitchToNormalMode to make changes.";

        public const string LightsLoadErrorMsg =
            "Lights should be part of the bumpers prefabs. Lights can not be load dynamic.";

        const float BlobShadowL = 0.2f;
        const float BlobShadowR = 0.2f;
        const float BlobShadowT = 0.2372f;
        const float BlobShadowB = 0.2372f;

        /// <summary>
        /// L equals R and T equals B, so both offsets are 0: (0.2 - 0.2) × 0.5 = 0.
        /// </summary>
        public const float BlobShadowPositionX = (BlobShadowR - BlobShadowL) * 0.5f;
        public const float BlobShadowPositionY = (BlobShadowT - BlobShadowB) * 0.5f;

        public const float InvBlobShadowScaleX = 1.6666666f;
        public const float InvBlobShadowScaleY = 1.9025877f;

        public const float BlobShadowDepth = 1.0f;

        public const string BodyName = "body";
        public const string BodyNoliveryName = "body_nolivery";
        public const string BodyStitcnesName = "body_stitches";
        public const string GenericName = "misc";
        public const string CarbonName = "carbon";
        public const string LeatherName = "leather";
        public const string GlassLightsName = "glass_lights";
        public const string GlassNamePrefix = "window_";
        public const string LightsNamePrefix = "lights_";
        public const string MufflerName = "muffler";
        public const string WheelRimName = "rim";
        public const string WheelSpokesName = "spokes";
        public const string WheelCapName = "cap";
        public const string SuspensionPrefix = "suspension_";
        public const string WheelTirePrefix = "tire_";
        public const string WheelRotorPrefix = "rotor_";
        public const string WheelCaliperPrefix = "caliper_";

        /// <summary>
        /// Converts inches at 0.0254 units per inch, so an 18 in rim has a diameter of 0.4572;
        /// Unit2Inch is the reverse, about 39.37.
        /// </summary>
        public const float Inch2Unit = 0.0254f;
        public const float Unit2Inch = 1 / Inch2Unit;

        /// <summary>
        /// CarWheelTirePart converts rim sizes from inches, divides tire width by 1000 and tire
        /// height by 100, so 225 and 50 give an inflated height of 0.1125.
        /// </summary>
        public static float DefaultRimDiameter = 18f;
        public static float DefaultRimWidth = 8f;
        public static float DefaultTireWidth = 225f;
        public static float DefaultTireHeight = 50f;
        public static float DefaultBrakeRotorSize = 240f;
        public static float DefaultBrakeToRimSizeRatio = 0.67f;
        public static float StubAxleOffset = 75f;
        public static float SpacerOffset = 0f;

        public const string WheelTransformFLName = "WheelFL";
        public const string WheelTransformFRName = "WheelFR";
        public const string WheelTransformRLName = "WheelRL";
        public const string WheelTransformRRName = "WheelRR";
        public const string WheelTirePostfixL = "_l";
        public const string WheelTirePostfixR = "_r";

        /// <summary>
        /// True only when the asset enables async loading and forcedSyncLoading is off.
        /// </summary>
        public bool IsAsyncLoadingActive() {
            return asyncLoading && !CarModelConfig.forcedSyncLoading;
        }

        /// <summary>
        /// Works on the config passed in, not s_config, so OnValidate can reset an asset that is
        /// not the active one.
        /// </summary>
        static void ResetCache(CarModelConfig config) {
            config.materialColorProperty.ResetID();
            config.materialSecondaryColorProperty.ResetID();
            config.materialThirdColorProperty.ResetID();
            config.materialLiveryTextureProperty.ResetID();
            config.materialPBRTextureProperty.ResetID();

            config.materialRoughnessProperty.ResetID();
            config.materialMetalnessProperty.ResetID();
            config.materialClearcoatProperty.ResetID();
            config.materialAlphaProperty.ResetID();

            config.tireParamsProperty.ResetID();
            config.wheelAngularVelocityProperty.ResetID();

            config.drivingLightsProperty.ResetID();
            config.brakingLightsProperty.ResetID();
            config.reversingLightsProperty.ResetID();
            config.turningLightsProperty.ResetID();

            // Makes carLayerID look the layer up again, since carLayerName may have changed.
            config.m_carLayerID = -1;

            config.m_partLocationFormatMap.Clear();
            config.m_partBehaviourTypeMap.Clear();
            config.m_masterMaterialMap.Clear();
            config.m_masterMaterialAbilityMap.Clear();

            // The maps are rebuilt only while playing. Both definition arrays must be non-null
            // here, and Dictionary.Add throws if two definitions share a TypeID.
            if (Application.isPlaying) {
                for (var i = 0; i < config.partDefinitions.Length; i++) {
                    var partDefinition = config.partDefinitions[i];
                    // Location formats are stored lower-cased, whatever case the asset uses.
                    config.m_partLocationFormatMap.Add(partDefinition.type, partDefinition.locationFormat.ToLower());
                    config.m_partBehaviourTypeMap.Add(partDefinition.type, partDefinition.behaviourType);
                }

                for (var i = 0; i < config.masterMaterialDefinitions.Length; i++) {
                    var masterDefinition = config.masterMaterialDefinitions[i];
                    config.m_masterMaterialMap.Add(masterDefinition.type, masterDefinition.material);
                    config.m_masterMaterialAbilityMap.Add(masterDefinition.type, masterDefinition.ability);
                }

                // scripts
                if (config.additionalScripts != null) {
                    // Resizing to the script count keeps both arrays index-aligned; a name that
                    // Type.GetType cannot resolve leaves null at that index.
                    Array.Resize(ref config.m_additionalScriptTypes, config.additionalScripts.Length);
                    for (var i = 0; i < config.additionalScripts.Length; i++) {
                        config.m_additionalScriptTypes[i] = Type.GetType(config.additionalScripts[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The two overloads differ only in the out type: the material asset or its Ability flags.
        /// </summary>
        public bool TryGetMasterMaterial(TypeID typeID, out Material material) {
            return m_masterMaterialMap.TryGetValue(typeID, out material);
        }

        public bool TryGetMasterMaterial(TypeID typeID, out MasterMaterialDefinition.Ability ability) {
            return m_masterMaterialAbilityMap.TryGetValue(typeID, out ability);
        }

        public bool TryGetPartLocationFormat(TypeID typeID, out string locationFormat) {
            return m_partLocationFormatMap.TryGetValue(typeID, out locationFormat);
        }

        public bool TryGetPartBehaviourType(TypeID typeID, out PartDefinition.BehaviourType behaviourType) {
            return m_partBehaviourTypeMap.TryGetValue(typeID, out behaviourType);
        }

        /// <summary>
        /// Editor callback after inspector edits, so the cached IDs and maps follow the new values.
        /// </summary>
        private void OnValidate() {
            ResetCache(this);
        }

        /// <summary>
        /// Returns the cached id and calls converter only while id is -1; the ref stores the result
        /// in the caller's field.
        /// </summary>
        static int GetID(string name, ref int id, Func<string, int> converter) {
            return id == -1 ? (id = converter(name)) : id;
        }
    }
}
