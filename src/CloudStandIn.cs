/*
 * Produces made-up weather from smooth 3D gradient noise, sampled on the unit sphere and shifted
 * with game time, plus a scattered list of storm cells. At builds a WeatherHere for one spot,
 * either a fixed weather named by Held or a mix driven by several noise fields. Cells walks a grid
 * of squares around a spot and keeps the cells whose hashed timing and position fall inside the
 * radius and whose storm field is strong enough. At and Cells both use StormField. The noise comes
 * from a permutation table filled once from a fixed seed, so the same time and place always give
 * the same weather.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
    /// <summary>A made-up weather at a spot, for checking what the clouds and
    /// the shader do with it: sky, high wisps, fair-weather heaps, middle
    /// clouds, overcast, rain, fog and (as cells) a storm.</summary>
    internal static class CloudStandIn
    {
        public static string Held;     // from the page: null or "own" made-up, or one to hold: clear cirrus fair cumulus towering storm layer middle overcast fog

        /// <summary>Kerbin and Laythe, with their air.</summary>
        public static bool HasClouds(CelestialBody body)
        {
            return body != null && body.atmosphere
                && (body.bodyName == "Kerbin" || body.bodyName == "Laythe");
        }

        private static CloudLayer Layer(CloudKind kind, float cover, float bottom, float top, float water = 0f)
        {
            return new CloudLayer { Kind = kind, Cover = Mathf.Clamp01(cover),
                Base = bottom, Top = top, Water = water };
        }

        public static WeatherHere At(CelestialBody body, double latitude, double longitude, double ut)
        {
            // Latitude and longitude become a point on the unit sphere, so the noise joins up
            // across the date line and at the poles.
            double a = latitude * Math.PI / 180;
            double b = longitude * Math.PI / 180;
            double axp = Math.Cos(a) * Math.Cos(b), ayp = Math.Cos(a) * Math.Sin(b), azp = Math.Sin(a);
            // p rises by one every 21600 seconds of game time, and adding it to the coordinates
            // moves each field at its own rate and direction.
            double p = ut / 21600.0;
            // far is the broad weather, centred near 0.5; low cover, thickness, rain and storm
            // below are all keyed to its value.
            float far = 0.5f + 0.5f * Fbm(axp * 2.1 + p * 0.11, ayp * 2.1 - p * 0.07, azp * 2.1 + p * 0.05, 3);
            float near = Fbm(axp * 9 + p * 0.6, ayp * 9, azp * 9 - p * 0.4, 2);
            // patch is small-scale detail, used for the base heights.
            float patch = Fbm(axp * 17 - p * 0.9, ayp * 17 + p * 0.5, azp * 17, 2); 
            float high = Mathf.Clamp01(0.1f + 1.3f * Fbm(axp * 3.3 - p * 0.3, ayp * 3.3, azp * 3.3 + p * 0.2, 3));
            float mid = Mathf.Clamp01(1.6f * Fbm(axp * 4.1 + p * 0.2, ayp * 4.1 + p * 0.3, azp * 4.1, 3) - 0.25f);
            // gust is 1 where near is 0 and changes by 0.25 for each unit of near, scaling cover
            // in several held weathers.
            float gust = 0.75f + 0.5f * (0.5f + 0.5f * near);
            double lat = Math.Abs(latitude);

            WeatherHere w = new WeatherHere { Seeing = 40000f,
                Drift = new Vector3d(lat < 30 ? -7 : lat < 60 ? 9 : -4, 1.5, 0) };
            w.Wind = w.Drift * 0.6;
            string stand = Held;
            // null, "own", or a name the switch does not match all fall through to the generated
            // weather.
            if (stand != null && stand != "own")
            {
                float baseH = 1000f + 150 * patch;
                switch (stand)
                {
                    // Returns the bare weather, with no layer filled and no storm or rain set.
                    case "clear":
                        return w;
                    case "cirrus":
                        w.High = Layer(CloudKind.Streaky, 0.9f, 7500f, 8500f, 0);
                        return w;
                    case "fair":
                        w.Low = Layer(CloudKind.Heap, 0.26f * gust, baseH, baseH + 380 + 220 * near, 0);
                        w.High = Layer(CloudKind.Streaky, 0.3f, 7500f, 8500f, 0);
                        return w;
                    case "cumulus":
                        w.Low = Layer(CloudKind.Heap, 0.4f * gust, baseH, baseH + 800 + 400 * near, 0);
                        w.High = Layer(CloudKind.Streaky, 0.2f, 7500f, 8500f, 0);
                        return w;
                    case "towering":
                        w.Low = Layer(CloudKind.Heap, 0.45f * gust, 950f, 5500f + 1200 * near, 0.2f);
                        w.High = Layer(CloudKind.Streaky, 0.3f, 7500f, 8500f, 0);
                        return w;
                    case "storm":
                        // Storm is set to one here, and Cells gives held storm cells at full
                        // strength.
                        w.Low = Layer(CloudKind.Tower, 0.5f * gust, 800f, 4500f, 0.6f);
                        w.High = Layer(CloudKind.Streaky, 0.5f, 7500f, 8500f, 0);
                        w.Storm = 1; w.Rain = 0.5f;
                        return w;
                    case "layer":
                        w.Low = Layer(CloudKind.Sheet, 0.85f * gust, 1100f, 2000f, 0);
                        return w;
                    case "middle":
                        w.Low = Layer(CloudKind.Heap, 0.2f * gust, baseH, baseH + 1200f, 0);
                        w.Middle = Layer(CloudKind.Altocumulus, 0.65f * gust, 3600f, 4300f, 0);
                        return w;
                    case "overcast":
                        w.Low = Layer(CloudKind.Nimbostratus, 0.97f, 600f, 1700f, 0.4f);
                        w.Middle = Layer(CloudKind.Altostratus, 0.7f, 3000f, 4200f, 0.3f);
                        w.Rain = 0.2f;
                        return w;
                    case "fog":
                        // Fog cover follows near: 0.45 where near is 0, and full from near ≈ 0.69.
                        w.Low = Layer(CloudKind.Fog, Mathf.Clamp01(0.45f + 0.8f * near), 0f, 300f, 0);
                        return w;
                }
            }
            w.High = Layer(CloudKind.Streaky, high * 0.8f, 7500f, 8500f, 0);
            // Low cover in general, and only under a solid sky any rain.
            float low = Mathf.Clamp01(0.16f + 0.24f * (0.5f + 0.5f * near) + 0.2f * (far - 0.5f))
                * Mathf.Clamp01((far - 0.25f) * 4f);
            // The base sinks as far grows, and the thickness gains up to 2600 as far goes from 0.6
            // to 1, for example 1300 at far 0.8.
            float bot = 950f + 250f * patch + 300f * (0.6f - far), thick = 320f + 280f * near + 2600f * Mathf.Clamp01((far - 0.6f) * 2.5f);
            w.Low = Layer(CloudKind.Heap, low, bot, bot + thick, 0);
            // Rain starts above far 0.8 and is full by about 0.94.
            float rain = Mathf.Clamp01((far - 0.8f) * 7f);
            if (rain > 0)
            {
                // Past half rain (far above about 0.87) the heap becomes a sheet whose cover, base
                // and top are drawn toward 0.9–1, 700 and 1900; below that the heap stays and only
                // Rain is set.
                w.Low = rain > 0.5f ? Layer(CloudKind.Sheet, Mathf.Lerp(low, 0.9f + 0.1f * near, rain), Mathf.Lerp(bot, 700f, rain), Mathf.Lerp(bot + thick, 1900f, rain), rain * 0.5f) : w.Low;
                w.Rain = rain * 0.2f;
            }
            // Middle cloud needs mid over 0.05, which needs the noise to be over about 0.19.
            if (mid > 0.05f)
            {
                w.Middle = Layer(CloudKind.Altocumulus, mid * 0.7f, 3400f + 300f * patch, 4200f + 300f * patch, 0);
            }
            // A storm while the weather already has some cloud.
            w.Storm = StormField(axp, ayp, azp, p) * Mathf.Clamp01((far - 0.55f) * 4f);
            return w;
        }

        /// <summary>Where the weather has a storm, a little above a threshold:
        /// what the sky drawing and the cell list below both look at.</summary>
        private static float StormField(double x, double y, double z, double days)
        {
            // Zero for noise at or below 0.2, and full from about 0.53.
            return Mathf.Clamp01((Fbm(x * 6 + days * 0.8, y * 6 - days * 0.8, z * 6, 2) - 0.2f) * 3f);
        }

        /// <summary>Storm cells within a radius of a spot: at most one in each
        /// square of 2.5 degrees, living an hour and a half in every four hours,
        /// where the storm field is strong enough.  Held "storm": in more of the
        /// squares, at full strength.  None while another weather is held.</summary>
        public static int Cells(CelestialBody body, double latitude, double longitude,
            double radius, double ut, List<WeatherCell> into)
        {
            // Returns how many cells were appended; into is added to, not cleared.
            if (body == null) return 0;
            double metresPerDegree = body.Radius * Math.PI / 180;
            int n = 0;
            // Search half-width in degrees, plus one square, so cells jittered in from squares
            // just outside are still met.
            double deg = radius / metresPerDegree + 2.5;
            bool held = Held == "storm";
            // Any other held weather has no cells.
            if (!held && Held != null && Held != "own") return 0;
            for (double la = Math.Floor((latitude - deg) / 2.5) * 2.5;
                 la <= latitude + deg; la += 2.5)
            {
                // Squares beyond 80° of latitude are skipped.
                if (Math.Abs(la) > 80) continue;
                // Longitude squares widen by 1/cos(latitude) to keep about 2.5° of ground across.
                // The cosine is floored at 0.2, so the step is at most 12.5°; at 60° it is 5°.
                double step = 2.5 / Math.Max(0.2, Math.Cos(la * Math.PI / 180));
                for (double lo = Math.Floor((longitude - deg * step / 2.5) / step) * step;
                     lo <= longitude + deg * step / 2.5; lo += step)
                {
                    // The square's id combines its latitude and longitude indices and also serves
                    // as the cell's Id; its hash supplies the bit fields used below.
                    int h = (int)Math.Round(la / 2.5) * 7919 + (int)Math.Round(lo / step) * 104729;
                    uint seed = Hash((uint)h);
                    double period = 4 * 3600.0;
                    // The seed's low ten bits offset the cell in the four-hour cycle. The phase in
                    // seconds divided by 5400 runs from 0 to about 2.67, so life below one covers
                    // the first 1.5 hours of each cycle. At ut 0 with an offset of 512/1024, life
                    // is 0.5 × 14400 / 5400 ≈ 1.33 and the square is skipped.
                    float life = (float)((ut / period + (seed & 1023) / 1024.0) % 1 * period / 5400.0);
                    if (life >= 1f) continue;          // between two of them
                    // Two more byte fields of the seed place the cell within a degree of the
                    // square's latitude and within 0.4 of a step of its longitude.
                    double jla = la + ((seed >> 10) & 255) / 255.0 * 2.5 * 0.8 - 1.0;
                    double jlo = lo + ((seed >> 18) & 255) / 255.0 * step * 0.8 - step * 0.4;
                    double rla = jla * Math.PI / 180, rlo = jlo * Math.PI / 180;
                    float strength = held ? 1f
                        : StormField(Math.Cos(rla) * Math.Cos(rlo), Math.Cos(rla) * Math.Sin(rlo),
                            Math.Sin(rla), ut / 21600.0);
                    if (!held && strength < 0.45f) continue;
                    // The top six bits run from 0 to 63; keeping values up to 40 keeps 41 squares
                    // of every 64.
                    if (held && (seed >> 26) > 40) continue;                 // of 64
                    // Distance in metres on a flat approximation, with east-west scaled by the
                    // cosine of the spot's latitude.
                    double dla = (jla - latitude) * metresPerDegree, dlo = (jlo - longitude) * metresPerDegree
                        * Math.Cos(latitude * Math.PI / 180);
                    if (dla * dla + dlo * dlo > radius * radius) continue;
                    // Strength rises and falls as sin(π·life) over the cell's life. It is
                    // multiplied by a factor that is full from field 0.71 and by a smooth ramp
                    // from 0.45 to 0.55. Held cells have field 1, so only the life term varies for
                    // them.
                    float s = Mathf.Sin(Mathf.PI * life) * Mathf.Clamp01(strength * 1.4f)
                        * Mathf.SmoothStep(0, 1, (strength - 0.45f) / 0.1f);
                    into.Add(new WeatherCell { Id = h, Latitude = jla, Longitude = jlo,
                        Radius = 3500f + 2500f * ((seed >> 5) & 31) / 31f,
                        Base = 800f, Top = 6500f + 3000f * Mathf.Clamp01(strength * 1.4f),
                        Life = life, Strength = s, Rain = s * 0.8f, Thunder = s > 0.4f, Drift = Vector3d.zero });
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Mixes the bits of x with shifts and multiplies, so neighbouring ids give unrelated
        /// seeds.
        /// </summary>
        private static uint Hash(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15; x *= 0x846ca68b; x ^= x >> 16;
            return x;
        }

        /// <summary>
        /// Doubled to 512 entries, so the chained lookups in Noise reach at most index 511 without
        /// wrapping.
        /// </summary>
        private static readonly int[] perm = MakePerm();

        private static int[] MakePerm()
        {
            int[] p = new int[512];
            // A fixed seed gives the same table, and so the same weather, on every run.
            System.Random rnd = new System.Random(20261009);
            for (int i = 0; i < 256; i++) p[i] = i;
            for (int i = 255; i > 0; i--)         // Fisher-Yates, with the above
            {
                int j = rnd.Next(i + 1), t = p[i]; p[i] = p[j]; p[j] = t;
            }
            for (int i = 0; i < 256; i++) p[256 + i] = p[i];
            return p;
        }
        /// <summary>
        /// Picks two of the coordinates and their signs from the low four bits of h, giving the dot
        /// product with one of a small set of edge directions.
        /// </summary>
        private static double Grad(int h, double x, double y, double z)
        {
            int k = h & 15;
            double u = k < 8 ? x : y;
            double v = k < 4 ? y : (k == 12 || k == 14 ? x : z);
            return ((k & 1) == 0 ? u : -u) + ((k & 2) == 0 ? v : -v);
        }
        /// <summary>
        /// 6t⁵ − 15t⁴ + 10t³ is 0 at 0 and 1 at 1, with zero first and second derivatives at both
        /// ends, so neighbouring cells join smoothly.
        /// </summary>
        private static double Fade(double t) { return t * t * t * (t * (t * 6 - 15) + 10); }
        private static double Noise(double x, double y, double z)
        {
            // Floor rather than truncation keeps negative coordinates in the right cell; & 255
            // repeats the lattice every 256 units.
            double xi = Math.Floor(x), yi = Math.Floor(y), zi = Math.Floor(z);
            int X = (int)xi & 255, Y = (int)yi & 255, Z = (int)zi & 255;
            x -= xi; y -= yi; z -= zi;
            double u = Fade(x), v = Fade(y), w = Fade(z);
            // Hashes the eight corners of the unit cube around the point, then blends their
            // gradients along x, then y, then z with the faded weights; the result is 0 at every
            // lattice point.
            int a = perm[X] + Y, aa = perm[a] + Z, ab = perm[a + 1] + Z;
            int b = perm[X + 1] + Y, ba = perm[b] + Z, bb = perm[b + 1] + Z;
            double g1 = Grad(perm[aa], x, y, z), g2 = Grad(perm[ba], x - 1, y, z);
            double g3 = Grad(perm[ab], x, y - 1, z), g4 = Grad(perm[bb], x - 1, y - 1, z);
            double g5 = Grad(perm[aa + 1], x, y, z - 1), g6 = Grad(perm[ba + 1], x - 1, y, z - 1);
            double g7 = Grad(perm[ab + 1], x, y - 1, z - 1), g8 = Grad(perm[bb + 1], x - 1, y - 1, z - 1);
            double l1 = g1 + u * (g2 - g1), l2 = g3 + u * (g4 - g3);
            double l3 = g5 + u * (g6 - g5), l4 = g7 + u * (g8 - g7);
            double k1 = l1 + v * (l2 - l1), k2 = l3 + v * (l4 - l3);
            return k1 + w * (k2 - k1);
        }
        /// <summary>
        /// Each octave has 2.03 times the frequency and half the amplitude of the one before, with
        /// its own offset. The sum is divided by the total amplitude (1.75 for three octaves) and
        /// scaled by 1.5.
        /// </summary>
        private static float Fbm(double x, double y, double z, int octaves)
        {
            double s = 0, amp = 1, norm = 0;
            for (int o = 0; o < octaves; o++)
            {
                s += Noise(x + 31.7 * o, y - 17.3 * o, z + 9.1 * o) * amp;
                norm += amp; amp *= 0.5; x *= 2.03; y *= 2.03; z *= 2.03;
            }
            return (float)(s / norm * 1.5);
        }
    }
}
