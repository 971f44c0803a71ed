/*
 * Keeps one MaterialPropertyBlock and an optional livery texture pair for each master material
 * TypeID. It fills the blocks from color setup data according to each type's Ability flags and
 * passes each updated block to the receiver. Only types with a master material definition in
 * CarModelConfig are handled; others are ignored. Lookups of blocks and textures fall back to the
 * parent instance when a type is missing here, but writes only touch this instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static UnityEngine.Object;
using CarModelSystem.Data;

namespace CarModelSystem {
    // Represents the existing masters on a ICarPartMaterial implementation
    public class MasterMaterials {

        readonly Dictionary<TypeID, MaterialPropertyBlock> m_blockMap = new Dictionary<TypeID, MaterialPropertyBlock>();

        /// <summary>
        /// Livery texture and PBR properties texture for each type, as recorded by SetupTexture.
        /// </summary>
        readonly Dictionary<TypeID, (Texture, Texture)> m_textureMap = new Dictionary<TypeID, (Texture, Texture)>();

        readonly MasterMaterials m_parent;

        readonly IMaterialPropertyBlockRecivier m_recivier;

        public MasterMaterials(MasterMaterials parent, IMaterialPropertyBlockRecivier recivier) {
            m_parent = parent;
            m_recivier = recivier;
        }

        /// <summary>
        /// Each call applies the one color slot chosen by colorSetupData.index, so a type with
        /// several colors needs one call per index into the same block.
        /// </summary>
        public void Setup(TypeID materialType, MaterialVectorSetupData colorSetupData) {
            if (CarModelConfig.config.TryGetMasterMaterial(materialType, out MasterMaterialDefinition.Ability ability)) {
                if (!m_blockMap.TryGetValue(materialType, out var block)) {
                    block = new MaterialPropertyBlock();
                    m_blockMap.Add(materialType, block);

                    // Only a newly created block gets the stored livery, which may come from the
                    // parent; SetupTexture updates blocks that already exist.
                    if ((ability & MasterMaterialDefinition.Ability.Livery) != 0) {
                        if (TryGetTexture(materialType, out var textureSet)) {
                            SetupTexture(materialType, textureSet.Item1, textureSet.Item2);
                        }
                    }
                }

                // With PaintType, the paint utility fills the block from the HSB value whatever
                // the index; without it, only index 0 sets the plain primary color.
                if ((ability & MasterMaterialDefinition.Ability.PrimaryColor) != 0) {
                    if ((ability & MasterMaterialDefinition.Ability.PaintType) != 0) {
                        if ((ability & MasterMaterialDefinition.Ability.Glass) != 0) {
                            CarModelConfig.config.carPaintUtility.ApplyToGlassMaterialPropertyBlock(block, (CarPaintColor)colorSetupData.value, colorSetupData.type, true);
                        }
                        else {
                            CarModelConfig.config.carPaintUtility.ApplyToMaterialPropertyBlock(block, (CarPaintColor)colorSetupData.value, colorSetupData.type);
                        }
                    }
                    else if (colorSetupData.index == 0) {
                        block.SetColor(CarModelConfig.config.materialColorProperty, colorSetupData.value);
                    }
                }

                // Index 1 goes to the secondary color and index 2 to the third, each only when the
                // type has that flag.
                if ((ability & MasterMaterialDefinition.Ability.SecondaryColor) != 0 && colorSetupData.index == 1) {
                    block.SetColor(CarModelConfig.config.materialSecondaryColorProperty, colorSetupData.value);
                }
                else if ((ability & MasterMaterialDefinition.Ability.ThirdColor) != 0 && colorSetupData.index == 2) {
                    block.SetColor(CarModelConfig.config.materialThirdColorProperty, colorSetupData.value);
                }

                if ((ability & MasterMaterialDefinition.Ability.Lights) != 0) {
                    // x, y, z and w are the driving, braking, reversing and turning light levels,
                    // scaled by their illuminance; with the asset defaults a level of 1 becomes 7,
                    // 7, 2.5 and 3.5. Only the parameter copy is scaled.
                    colorSetupData.value.x *= CarModelConfig.config.drivingLightIlluminance;
                    colorSetupData.value.y *= CarModelConfig.config.brakingLightIlluminance;
                    colorSetupData.value.z *= CarModelConfig.config.reversingLightIlluminance;
                    colorSetupData.value.w *= CarModelConfig.config.turningLightIlluminance;

                    CarMeshUtility.SetFloatProperty(block, CarModelConfig.config.drivingLightsProperty, colorSetupData.value.x);
                    CarMeshUtility.SetFloatProperty(block, CarModelConfig.config.brakingLightsProperty, colorSetupData.value.y);
                    CarMeshUtility.SetFloatProperty(block, CarModelConfig.config.reversingLightsProperty, colorSetupData.value.z);
                    CarMeshUtility.SetFloatProperty(block, CarModelConfig.config.turningLightsProperty, colorSetupData.value.w);
                }

                // The receiver is optional; without one, the block is only kept for TryGetBlock.
                m_recivier?.SetMaterialPropertyBlock(materialType, block);
            }
        }

        /// <summary>
        /// Removes only the block; a stored texture stays and is applied again when Setup recreates
        /// the block.
        /// </summary>
        public void Unsetup(TypeID materialType) {
            if (m_blockMap.ContainsKey(materialType)) {
                m_blockMap.Remove(materialType);
            }
        }

        public void SetupTexture(TypeID materialType, Texture texture, Texture materialProps) {
            if (CarModelConfig.config.TryGetMasterMaterial(materialType, out MasterMaterialDefinition.Ability ability)) {
                if ((ability & MasterMaterialDefinition.Ability.Livery) != 0) {

                    // The texture goes only onto a block that already exists here; otherwise it is
                    // recorded below and applied by the first Setup.
                    if (m_blockMap.TryGetValue(materialType, out var block)) {
                        block.SetTexture(CarModelConfig.config.materialLiveryTextureProperty, texture);
                        block.SetTexture(CarModelConfig.config.materialPBRTextureProperty, materialProps);

                        m_recivier?.SetMaterialPropertyBlock(materialType, block);
                    }

                    if (m_textureMap.ContainsKey(materialType)) {
                        // A null texture clears the record, so later blocks and child lookups no
                        // longer find a texture here.
                        if (texture == null) {
                            m_textureMap.Remove(materialType);
                        }
                        else {
                            m_textureMap[materialType] = (texture, materialProps);
                        }
                    }
                    else if (texture != null) {
                        m_textureMap.Add(materialType, (texture, materialProps));
                    }
                }
            }
        }

        public void UnsetupTexture(TypeID materialType) {
            if (m_textureMap.ContainsKey(materialType)) {
                m_textureMap.Remove(materialType);
            }
        }

        public bool TryGetTexture(TypeID materialType, out (Texture, Texture) textures) {
            if (m_textureMap.TryGetValue(materialType, out textures)) {
                return true;
            }

            // Walks up the parent chain; textures stored here take precedence over the parent's.
            return m_parent != null && m_parent.TryGetTexture(materialType, out textures);
        }

        public bool TryGetBlock(TypeID materialType, out MaterialPropertyBlock block) {
            if (m_blockMap.TryGetValue(materialType, out block)) {
                return true;
            }

            return m_parent != null && m_parent.TryGetBlock(materialType, out block);
        }
    }
}
