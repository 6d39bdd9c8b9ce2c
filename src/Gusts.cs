using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace NaturalWeather
{
    // The turbulence alongside the mean wind: a von Karman spectrum spread
    // over ten octaves of plane waves in random directions, carried along
    // with the reference wind and renewed every Renew seconds.
    internal static class Gusts
    {
        const int Octaves = 10, Modes = 2, PerComponent = 20;
        const double Renew = 90;

        // Unit directions of the waves, twenty for each of the three
        // components, and the wavelength of each octave.
        static readonly double[] dx = new double[PerComponent * 3], dy = new double[PerComponent * 3], dz = new double[PerComponent * 3];
        static readonly float[] waves = new float[Octaves];

        // The spectrum's energy shares, tabulated over log2 of the wavenumber.
        const float ShareLeast = -9, ShareStep = 0.125f;
        const int ShareSize = 200;
        static readonly float[] shares = new float[ShareSize + 1];

        /// <summary>
        /// Scratch arrays per thread so concurrent calls do not share them; a ThreadStatic field
        /// has no initializer on other threads, so Fill allocates on first use.
        /// </summary>
        [ThreadStatic] static float[] uA, wA;

        static Gusts()
        {
            // Wavelengths 4, 8, ..., 2048.
            for (int i = 0; i < Octaves; i++) waves[i] = 4 << i;
            for (int n = 0; n < PerComponent * 3; n++)
            {
                uint h = Noise.Hash((uint)(n * 1663821211 + 461845907));
                // z uniform on [-1, 1] with a uniform angle gives directions uniform over the
                // sphere.
                double z = 2 * Noise.Unit(h) - 1, phi = 2 * Math.PI * Noise.Unit(Noise.Hash(h ^ 2246822507u));
                double rr = Math.Sqrt(Math.Max(0, 1 - z * z));
                dx[n] = rr * Math.Cos(phi); dy[n] = rr * Math.Sin(phi); dz[n] = z;
            }
            for (int k = 0; k <= ShareSize; k++)
            {
                double wave = Math.Pow(2, ShareLeast + k * ShareStep);
                // k / (1 + k²)^(5/6), for log2 k from -9 to 16.
                shares[k] = (float)(wave / Math.Pow(1 + wave * wave, 5.0 / 6.0));
            }
        }

        static float Share(float wave, float length)
        {
            float e = (Log2(8.413185f * length / wave) - ShareLeast) / ShareStep;
            // Beyond the table the end values are held.
            if (e <= 0) return shares[0];
            if (e >= ShareSize) return shares[ShareSize];
            int i = (int)e; return shares[i] + (shares[i + 1] - shares[i]) * (e - i);
        }

        // An approximate log2, from the exponent and a quadratic on the mantissa.
        static float Log2(float x)
        {
            if (x <= 0) return -30;
            var b = new Bits { f = x };
            // Subtracting 128 rather than the IEEE bias of 127 offsets the quadratic, which is
            // about 1 at m = 1: for x = 1 this gives about 0.005.
            int e = ((b.i >> 23) & 0xff) - 0x80;
            b.i = (b.i & 0x007fffff) | 0x3f800000;                                  // m in [1, 2)
            float m = b.f;
            return e + (-0.34484842f * m + 2.0246658f) * m - 0.6748776f;
        }

        // The turbulence at a point and instant. Horizontal gusts take the
        // horizontal sigma, vertical ones the vertical sigma, faded out over
        // the first metres above the ground.
        public static Vector3 At(Column col, double lat, double lon, double altitude, float aboveGround, double ut)
        {
            float ux, uy, wx, wy;
            ux = Model.Sigmas(col, altitude, aboveGround, out uy, out wx, out wy);
            // With both horizontal sigmas near zero the whole result, vertical included, is zero.
            if (ux < 0.001f && uy < 0.001f) return Vector3.zero;
            double gu = lat * (Math.PI / 180), e = lon * (Math.PI / 180);
            double r = col.W.Radius + altitude;
            double g = Math.Sin(gu), h = Math.Cos(gu), i = Math.Sin(e), j = Math.Cos(e);
            double k = r * h * j, l = r * h * i, m = r * g;
            double n = -i, p = j, q = -g * j, rr = -g * i, s = h;                   // east is (n, p, 0), north is (q, rr, s)
            double gv = col.RefE, gw = col.RefN;
            double gx = gv * n + gw * q, gy = gv * p + gw * rr, gz = gw * s;            // the reference wind in world axes
            Fill(ux, wx, ref uA); Fill(uy, wy, ref wA);
            // Two renewals of the field, blended so it never jumps.
            double gt = ut / Renew;
            int win = Noise.Floor(gt);
            float blend = (float)(gt - win);
            float bf = blend * blend * (3 - 2 * blend);
            // Two independent fields blended linearly lose variance; this restores it. At bf =
            // 0.5, a is about 1.41.
            float a = 1f / Noise.Sqrt((1 - bf) * (1 - bf) + bf * bf);
            float sx = 0, sy = 0, sz = 0;
            for (int m2 = 0; m2 < Modes; m2++)
            {
                int w = win + m2;
                float weight = m2 == 0 ? 1 - bf : bf;
                if (weight < 0.0001f) continue;
                // Time runs from the start of each renewal, so each field starts fresh.
                double t = ut - w * Renew;
                // The point is moved back along the reference wind, which carries the pattern with
                // it.
                double qx = k - gx * t, qy = l - gy * t, qz = m - gz * t;
                // Each renewal and each world gets its own phases.
                uint seed = Noise.Hash(((uint)w * 668265261u) ^ col.W.Seed);
                float ax = 0, ay = 0, bz = 0;
                const int nn = Octaves, nm = PerComponent;
                for (int octave = 0; octave < nn; octave++)
                {
                    double invWave = 1.0 / waves[octave];
                    float uScale = uA[octave], wScale = wA[octave];
                    for (int o = 0; o < Modes; o++)
                    {
                        int index = octave * Modes + o;
                        // Each component uses its own twenty directions: 0–19, 20–39 and 40–59.
                        int a2 = index, b = nm + index, y = 40 + index;
                        if (uScale > 0)
                        {
                            ax += uScale * Noise.CosTurns((dx[a2] * qx + dy[a2] * qy + dz[a2] * qz) * invWave + Noise.Unit(Noise.Hash((uint)a2 ^ seed)));
                            ay += uScale * Noise.CosTurns((dx[b] * qx + dy[b] * qy + dz[b] * qz) * invWave + Noise.Unit(Noise.Hash((uint)b ^ seed)));
                        }
                        if (wScale > 0)
                        {
                            bz += wScale * Noise.CosTurns((dx[y] * qx + dy[y] * qy + dz[y] * qz) * invWave + Noise.Unit(Noise.Hash((uint)y ^ seed)));
                        }
                    }
                }
                sx += ax * weight; sy += ay * weight; sz += bz * weight;
            }
            // Fades the vertical gusts in between 0 and 3 m above the ground.
            float blendToward = Noise.Smooth(0, 3, aboveGround);
            return new Vector3(sx * a, sy * a, sz * a * blendToward);
        }

        // A float's bits, for Log2.
        [StructLayout(LayoutKind.Explicit)]
        struct Bits { [FieldOffset(0)] public float f; [FieldOffset(0)] public int i; }

        // Spread a sigma over the octaves by their share of the spectrum's energy.
        static void Fill(float sigma, float length, ref float[] into)
        {
            if (into == null) into = new float[Octaves];
            if (sigma <= 0.0001f)
            {
                for (int n = 0; n < Octaves; n++) into[n] = 0;
                return;
            }
            float total = 0;
            // Each octave is scaled so that the squares of the scales add up to sigma squared.
            for (int i = 0; i < Octaves; i++) { into[i] = Share(waves[i], length); total += into[i]; }
            float weight = total > 1e-6f ? (float)Modes / (total * Modes) : 0;
            for (int i = 0; i < Octaves; i++) into[i] = sigma * Noise.Sqrt(into[i] * weight);
        }
    }
}
