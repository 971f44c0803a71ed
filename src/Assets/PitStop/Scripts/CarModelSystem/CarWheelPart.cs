/*
 * Base for wheel parts. It clones a reference prefab under a parent transform with a reset pose,
 * the wheel's layer and the config's extra component types, optionally turning it 180° for
 * right-side wheels. It also destroys such clones again.
 */
using Unity.Mathematics;
using UnityEngine;

namespace CarModelSystem
{
    public abstract class CarWheelPart
    {
        protected CarWheelModel m_wheelModel;

        public abstract void SetupDimensions();

        /// <summary>
        /// Returns false with a null transform when there is no reference. Only the clone's root
        /// gets the layer; callers set it on child renderers.
        /// </summary>
        protected bool Instantiate(GameObject referenceObject, Transform parent, bool flipRight, out Transform transform)
        {
            if (referenceObject == null)
            {
                Debug.LogError("Can't instantiate wheel");
                transform = null;
                return false;
            }

            var g = UnityEngine.Object.Instantiate(referenceObject);

            for (var i = 0; i < Data.CarModelConfig.config.additionalScriptTypes.Length; ++i)
            {
                g.AddComponent(Data.CarModelConfig.config.additionalScriptTypes[i]);
            }

            g.layer = m_wheelModel.layer;
            transform = g.transform;
            transform.parent = parent;
            transform.localPosition = Vector3.zero;
            // With flipRight, a right-side wheel gets a half turn about up, so one model serves
            // both sides.
            transform.localRotation = flipRight && ((m_wheelModel.id & CarWheelID.RightSide) != 0) ? Quaternion.AngleAxis(180.0f, Vector3.up) : Quaternion.identity;
            transform.localScale = Vector3.one;
            return true;
        }

        protected void Destroy(Transform t)
        {
            if (t != null)
            {
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
        }
    }
}
