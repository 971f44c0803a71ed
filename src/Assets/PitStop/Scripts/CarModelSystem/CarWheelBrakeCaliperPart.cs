/*
 * Creates a brake caliper model for one wheel from a reference GameObject, places it on that
 * wheel's stub axle and tracks its renderers. During instantiation, renderers that map to a master
 * material get the shared material, a MaterialPropertyBlockRecivier component and a LOD pointer.
 * They are also registered so SetMaterialPropertyBlock can later push blocks for a given TypeID to
 * them. Instantiate leaves the new object inactive and only Complete switches it on, so callers
 * run Instantiate and then Complete. SetupDimensions rescales the caliper from the wheel's rim
 * diameter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CarModelSystem.Data;

namespace CarModelSystem
{
    /// <summary>
    /// 車のホイール部分のブレーキキャリパーパーツのインスタンスを管理するクラス
    /// </summary>
    /// <remarks>
    /// ブレーキキャリパーのアセットからそれぞれのホイールにブレーキキャリパーを生成する動作と、ブレーキキャリパーのインスタンスを持つ
    /// </remarks>
    public class CarWheelBrakeCaliperPart : CarWheelPart, ICarPart, IMaterialPropertyBlockRecivier
    {
        /// <summary>
        /// アセットネーム
        /// </summary>
        public string assetName
        {
            get;
            set;
        }

        /// <summary>
        /// モデルルートを使用するか
        /// </summary>
        public bool useModelRoot
        {
            get;
            set;
        }

        /// <summary>
        /// マテリアル
        /// </summary>
        public MasterMaterials materials => m_masterMaterials;

        /// <summary>
        /// ブレーキキャリパーの Transform
        /// </summary>
        private Transform m_caliperTransform;

        /// <summary>
        /// マスターマテリアル
        /// </summary>
        private readonly MasterMaterials m_masterMaterials;

        /// <summary>
        /// レシーバーリスト
        /// </summary>
        public List<MaterialPropertyBlockRecivier> materialRecivierList
        {
            get;
        } = new List<MaterialPropertyBlockRecivier>(3);

        /// <summary>
        /// レンダラー
        /// </summary>
        public List<Renderer> renderers
        {
            get;
        } = new List<Renderer>(3);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="wheelModel"><see cref="CarWheelModel"/></param>
        public CarWheelBrakeCaliperPart(CarWheelModel wheelModel)
        {
            m_wheelModel = wheelModel;
            // The MasterMaterials instance is built from the wheel model's materials and is given
            // this part.
            m_masterMaterials = new MasterMaterials(wheelModel.materials, this);
        }

        #region ICarPart

        /// <summary>
        /// 削除処理
        /// </summary>
        public void Dispose()
        {
            Destroy(m_caliperTransform);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// インスタンス化
        /// </summary>
        /// <param name="reference">基にするゲームオブジェクト</param>
        /// <param name="external">外部リソースか</param>
        public void Instantiate(GameObject reference, bool external)
        {
            // Any previous caliper is destroyed first, so instantiating again replaces the model
            // instead of adding a second one.
            Destroy(m_caliperTransform);

            if (Instantiate(reference, m_wheelModel.stubAxle, true, out Transform newObj))
            {
                m_caliperTransform = newObj;
                Vector3 newPos = new Vector3();
                // Right-side wheels get the model turned 180 degrees about the forward axis and a
                // positive offset; left-side ones get a negative offset. Example: a stubAxleOffset
                // of 50 millimetres gives x = 0.05 on the right and -0.05 on the left after the
                // conversion below.
                if ((m_wheelModel.id & CarWheelID.RightSide) != 0)
                {
                    m_caliperTransform.localRotation = Quaternion.AngleAxis(180f, Vector3.forward);
                    newPos.x = m_wheelModel.stubAxleOffset;
                } else
                {
                    newPos.x = -m_wheelModel.stubAxleOffset;
                }
                newPos.x *= .001f; // mm->m
                m_caliperTransform.localPosition = newPos;

                // レンダラー取得
                m_caliperTransform.GetComponentsInChildren(renderers);

                // The list overload of GetComponentsInChildren refills renderers and replaces its
                // previous contents, so only this instance's renderers are processed.
                for (int i = 0; i < renderers.Count; ++i)
                {
                    var r = renderers[i];

                    r.motionVectorGenerationMode = CarModelConfig.config.motionVectorMode;
                    r.gameObject.layer = m_wheelModel.layer;

                    // マスターマテリアル系設定
                    string name = r.name;
                    // Objects whose name starts with rotor_ cast no shadows.
                    if (name.StartsWith("rotor_"))
                    {
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }

                    TypeID typeID;
                    int maxLOD;
                    // Renderers with no master material type keep their own material and get
                    // neither a receiver nor a LOD pointer.
                    if (CarBodyPart.TryFindMasterMaterialType(r, out typeID, out maxLOD))
                    {
                        if (CarModelConfig.config.TryGetMasterMaterial(typeID, out Material material))
                        {
                            // The shared material is swapped only when the config holds a non-null
                            // entry for the type; the receiver is added either way.
                            if(material != null)
                            {
                                r.sharedMaterial = material;
                            }
                        }

                        var receiver = r.gameObject.AddComponent<MaterialPropertyBlockRecivier>();
                        receiver.renderer = r;
                        receiver.masterMaterialType = typeID;
                        // Index 0 means the block is applied to the renderer's first material slot
                        // only.
                        receiver.materialIndex = 0;

                        materialRecivierList.Add(receiver);

                        // If a block already exists for this type it is applied immediately, so a
                        // newly built caliper matches the current paint.
                        if (m_masterMaterials.TryGetBlock(typeID, out MaterialPropertyBlock mpb))
                        {
                            r.SetPropertyBlock(mpb);
                        }
                        
                        // LODPointer
                        if (r.gameObject.GetComponent<LODLevelPointer>() == null)
                        {
                            // An existing LODLevelPointer is left as it is, so its max value is
                            // not overwritten.
                            r.gameObject.AddComponent<LODLevelPointer>().max = maxLOD;
                        }
                    }
                }

                SetupDimensions();

                // The wheel model is told about the new part before the object is hidden, and it
                // stays inactive until Complete.
                m_wheelModel.OnPartChanged(this);
                m_caliperTransform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// インスタンス化完了
        /// </summary>
        public void Complete()
        {
            m_caliperTransform?.gameObject.SetActive(true);
        }

        public void Reload()
        {
            
        }

        /// <summary>
        /// モデルのサイズから適切なサイズに設定
        /// </summary>
        public override void SetupDimensions()
        {
            if (m_caliperTransform == null)
            {
                return;
            }

            float diameter = m_wheelModel.rimDiameter;
            // The uniform scale is the rim diameter times the brake-to-rim ratio, converted by
            // Inch2Unit and multiplied by 1000, divided by DefaultBrakeRotorSize. A rim whose
            // converted brake size equals DefaultBrakeRotorSize gives scale 1, and a rim twice as
            // large gives 2.
            float relationalDiameter = (diameter * CarModelConfig.DefaultBrakeToRimSizeRatio * CarModelConfig.Inch2Unit * 1000.0f) / CarModelConfig.DefaultBrakeRotorSize;
            m_caliperTransform.localScale = new Vector3(relationalDiameter, relationalDiameter, relationalDiameter);
        }

        #endregion // ICarPart

        #region IMaterialPropertyBlockReciver

        /// <summary>
        /// マテリアルプロパティブロックを設定する
        /// </summary>
        /// <param name="masterMaterialType">マスターマテリアルのインデックス</param>
        /// <param name="propertyBlock">インスタンス化するプロパティブロック</param>
        public void SetMaterialPropertyBlock(TypeID masterMaterialType, MaterialPropertyBlock propertyBlock)
        {
            foreach (var r in materialRecivierList)
            {
                // Receivers on destroyed objects compare equal to null under Unity's overloaded
                // operator and are skipped. Only receivers registered for the requested type are
                // updated, each on its own material index.
                if (r != null && r.masterMaterialType == masterMaterialType)
                {
                    r.renderer.SetPropertyBlock(propertyBlock, r.materialIndex);
                }
            }
        }

        #endregion // IMaterialPropertyBlockReciver
    }
}
