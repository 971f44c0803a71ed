/*
 * Serializable shader property descriptions that keep their name in the asset and look up the
 * shader ID at runtime. The IDs are not serialized, so after loading each value holds its default
 * until ResetID runs; the implicit conversions then hand the cached ID to material calls.
 */
using System;
using UnityEngine;

namespace CarModelSystem.Data {
    [Serializable]
    public struct MaterialProperty {
        public string name;

        /// <summary>
        /// Set by the constructor or by ResetID; deserialization leaves it at its default.
        /// </summary>
        [NonSerialized] int m_id;

        public MaterialProperty(string name) {
            this.name = name;
            m_id = Shader.PropertyToID(name);
        }

        public void ResetID() {
            m_id = Shader.PropertyToID(name);
        }

        public static implicit operator int(MaterialProperty property) {
            return property.m_id;
        }
    }

    // A float, or one component of a vector property (componentIndex 0..3; -1 for a plain float).
    [Serializable]
    public struct MaterialFloatProperty {
        public string name;
        public int componentIndex;

        [NonSerialized] MaterialProperty m_property;

        public void ResetID() {
            m_property = new MaterialProperty(name);
        }

        public static implicit operator MaterialProperty(MaterialFloatProperty property) {
            return property.m_property;
        }
    }

    // A vector array, or, when emulated, one property per element named name + index.
    [Serializable]
    public struct MaterialArrayProperty {
        public string name;
        public int count;
        public bool emulated;

        [NonSerialized] MaterialProperty m_property;
        [NonSerialized] int[] m_elementIDs;

        /// <summary>
        /// Throws until ResetID has built the element IDs.
        /// </summary>
        public int this[int index] => m_elementIDs[index];

        public void ResetID() {
            m_property = new MaterialProperty(name);
            m_elementIDs = new int[count];
            for (var i = 0; i < count; i++) {
                // Element names append the index, so name "_Tint" with count 3 gives "_Tint0",
                // "_Tint1" and "_Tint2".
                m_elementIDs[i] = Shader.PropertyToID(name + i);
            }
        }

        public static implicit operator MaterialProperty(MaterialArrayProperty property) {
            return property.m_property;
        }
    }
}
