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
            float sigU, sigW, lengthU, lengthW;
            sigU = Model.Sigmas(col, altitude, aboveGround, out sigW, out lengthU, out lengthW);
            // With both sigmas near zero the whole result is zero.
            if (sigU < 0.001f && sigW < 0.001f) return Vector3.zero;
            double latRad = lat * (Math.PI / 180), lonRad = lon * (Math.PI / 180);
            double r = col.W.Radius + altitude;
            double sinLat = Math.Sin(latRad), cosLat = Math.Cos(latRad), sinLon = Math.Sin(lonRad), cosLon = Math.Cos(lonRad);
            double px = r * cosLat * cosLon, py = r * cosLat * sinLon, pz = r * sinLat;
            double eastX = -sinLon, eastY = cosLon, northX = -sinLat * cosLon, northY = -sinLat * sinLon, northZ = cosLat;                   // east is (eastX, eastY, 0), north is (northX, northY, northZ)
            double refE = col.RefE, refN = col.RefN;
            double refX = refE * eastX + refN * northX, refY = refE * eastY + refN * northY, refZ = refN * northZ;            // the reference wind in world axes
            Fill(sigU, lengthU, ref uA); Fill(sigW, lengthW, ref wA);
            // Two renewals of the field, blended so it never jumps.
            double renewals = ut / Renew;
            int win = Noise.Floor(renewals);
            float blend = (float)(renewals - win);
            float bf = blend * blend * (3 - 2 * blend);
            // Two independent fields blended linearly lose variance; this restores it. At bf =
            // 0.5, a is about 1.41.
            float a = 1f / Noise.Sqrt((1 - bf) * (1 - bf) + bf * bf);
            float sx = 0, sy = 0, sz = 0;
            for (int field = 0; field < Modes; field++)
            {
                int w = win + field;
                float weight = field == 0 ? 1 - bf : bf;
                if (weight < 0.0001f) continue;
                // Time runs from the start of each renewal, so each field starts fresh.
                double t = ut - w * Renew;
                // The point is moved back along the reference wind, which carries the pattern with
                // it.
                double qx = px - refX * t, qy = py - refY * t, qz = pz - refZ * t;
                // Each renewal and each world gets its own phases.
                uint seed = Noise.Hash(((uint)w * 668265261u) ^ col.W.Seed);
                float ax = 0, ay = 0, az = 0;
                for (int octave = 0; octave < Octaves; octave++)
                {
                    double invWave = 1.0 / waves[octave];
                    float uScale = uA[octave], wScale = wA[octave];
                    for (int o = 0; o < Modes; o++)
                    {
                        int index = octave * Modes + o;
                        // Each component uses its own twenty directions: 0–19, 20–39 and 40–59.
                        int ix = index, iy = PerComponent + index, iz = 40 + index;
                        if (uScale > 0)
                        {
                            ax += uScale * Noise.CosTurns((dx[ix] * qx + dy[ix] * qy + dz[ix] * qz) * invWave + Noise.Unit(Noise.Hash((uint)ix ^ seed)));
                            ay += uScale * Noise.CosTurns((dx[iy] * qx + dy[iy] * qy + dz[iy] * qz) * invWave + Noise.Unit(Noise.Hash((uint)iy ^ seed)));
                        }
                        if (wScale > 0)
                        {
                            az += wScale * Noise.CosTurns((dx[iz] * qx + dy[iz] * qy + dz[iz] * qz) * invWave + Noise.Unit(Noise.Hash((uint)iz ^ seed)));
                        }
                    }
                }
                sx += ax * weight; sy += ay * weight; sz += az * weight;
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
            float weight = total > 1e-6f ? Modes / (total * Modes) : 0;
            for (int i = 0; i < Octaves; i++) into[i] = sigma * Noise.Sqrt(into[i] * weight);
        }
    }
}
