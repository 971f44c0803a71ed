/*
 * Creates a brake rotor model for one wheel from a reference GameObject, attaches it under the
 * wheel's hub with a side-dependent offset and rotation, and scales it from the rim diameter.
 * Unlike the caliper part it sets up no master materials; it only adjusts motion vectors, layer
 * and shadow casting on the renderers. Instantiate leaves the object inactive and Complete
 * activates it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CarModelSystem.Data;

namespace CarModelSystem
{
    /// <summary>
    /// 車のホイール部分のブレーキローターパーツのインスタンスを管理するクラス
    /// </summary>
    /// <remarks>
    /// ブレーキローターのアセットからそれぞれのホイールにブレーキローターを生成する動作と、
    /// ブレーキローターのインスタンスを持つ
    /// </remarks>
    public class CarWheelBrakeRotorPart : CarWheelPart, ICarPart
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
        /// ブレーキローターの Transform
        /// </summary>
        private Transform m_rotorTransform;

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
        public CarWheelBrakeRotorPart(CarWheelModel wheelModel)
        {
            m_wheelModel = wheelModel;
        }

        #region ICarPart

        /// <summary>
        /// 削除処理
        /// </summary>
        public void Dispose()
        {
            Destroy(m_rotorTransform);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// インスタンス化
        /// </summary>
        /// <param name="reference">基にするゲームオブジェクト</param>
        /// <param name="external">外部リソースか</param>
        public void Instantiate(GameObject reference, bool external)
        {
            // Any existing rotor is replaced rather than stacked with a second one.
            Destroy(m_rotorTransform);

            // The rotor is parented to the hub, not to the stub axle the caliper uses.
            if (Instantiate(reference, m_wheelModel.hub, true, out Transform newObj))
            {
                m_rotorTransform = newObj;
                Vector3 newPos = new Vector3();
                // Right-side wheels are turned 180 degrees about the forward axis with a positive
                // offset, and left ones use the negated offset. The offset is in millimetres, so
                // 50 becomes 0.05 units.
                if ((m_wheelModel.id & CarWheelID.RightSide) != 0)
                {
                    m_rotorTransform.localRotation = Quaternion.AngleAxis(180f, Vector3.forward);
                    newPos.x = m_wheelModel.stubAxleOffset;
                } else
                {
                    newPos.x = -m_wheelModel.stubAxleOffset;
                }
                newPos.x *= .001f; // mm->m
                m_rotorTransform.localPosition = newPos;

                // レンダラー取得
                m_rotorTransform.GetComponentsInChildren(renderers);
                // renderers is refilled by the list overload, which clears it first, so it holds
                // only this instance's renderers.
                for (int i = 0; i < renderers.Count; ++i)
                {
                    var r = renderers[i];
                    r.motionVectorGenerationMode = CarModelConfig.config.motionVectorMode;
                    r.gameObject.layer = m_wheelModel.layer;

                    // 影の設定
                    string name = r.name;
                    if (name.StartsWith("rotor_"))
                    {
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }

                SetupDimensions();

                // Notifies the wheel model, then hides the rotor until Complete is called.
                m_wheelModel.OnPartChanged(this);
                m_rotorTransform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// インスタンス化完了
        /// </summary>
        public void Complete()
        {
            m_rotorTransform?.gameObject.SetActive(true);
        }

        public void Reload()
        {
            
        }

        /// <summary>
        /// モデルのサイズから適切なサイズに設定
        /// </summary>
        public override void SetupDimensions()
        {
            if (m_rotorTransform == null)
            {
                return;
            }

            float diameter = m_wheelModel.rimDiameter;
            // Uses the same scale formula as the caliper, so the rotor and caliper on the same
            // wheel get the same scale.
            float relationalDiameter = (diameter * CarModelConfig.DefaultBrakeToRimSizeRatio * CarModelConfig.Inch2Unit * 1000.0f) / CarModelConfig.DefaultBrakeRotorSize;
            m_rotorTransform.localScale = new Vector3(relationalDiameter, relationalDiameter, relationalDiameter);
        }

        #endregion // ICarPart
    }
}
