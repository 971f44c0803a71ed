/*
 * Drives simple look-at and position constraints every frame, in edit mode as well as play mode.
 * Convert flattens the inspector arrays of LookAtConstraint and PositionConstraint into parallel
 * arrays, skips any entry that lacks a target or a source, and turns the Euler offsets into
 * quaternions once. OnEnable and OnValidate rebuild those arrays, so inspector edits take effect
 * at once. Update reads only the flattened data: it first aims each look-at target at its source,
 * then copies source positions onto position targets.
 */
using System.Linq;
using UnityEngine;

namespace CarSuspensionSystem
{
    [ExecuteAlways]
    public class CarSuspensionConstraints : MonoBehaviour
    {
        /// <summary>
        /// Serialized source data. Only entries with both a target and a source are applied, and
        /// edits reach Update only after Convert runs.
        /// </summary>
        [SerializeField] LookAtConstraint[] m_lookAtConstraints = new LookAtConstraint[0];
        [SerializeField] PositionConstraint[] m_positionConstraints = new PositionConstraint[0];

        /// <summary>
        /// Flattened runtime copies built by Convert. A default struct has size 0, so Update does
        /// nothing before the first Convert.
        /// </summary>
        LookAtConstraintArrays m_lookAtConstraintArrays;
        PositionConstraintArrays m_positionConstraintArrays;
        
        [System.Serializable]
        public struct LookAtConstraint
        {
            public Transform target;
            public Transform source;
            public Transform worldUpObject;
            public Vector3 worldUpOffsetRotation;
            public Vector3 offsetRotation;
        }
        
        [System.Serializable]
        public struct PositionConstraint
        {
            public Transform target;
            public Transform source;
        }
        
        /// <summary>
        /// Parallel arrays read together: entry i of each array belongs to the same constraint, and
        /// size equals their common length.
        /// </summary>
        struct LookAtConstraintArrays
        {
            public int size;
            public Transform[] target;
            public Transform[] source;
            public Transform[] worldUpObject;
            /// <summary>
            /// Records whether worldUpObject was set at conversion time, so Update picks between
            /// that object's up axis and world up without a null check.
            /// </summary>
            public bool[] worldUpObjectUsed;
            public Quaternion[] worldUpOffsetRotation;
            public Quaternion[] offsetRotation;
        }
        
        struct PositionConstraintArrays
        {
            public int size;
            public Transform[] target;
            public Transform[] source;
        }

        void Convert()
        {
            // Counts with the same test the fill loop uses, so index never passes the array size.
            // For example, three entries where the middle one has no source give size 2, filled
            // from source entries 0 and 2.
            var lookAtConstraintsCount = m_lookAtConstraints.Count(c => c.target != null && c.source != null);
            var lookAtConstraintsArrays = new LookAtConstraintArrays
            {
                size = lookAtConstraintsCount,
                target = new Transform[lookAtConstraintsCount],
                source = new Transform[lookAtConstraintsCount],
                worldUpObject = new Transform[lookAtConstraintsCount],
                worldUpObjectUsed = new bool[lookAtConstraintsCount],
                worldUpOffsetRotation = new Quaternion[lookAtConstraintsCount],
                offsetRotation = new Quaternion[lookAtConstraintsCount],
            };

            for (int i = 0, index = 0; i < m_lookAtConstraints.Length; i++)
            {
                var c = m_lookAtConstraints[i];
                if (c.target != null && c.source != null)
                {
                    lookAtConstraintsArrays.target[index] = c.target;
                    lookAtConstraintsArrays.source[index] = c.source;
                    lookAtConstraintsArrays.worldUpObject[index] = c.worldUpObject;
                    lookAtConstraintsArrays.worldUpObjectUsed[index] = c.worldUpObject != null;
                    lookAtConstraintsArrays.worldUpOffsetRotation[index] = Quaternion.Euler(c.worldUpOffsetRotation);
                    lookAtConstraintsArrays.offsetRotation[index] = Quaternion.Euler(c.offsetRotation);
                    ++index;
                }
            }

            var positionConstraintsCount = m_positionConstraints.Count(c => c.target != null && c.source != null);
            var positionConstraintArrays = new PositionConstraintArrays
            {
                size = positionConstraintsCount,
                target = new Transform[positionConstraintsCount],
                source = new Transform[positionConstraintsCount],
            };

            for (int i = 0, index = 0; i < m_positionConstraints.Length; i++)
            {
                var c = m_positionConstraints[i];
                if (c.target != null && c.source != null)
                {
                    positionConstraintArrays.target[index] = c.target;
                    positionConstraintArrays.source[index] = c.source;
                    ++index;
                }
            }

            m_lookAtConstraintArrays = lookAtConstraintsArrays;
            m_positionConstraintArrays = positionConstraintArrays;
        }

        private void OnEnable()
        {
            Convert();
        }

        private void OnValidate()
        {
            Convert();
        }

        private void Update()
        {
            for (int i = 0; i < m_lookAtConstraintArrays.size; ++i)
            {
                // Aims from the target toward the source. The up hint is the world-up object's up
                // axis or world up, turned by the world-up offset, and offsetRotation is applied
                // last, in the target's own frame. With zero offsets, a target at the origin and a
                // source at (0,0,5) get the identity rotation.
                Vector3 aimVector = Vector3.Normalize(m_lookAtConstraintArrays.source[i].position - m_lookAtConstraintArrays.target[i].position);
                Vector3 up = m_lookAtConstraintArrays.worldUpObjectUsed[i] ? m_lookAtConstraintArrays.worldUpObject[i].up : Vector3.up;
                m_lookAtConstraintArrays.target[i].rotation = Quaternion.LookRotation(aimVector, m_lookAtConstraintArrays.worldUpOffsetRotation[i] * up) * m_lookAtConstraintArrays.offsetRotation[i];
            }

            // Position constraints run after all look-at constraints. A transform that is both a
            // look-at target and a position target is therefore aimed from where it stood before
            // this frame's copy.
            for (int i = 0; i < m_positionConstraintArrays.size; ++i)
            {
                m_positionConstraintArrays.target[i].position = m_positionConstraintArrays.source[i].position;
            }
        }
    }
}
