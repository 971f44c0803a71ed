/*
 * Bookkeeping for loading one car part: its asset path, whether it comes from the external loader,
 * the loaded prefab, the pending request objects and its progress state.
 */
using UnityEngine;

namespace CarModelSystem {
    public class PartAssetRequest {
        public State state;

        public ICarPart part;

        public string path;
        public bool external;

        public GameObject reference;
        public IResourceRequest<GameObject> resourceRequest;
        public IExternalAssetRequest externalAssetRequest;

        public enum State {
            Requested,
            Loaded,
            Instanced,
            Completed,
        }
    }
}
