/*
 * Lets the car load assets either at once or through a request that is polled each frame for
 * isDone and then read for asset.
 */
using UnityEngine;

namespace CarModelSystem {
    public interface IResourcesProvider {
        T Load<T>(string path) where T : Object;
        IResourceRequest<T> LoadAsync<T>(string path) where T : Object;
        void UnloadAsset(Object asset);
    }

    public interface IResourceRequest<T> where T : Object {
        T asset { get; }
        bool isDone { get; }
        int priority { get; set; }
    }

    public interface IExternalAssetRequest {
        bool isDone { get; }
        GameObject asset { get; }
    }
}
