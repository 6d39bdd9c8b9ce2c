/*
 * Supplies repeatable randomness and smooth noise from integer hashing alone, so equal coordinates
 * and seeds always give equal output. Perlin blends hashed corner gradients inside one lattice
 * cell, and Fbm stacks Perlin octaves at rising frequency. Cells finds the nearest and
 * second-nearest hashed feature points. A fast Sqrt, a table-driven cosine and small easing and
 * clamping helpers complete the set. The one piece of shared state is the cosine table, which is
 * filled once when the class is first used and only read afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace NaturalWeather
{
    // Deterministic noise. Every random decision is made here, through integer hashing, so the
    // same inputs always give the same clouds. No UnityEngine.Random and no System.Random.
    internal static class Noise
    {
        private const int TableSize = 4096;

        /// <summary>
        /// Table of TableSize + 1 samples over one full turn, filled by MakeCosines and read only
        /// by CosTurns.
        /// </summary>
        private static readonly float[] cosines = MakeCosines();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Hash(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352d;
            x ^= x >> 15; x *= 0x846ca68b;
            x ^= x >> 16;
            return x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Hash(int a, int b, int c, uint seed)
        {
            // Each coordinate is multiplied as a long (int times uint) and cast back to uint,
            // which keeps the low 32 bits. Each result is XORed into the hash of the next
            // coordinate, so swapping coordinates gives a different hash.
            return Hash((uint)(a * 0x8DA6B343) ^ Hash((uint)(b * 0xD8163841) ^ Hash((uint)(c * 0xCB1AB31F) ^ seed)));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Hash(int a, int b, uint seed)
        {
            return Hash((uint)(a * 0x8DA6B343) ^ Hash((uint)(b * 0xD8163841) ^ seed));
        }

        // Low 24 bits: a float's mantissa holds 24.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Unit(uint h)
        {
            // Result lies in [0, 1): the largest value is 16777215 / 16777216, never 1.
            return (h & 0xFFFFFF) * (1f / 16777216f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Floor(double x)
        {
            int i = (int)x;
            // The cast truncates toward zero, so negatives step down one: -1.5 casts to -1, which
            // is above x, so the result is -2. An exact -2.0 stays -2.
            return x < i ? i - 1 : i;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Fade(float t)
        {
            // The polynomial 6t^5 - 15t^4 + 10t^3 is 0 at t = 0 and 1 at t = 1, and its first and
            // second derivatives are zero at both ends, so cell seams don't show.
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Grad(uint h, float x, float y, float z)
        {
            // The low four bits pick one of twelve edge-direction gradients, dotted with the
            // offset. Cases 12..15 repeat four of them so that all 16 values map to a gradient.
            switch (h & 15)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x + z;
                case 5: return -x + z;
                case 6: return x - z;
                case 7: return -x - z;
                case 8: return y + z;
                case 9: return -y + z;
                case 10: return y - z;
                case 11: return -y - z;
                case 12: return x + y;
                case 13: return -x + y;
                case 14: return -y + z;
                default: return -y - z;
            }
        }

        // Classic Perlin gradient noise, smooth, roughly -1..1.
        public static float Perlin(double x, double y, double z, uint seed)
        {
            int X = Floor(x), Y = Floor(y), Z = Floor(z);
            float fx = (float)(x - X), fy = (float)(y - Y), fz = (float)(z - Z);
            // The integer corner sets the eight hashes, and the fractional offset (0..1) gives
            // both each corner's dot product and the faded blend weights u, v, w.
            float u = Fade(fx), v = Fade(fy), w = Fade(fz);

            float n000 = Grad(Hash(X, Y, Z, seed), fx, fy, fz);
            float n100 = Grad(Hash(X + 1, Y, Z, seed), fx - 1, fy, fz);
            float n010 = Grad(Hash(X, Y + 1, Z, seed), fx, fy - 1, fz);
            float n110 = Grad(Hash(X + 1, Y + 1, Z, seed), fx - 1, fy - 1, fz);
            float n001 = Grad(Hash(X, Y, Z + 1, seed), fx, fy, fz - 1);
            float n101 = Grad(Hash(X + 1, Y, Z + 1, seed), fx - 1, fy, fz - 1);
            float n011 = Grad(Hash(X, Y + 1, Z + 1, seed), fx, fy - 1, fz - 1);
            float n111 = Grad(Hash(X + 1, Y + 1, Z + 1, seed), fx - 1, fy - 1, fz - 1);

            // Trilinear blend: along x first, then y, then z.
            float nx00 = n000 + u * (n100 - n000);
            float nx10 = n010 + u * (n110 - n010);
            float nx01 = n001 + u * (n101 - n001);
            float nx11 = n011 + u * (n111 - n011);
            float nxy0 = nx00 + v * (nx10 - nx00);
            float nxy1 = nx01 + v * (nx11 - nx01);
            return nxy0 + w * (nxy1 - nxy0);
        }

        // Layered detail, normalised back to roughly -1..1. Rotate between layers so they
        // aren't all axis-aligned.
        public static float Fbm(double x, double y, double z, int octaves, uint seed)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int o = 0; o < octaves; o++)
            {
                // Each octave gets its own seed (o * 101 added), so the layers are not copies of
                // each other.
                sum += amp * Perlin(x, y, z, seed + (uint)(o * 101));
                norm += amp;
                // The 3x3 matrix is orthonormal (unit rows at right angles), so it rotates without
                // stretching. The 2.03 factor then roughly doubles the frequency while amp halves.
                double nx = 0.36 * x + 0.48 * y - 0.8 * z;
                double ny = -0.8 * x + 0.6 * y;
                double nz = 0.48 * x + 0.64 * y + 0.6 * z;
                x = nx * 2.03;
                y = ny * 2.03;
                z = nz * 2.03;
                amp *= 0.5f;
            }
            // norm is the sum of the amplitudes used, so the result stays in Perlin's range
            // whatever the octave count. With zero octaves this divides 0 by 0.
            return sum / norm;
        }

        // Cellular noise. A grid of points, one hashed into each cell; for any spot, how far
        // to its nearest point (F1) and its second nearest (F2), plus which point that nearest
        // one was, which identifies the cell.
        public static float Cells(double x, double y, double z, uint seed, out uint id, out float second)
        {
            int X = Floor(x), Y = Floor(y), Z = Floor(z);
            // These are squared distances. The point of the spot's own cell is at most 3 away
            // squared, so a start of 9 is always beaten, and 27 candidates always fill next as
            // well.
            float best = 9f, next = 9f;
            id = 0;
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                uint h = Hash(X + dx, Y + dy, Z + dz, seed);
                // The cell's hash places its point in the cell: its raw value gives x, and
                // re-hashing it XORed with two fixed constants gives y and z.
                float px = X + dx + Unit(h);
                float py = Y + dy + Unit(Hash(h ^ 0x9E3779B9));
                float pz = Z + dz + Unit(Hash(h ^ 0x7F4A7C15));
                float tx = (float)(px - x), ty = (float)(py - y), tz = (float)(pz - z);
                float d = tx * tx + ty * ty + tz * tz;
                if (d < best)
                {
                    // A new nearest point pushes the old nearest down to second place; otherwise
                    // the point can still take second place alone.
                    next = best;
                    best = d;
                    // The nearest point's cell hash, which callers use as the cell's identity.
                    id = h;
                }
                else if (d < next)
                {
                    next = d;
                }
            }
            second = Sqrt(next);
            return Sqrt(best);
        }

        // Square root from a bit-trick first guess refined by two Newton steps.
        public static float Sqrt(float x)
        {
            // Zero and negative input both return 0, which also keeps x / y below from dividing by
            // zero.
            if (x <= 0f) return 0f;
            var u = new FloatInt();
            u.f = x;
            // Reading the float's bits as an int, halving them and adding a constant gives a rough
            // first root. The two Newton steps y = (y + x / y) / 2 then refine it.
            u.i = 0x1FBD1DF5 + (u.i >> 1);
            float y = u.f;
            y = 0.5f * (y + x / y);
            y = 0.5f * (y + x / y);
            return y;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Smooth(float a, float b, float x)
        {
            // Smoothstep on t clamped to 0..1. Passing a > b runs it in reverse: Smooth(2, 0, T)
            // is 1 at T ≤ 0, 0 at T ≥ 2 and 0.5 at T = 1.
            float t = (x - a) / (b - a);
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            return t * t * (3 - 2 * t);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Clamp01(float x)
        {
            return x < 0 ? 0 : (x > 1 ? 1 : x);
        }

        // 1 at middle, 0 at middle +/- half.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Bump(float x, float middle, float half)
        {
            float s = (x - middle) / half;
            s = 1f - s * s;
            // Example: x = middle + half / 2 gives s = 0.5, then 1 - 0.25 = 0.75, squared 0.5625.
            // Beyond half either side it is 0.
            return s <= 0 ? 0f : s * s;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct FloatInt
        {
            [FieldOffset(0)] public float f;
            [FieldOffset(0)] public int i;
        }

        private static float[] MakeCosines()
        {
            // One more than the circle, so the interpolation reads off the end instead of
            // wrapping by hand.
            var table = new float[TableSize + 1];
            for (int k = 0; k <= TableSize; k++)
                table[k] = (float)Math.Cos(2 * Math.PI * k / TableSize);
            return table;
        }

        // cos(2pi turns), from a table: reduced to a fraction of a turn first, then interpolated.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float CosTurns(double turns)
        {
            long q = (long)turns;
            if (turns < q) q--;                      // floor, negatives included
            // The fraction of a turn is in [0, 1). Example: turns = -0.25 gives q = -1, fraction
            // 0.75, t = 3072, about cos(270°) = 0.
            float t = (float)(turns - q) * TableSize;
            int i = (int)t;
            // Float rounding can make t reach TableSize exactly; clamping keeps i + 1 within the
            // table.
            if (i >= TableSize) i = TableSize - 1;
            float f = t - i;
            return cosines[i] + (cosines[i + 1] - cosines[i]) * f;
        }
    }
}
