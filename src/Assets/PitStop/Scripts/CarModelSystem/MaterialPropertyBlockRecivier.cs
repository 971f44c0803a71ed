using UnityEngine;

namespace CarModelSystem {
    /// <summary>
    /// Component naming a master material type, a renderer and one of that renderer's material
    /// slots.
    /// </summary>
    public class MaterialPropertyBlockRecivier : MonoBehaviour {
        public TypeID masterMaterialType;
        public new Renderer renderer = null;
        public int materialIndex = 0;
    }
}
