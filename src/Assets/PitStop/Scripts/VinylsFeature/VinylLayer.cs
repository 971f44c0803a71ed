/*
 * Holds one vinyl layer's look and placement. The reference ID and the placement setters go
 * through Set, which records what changed in dirty flags until ResetDirty; public fields such as
 * colors mark nothing. The final matrix is stored from outside, and GetRenderMatrix builds the
 * drawn matrix from it.
 */
using System;
using UnityEngine;

namespace VinylSystem
{
    public class VinylLayer
    {
        [Flags]
        public enum DirtyMode
        {
            RefID = 1,
            Transformation = 2,
        }

        public int version;
        public float clipMaskShift;
        public bool isHorizontalFlip;
        public bool isVerticalFlip;
        public bool isSymmetry;
        public bool isPassThrough;
        public Color[] colors;
        public int[] materialProps;
        /// <summary>
        /// All bits are set, so by default the layer belongs to every wrap group.
        /// </summary>
        public int groupMask = ~0;

        private int m_rawId;
        private Vector3 m_position;
        private Quaternion m_rotation = Quaternion.identity;
        private Vector2 m_scale = Vector2.one;
        private float m_angle;
        /// <summary>
        /// A new layer starts fully dirty, so neither its reference nor its transformation counts
        /// as up to date.
        /// </summary>
        private DirtyMode m_dirtyMode = DirtyMode.RefID | DirtyMode.Transformation;
        private Matrix4x4 m_finalMatrix = Matrix4x4.identity;

        public int rawId { get => m_rawId; set => Set(ref m_rawId, value, DirtyMode.RefID); }

        // In the vinyls wrap collider's local space.
        public Vector3 position { get => m_position; set => Set(ref m_position, value, DirtyMode.Transformation); }
        public Quaternion rotation { get => m_rotation; set => Set(ref m_rotation, value, DirtyMode.Transformation); }
        public Vector2 scale { get => m_scale; set => Set(ref m_scale, value, DirtyMode.Transformation); }
        public float angle { get => m_angle; set => Set(ref m_angle, value, DirtyMode.Transformation); }

        private void Set<T>(ref T field, T value, DirtyMode mode)
        {
            // The flag is set even when the value is unchanged.
            field = value;
            m_dirtyMode |= mode;
        }

        public bool IsDirty() => m_dirtyMode != 0;

        public bool IsDirty(DirtyMode mode) => (m_dirtyMode & mode) != 0;

        public void ResetDirty() => m_dirtyMode = 0;

        /// <summary>
        /// Null colors count as one colour.
        /// </summary>
        public bool IsOneColor() => colors == null || colors.Length <= 1;

        /// <summary>
        /// The arrays are cloned so edits to the copy leave the source alone, and the copy starts
        /// fully dirty whatever the source's flags.
        /// </summary>
        public VinylLayer Copy()
        {
            var copy = (VinylLayer)MemberwiseClone();
            copy.colors = (Color[])colors?.Clone();
            copy.materialProps = (int[])materialProps?.Clone();
            copy.m_dirtyMode = DirtyMode.RefID | DirtyMode.Transformation;
            return copy;
        }

        public void SetFinalMatrix(Matrix4x4 matrix) => m_finalMatrix = matrix;

        // Flips are a negative local X/Y scale; the mirror is the symmetric copy across the car's X = 0 plane.
        // A mirrored texture already carries the horizontal flip.
        public Matrix4x4 GetRenderMatrix(bool mirror, bool useMirroredTexture)
        {
            // The flips sit to the right of the final matrix, so they act in the layer's own space
            // before placement, while the mirror sits to the left and acts after it. With both
            // flips set and no mirrored texture, the flip is (-1, -1, 1).
            var flip = new Vector3(isHorizontalFlip && !useMirroredTexture ? -1f : 1f, isVerticalFlip ? -1f : 1f, 1f);
            var matrix = m_finalMatrix * Matrix4x4.Scale(flip);
            return mirror ? Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)) * matrix : matrix;
        }
    }
}
