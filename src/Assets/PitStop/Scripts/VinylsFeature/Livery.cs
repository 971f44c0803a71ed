/*
 * Keeps a car's ordered vinyl layers and the per-wrap-group textures built from them. Every layer
 * edit calls Invalidate, and only MarkCompressed or FillWithDefaultTextures clear the dirty flag,
 * which CarModel reads to decide when to hand the textures to its materials.
 * ValidateCompressedResources readies both texture arrays in the chosen format before they are
 * written.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VinylSystem
{
    public class Livery
    {
        public List<VinylLayer> layers { get; } = new List<VinylLayer>();

        // One texture per wrap group of VinylSystemConfig.
        public Texture2D[] TextureArray { get; private set; }
        public Texture2D[] MaterialPropertiesArray { get; private set; }

        /// <summary>
        /// Records the choice made by the last ValidateCompressedResources call.
        /// </summary>
        public bool ShouldCompressVinyls { get; private set; }
        public bool IsDirty { get; private set; } = true;
        public bool IsReady => !IsDirty;
        public bool NoNeedTextures => layers.Count == 0;

        /// <summary>
        /// Returns -1 for a layer that is not in the list.
        /// </summary>
        public int GetIndexOfLayer(VinylLayer layer) => layers.IndexOf(layer);

        public void AddLayer(VinylLayer layer)
        {
            layers.Add(layer);
            Invalidate();
        }

        public void AddLayers(List<VinylLayer> newLayers)
        {
            layers.AddRange(newLayers);
            Invalidate();
        }

        public void InsertLayer(int index, VinylLayer layer)
        {
            layers.Insert(index, layer);
            Invalidate();
        }

        public void RemoveLayer(VinylLayer layer)
        {
            layers.Remove(layer);
            Invalidate();
        }

        public void RemoveAllLayers()
        {
            layers.Clear();
            Invalidate();
        }

        public void ReplaceLayer(VinylLayer layer, int index)
        {
            layers[index] = layer;
            Invalidate();
        }

        /// <summary>
        /// newIndex counts positions after the removal: with A, B, C, MoveLayer(0, 2) gives B, C,
        /// A.
        /// </summary>
        public void MoveLayer(int index, int newIndex)
        {
            var layer = layers[index];
            layers.RemoveAt(index);
            layers.Insert(newIndex, layer);
            Invalidate();
        }

        public void Invalidate() => IsDirty = true;

        public void MarkCompressed() => IsDirty = false;

        public void ValidateCompressedResources(bool compress)
        {
            ShouldCompressVinyls = compress;
            var format = compress ? TextureFormat.DXT5 : TextureFormat.RGBA32;
            TextureArray = Validate(TextureArray, format);
            MaterialPropertiesArray = Validate(MaterialPropertiesArray, format);
        }

        // No livery texture: MasterMaterials.SetupTexture removes the livery for null entries.
        public void FillWithDefaultTextures()
        {
            // With no format, every existing texture fails the format check, because no format
            // equals null, so all of them are destroyed and each entry ends up null.
            TextureArray = Validate(TextureArray, null);
            MaterialPropertiesArray = Validate(MaterialPropertiesArray, null);
            IsDirty = false;
        }

        private static Texture2D[] Validate(Texture2D[] textures, TextureFormat? format)
        {
            var groups = VinylSystemConfig.config.wrapGroups;
            // Resize makes a new array when textures is null, so the result has exactly one entry
            // per wrap group.
            System.Array.Resize(ref textures, groups.Length);
            for (int i = 0; i < groups.Length; i++)
            {
                var size = groups[i].textureSize;
                var texture = textures[i];
                // A texture of the wrong format or size is destroyed; for example, a 1024 RGBA32
                // texture validated for DXT5 is replaced by a new 1024 DXT5 one.
                if (texture != null && (texture.format != format || texture.width != size || texture.height != size))
                {
                    Object.Destroy(texture);
                    texture = null;
                }
                // Textures are square, textureSize on each side, and have no mipmaps.
                textures[i] = texture != null || format == null ? texture : new Texture2D(size, size, format.Value, false);
            }
            return textures;
        }
    }
}
