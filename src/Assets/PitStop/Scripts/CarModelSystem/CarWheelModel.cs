/*
 * Builds and drives the visual wheel for one physical wheel transform: a stub axle under the car's
 * parent, a hub under it and a spacer under the hub, where rim and tire parts are placed. Each
 * Update first copies the physical wheel's position, steering and spin onto these transforms. It
 * then lets the tire update and, when a proxy material is configured, passes the hub's spin to a
 * motion proxy. Dimensions arrive through ApplyDesc or SetupDimensions, which rescale the wheel
 * parts in partMap. Rim or tire changes and dimension changes mark the proxy mesh for rebuilding
 * on the next Update.
 */
using System;
using System.Collections.Generic;
using CarModelSystem.Data;
using UnityEngine;

namespace CarModelSystem
{
    public class CarWheelModel : IDisposable
    {
        public Transform stubAxle { get; }
        public Transform hub { get; }
        public Transform spacer { get; }
        public MasterMaterials materials { get; }

        public float stubAxleOffset => m_stubAxleOffset;

        // パーツ(タイヤ等)の寸法を決める諸パラメータ.
        public float rimDiameter => m_rimDiameter;
        public float rimWidth => m_rimWidth;
        public float tireWidth => m_tireWidth;
        public float tireHeight => m_tireHeight;
        public float totalRadius => m_totalRadius;

        public CarWheelID id { get; }

        public int layer => m_layer;

        public CarWheelTirePart tirePart { get; set; }
        public CarWheelRimPart rimPart { get; set; }
        public CarWheelBrakeCaliperPart caliperPart { get; set; }
        public Transform physicalTransform { get; private set; }

        /// <summary>
        /// Parts keyed by type. SetupDimensions rescales the entries that are CarWheelPart, and
        /// Dispose disposes each non-null value.
        /// </summary>
        public Dictionary<TypeID, ICarPart> partMap { get; } = new();

        private float m_stubAxleOffset = CarModelConfig.StubAxleOffset;
        private float m_rimDiameter = CarModelConfig.DefaultRimDiameter;
        private float m_rimWidth = CarModelConfig.DefaultRimWidth;
        private float m_tireWidth = CarModelConfig.DefaultTireWidth;
        private float m_tireHeight = CarModelConfig.DefaultTireHeight;

        private readonly int m_layer;

        /// <summary>
        /// Outer radius: the rim radius converted from inches plus the sidewall height. It stays
        /// zero until SetupDimensions runs.
        /// </summary>
        private float m_totalRadius;
        /// <summary>
        /// Spin rate, stored by SetupAngularVeloctyAngle as an angle per second.
        /// </summary>
        private float m_angularVelocityAngle;

        private readonly Transform m_parent;

        private static readonly Quaternion s_stubAxleAxisRotation = Quaternion.AngleAxis(-90.0f, Vector3.up);
        private static readonly Quaternion s_hubAxisRotation = Quaternion.AngleAxis(90.0f, Vector3.forward);

        private Vector3 m_angularVelocity;

        private readonly CarWheelMotionProxy m_motionProxy;
        /// <summary>
        /// Set when the rim, tire or dimensions change, and cleared only after Update has actually
        /// rebuilt a proxy mesh.
        /// </summary>
        private bool m_motionProxyIsDirty;

        /// <summary>
        /// Creates the three nested transforms, named after the physical wheel, and starts the stub
        /// axle at the physical wheel's local position; the hub and spacer keep identity local
        /// poses. The motion proxy exists only when the config supplies a material, and every later
        /// proxy step is skipped otherwise.
        /// </summary>
        public CarWheelModel(CarWheelID id, Transform physicalTransform, Transform parent, MasterMaterials masterMaterials, int layer)
        {
            this.id = id;
            m_layer = layer;
            m_parent = parent;
            this.physicalTransform = physicalTransform;

            var name = physicalTransform.name;
            stubAxle = new GameObject(name + "_stubAxle").transform;
            stubAxle.SetParent(m_parent);
            stubAxle.localPosition = physicalTransform.localPosition;
            stubAxle.localRotation = Quaternion.identity;
            stubAxle.localScale = Vector3.one;
            hub = new GameObject(name + "_hub").transform;
            hub.SetParent(stubAxle, false);
            spacer = new GameObject(name + "_spacer").transform;
            spacer.SetParent(hub, false);
            // Own material set derived from the given one; rim parts in turn derive their sets
            // from this one through materials.
            materials = new MasterMaterials(masterMaterials, null);

            if (CarModelConfig.config.wheelMotionProxyMaterial != null)
            {
                m_motionProxy = new(hub, CarModelConfig.config.wheelMotionProxyMaterial);
            }
        }

        /// <summary>
        /// Rim and tire changes both affect the proxy mesh, which is built from the tire mesh and
        /// the rim cap. Tire parts also reapply their customization here.
        /// </summary>
        public void OnPartChanged(ICarPart part)
        {
            if (part is CarWheelRimPart || part is CarWheelTirePart)
            {
                m_motionProxyIsDirty = true;
            }

            if (part is CarWheelTirePart tireWheelPart)
            {
                tireWheelPart.ApplyCustomize();
            }
        }

        public void Dispose()
        {
            if (partMap != null)
            {
                foreach (var part in partMap.Values)
                {
                    if (part == null)
                    {
                        continue;
                    }

                    part.Dispose();
                }
            }

            m_motionProxy?.Dispose();
        }

        public void SetupDimensions(float rimDiameter, float rimWidth, float tireWidth, float tireHeight)
        {
            m_rimDiameter = rimDiameter;
            m_rimWidth = rimWidth;
            m_tireWidth = tireWidth;
            m_tireHeight = tireHeight;

            // Example: a width of 225 and a profile of 45 give a sidewall of 0.225 * 0.45 =
            // 0.10125, which is added to half the rim diameter converted by Inch2Unit.
            m_totalRadius = m_rimDiameter * CarModelConfig.Inch2Unit * 0.5f + (m_tireWidth / 1000.0f) * (m_tireHeight / 100.0f);

            foreach (var part in partMap)
            {
                if (part.Value is not CarWheelPart carWheelPart)
                {
                    continue;
                }

                carWheelPart.SetupDimensions();
            }

            m_motionProxyIsDirty = true;
        }

        /// <summary>
        /// Turns the angle covered during one step into a rate, e.g. 0.5 over a deltaTime of 0.02
        /// gives 25. UpdateTransforms multiplies this rate by the hub's right axis.
        /// </summary>
        public void SetupAngularVeloctyAngle(float angularVelocityAngle, float deltaTime)
        {
            m_angularVelocityAngle = angularVelocityAngle / deltaTime;
        }

        public void UpdateTransforms()
        {
            // The config offsets are scaled by 0.001. The rim offset is added as it comes, already
            // scaled by the rim width ratio.
            var offset = (m_stubAxleOffset + CarModelConfig.SpacerOffset) * 0.001f;

            if (rimPart != null)
            {
                offset += rimPart.offset;
            }

            // X軸方向(Right側は正、Left側は負)。
            var offsetPosition = new Vector3
            {
                x = ((id & CarWheelID.RightSide) != 0) ? offset : -offset,
                y = 0.0f,
                z = 0.0f
            };

            // The stub axle sits inward from the physical wheel by the offset, expressed in the
            // parent's space. The spacer below then moves the rim back out by the same vector in
            // hub space.
            var worldStubPosition = m_parent.InverseTransformPoint(physicalTransform.position) - offsetPosition;
            var worldAxisR = m_parent.InverseTransformDirection(physicalTransform.right);

            stubAxle.localPosition = worldStubPosition;
            // LookRotation aims the stub axle's forward along the physical right axis, using
            // Vector3.up as the hint. The fixed -90° yaw then turns the stub axle's right axis
            // onto that direction, so steering is followed but the wheel's roll is not.
            stubAxle.localRotation = Quaternion.LookRotation(worldAxisR, Vector3.up) * s_stubAxleAxisRotation;

            var hubAxisF = stubAxle.InverseTransformDirection(physicalTransform.forward);

            // In stub-axle space, the Vector3.right hint plus the fixed 90° roll keep the hub's
            // right axis on the stub axle's right axis while its forward follows the physical
            // wheel. The hub therefore carries the wheel's spin.
            hub.localRotation = Quaternion.LookRotation(hubAxisF, Vector3.right) * s_hubAxisRotation;

            spacer.localPosition = offsetPosition;

            // Spin vector about the hub's current world right axis. The motion proxy decides from
            // its length whether to show.
            m_angularVelocity = hub.right * m_angularVelocityAngle;
        }

        /// <summary>
        /// UpdateTransforms must run first, so that the proxy's mesh matrices and angular velocity
        /// come from this frame's hub pose.
        /// </summary>
        public void Update()
        {
            UpdateTransforms();

            tirePart?.Update();

            if (m_motionProxy != null)
            {
                // The rebuild waits until the tire mesh, cap mesh and cap transform all exist, and
                // leaves the flag set so that a later Update retries.
                if (m_motionProxyIsDirty && tirePart?.tireMesh != null && rimPart?.capMeshReference != null && rimPart?.capTransform != null)
                {
                    var hubToLocal = hub.worldToLocalMatrix;
                    // Both meshes are brought into hub space, which is the proxy's parent space,
                    // so the proxy turns with the hub.
                    var tireToHub = hubToLocal * tirePart.tireTransform.localToWorldMatrix;
                    var capToHub = hubToLocal * rimPart.capTransform.localToWorldMatrix;

                    var capOffset = 12.0f / 1000.0f; // 経験的マジックナンバー. 車輪の位置を示すモデル設計に依存する.
                    // The sign follows the side: +0.012 on the right and -0.012 on the left, along
                    // the hub's x axis.
                    capOffset = ((id & CarWheelID.RightSide) != 0) ? capOffset : -capOffset;

                    m_motionProxy.GenerateProxyMesh(
                        tirePart.tireMesh, tireToHub,
                        rimPart.capMeshReference, capToHub, capOffset);
                    m_motionProxyIsDirty = false;
                }

                m_motionProxy.Update(m_angularVelocity);
            }
        }

        /// <summary>
        /// Converts a tire description into SetupDimensions arguments. The disc diameter is used as
        /// inches, and the width gives the rim width after dividing by 1000 and applying Unit2Inch.
        /// The tire width is 90 % of the given width, e.g. 250 gives 225.
        /// </summary>
        public void ApplyDesc(float wheelTireDiscDiam, float wheelTireWidth, float wheelTireProfile)
        {
            var rimDiameter = wheelTireDiscDiam;                        // rimの直径(インチ)
            var rimWidth = wheelTireWidth / 1000.0f * CarModelConfig.Unit2Inch;
            var tireWidth = wheelTireWidth * 0.9f;                      // 接地部のゴムの幅?
            var tireHeight = wheelTireProfile;                          // 接地部のゴムの厚さ?

            SetupDimensions(rimDiameter, rimWidth, tireWidth, tireHeight);
        }
    }
}
