// Stand-in for Unity's Unity.Mathematics types: a plain working replacement, not Unity's code.
using System;
using System.Diagnostics.CodeAnalysis;

namespace Unity.Mathematics
{
    /// <summary>
    /// Only a few vector types, operators and math functions are given, each computed per component
    /// in plain C#.
    /// </summary>
    public struct int2
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator /(int2 lhs, float rhs) => new float2(lhs.x / rhs, lhs.y / rhs);

        public static implicit operator float2(int2 v) => new float2(v.x, v.y);
    }

    public struct float2
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);

        public static explicit operator int2(float2 v) => new int2((int)v.x, (int)v.y);
    }

    public struct int4
    {
        public int x;
        public int y;
        public int z;
        public int w;

        public int4(int x, int y, int z, int w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public int this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException("Invalid int4 index.");
                }
            }
        }
    }

    public struct float4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float2 xy, float2 zw)
        {
            x = xy.x;
            y = xy.y;
            z = zw.x;
            w = zw.y;
        }

        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
    }

    public struct int4x2
    {
        public int4 c0;
        public int4 c1;

        public int4x2(int4 c0, int4 c1)
        {
            this.c0 = c0;
            this.c1 = c1;
        }

        [UnscopedRef]
        public ref int4 this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return ref c0;
                    case 1: return ref c1;
                    default: throw new IndexOutOfRangeException("Invalid int4x2 column index.");
                }
            }
        }
    }

#pragma warning disable CS8981
    public static class math
#pragma warning restore CS8981
    {
        public static float2 ceil(float2 x) => new float2(MathF.Ceiling(x.x), MathF.Ceiling(x.y));
        public static int max(int x, int y) => x > y ? x : y;
        public static int2 max(int2 x, int2 y) => new int2(max(x.x, y.x), max(x.y, y.y));
    }
}
