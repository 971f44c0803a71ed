/*
 * MonoBehaviour holding a min and max integer for LOD levels, with no logic of its own.
 */
using UnityEngine;

namespace CarModelSystem {
    public class LODLevelPointer : MonoBehaviour {
        public int min;
        public int max;

    }
}
