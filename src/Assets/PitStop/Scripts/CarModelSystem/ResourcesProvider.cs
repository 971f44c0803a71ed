/*
 * Default IResourcesProvider that forwards loading and unloading to Unity's Resources API; its
 * methods are virtual, so a subclass can override them.
 */
using UnityEngine;

namespace CarModelSystem {
    [CreateAssetMenu(fileName = "ResourcesProviderStandart", menuName = "Car Model/ResourcesProviderStandart")]
    public class ResourcesProvider : ScriptableObject, IResourcesProvider {
        public virtual T Load<T>(string path) where T : UnityEngine.Object {
            return Resources.Load<T>(path);
        }

        public virtual IResourceRequest<T> LoadAsync<T>(string path) where T : UnityEngine.Object {
            return new ResourceRequest<T>(Resources.LoadAsync<T>(path));
        }

        public virtual void UnloadAsset(UnityEngine.Object asset) {
            Resources.UnloadAsset(asset);
        }

        /// <summary>
        /// Wraps Unity's ResourceRequest behind IResourceRequest; asset is cast with as, so it is
        /// null when the loaded object is not a T.
        /// </summary>
        class ResourceRequest<T> : IResourceRequest<T> where T : UnityEngine.Object {
            public T asset => m_request.asset as T;

            public bool isDone => m_request.isDone;

            public int priority {
                get => m_request.priority;
                set => m_request.priority = value;
            }

            UnityEngine.ResourceRequest m_request;

            public ResourceRequest(UnityEngine.ResourceRequest request) {
                m_request = request;
            }
        }
    }

}
