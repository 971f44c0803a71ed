/*
 * Two ways to write a rendered target into a livery texture by recording commands on a
 * CommandBuffer; nothing runs until the buffer executes. The copy variant moves the pixels as they
 * are, optionally through an sRGB target for colour. The DXT5 variant compresses on the GPU with
 * the match tables and constant buffer from Dxt5CompressionHelper. Both take the same arguments,
 * so either can serve as the post-processor.
 */
using Dxt5GpuCompression;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace VinylSystem
{
    public interface IVinylPostProcessor
    {
        void PostProcess(CommandBuffer buffer, RenderTargetIdentifier source, Texture destination, bool isColor);
    }

    // Copies the dilated target into the livery texture; with gamma correction the colour goes through an sRGB target.
    public struct VinylCopyPostProcess : IVinylPostProcessor
    {
        private static readonly int GammaTarget = Shader.PropertyToID("VinylGammaTarget");

        private readonly bool m_gammaCorrection;

        public VinylCopyPostProcess(bool gammaCorrection)
        {
            m_gammaCorrection = gammaCorrection;
        }

        public void PostProcess(CommandBuffer buffer, RenderTargetIdentifier source, Texture destination, bool isColor)
        {
            // Non-colour targets are copied unchanged; only colour is gamma corrected.
            if (!m_gammaCorrection || !isColor)
            {
                // CopyTexture needs a source of the same size as the destination and in a
                // compatible format.
                buffer.CopyTexture(source, destination);
                return;
            }

            // An sRGB target encodes on write, so the blit stores the colour as sRGB bytes, which
            // the copy then moves unchanged.
            buffer.GetTemporaryRT(GammaTarget, new RenderTextureDescriptor(destination.width, destination.height, GraphicsFormat.R8G8B8A8_SRGB, 0, 0));
            buffer.Blit(source, GammaTarget);
            buffer.CopyTexture(GammaTarget, destination);
            // The temporary target is released inside the buffer, after the copy that reads it.
            buffer.ReleaseTemporaryRT(GammaTarget);
        }
    }

    // Compresses the dilated target into the DXT5 livery texture: one thread per 4x4 block writes the block's 128 bits.
    public struct VinylDxt5PostProcess : IVinylPostProcessor
    {
        private const int CompressKernel = 0;
        private const int ThreadGroupSize = 8;

        private static readonly int Match5ID = Shader.PropertyToID("Match5");
        private static readonly int Match6ID = Shader.PropertyToID("Match6");
        private static readonly int ConstantsID = Shader.PropertyToID("Dxt5Constants");
        private static readonly int SourceID = Shader.PropertyToID("Source");
        private static readonly int ResultID = Shader.PropertyToID("Result");
        private static readonly int BlocksTarget = Shader.PropertyToID("Dxt5BlocksTarget");

        /// <summary>
        /// The buffers and resources are handed in from outside, and the struct never releases
        /// them.
        /// </summary>
        private readonly ComputeBuffer m_match5;
        private readonly ComputeBuffer m_match6;
        private readonly ComputeBuffer m_cbuffer;
        private readonly Dxt5Resources m_resources;
        private readonly CompressionQuality m_quality;

        public VinylDxt5PostProcess(ComputeBuffer match5, ComputeBuffer match6, ComputeBuffer cbuffer, Dxt5Resources resources, CompressionQuality quality)
        {
            m_match5 = match5;
            m_match6 = match6;
            m_cbuffer = cbuffer;
            m_resources = resources;
            m_quality = quality;
        }

        public void PostProcess(CommandBuffer buffer, RenderTargetIdentifier source, Texture destination, bool isColor)
        {
            var shader = m_resources.compressShader;
            // Block counts round up: a 1024-wide texture has 256 blocks, and a 1022-wide one also
            // has 256.
            int blocksX = (destination.width + 3) / 4, blocksY = (destination.height + 3) / 4;

            // The four values follow the layout that CBufferIntCount counts: width, height,
            // quality, then 1 for colour or 0 otherwise.
            buffer.SetBufferData(m_cbuffer, new[] { destination.width, destination.height, (int)m_quality, isColor ? 1 : 0 });
            buffer.SetComputeConstantBufferParam(shader, ConstantsID, m_cbuffer, 0, Dxt5CompressionHelper.CBufferIntCount * sizeof(int));
            buffer.SetComputeBufferParam(shader, CompressKernel, Match5ID, m_match5);
            buffer.SetComputeBufferParam(shader, CompressKernel, Match6ID, m_match6);
            buffer.SetComputeTextureParam(shader, CompressKernel, SourceID, source);

            // Each texel holds four 32-bit words, the 128 bits of one DXT5 block, so the target
            // has one texel per block and allows random writes for the kernel.
            buffer.GetTemporaryRT(BlocksTarget, new RenderTextureDescriptor(blocksX, blocksY, GraphicsFormat.R32G32B32A32_UInt, 0, 0) { enableRandomWrite = true });
            buffer.SetComputeTextureParam(shader, CompressKernel, ResultID, BlocksTarget);
            // Thread groups round up too: 250 blocks across still need 32 groups of 8, which cover
            // 256.
            buffer.DispatchCompute(shader, CompressKernel, (blocksX + ThreadGroupSize - 1) / ThreadGroupSize, (blocksY + ThreadGroupSize - 1) / ThreadGroupSize, 1);
            // Each block texel lands on the matching 4x4 block of the compressed destination.
            buffer.CopyTexture(BlocksTarget, destination);
            buffer.ReleaseTemporaryRT(BlocksTarget);
        }
    }
}
