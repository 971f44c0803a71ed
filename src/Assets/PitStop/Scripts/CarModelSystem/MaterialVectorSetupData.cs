/*
 * Carries one color or light vector, with its paint type and color slot index, for
 * MasterMaterials.Setup; the shorter constructors default the type to Solid and the index to 0.
 */
using UnityEngine;

namespace CarModelSystem {
    public struct MaterialVectorSetupData {
        /// <summary>
        /// Read as a color, an HSB paint value, or four light levels in x to w for light materials.
        /// </summary>
        public Vector4 value;
        public CarPaintType type;
        public int index;

        public MaterialVectorSetupData(Vector4 value, CarPaintType type, int index) {
            this.value = value;
            this.type = type;
            this.index = index;
        }

        public MaterialVectorSetupData(Vector4 value, CarPaintType type) {
            this.value = value;
            this.type = type;
            index = 0;
        }

        public MaterialVectorSetupData(Vector4 value, int index) {
            this.value = value;
            type = CarPaintType.Solid;
            this.index = index;
        }

        public MaterialVectorSetupData(Vector4 value) {
            this.value = value;
            type = CarPaintType.Solid;
            index = 0;
        }
    }
}
