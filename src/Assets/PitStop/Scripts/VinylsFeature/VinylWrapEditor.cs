/*
 * Edits the vinyl layers of one car's livery through a two-level session. StartEditLivery clones
 * the car's vinylsWrapCollider for raycasts, caches the livery and puts the kernel worker into
 * edit mode. StartEditLayer then selects one layer for the EditingLayer methods. Methods guarded
 * by isLiveryEditing or isLayerEditing log an error and return a default when their session is not
 * open. Layer positions and rotations are kept in the wrap collider's local space and converted to
 * and from world and screen space through its transform. Most property setters follow a change
 * with m_livery.Invalidate().
 */
using System.Collections.Generic;
using UnityEngine;
using CarModelSystem;

namespace VinylSystem
{
    public class VinylWrapEditor
    {
        private const string NoEditingLayerMsg = "No editing layer. Call StartEditLayer before";
        private const string NoEditingLiveryMsg = "No editing livery. Call StartEditLivery before";

        private CarModel m_carModel;
        /// <summary>
        /// Disabled clone of the car's wrap collider, used only for raycasts. StartEditLivery
        /// creates it and CompleteEditLivery destroys it.
        /// </summary>
        private Collider m_colliderInstance;
        private Transform m_colliderInstanceTransform;
        /// <summary>
        /// Transform of the original wrap collider. The clone is snapped to its pose before each
        /// raycast, so the clone follows the car when the car moves.
        /// </summary>
        private Transform m_colliderReferenceTransform;
        private Livery m_livery;
        /// <summary>
        /// Target of every EditingLayer method; it is null whenever isLayerEditing is false.
        /// </summary>
        private VinylLayer m_editingLayer;
        private Vector2? m_layerScale;

        public VinylLayer editingLayer => m_editingLayer;
        /// <summary>
        /// Returns -1 when no layer is selected.
        /// </summary>
        public int indexOfEditingLayer => m_editingLayer == null ? -1 : m_livery.GetIndexOfLayer(m_editingLayer);
        public bool isLiveryEditing { get; private set; }
        public bool isLayerEditing { get; private set; }
        
        public void StartEditLivery(CarModel carModel)
        {
            if (carModel == null)
            {
                Debug.LogError("car model is null!");
                return;
            }
            
            // Starting a new session first ends the old one, so the previous clone is destroyed
            // and the worker leaves edit mode before entering it again.
            if (isLiveryEditing)
            {
                CompleteEditLivery();
            }

            m_carModel = carModel;
            m_colliderInstance = GameObject.Instantiate(m_carModel.vinylsWrapCollider);
            // The clone stays a disabled collider on an active object; the raycasting methods
            // enable it only around their own Raycast call.
            m_colliderInstance.enabled = false;
            m_colliderInstance.gameObject.SetActive(true);
            m_colliderInstance.name = "VinylsEditor_collider-instance";
            
            m_colliderInstanceTransform = m_colliderInstance.transform;
            m_colliderReferenceTransform = m_carModel.vinylsWrapCollider.transform;
            
            m_livery = m_carModel.livery;

            VinylSystemKernel.instance.worker.StartEditMode(carModel);
            
            isLiveryEditing = true;
        }

        public void CompleteEditLivery()
        {
            // The layer selection is dropped before the livery reference is cleared, so
            // isLayerEditing never outlives the session.
            CompleteEditLayer();
            m_carModel = null;
            
            if (m_colliderInstance != null)
            {
                GameObject.Destroy(m_colliderInstance.gameObject);
                m_colliderInstance = null;
            }
            
            m_livery = null;
            
            VinylSystemKernel.instance.worker.CompleteEditMode();
            
            isLiveryEditing = false;
        }

        public VinylLayer GetLayerByScreenSpacePosition(Camera camera, Vector2 position)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return null;
            }

            // Picking works in collider-local space. The screen ray is moved into that space, then
            // into each layer's own frame through the inverse of its TRS with a z scale of 1, and
            // is tested against a unit cube centred on the origin. A layer with scale (2,1)
            // therefore covers -1 to 1 along its x axis and -0.5 to 0.5 along its y axis around
            // its position.
            var carToLocalModelMatrix = m_carModel.vinylsWrapCollider.transform.worldToLocalMatrix;
            var ray = camera.ScreenPointToRay(position);
            var rayForCollider = new Ray(carToLocalModelMatrix.MultiplyPoint3x4(ray.origin), carToLocalModelMatrix.MultiplyVector(ray.direction));

            var bounds = new Bounds(Vector3.zero, new Vector3(1.0f, 1.0f, 1.0f));
            
            // Layers are tested from the end of the list back, so when several overlap, the one
            // later in the list is returned.
            for (var i = m_livery.layers.Count - 1; i >= 0; i--)
            {
                var layer = m_livery.layers[i];
                var m = Matrix4x4.TRS(layer.position, layer.rotation, new Vector3(layer.scale.x, layer.scale.y, 1)).inverse;
                var r = new Ray(m.MultiplyPoint3x4(rayForCollider.origin), m.MultiplyVector(rayForCollider.direction));

                if (bounds.IntersectRay(r, out var _))
                {
                    return layer;
                }
            }

            return null;
        }
        
        #region Layer
        
        public VinylLayer CreateNewLayer(int rawId)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return null;
            }
            
            // A new layer carries the current config version and a zero clip mask shift. The layer
            // limit is checked separately, by IsMaxCountLayers.
            var newLayer = new VinylLayer
            {
                version = VinylSystemConfig.config.version,
                rawId = rawId,
                clipMaskShift = 0f
            };
            m_livery.AddLayer(newLayer);
            return newLayer;
        }

        public void AddLayers(List<VinylLayer> layers)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            m_livery.AddLayers(layers);
        }

        public void RemoveLayer(VinylLayer layer)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            // Removing the selected layer ends layer editing, so the setters cannot keep changing
            // a layer that has left the livery.
            if (layer == m_editingLayer)
            {
                CompleteEditLayer();
            }

            m_livery.RemoveLayer(layer);
        }

        public void RemoveAllLayers()
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            if (isLayerEditing)
            {
                CompleteEditLayer();
            }

            m_livery.RemoveAllLayers();
        }

        public void ReplaceAllLayers(List<VinylLayer> layers)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            // Replacing all layers clears the selection, because the selected layer is removed
            // with the rest.
            if (isLayerEditing)
            {
                CompleteEditLayer();
            }

            m_livery.RemoveAllLayers();
            m_livery.AddLayers(layers);
        }

        public List<VinylLayer> GetVinylLayers()
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return null;
            }
            
            return m_livery.layers;
        }

        public VinylLayer GetLayer(int index)
        {
            // No session guard: index must fall within the livery's layer list, whose indexer
            // throws otherwise.
            return m_livery.layers[index];
        }

        public bool IsMaxCountLayers()
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                // Reports full when no livery is open, so a caller that checks it before adding a
                // layer treats the livery as full.
                return true;
            }
            
            return m_livery.layers.Count >= VinylSystemConfig.config.maxLayersCount;
        }

        #endregion
        
        public void ReplaceEditingLayer(VinylLayer layer)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }

            // The index is read while the old layer is still in the list. The new layer then
            // becomes the selection, so later setters change it.
            ReplaceLayer(layer, m_livery.GetIndexOfLayer(m_editingLayer));
            m_editingLayer = layer;
        }

        public void ReplaceLayer(VinylLayer layer, int index)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            m_livery.ReplaceLayer(layer, index);
        }

        #region FuncLayer
        
        public VinylLayer DuplicateEditingLayer()
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return null;
            }

            // The copy goes directly after the original, and the selection stays on the original.
            var duplicateLayer = editingLayer.Copy();
            m_livery.InsertLayer(m_livery.GetIndexOfLayer(editingLayer) + 1, duplicateLayer);

            return duplicateLayer;
        }

        public void MoveLayer(VinylLayer layer, int newIndex)
        {
            MoveLayer(m_livery.GetIndexOfLayer(layer), newIndex);
        }

        public void MoveLayer(int index, int newIndex)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            // Both indexes must lie in 0..Count-1 of the current list, for example 0 to 4 for five
            // layers. Out-of-range values throw instead of logging.
            if (index < 0 || index >= m_livery.layers.Count)
            {
                throw new System.Exception("index is out of range.");
            }
            
            if (newIndex < 0 || newIndex > m_livery.layers.Count - 1)
            {
                throw new System.Exception("newIndex is out of range.");
            }
            
            m_livery.MoveLayer(index, newIndex);
            m_livery.Invalidate();
        }
        
        #endregion

        #region EditLayer

        #region EditLayer SETTERS

        public void StartEditLayer(VinylLayer layer)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            // Switching layers ends the previous selection first; passing null leaves no layer
            // selected.
            if (isLayerEditing)
            {
                CompleteEditLayer();
            }

            m_editingLayer = layer;
            isLayerEditing = m_editingLayer != null;
        }

        /// <summary>
        /// Has no guard, so it can run in any state, including from CompleteEditLivery.
        /// </summary>
        public void CompleteEditLayer()
        {
            m_editingLayer = null;
            isLayerEditing = false;
        }

        public void SetFlipToEditingLayer(bool horizontal, bool isFlip)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }
            
            if (horizontal)
            {
                m_editingLayer.isHorizontalFlip = isFlip;
            }
            else
            {
                m_editingLayer.isVerticalFlip = isFlip;
            }

            // Flip changes also restamp the layer with the current config version.
            m_editingLayer.version = VinylSystemConfig.config.version;
            m_livery.Invalidate();
        }
        
        public void SetSymmetryToEditingLayer(bool isSymmetry)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }

            m_editingLayer.isSymmetry = isSymmetry;
            m_livery.Invalidate();
        }

        public void SetPassThroughToEditingLayer(bool isPassThrough)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }

            m_editingLayer.isPassThrough = isPassThrough;
            m_livery.Invalidate();
        }

        public void SetColorToEditingLayer(Color color, int materialIndex, int layerIndex)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }
            
            // An out-of-range layerIndex changes nothing but still invalidates. materialProps is
            // written at the same index, so it must be at least as long as colors.
            if (layerIndex >= 0 && layerIndex < m_editingLayer.colors.Length)
            {
                m_editingLayer.materialProps[layerIndex] = materialIndex;
                m_editingLayer.colors[layerIndex] = color;
            }
            
            m_livery.Invalidate();
        }

        public void SetColorsToEditingLayer(Color[] colors, int[] materialProps)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }

            // The arrays are assigned, not copied, so later changes the caller makes to them alter
            // the layer.
            m_editingLayer.colors = colors;
            m_editingLayer.materialProps = materialProps;
            m_livery.Invalidate();
        }
        
        public void SetRawId(VinylLayer layer, int rawId)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            // Changes rawId on any layer without invalidating; SetRawIdToEditingLayer invalidates
            // after its change.
            layer.rawId = rawId;
        }

        public void SetRawIdToEditingLayer(int rawId)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }

            m_editingLayer.rawId = rawId;
            m_livery.Invalidate();
        }

        public void SetScreenSpacePositionToEditingLayer(Camera camera, Vector2 position)
        {
            SetScreenSpacePositionToEditingLayer(camera, position, out _);
        }

        public void SetScreenSpacePositionToEditingLayer(Camera camera, Vector2 position, out bool removeLayer)
        {
            removeLayer = false;
            
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }
            
            // The clone was instantiated without a parent. Copying the original's world pose and
            // lossyScale into its local values therefore lines it up with the car before the ray
            // is cast.
            m_colliderInstanceTransform.position = m_colliderReferenceTransform.position;
            m_colliderInstanceTransform.rotation = m_colliderReferenceTransform.rotation;
            m_colliderInstanceTransform.localScale = m_colliderReferenceTransform.lossyScale;
            m_colliderInstance.enabled = true;

            var ray = camera.ScreenPointToRay(position);
            
            // Rays reach at most 100 units. A hit stores the point in the clone's local space,
            // which is the space layers use. A miss leaves the position unchanged and reports it
            // through removeLayer.
            if (m_colliderInstance.Raycast(ray, out var hit, 100.0f))
            {
                editingLayer.position = m_colliderInstance.transform.worldToLocalMatrix.MultiplyPoint3x4(hit.point);
                m_livery.Invalidate();
            }
            else
            {
                removeLayer = true;
            }

            m_colliderInstance.enabled = false;
        }

        public void SetScreenSpacePositionToLayer(Camera camera, Vector2 position, VinylLayer layer)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            m_colliderInstanceTransform.position = m_colliderReferenceTransform.position;
            m_colliderInstanceTransform.rotation = m_colliderReferenceTransform.rotation;
            m_colliderInstanceTransform.localScale = m_colliderReferenceTransform.lossyScale;
            m_colliderInstance.enabled = true;

            var ray = camera.ScreenPointToRay(position);
            
            // Unlike the editing-layer variant, a miss here is silent and leaves the layer where
            // it was.
            if (m_colliderInstance.Raycast(ray, out var hit, 100.0f))
            {
                layer.position = m_colliderInstance.transform.worldToLocalMatrix.MultiplyPoint3x4(hit.point);
                m_livery.Invalidate();
            }

            m_colliderInstance.enabled = false;
        }

        public Vector3 GetWorldSpacePositionOfEditingLayer()
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return default;
            }
            
            return GetWorldSpacePosition(m_editingLayer);
        }

        public Vector3 GetWorldSpacePosition(VinylLayer layer)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return default;
            }
            
            // Maps the stored collider-local position to world space through the original
            // collider, not the clone.
            return m_carModel.vinylsWrapCollider.transform.localToWorldMatrix.MultiplyPoint3x4(layer.position);
        }

        public Vector2 GetScreenSpacePositionOfEditingLayer(Camera camera)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return default;
            }
            
            // WorldToScreenPoint returns pixel x and y plus depth in z; converting to Vector2
            // keeps only x and y.
            return camera.WorldToScreenPoint(GetWorldSpacePositionOfEditingLayer());
        }

        public Vector2 GetScreenSpacePosition(Camera camera, VinylLayer layer)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return default;
            }
            
            return camera.WorldToScreenPoint(GetWorldSpacePosition(layer));
        }

        public void SetRotationToEditingLayer(Quaternion rotation)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }
            
            // The incoming rotation is treated as world space. Prefixing the rotation part of the
            // world-to-local matrix moves it into collider-local space, the reverse of what
            // GetWorldSpaceRotation does.
            var carToLocalModelMatrix = m_carModel.vinylsWrapCollider.transform.worldToLocalMatrix;
            m_editingLayer.rotation = GetRotation(ref carToLocalModelMatrix) * rotation;
            m_livery.Invalidate();
        }

        public void SetRotationToLayer(Quaternion rotation, VinylLayer layer)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            var carToLocalModelMatrix = m_carModel.vinylsWrapCollider.transform.worldToLocalMatrix;
            layer.rotation = GetRotation(ref carToLocalModelMatrix) * rotation;
            m_livery.Invalidate();
        }

        public Quaternion GetWorldSpaceRotationOfEditingLayer()
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return default;
            }
            
            return GetWorldSpaceRotation(m_editingLayer);
        }

        public Quaternion GetWorldSpaceRotation(VinylLayer layer)
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return default;
            }

            // Uses localToWorld, the opposite direction to the setters, to turn the stored
            // collider-local rotation into world space.
            var carToLocalModelMatrix = m_carModel.vinylsWrapCollider.transform.localToWorldMatrix;
            return GetRotation(ref carToLocalModelMatrix) * layer.rotation;
        }

        public void RotateEditingLayer(float angle)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return;
            }
            
            // Adds to a separate angle field, not to rotation, and the sum is not wrapped: 350
            // plus 20 stores 370.
            m_editingLayer.angle += angle;
            m_livery.Invalidate();
        }
        
        #region ScaleEditingLayer

        Vector2 ScaleEditingLayerInternal(Vector2 scale, float minSize, float maxSize, bool additiveMode)
        {
            if (isLayerEditing == false)
            {
                Debug.LogError(NoEditingLayerMsg);
                return Vector2.zero;
            }

            // Additive mode adds scale per axis; otherwise it multiplies. Each axis is then
            // clamped to [minSize, maxSize]. For example, (2,1) times 1.5 with a max of 2.5 gives
            // (3,1.5), clamped to (2.5,1.5). Additive -0.5 applied to (2,1) gives (1.5,0.5).
            Vector2 newScale = m_editingLayer.scale;
            if (additiveMode)
            {
                newScale.x += scale.x;
                newScale.y += scale.y;
            }
            else
            {
                newScale.x *= scale.x;
                newScale.y *= scale.y;    
            }
            newScale.x = Mathf.Clamp(newScale.x, minSize, maxSize);
            newScale.y = Mathf.Clamp(newScale.y, minSize, maxSize);
            m_editingLayer.scale = newScale;
            m_livery.Invalidate();

            return newScale;
        }
        
        /// <summary>
        /// With the default bounds only the lower one matters: negative results clamp to 0. Returns
        /// Vector2.zero when no layer is selected.
        /// </summary>
        public Vector2 ScaleEditingLayer(float scale, float minSize = 0f, float maxSize = float.MaxValue, bool additiveMode = false)
        {
            return ScaleEditingLayerInternal(new Vector2{x = scale, y = scale}, minSize, maxSize, additiveMode);
        }

        public void ScaleEditingLayer(Vector2 scale, float minSize = 0f, float maxSize = float.MaxValue, bool additiveMode = false)
        {
            ScaleEditingLayerInternal(scale, minSize, maxSize, additiveMode);
        }

        public void SetEditingLayerScale(float scale)
        {
            // Sets both axes outright with no clamp, and does nothing, without logging, when no
            // layer is selected.
            if (isLayerEditing)
            {
                m_editingLayer.scale = new Vector2{x = scale, y = scale};
                m_livery.Invalidate();
            }
        }
        #endregion

        public void SetGroupMaskToEditingLayer(int groupIndex, bool enabled)
        {
            if (isLayerEditing)
            {
                if (enabled)
                {
                    // Sets or clears bit groupIndex: groupIndex 3 turns mask 1 into 9, and
                    // clearing it turns 9 back into 1.
                    m_editingLayer.groupMask |= 1 << groupIndex;
                }
                else
                {
                    m_editingLayer.groupMask &= ~(1 << groupIndex);
                }
                
                m_livery.Invalidate();
            }
        }

        public void SetGroupMaskToEditingLayer(int groupMask)
        {
            if (isLayerEditing)
            {
                // Replaces the whole mask. Like the bit variant, it does nothing and logs nothing
                // when no layer is selected.
                m_editingLayer.groupMask = groupMask;
                m_livery.Invalidate();
            }
        }
        #endregion
        #endregion
        
        public void Invalidate()
        {
            if (isLiveryEditing == false)
            {
                Debug.LogError(NoEditingLiveryMsg);
                return;
            }
            
            m_livery.Invalidate();
        }

        public static Vector3 GetPosition(ref Matrix4x4 m)
        {
            // Reads the translation column of an affine matrix.
            return new Vector3(m.m03, m.m13, m.m23);
        }

        public static Quaternion GetRotation(ref Matrix4x4 m)
        {
            // Builds the rotation with the third column as forward and the second as up. The
            // Vector4 values convert to Vector3 by dropping w, and only the directions of the
            // columns matter, not their lengths.
            return Quaternion.LookRotation(new Vector4(m.m02, m.m12, m.m22, m.m32), new Vector4(m.m01, m.m11, m.m21, m.m31));
        }

        public static Vector3 GetScale(ref Matrix4x4 m)
        {
            // Each scale value is the length of one basis column, so a TRS with scale (2,3,4)
            // gives (2,3,4). Lengths are never negative, so a mirrored axis reads back as
            // positive.
            var x = new Vector4(m.m00, m.m10, m.m20, m.m30).magnitude;
            var y = new Vector4(m.m01, m.m11, m.m21, m.m31).magnitude;
            var z = new Vector4(m.m02, m.m12, m.m22, m.m32).magnitude;
            return new Vector3(x, y, z);
        }
    }
}
