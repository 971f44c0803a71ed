using System;
using UnityEngine;

namespace Dxt5GpuCompression
{
    // What the compression needs from the config.
    [Serializable]
    public class Dxt5Resources
    {
        public ComputeShader compressShader;
    }

    // The quality levels of the compression compute shader.
    public enum CompressionQuality
    {
        Fast,
        Normal,
        High,
    }

    /// <summary>
    /// Host side of the DXT5 compute compression: the endpoint lookup tables and the constant
    /// buffer. The caller owns the returned buffers and releases them.
    /// </summary>
    public static class Dxt5CompressionHelper
    {
        // Width, height, quality, colour or not.
        public const int CBufferIntCount = 4;

        // For each 8-bit value, the pair (max, min) of 5-bit and of 6-bit endpoints whose 2/3-1/3 interpolation,
        // the colour that a single-colour DXT block gives, comes closest to it; of equally close pairs, the nearest endpoints.
        public static (ComputeBuffer, ComputeBuffer) BuildDxtTables()
        {
            return (BuildMatchTable(5), BuildMatchTable(6));
        }

        public static ComputeBuffer AllocateCBuffer()
        {
            return new ComputeBuffer(1, CBufferIntCount * sizeof(int), ComputeBufferType.Constant);
        }

        private static ComputeBuffer BuildMatchTable(int bits)
        {
            // 32 endpoint values for 5 bits, 64 for 6 bits.
            var size = 1 << bits;
            // Two entries per 8-bit value: max at the even index, min at the odd one.
            var table = new uint[256 * 2];
            for (int value = 0; value < 256; value++)
            {
                var bestScore = int.MaxValue;
                for (int max = 0; max < size; max++)
                {
                    for (int min = 0; min < size; min++)
                    {
                        int maxValue = Expand(max, bits), minValue = Expand(min, bits);
                        // The error against the target is weighted by 256 and the endpoint spread
                        // only breaks ties. The spread is at most 255, so it never outweighs one
                        // level of error.
                        var score = Math.Abs((2 * maxValue + minValue) / 3 - value) * 256 + Math.Abs(maxValue - minValue);
                        // Strict less-than keeps the first pair found among equal scores.
                        if (score < bestScore)
                        {
                            bestScore = score;
                            table[value * 2] = (uint)max;
                            table[value * 2 + 1] = (uint)min;
                        }
                    }
                }
            }

            // 256 elements of two uints each, matching the table layout.
            var buffer = new ComputeBuffer(256, 2 * sizeof(uint));
            buffer.SetData(table);
            return buffer;
        }

        // A quantized channel back to 8 bits, as the GPU decodes it: the high bits repeated into the low ones.
        private static int Expand(int value, int bits)
        {
            // For 5 bits, 31 gives 248 | 7 = 255. For 6 bits, 63 gives 252 | 3 = 255.
            return (value << (8 - bits)) | (value >> (2 * bits - 8));
        }
    }
}
