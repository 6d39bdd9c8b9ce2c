/*
 * Computes a world's weather from a world, a position and a moment. Sample mixes drifting noise,
 * travelling lows, cyclones and squall lines into a Base. Cells, AllCells and Atlas find storm
 * cells on two lattices offset by half a cycle, and each candidate cell samples the weather at its
 * own centre. Build turns a Base and a list of cells into cloud layers, precipitation, fog, dust
 * and visibility. Make assembles a wind column from the same Base, and Mean and Sigmas read that
 * column. The volatile tuning fields are shared, as are two ring caches (columns and regions) and
 * the set of ahead-keys; all three are guarded by cacheLock and filled both on the calling thread
 * and by thread-pool workers.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
// The weather of one world as a pure function of (world, position, time): the base fields
// (Sample), the storm cells on their lattice (Cells), the sky a point sees (Build) and the
// wind column an aircraft flies through (ColumnAt / Mean / Sigmas).
namespace NaturalWeather
{
    internal static class Model
    {
        /// <summary>
        /// When this is exactly 1, Sample sets Base.Usual to 0. Usual and Dapple then return
        /// nothing, and the usual-cover term of the high deck in Build drops out.
        /// </summary>
        public static volatile float TestUsual;
        // which class of storm rides on top
        public static volatile int Chosen;
        /// <summary>
        /// Multiplies the strength of the held cell in HeldCells. A weight that brings that
        /// strength to 0.02 or below means no held cell is produced.
        /// </summary>
        public static volatile float ChosenWeight;

        // Held cells on the extremes' own choices.
        public const int HeldBurst = 14;
        /// <summary>
        /// These values are the positions of "Downburst", "Tornado", "Waterspout", "Hurricane" and
        /// "Squall line" in Choices. StormsHeld and HeldCells compare Chosen against them.
        /// </summary>
        public const int HeldTornado = 15;
        public const int HeldSpout = 16;
        public const int HeldCyclone = 17;
        public const int HeldSquall = 18;

        /// <summary>
        /// The degrees-to-radians factor (π/180). Multiplying by it converts degrees to radians,
        /// and dividing by it converts radians back to degrees.
        /// </summary>
        private const double Deg = 0.017453292519943295;

        // One cell per 22 km box per 6000 simulated seconds, alive for about half of it.
        private const double CellBox = 22000;
        /// <summary>
        /// Everywhere a cycle length is built, this is divided by Pace, with Pace floored at 0.05.
        /// Pace 2 gives 3000 s; Pace 0.01 is treated as 0.05 and gives 120000 s.
        /// </summary>
        private const double CellCycle = 6000;

        // The ring of regions a frame asks for again and again; the world is part of every key.
        private static readonly Region[] regions = new Region[16];
        /// <summary>
        /// The next slot in regions to overwrite. It advances modulo 16 under cacheLock, so the
        /// seventeenth region made replaces the oldest one whether or not that region is still
        /// being asked for.
        /// </summary>
        private static int regionNext;

        // The columns, memoised and handed to anyone asking for one.
        private static readonly Column[] cache = new Column[64];
        /// <summary>
        /// The next slot in cache to overwrite, advanced modulo 64 under cacheLock. Both ColumnAt
        /// and the ColumnAhead workers write through it.
        /// </summary>
        private static int cacheNext;

        // A noise pattern drifting east with the prevailing wind, crossfaded between periods.
        private static float Drifting(World w, double lat, double lon, double ut, double size,
            double period, uint seed, int octaves, float driftE, float pulled = 0f)
        {
            // Pace stretches the pattern's own clock; never divides by zero at the lower bound.
            period /= Pace <= 0.05f ? 0.05f : Pace;
            // g counts elapsed periods and n is the current period index. Example with Pace 1 and
            // a 3600 s period at ut 5400: g = 1.5, n = 1, t = 0.5, and the smoothstep s is also
            // 0.5.
            double g = ut / period;
            int n = Noise.Floor(g);
            float t = (float)(g - n);
            float s = t * t * (3f - 2f * t);
            // Each period has its own seed and its own clock that starts at that period's start.
            // pa has drifted for t·period, while pb's clock is negative, so pb sits upstream and
            // reaches pa's place as the crossfade moves toward it.
            float pa = Pattern(w, lat, lon, ut - n * period, size, seed + (uint)(n * 7919), driftE,
                octaves, pulled);
            float pb = Pattern(w, lat, lon, ut - (n + 1) * period, size,
                seed + (uint)((n + 1) * 7919), driftE, octaves, pulled);
            // A straight linear mix of two patterns flattens the field midway through the fade.
            // Dividing by this norm restores the spread: at s = 0.5 the sum is divided by about
            // 0.707, and at s = 0 or 1 by exactly 1.
            return (pa * (1f - s) + pb * s) / Noise.Sqrt((1f - s) * (1f - s) + s * s);
        }

        // Mesoscale clumping that breaks shallow decks into cloud with holes.
        private static float Clumps(World w, double lat, double lon, double ut, float driftE)
        {
            // A broad, slow field (180 km, 10 h, one octave) whose Smooth gate from -0.1 to 0.3
            // decides where clumps exist at all. Where a is at or below -0.1 the factor is zero,
            // which opens holes in the deck.
            float a = Drifting(w, lat, lon, ut, 180e3, 10 * 3600.0, 211, 1, driftE, Warp);
            // A finer, faster field (45 km, 3 h, two octaves) that varies the density inside each
            // clump.
            float b = Drifting(w, lat, lon, ut, 45e3, 3 * 3600.0, 223, 2, driftE, Warp);
            // The factor runs from 0 up to 2.8 × 1 × 1.55 ≈ 4.3. Build multiplies a shallow deck's
            // cover by it and then caps the result at 0.95, so clumps thicken into near-overcast
            // and the gaps clear fully.
            return 2.8f * Noise.Smooth(-0.1f, 0.3f, a) * (0.15f + 1.4f * Noise.Smooth(-0.15f, 0.35f, b));
        }
        private static float Pattern(World w, double lat, double lon, double since, double size,
            uint seed, float driftE, int octaves, float pulled)
        {
            // The cosine is floored at 0.2 so that converting metres to longitude cannot blow up
            // near the poles. At 80° the cosine would be 0.17, so 0.2 is used instead.
            double c = System.Math.Max(0.2, System.Math.Cos(lat * Deg));
            // driftE·since is the eastward travel in metres, and dividing by the circle radius R·c
            // turns it into radians. Subtracting it samples the pattern upstream, so the pattern
            // moves east when driftE is positive.
            double l = (lon - driftE * since / (w.Radius * c) / Deg) * Deg, q = lat * Deg;
            // Scales the unit sphere so that one noise unit spans `size` metres on the ground.
            double u = w.Radius / size;
            double clat = System.Math.Cos(q), slat = System.Math.Sin(q);
            double clon = System.Math.Cos(l), slon = System.Math.Sin(l);
            // Sampling 3-D noise on a sphere of radius R/size avoids any seam at ±180° longitude
            // and any pinch at the poles.
            double px = clat * clon * u, py = clat * slon * u, pz = slat * u;
            // Domain warp along the sphere's tangent frame; zero leaves the field unwarped.
            if (pulled > 0f)
            {
                double k = 0.33;
                // The warp has its own seed, mixed from the pattern seed, the world seed and a
                // constant, so the warp does not echo the field it bends.
                uint sd = seed ^ w.Seed ^ 30625u;
                // The warp fields are sampled at a third of the pattern's frequency, so the
                // pattern bends gently. The constant offsets keep qa and qb from being the same
                // field.
                float qa = Noise.Fbm(px * k + 3.1, py * k, pz * k, 2, sd);
                float qb = Noise.Fbm(px * k, py * k + 5.7, pz * k - 2.3, 2, sd ^ 5u);
                // The eastward push is about twice the northward one, which stretches features
                // along the latitude bands.
                double hx = 1.9 * pulled * qa, hy = 0.9 * pulled * qb;
                // Sphere tangent frame at this point: east along lon, north along the meridian.
                px += hx * -slon + hy * -slat * clon;
                py += hx * clon + hy * -slat * slon;
                pz += hy * clat;
            }
            // The world seed is mixed in so that two worlds with the same call produce different
            // patterns.
            return Noise.Fbm(px, py, pz, octaves, seed ^ w.Seed);
        }

        // The zonal drift of the latitude bands: trades, westerlies and polar easterlies, or a
        // planet's own banding where it declares one.
        private static float BandDrift(World w, double lat)
        {
            // A declared banding replaces the Earth-like profile. cos(6·lat) alternates sign every
            // 30°, giving +0.15·Bands at 0°, -0.15·Bands at 30° and +0.15·Bands again at 60°.
            if (w.Climate.Bands > 0f)
                return w.Climate.Bands * 0.15f * (float)System.Math.Cos(lat * Deg * 6);
            float a = (float)System.Math.Abs(lat);
            Climate cl = w.Climate;
            // Three terms: easterly trades that fade out over the Smooth from 18° to 34°,
            // westerlies from the Bump centred on 48°, and polar easterlies that switch on over
            // 66°–80°. At 10° only the first term acts, giving -0.9·Trade.
            return -0.9f * cl.Trade * (1f - Noise.Smooth(18f, 34f, a))
                   + 1.4f * cl.Wester * Noise.Bump(a, 48f, 22f)
                   - 0.3f * cl.Trade * Noise.Smooth(66f, 80f, a);
        }

        internal static float PrevailingEast(World w, double lat)
        {
            // Prevail is 0.4 by default. Make applies the same product to its own eastward drift,
            // so this matches the column's base flow before geostrophy, breezes and calm are
            // added.
            return BandDrift(w, lat) * Prevail;
        }

        // The strength of the wind the weather systems carry at a latitude.
        internal static float SystemsWind(World w, double lat)
        {
            // 28 m/s when Wester is 7, gated by |sin lat| over 0.08–0.35 so it vanishes near the
            // equator. This is the same vE·strength product that Make uses for its geostrophic
            // wind.
            return 28f * (w.Climate.Wester / 7f)
                   * Noise.Smooth(0.08f, 0.35f, (float)System.Math.Abs(System.Math.Sin(lat * Deg)));
        }

        // The base fields at one point and moment: moisture, fronts, instability, stability,
        // temperatures, fog, dust and the violent structures' footprints.
        public static Base Sample(World w, double lat, double lon, double ut)
        {
            // Starting from default means every field not set below begins at zero, including Cyc,
            // Eye, Squall, Fog, Dust, HailBias, Windy and HeldBreeze. Overrides.Apply can then
            // raise them.
            Base b = default(Base);
            Climate cl = w.Climate;
            b.DriftE = BandDrift(w, lat);
            b.DriftN = 0f;
            // The large-scale moisture pattern: cells of cl.Systems metres, a 3-hour crossfade and
            // three octaves, carried by the band drift.
            float systems = Drifting(w, lat, lon, ut, cl.Systems, 3 * 3600.0, 11, 3, b.DriftE, Warp);
            float absLat = (float)System.Math.Abs(lat);
            // A fixed zonal moisture profile: moist near the equator, dry around 28°, moist again
            // around 55°, and drying toward the poles from 70° to 86°.
            float zonal = 0.07f * Noise.Bump(absLat, 0f, 14f) - 0.1f * Noise.Bump(absLat, 28f, 14f)
                          + 0.06f * Noise.Bump(absLat, 55f, 16f) - 0.08f * Noise.Smooth(70f, 86f, absLat);
            CloudClimate clouds = w.Clouds;
            if (clouds != null && Climatology > 0f)
                zonal += (ClimateGain * (clouds.At(0, lat, lon, ut) - clouds.Mean) + ClimateShift - zonal) * Climatology;
            // Where travelling lows are modelled, their band around 52° takes over part of the
            // moisture variance. This weight damps the noise field there so the two do not stack.
            float storms = Lows.Has(w) && !OldCover ? Noise.Bump(absLat, 52f, 20f) : 0f;
            // Example with systems 0, storms 0, zonal 0 and Wet 1: m = 0.5 + (0.25 − 0.45)·0.55 =
            // 0.39 at the default Often. Raising Often to 0.45 brings it to 0.5.
            float m = 0.5f + 0.62f * systems * (1f - 0.55f * storms) - 0.06f * storms + zonal
                      + (Often - 0.45f) * 0.55f + (cl.Wet - 1f) * 0.32f;
            b.M = Noise.Clamp01(m);
            // Low begins equal to moisture. Lows only raise it below, and Make differences it
            // across 80 km as its pressure field.
            b.Low = b.M;
            // Fronts sit where moisture is near 0.6, the edge between dry and wet air.
            b.Front = Noise.Bump(b.M, 0.6f, 0.085f);

            // The travelling lows: moisture, fronts, clearing, instability and pressure depth.
            float lowM = 0f, lowFront = 0f, lowClear = 0f, lowInst = 0f, lowDepth = 0f;
            // Lows.Of accumulates each low's contribution into the five refs. Under OldCover the
            // list is Lows.None, so all five stay at 0.
            List<Low> lows = OldCover ? Lows.None : Lows.At(w, ut);
            for (int i = 0; i < lows.Count; i++)
                Lows.Of(w, lows[i], lat, lon, ref lowM, ref lowFront, ref lowClear, ref lowInst, ref lowDepth);
            // Skips the merge when no low reaches this point, so Front keeps its plain value.
            if (lowM > 0.001f || lowClear > 0.001f)
            {
                // Moisture is raised to the low's own moisture but capped by its clearing.
                // lowClear 0.5 caps M at 0.6, and lowClear 1 caps it at 0.2.
                b.M = System.Math.Min(System.Math.Max(b.M, lowM), 1f - 0.8f * lowClear);
                b.Front = System.Math.Max(b.Front * (1f - lowClear), lowFront);
            }
            // Low is at least 0.5 + 0.45·depth. A full-depth low reads 0.95, deeper than any
            // moisture-only value below 0.95.
            b.Low = System.Math.Max(b.Low, 0.5f + 0.45f * lowDepth);

            // Ground below zero counts as sea level here, so fog and cloud heights never start
            // underground.
            b.Ground = System.Math.Max(0f, w.Ground(lat, lon));
            b.Land = w.Land(lat, lon);
            // SunUp returns the sun's height and writes Hour, which the code uses as an angle in
            // degrees. Heating peaks at Hour 38, and Fogs treats |Hour| < 90 as day.
            b.SunUp = w.SunUp(lat, lon, ut, out b.Hour);
            float sun = (float)System.Math.Cos((b.Hour - 38.0) * Deg);
            // heat is zero whenever Hour is more than 90° from 38. Its square, gated by the sun's
            // height, makes a peak after noon.
            float heat = sun > 0f ? sun * sun * Noise.Smooth(-0.05f, 0.3f, b.SunUp + 0.1f) : 0f;
            // sqrt(cos lat) is 1 at the equator, about 0.71 at 60° and 0 at the poles, weakening
            // daytime convection poleward.
            float tropic = (float)System.Math.Sqrt(System.Math.Max(0.0, System.Math.Cos(lat * Deg)));
            // Daytime heating over land drives instability. The sea keeps a baseline of 0.12 that
            // fades as heating rises.
            b.Inst = Noise.Clamp01(heat * (0.3f + 0.7f * b.Land) * tropic * cl.Cumulus
                                   + 0.12f * (1f - b.Land) * (1f - heat));
            // The convergence zone: a wandering band over the oceans, broken into bursts.
            float itcz = 3.5f * (float)System.Math.Sin(lon * Deg * 2 + 1.7 * System.Math.Sin(lon * Deg * 5 + 0.7)
                                                       + ut / (5.0 * w.Day));
            // Breaks the zone into bursts. A burst value of 0 leaves 20% of the zone's strength,
            // and 1 leaves all of it.
            float burst = Noise.Smooth(0.42f, 0.64f, 0.5f + 0.5f * Drifting(w, lat, lon, ut,
                              0.11 * w.Radius, 3 * 3600.0, 71, 2, -0.8f * cl.Trade, Warp));
            // OldCover pins the band to the equator. Otherwise it follows the wandering itcz
            // latitude and is narrower.
            if (OldCover)
                b.Inst = System.Math.Max(b.Inst, 0.62f * Noise.Bump(absLat, 0f, 11f) * (1f - b.Land) * cl.Cumulus);
            else
                b.Inst = System.Math.Max(b.Inst, 0.62f * Noise.Bump((float)System.Math.Abs(lat - itcz), 0f, 9f)
                                                 * (1f - b.Land) * cl.Cumulus * (0.2f + 0.8f * burst));
            // Instability from the lows counts 65% more over the sea than over land.
            if (lowInst > 0.001f)
                b.Inst = System.Math.Max(b.Inst, 0.5f * lowInst * (0.35f + 0.65f * (1f - b.Land)) * cl.Cumulus);
            // Dawn is a Bump on Hour + 90.
            b.Dawn = Noise.Bump((float)(b.Hour + 90.0), 12f, 30f);

            // The climate temperature at this latitude and ground height. Fogs uses it as the sea
            // or ground-level temperature.
            float sea = w.Temperature(lat, System.Math.Max(0f, b.Ground));
            // Land swings 6 K with heating around heat 0.35, and the sea 1.5 K. Land at heat 1 is
            // 3.9 K above sea; at night (heat 0) it is 2.1 K below.
            b.T0 = sea + (b.Land > 0.5f ? 6f * (heat - 0.35f) : 1.5f * (heat - 0.35f));
            // Each kelvin of surface warmth lifts the freezing level by 0.3/0.0065 ≈ 46 m.
            b.Freeze = w.Freezing(lat) + (b.T0 - sea) / 0.0065f * 0.3f;
            // The warm-nose weight: fronts where T0 falls from 276 K toward 272.5 K. Build uses it
            // to split precipitation into freezing rain and ice pellets.
            b.Nose = b.Front * Noise.Smooth(276f, 272.5f, b.T0);
            b.Calm = 1f;
            b.WindScale = WindStrength;
            b.StormBias = 0f;
            b.Heat = heat;
            // Usual is 1 unless TestUsual is exactly 1.
            b.Usual = TestUsual == 1f ? 0f : 1f;
            b.Aloft = 1f;

            // A broad, slow ridge field (700 km, 12 h) that adds up to ±0.5 to stability.
            float ridge = Drifting(w, lat, lon, ut, 700e3, 12 * 3600.0, 57, 2, b.DriftE * 0.6f);
            // Under OldCover the polar stability term is always on. Otherwise it comes and goes on
            // a field at 1.6 times the lows' reach.
            float polar = OldCover ? 1f : Noise.Smooth(0.38f, 0.62f, 0.5f + 0.5f * Drifting(w, lat, lon, ut,
                              1.6 * Lows.Reach(w), 10 * 3600.0, 83, 2, b.DriftE));
            // A further slow swing of up to ±0.3 on a field at 1.2 times the lows' reach, absent
            // under OldCover.
            float swing = OldCover ? 0f : 0.3f * Drifting(w, lat, lon, ut, 1.2 * Lows.Reach(w), 18 * 3600.0,
                              61, 1, b.DriftE);
            // Stability adds a subtropical Bump near 27°, a polar term, a dip at the equator, the
            // ridge and swing fields, and a dryness term. For example, M = 0.25 adds 0.45·0.2 =
            // 0.09.
            b.Stab = Noise.Clamp01(0.18f + 0.72f * Noise.Bump(absLat, 27f, 15f)
                                   + 0.4f * Noise.Smooth(50f, 72f, absLat) * polar
                                   - 0.18f * Noise.Bump(absLat, 0f, 9f) + 0.5f * ridge + swing
                                   + 0.45f * (0.45f - b.M));

            if (cl.Dusty > 0f)
            {
                // Patchy haze, plus rare outbreaks keyed on a slow seasonal roll.
                float haze = Drifting(w, lat, lon, ut, 600e3, 2.0 * w.Day, 23, 2, b.DriftE * 1.3f);
                // Often above 0.25 spreads the haze; below it the haze shrinks.
                float patchy = Noise.Smooth(0.42f, 0.62f, haze + (Often - 0.25f) * 0.4f);
                // Time slots of 2.592e6 s, shortened as Pace rises, each with one random value.
                double g = ut / (2.592e6 / System.Math.Max(0.05f, Pace));
                int n = Noise.Floor(g);
                float t = (float)(g - n);
                // The hashed values of this slot and the next, smoothstepped in between: a slow
                // random curve in time that is the same for every point on the world.
                float r0 = Noise.Unit(Noise.Hash((uint)n ^ w.Seed));
                float r1 = Noise.Unit(Noise.Hash((uint)(n + 1) ^ w.Seed));
                float season = r0 + (r1 - r0) * t * t * (3f - 2f * t);
                // Outbreaks only where that curve nears its top (0.88–0.97), so they cover the
                // whole world at once and are rare.
                float outbreak = Noise.Smooth(0.88f, 0.97f, season + (Often - 0.25f) * 0.1f);
                b.Dust = Noise.Clamp01(System.Math.Max(patchy, outbreak) * cl.Dusty);
            }
            // Fog needs both a fog-prone climate and water.
            if (cl.Fogs > 0f && cl.Water > 0f)
                Fogs(w, lat, lon, ut, cl, sea, ref b);
            // Overrides apply after the base fields but before cyclones and squalls, so the
            // violent structures still act on the overridden values.
            Overrides.Apply(w, lat, lon, ref b);

            // Of all cyclones, only the one with the largest influence here sets Cyc, Eye, Wall
            // and Band; they are not summed.
            List<Cyclone> cyclones = Violent.Cyclones(w, ut);
            for (int i = 0; i < cyclones.Count; i++)
            {
                float eye, wall, band;
                float at = Violent.CycloneAt(w, cyclones[i], lat, lon, out eye, out wall, out band);
                if (at > b.Cyc)
                {
                    b.Cyc = at;
                    b.Eye = eye;
                    b.Wall = wall;
                    b.Band = band;
                }
            }
            if (b.Cyc > 0.01f)
            {
                float rings = System.Math.Max(b.Wall, b.Band);
                // Moisture is pulled toward 0.8 to 0.97 by the cyclone's weight, and then the eye
                // pulls it back toward 0.3.
                b.M += (0.8f + 0.17f * rings - b.M) * b.Cyc;
                b.M += (0.3f - b.M) * b.Eye;
                // Instability follows the rings inside the storm and is removed entirely in a full
                // eye.
                b.Inst += (rings - b.Inst) * b.Cyc;
                b.Inst *= 1f - b.Eye;
                // StormBias goes into Grown's power, so cells grow in the bands even where the
                // base fields alone would not grow them.
                b.StormBias += 0.5f * rings * b.Cyc * (1f - b.Eye);
                // Cyclones clear fog and dust in proportion to their weight.
                b.Fog *= 1f - b.Cyc;
                b.Dust *= 1f - b.Cyc;
                // Calm is pulled toward 1 so the wind calming in Make does not quieten the storm.
                b.Calm += (1f - b.Calm) * b.Cyc;
            }

            List<Squall> squalls = Violent.Squalls(w, ut);
            for (int i = 0; i < squalls.Count; i++)
            {
                // SquallAt returns the offsets across and along the line in metres; a negative
                // `across` is the side the cold pool is on.
                Squall sq = squalls[i];
                float across, along;
                if (Violent.SquallAt(w, sq, lat, lon, out across, out along))
                {
                    // Fades the squall out from 40% to 50% of its Length away from its midpoint
                    // along the line.
                    float span = 1f - Noise.Smooth(sq.Length * 0.4f, sq.Length * 0.5f, System.Math.Abs(along));
                    // The cold pool is full from about 22 km to 2 km on the negative side, fades
                    // toward 32 km behind, and ends by 4 km ahead.
                    float cold = Noise.Smooth(-32000f, -22000f, across) * (1f - Noise.Smooth(-2000f, 4000f, across))
                                 * sq.Now * span;
                    // The strongest squall here is kept, and moisture is pulled toward 0.9 under
                    // it.
                    b.Squall = System.Math.Max(b.Squall, cold);
                    b.M += (0.9f - b.M) * cold;
                    // The shelf fades from 4 km to 26 km on either side and keeps moisture at
                    // least 0.6 times its weight.
                    float shelf = (1f - Noise.Smooth(4000f, 26000f, System.Math.Abs(across))) * sq.Now * span;
                    b.M = System.Math.Max(b.M, 0.6f * shelf);
                }
            }
            // The switches act last, so they clear fog and dust even when an override set them.
            if (!FogOn) b.Fog = 0f;
            if (!DustOn) b.Dust = 0f;
            return b;
        }

        // The fog kinds a point can have; the thickest wins.
        private static void Fogs(World w, double lat, double lon, double ut, Climate c, float seaLevel, ref Base b)
        {
            // Hour in degrees: day for -90 to 90, with night the rest of the circle.
            float hour = (float)b.Hour;
            bool day = hour > -90f && hour < 90f;
            // Night runs from 0 at hour 90 to 1 at hour 270 (which is -90). Hour 180 gives 0.5,
            // and hour -135 gives (−135 + 270)/180 = 0.75.
            float night = hour >= 90f ? (hour - 90f) / 180f : hour <= -90f ? (hour + 270f) / 180f : 0f;
            // Degrees since sunrise: hour 0 gives 90. It is 0 at night.
            float sinceRise = day ? hour + 90f : 0f;
            float patch = Noise.Smooth(0.4f, 0.56f, 0.5f + 0.5f * Drifting(w, lat, lon, ut, 260e3, 6 * 3600.0,
                              41, 2, b.DriftE * 0.5f));
            // Fog needs moderate moisture, centred on 0.55.
            float moist = Noise.Bump(b.M, 0.55f, 0.21f);
            // Radiation fog forms over land at night, lingers briefly after sunrise, and fades on
            // ground between 250 and 900 m.
            float radiation = 1.5f * Noise.Smooth(0.5f, 0.8f, b.Land)
                              * (day ? 1f - Noise.Smooth(15f, 50f, sinceRise) : Noise.Smooth(0.4f, 0.85f, night))
                              * moist * patch * (1f - Noise.Smooth(250f, 900f, b.Ground));
            // A further patch field at a quarter of the lows' reach, except under OldCover.
            if (!OldCover)
                radiation *= Noise.Smooth(0.42f, 0.62f, 0.5f + 0.5f * Drifting(w, lat, lon, ut,
                                 0.25 * Lows.Reach(w), 5 * 3600.0, 67, 1, b.DriftE * 0.3f));
            float seaPatch = Noise.Smooth(0.5f, 0.68f, 0.5f + 0.5f * Drifting(w, lat, lon, ut, 180e3, 9 * 3600.0,
                                 43, 3, b.DriftE));
            // Coastal fog stays through the day: it burns back by up to 85% during the day, and
            // the Smooth from 150° to 178° since sunrise lifts that reduction again late in the
            // day.
            float coast = Noise.Bump(b.Land, 0.5f, 0.3f)
                          * (day ? 1f - 0.85f * Noise.Smooth(15f, 60f, sinceRise) * (1f - Noise.Smooth(150f, 178f, sinceRise)) : 1f);
            // Counts the sea and the coast, on ground below 100–400 m.
            float shore = Noise.Clamp01(1f - Noise.Smooth(0.3f, 0.6f, b.Land) + coast) * (1f - Noise.Smooth(100f, 400f, b.Ground));
            // Advection fog is strongest over a cold sea: full weight below 286 K, and 35% at 297
            // K and above.
            float advection = 1.3f * shore * Noise.Smooth(0.46f, 0.68f, b.M) * seaPatch
                              * (0.35f + 0.65f * Noise.Smooth(297f, 286f, seaLevel));
            // Upslope fog only on ground high enough (450–1300 m) and moist enough.
            float upslope = 0.85f * Noise.Smooth(450f, 1300f, b.Ground) * Noise.Smooth(0.52f, 0.72f, b.M);
            // Shallow ground fog on land fractions around 0.3, on cold nights, burning off within
            // 5–25° of sunrise.
            float ground = Noise.Bump(b.Land, 0.3f, 0.25f)
                           * (day ? 1f - Noise.Smooth(5f, 25f, sinceRise) : Noise.Smooth(0.6f, 0.9f, night))
                           * Noise.Smooth(283f, 273f, seaLevel) * patch;
            // Frontal fog under very moist, cool air.
            float frontal = 0.55f * Noise.Smooth(0.7f, 0.86f, b.M) * Noise.Smooth(289f, 279f, b.T0);
            float most = 0f, deepest = 0f;
            // Stays Unknown only if every amount is zero; Build then falls back to Radiation for
            // any leftover fog.
            Keystone.FogKind of = Keystone.FogKind.Unknown;
            // Each kind carries its depth in metres: radiation 20–130, advection 120–450, upslope
            // 350, ground 5–19 and frontal 420.
            Thicker(radiation * c.Fogs, Keystone.FogKind.Radiation, 20f + 110f * radiation, ref most, ref of, ref deepest);
            Thicker(advection * c.Fogs, Keystone.FogKind.Advection, 120f + 330f * advection, ref most, ref of, ref deepest);
            Thicker(upslope * c.Fogs, Keystone.FogKind.Upslope, 350f, ref most, ref of, ref deepest);
            Thicker(ground * c.Fogs, Keystone.FogKind.Ground, 5f + 14f * ground, ref most, ref of, ref deepest);
            Thicker(frontal * c.Fogs, Keystone.FogKind.Frontal, 420f, ref most, ref of, ref deepest);
            b.Fog = most;
            b.FogOf = of;
            b.FogDeep = deepest;
        }

        /// <summary>
        /// Amounts are clamped to 0..1. The strict comparison keeps the kind listed first on a tie,
        /// and a zero amount never replaces the starting zero.
        /// </summary>
        private static void Thicker(float amount, Keystone.FogKind kind, float deep, ref float most,
            ref Keystone.FogKind of, ref float deepest)
        {
            amount = Noise.Clamp01(amount);
            if (amount > most)
            {
                most = amount;
                of = kind;
                deepest = deep;
            }
        }

        private static bool StormsHeld
        {
            get
            {
                // Besides the held showcases, 6 and 13 are the positions of "Storm" and
                // "Hailstorm" in Choices. With any of these values, Cells and AllCells walk the
                // lattice even when the climate has no storms.
                return Chosen == 6 || Chosen == 13 || Chosen == HeldBurst || Chosen == HeldTornado
                       || Chosen == HeldSquall;
            }
        }

        private static int HeldCells(World w, double lat, double lon, double radius, double ut,
            List<Keystone.WeatherCell> into)
        {
            // The storm above each showcase of Violent: the downburst's thunderstorm, the
            // tornado's supercell over the centre, and the shower the waterspout hangs from out
            // to sea. Each lives where and while its showcase does, as strong as the held weight.
            if (Chosen != HeldBurst && Chosen != HeldTornado && Chosen != HeldSpout) return 0;
            // Defaults for the tornado and waterspout: always fully alive, fixed at mid-life, and
            // centred at a fixed point.
            float life = 1f, through = 0.5f;
            double cLat = -0.0972, cLon = -74.5577, east = 0;
            // The id base plus Chosen gives each showcase its own id. The sign bit is masked off
            // when the cell is built.
            uint id = 0x5E1D0000u + (uint)Chosen;
            float cellBase = 1100f;
            if (Chosen == HeldBurst)
            {
                // The burst's own 360 s round: it grows from 20 to 100 s and fades from 200 to
                // 340 s, and each round is a new cell.
                double t = ut % 360;
                // Example at t = 150 s: both Smooths are saturated, so life is 1, and through is
                // (150 − 20)/320 ≈ 0.41. At t = 350 s life is 0.
                life = Noise.Smooth(20, 100, (float)t) * (1 - Noise.Smooth(200, 340, (float)t));
                through = Noise.Clamp01((float)((t - 20) / 320));
                // A new id each 360 s round, so each round counts as a new cell to whoever tracks
                // cells by id.
                id = Noise.Hash(id ^ (uint)System.Math.Floor(ut / 360));
                cLat = -0.05; cLon = -74.5; cellBase = 1400f;
            }
            else if (Chosen == HeldSpout) east = 5200;
            // At ChosenWeight 1 the strength is 0.9, or 0.6 for the waterspout's shower.
            float strength = (Chosen == HeldSpout ? 0.6f : 0.9f) * life * ChosenWeight;
            if (strength <= 0.02f) return 0;
            // The waterspout's shower sits 5200 m east of the centre, converted to degrees of
            // longitude at that latitude.
            cLon += east / (w.Radius * System.Math.Cos(cLat * Deg)) / Deg;
            float size = Chosen == HeldSpout ? 6000f : 9000f;
            // Skipped when even its edge lies outside the query radius.
            if (Distance(w, lat, lon, cLat, cLon) > radius + size) return 0;
            // A thunderstorm reaches the climate's tops; the shower only a share of the way.
            float top = cellBase + 1500f + (Chosen == HeldSpout ? 0.4f : 1f)
                        * System.Math.Max(0f, w.Climate.Tops - cellBase - 1500f);
            into.Add(new Keystone.WeatherCell
            {
                Id = (int)id & int.MaxValue,
                Latitude = cLat,
                Longitude = cLon,
                Radius = size,
                Base = cellBase,
                Top = top,
                Life = through,
                Strength = strength,
                Rain = Noise.Clamp01((float)System.Math.Pow(strength, 1.2) * w.Climate.Water),
                Thunder = Chosen != HeldSpout && w.Climate.Lightning > 0f,
                Drift = new Vector3d(0, 0, 0)
            });
            return 1;
        }

        // How long a cell lives, in simulated seconds at the current pace.
        public static double CellSpan
        {
            // 3300 s at Pace 1, which is the midpoint of the 0.5–0.6 share of a cycle that Born
            // gives a cell.
            get { return CellCycle * 0.55 / (Pace <= 0.05f ? 0.05f : Pace); }
        }

        // The cells within a radius of a point: two staggered lattices of 22 km boxes on the sphere,
        // looked up around the point carried back by the cells' drift.
        public static int Cells(World w, double lat, double lon, double radius, double ut,
            List<Keystone.WeatherCell> into)
        {
            // When the climate has no storms and nothing in StormsHeld is chosen, only the held
            // showcase is returned, and squall-line cells are not added on this path.
            if (w.Climate.Storms <= 0f && !StormsHeld)
                return HeldCells(w, lat, lon, radius, ut, into);
            int count = 0;
            // The same cycle length as Cycle and Born use, so the two lattices stay in step.
            double cycle = CellCycle / (Pace <= 0.05f ? 0.05f : Pace);
            // Two lattices offset by half a cycle. When one lattice re-rolls at its cycle
            // boundary, the other is mid-cycle, so storms never all vanish at once.
            for (int l = 0; l < 2; l++)
            {
                double since;
                uint seed;
                Cycle(w, l, ut, cycle, out since, out seed);
                // The drift is taken at the query latitude, while Born moves each cell by the
                // drift at that cell's own latitude.
                float drift = BandDrift(w, lat) * 0.8f;
                double c = System.Math.Max(0.2, System.Math.Cos(lat * Deg));
                // Carries the query point back west by the drift accumulated since the cycle
                // began, so the box lookup happens where the cells were born.
                double back = lon - drift * since / (w.Radius * c) / Deg;
                double q = lat * Deg, o = back * Deg;
                double cq = System.Math.Cos(q);
                // The position in box units on a sphere of radius R/22000.
                double px = w.Radius * cq * System.Math.Cos(o) / CellBox;
                double py = w.Radius * cq * System.Math.Sin(o) / CellBox;
                double pz = w.Radius * System.Math.Sin(q) / CellBox;
                // Example with radius 25000: ceil(34000/22000) + 1 = 3, so 7×7×7 = 343 boxes are
                // tried per lattice.
                int reach = (int)System.Math.Ceiling((radius + 9000.0) / CellBox) + 1;
                int bx = Noise.Floor(px), by = Noise.Floor(py), bz = Noise.Floor(pz);
                // The shell radius in boxes. Born keeps only boxes within one box of it.
                double rr = w.Radius / CellBox;
                for (int x = -reach; x <= reach; x++)
                    for (int y = -reach; y <= reach; y++)
                        for (int z = -reach; z <= reach; z++)
                        {
                            uint h;
                            float through;
                            double cLat, cLon;
                            float cDrift;
                            // Born rejects boxes off the shell, the half of boxes that have no
                            // cell, and cells that are not alive now.
                            if (!Born(w, bx + x, by + y, bz + z, seed, since, cycle, rr,
                                out h, out through, out cLat, out cLon, out cDrift))
                                continue;
                            double dist = Distance(w, lat, lon, cLat, cLon);
                            // The first cut assumes a 9000 m cell before Grown, which samples the
                            // full weather at the cell's centre and is the costly step. The second
                            // cut below uses the radius the cell actually grew to.
                            if (dist > radius + 9000.0) continue;
                            Keystone.WeatherCell cell;
                            if (!Grown(w, h, through, cLat, cLon, cDrift, ut, out cell)) continue;
                            if (dist > radius + cell.Radius) continue;
                            into.Add(cell);
                            count++;
                        }
            }
            // Squall-line cells come after both lattices, and the held cell comes last.
            count += Violent.SquallCells(w, lat, lon, radius, ut, into);
            return count + HeldCells(w, lat, lon, radius, ut, into);
        }

        // Every cell on the world at one moment.
        public static int AllCells(World w, double ut, List<Keystone.WeatherCell> into)
        {
            // A radius of π·R is half the circumference, which reaches every point on the sphere
            // from (0, 0).
            if (w.Climate.Storms <= 0f && !StormsHeld)
                return HeldCells(w, 0, 0, System.Math.PI * w.Radius, ut, into);
            int count = 0;
            double cycle = CellCycle / (Pace <= 0.05f ? 0.05f : Pace);
            // The sphere's radius in boxes.
            double span = w.Radius / CellBox;
            // Example with R = 600 km: span ≈ 27.3 and ball = 30, so 61³ ≈ 227000 boxes per
            // lattice. Born's shell test rejects most of them cheaply.
            int ball = (int)System.Math.Ceiling(span) + 2;
            for (int l = 0; l < 2; l++)
            {
                double since;
                uint seed;
                Cycle(w, l, ut, cycle, out since, out seed);
                for (int x = -ball; x <= ball; x++)
                    for (int y = -ball; y <= ball; y++)
                        for (int z = -ball; z <= ball; z++)
                        {
                            uint h;
                            float through;
                            double cLat, cLon;
                            float cDrift;
                            Keystone.WeatherCell cell;
                            if (Born(w, x, y, z, seed, since, cycle, span, out h, out through, out cLat, out cLon, out cDrift)
                                && Grown(w, h, through, cLat, cLon, cDrift, ut, out cell))
                            {
                                into.Add(cell);
                                count++;
                            }
                        }
            }
            count += Violent.SquallCells(w, 0, 0, System.Math.PI * w.Radius, ut, into);
            return count + HeldCells(w, 0, 0, System.Math.PI * w.Radius, ut, into);
        }

        // Where one lattice is in its cycle, and the seed of that cycle.
        private static void Cycle(World w, int lattice, double ut, double cycle, out double since, out uint seed)
        {
            // Lattice 1's clock runs half a cycle ahead. Example with cycle 6000 at ut 10000:
            // lattice 0 has n = 1 and since 4000; lattice 1 has t = 13000, n = 2 and since 1000.
            double t = ut + lattice * cycle * 0.5;
            int n = Noise.Floor(t / cycle);
            since = t - n * cycle;
            // The seed mixes world, lattice and cycle index, so each new cycle re-rolls every box
            // on that lattice.
            seed = w.Seed ^ (uint)(lattice * 5369127L) ^ (uint)(n * 739982445);
        }

        // Whether a box on the sphere's shell bears a live cell now, and where it is.
        private static bool Born(World w, int x, int y, int z, uint seed, double since, double cycle, double rr,
            out uint h, out float through, out double cLat, out double cLon, out float cDrift)
        {
            h = 0u;
            through = 0f;
            cLat = 0.0;
            cLon = 0.0;
            cDrift = 0f;
            // The box's centre, used only for the shell test.
            double mx = x + 0.5, my = y + 0.5, mz = z + 0.5;
            // Keeps a shell one box thick either side of the sphere's surface.
            if (System.Math.Abs(System.Math.Sqrt(mx * mx + my * my + mz * mz) - rr) > 1.0) return false;
            h = Noise.Hash(x, y, z, seed);
            // Half of the shell boxes can hold a cell in a given cycle.
            if (Noise.Unit(h) > 0.5f) return false;
            // A cell starts in the first 45% of the cycle and lives for 50–60% of it. Age is
            // measured inside the current cycle only.
            float start = 0.45f * Noise.Unit(Noise.Hash(h ^ 19088743u));
            float life = 0.5f + 0.1f * Noise.Unit(Noise.Hash(h ^ 9022413u));
            float age = (float)(since / cycle) - start;
            if (age < 0f || age > life) return false;
            // Example: start 0.2, life 0.55, since/cycle 0.475 gives age 0.275 and through 0.5,
            // which is mid-life.
            through = age / life;
            // A random point in the box. Only its direction is used: latitude from asin, longitude
            // from atan2.
            double fx = x + Noise.Unit(Noise.Hash(h ^ 2654435769u));
            double fy = y + Noise.Unit(Noise.Hash(h ^ 2135587861u));
            double fz = z + Noise.Unit(Noise.Hash(h ^ 2496678331u));
            double len = System.Math.Sqrt(fx * fx + fy * fy + fz * fz);
            cLat = System.Math.Asin(fz / len) / Deg;
            double bornLon = System.Math.Atan2(fy, fx) / Deg;
            double c = System.Math.Max(0.2, System.Math.Cos(cLat * Deg));
            cDrift = BandDrift(w, cLat) * 0.8f;
            // Moves the cell east by the drift at its own latitude over the time since the cycle
            // began, using the same metres-to-degrees conversion as Pattern.
            cLon = bornLon + cDrift * since / (w.Radius * c) / Deg;
            return true;
        }

        // Whether the weather at a born cell grows it, and into what.
        private static bool Grown(World w, uint h, float through, double cLat, double cLon, float cDrift, double ut,
            out Keystone.WeatherCell cell)
        {
            cell = default(Keystone.WeatherCell);
            // A full Sample at the cell's centre: lows, cyclones, squalls and overrides all count
            // toward whether it grows.
            Base b = Sample(w, cLat, cLon, ut);
            // Power comes from instability under moist air, plus fronts in wetter air.
            float power = b.Inst * Noise.Smooth(0.32f, 0.68f, b.M) + 0.55f * b.Front * Noise.Smooth(0.5f, 0.7f, b.M);
            // Each cell gets a random factor of 0.75–1.25, scaled by the climate's storminess.
            // StormBias from cyclone bands is added afterwards.
            power = power * w.Climate.Storms * (0.75f + 0.5f * Noise.Unit(Noise.Hash(h ^ 65261u))) + b.StormBias;
            float grow = Noise.Smooth(0.28f, 0.7f, power);
            if (grow <= 0.02f) return false;
            // The life envelope rises over the first 30% of life and falls over the last 35%.
            float envelope = Noise.Smooth(0f, 0.3f, through) * (1f - Noise.Smooth(0.65f, 1f, through));
            float strength = grow * envelope;
            if (strength <= 0.02f) return false;
            // Radius runs from 3000 m up to 3000 + 8000·1.4 = 14200 m for a fully grown,
            // large-rolled cell.
            float radius = (float)(3000.0 + 8000.0 * grow * (0.6f + 0.8f * Noise.Unit(Noise.Hash(h ^ 2748u))));
            // 85% of cells can have lightning when the climate allows it. Thunder and the anvil
            // also need enough power.
            bool lightning = w.Climate.Lightning > 0f && Noise.Unit(Noise.Hash(h ^ 1911u)) < 0.85f;
            bool thunder = lightning && power > 0.5f;
            float anvil = lightning ? Noise.Smooth(0.45f, 0.55f, power) : 0f;
            // Example with M 0.6 and Inst 0.4: 350 + 600 + 200 = 1150 m above ground.
            float cellBase = b.Ground + CumulusBase(b);
            // Tops reach 55% to 100% of the climate's depth above base plus 1500 m; anvil cells
            // reach the most.
            float top = cellBase + 1500f + (0.55f + 0.45f * anvil) * grow
                        * System.Math.Max(0f, w.Climate.Tops - cellBase - 1500f);
            cell = new Keystone.WeatherCell
            {
                Id = (int)h & int.MaxValue,
                Latitude = cLat,
                Longitude = cLon,
                Radius = radius,
                Base = cellBase,
                Top = top,
                Life = through,
                Strength = strength,
                Rain = Noise.Clamp01((float)System.Math.Pow(strength, 1.2) * (0.65f + 0.35f * anvil) * w.Climate.Water),
                Thunder = thunder,
                Drift = new Vector3d(cDrift, 0, 0)
            };
            return true;
        }

        // A thunder cell's hail at one point: only a tall enough cell, in its mature plateau, near
        // its core off the cell's centre.
        public static float Hail(World w, Keystone.WeatherCell cell, Base b,
            double lat, double lon, out float size)
        {
            size = 0f;
            // Only thunder cells hail, and only in climates with water.
            if (!cell.Thunder || w.Climate.Water <= 0f) return 0f;
            uint id = (uint)cell.Id;
            // The kilometres of cloud above the freezing level, or above the base when the
            // freezing level is lower.
            float tall = (cell.Top - System.Math.Max(b.Freeze, cell.Base)) / 1000f;
            // Hail needs a strong cell (0.45–0.8) that is tall enough (3–5.5 km).
            float giant = Noise.Smooth(0.45f, 0.8f, cell.Strength) * Noise.Smooth(3f, 5.5f, tall);
            if (giant <= 0.01f) return 0f;
            // About 32% of eligible cells hail; HailBias raises the share.
            if (Noise.Unit(Noise.Hash(id ^ 1242677470u)) > 0.32f + b.HailBias) return 0f;

            // Each cell has its own hail moment at 40–60% of its life, and HailBias widens the
            // window.
            float plateau = 0.4f + 0.2f * Noise.Unit(Noise.Hash(id ^ 335591u));
            float maturity = Noise.Bump(cell.Life, plateau, 0.07f + 0.04f * b.HailBias);
            if (maturity <= 0.01f) return 0f;

            // The hail core sits 30% of the radius from the centre, in a direction fixed per cell.
            double ca = 6.2831853 * Noise.Unit(Noise.Hash(id ^ 14531089u));
            double creach = cell.Radius * 0.3;
            double hl1 = cell.Latitude + creach * System.Math.Cos(ca) / w.Radius / Deg;
            double hn1 = cell.Longitude + creach * System.Math.Sin(ca)
                         / (w.Radius * System.Math.Max(0.2, System.Math.Cos(cell.Latitude * Deg))) / Deg;
            // The core's reach is 20–33% of the cell radius, and its weight falls linearly to zero
            // at that edge.
            float reach = cell.Radius * (0.2f + 0.13f * Noise.Unit(Noise.Hash(id ^ 379422u)));
            float core = 1f - (float)(Distance(w, lat, lon, hl1, hn1) / reach);
            if (core <= 0) return 0f;

            float roll = Noise.Unit(Noise.Hash(id ^ 91230693u));
            // Sizes run from 6 up to 50, with large stones rare because the roll is squared.
            // HailBias adds up to 6 more.
            size = 6f + 44f * roll * roll * Noise.Smooth(0.5f, 1f, cell.Strength) + 6f * b.HailBias;
            // Melting on the way down takes up to 3 per km of freezing level above ground. Stones
            // of 30 or more lose nothing.
            size -= 3f * System.Math.Max(0f, b.Freeze - b.Ground) / 1000f *
                    Noise.Smooth(30f, 10f, size);
            // Anything under 4 after melting counts as no hail at all.
            if (size < 4f) { size = 0f; return 0f; }
            return Noise.Clamp01(giant * maturity * Noise.Smooth(0f, 0.5f, core) * 1.2f);
        }

        // Great-circle distance in metres.
        public static double Distance(World w, double lat1, double lon1, double lat2, double lon2)
        {
            double p1 = lat1 * Deg, p2 = lat2 * Deg, dl = (lon2 - lon1) * Deg;
            // The spherical law of cosines. The clamp keeps rounding beyond ±1 from sending Acos
            // to NaN.
            double c = System.Math.Sin(p1) * System.Math.Sin(p2)
                       + System.Math.Cos(p1) * System.Math.Cos(p2) * System.Math.Cos(dl);
            return w.Radius * System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, c)));
        }

        // The unit (east, north) direction from the first point toward the second.
        public static void Toward(double lat1, double lon1, double lat2, double lon2, out float east, out float north)
        {
            double p1 = lat1 * Deg, p2 = lat2 * Deg, dl = (lon2 - lon1) * Deg;
            // The east and north components of the initial bearing from the first point to the
            // second.
            double e = System.Math.Sin(dl) * System.Math.Cos(p2);
            double n = System.Math.Cos(p1) * System.Math.Sin(p2) - System.Math.Sin(p1) * System.Math.Cos(p2) * System.Math.Cos(dl);
            double len = System.Math.Sqrt(n * n + e * e);
            // Zero for coincident or antipodal points, where no bearing exists.
            if (len < 1e-9)
            {
                east = 0f;
                north = 0f;
                return;
            }
            east = (float)(e / len);
            north = (float)(n / len);
        }

        private static float CumulusBase(Base b)
        {
            // Moister air gives a lower base and instability a higher one. M 1 with Inst 0 gives
            // 350 m; M 0 with Inst 1 gives 2350 m.
            return 350f + (1f - b.M) * 1500f + 500f * b.Inst;
        }

        // Raises a wind to at least the wanted speed, keeping its direction where it has one.
        private static void Dusty(ref float e, ref float n, float want)
        {
            // Example with (2, 0) and want 10: scaled to (10, 0). A near-still (0.1, 0) has no
            // usable direction, so want is added eastward, giving (10.1, 0).
            float mag = Noise.Sqrt(e * e + n * n);
            if (mag < want)
            {
                float f = mag > 0.3f ? want / mag : 0f;
                if (f > 0f) { e *= f; n *= f; }
                else e += want;
            }
        }

        internal static float LiftedBase(Base b)
        {
            return CumulusBase(b);
        }

        // The weather at the aircraft's own spot for the draw surfaces.
        public static Keystone.WeatherHere Here(World w, double lat, double lon, double ut)
        {
            // Built from the snapped, cached column; HisSky.Over then adjusts the result.
            Keystone.WeatherHere h = ColumnAt(w, lat, lon, ut).Here;
            HisSky.Over(w, lat, lon, ref h);
            return h;
        }

        // The weather at one spot and moment, with the cells of its region.
        public static Keystone.WeatherHere Layers(World w, double lat, double lon, double ut)
        {
            // Unlike Here, this is not snapped or cached, but the cells come from the region
            // cache.
            Base b = Sample(w, lat, lon, ut);
            return Build(w, lat, lon, ut, ref b, RegionCells(w, lat, lon, ut));
        }

        // The cells of the region around a spot within a ten-second slot, scanned once and cached.
        public static List<Keystone.WeatherCell> RegionCells(World w, double lat, double lon, double ut)
        {
            // Region boxes in degrees, 1.2e6/R and at least 0.05°. R = 6e6 gives 0.2° boxes.
            double t = System.Math.Max(0.05, 1.2e6 / w.Radius);
            int a = Noise.Floor(lat / t), o = Noise.Floor(lon / t);
            // A ten-second slot. Every query in the same box and slot shares one cell list.
            long s = (long)System.Math.Floor(ut / 10.0);
            // The ring is searched under the lock.
            lock (cacheLock)
                foreach (Region r in regions)
                    if (r != null && ReferenceEquals(r.W, w) && r.A == a && r.B == o && r.T == s)
                        return r.Cells;
            // Built outside the lock, and then stored in the ring.
            Region made = MakeRegion(w, a, o, s, t, ut);
            // Forecast ahead: the next slot's answer, so the first query inside it does not wait.
            RegionAhead(w, a, o, s + 1, t);
            return made.Cells;
        }

        // Keys of the answers being computed ahead on worker threads.
        private static readonly HashSet<string> makingAhead = new HashSet<string>();

        private static Region MakeRegion(World w, int a, int o, long t, double box, double ut)
        {
            Region r = new Region { W = w, A = a, B = o, T = t };
            // The scan radius covers the box and a margin. For a 0.2° box with R = 6e6: 0.15° ≈
            // 15700 m, plus 25000 gives about 40700 m.
            double half = box * 0.75 * System.Math.PI / 180.0 * w.Radius + 25e3;
            // Cells are gathered around the box's centre, not around the asking point.
            Cells(w, (a + 0.5) * box, (o + 0.5) * box, half, ut, r.Cells);
            lock (cacheLock) { regions[regionNext] = r; regionNext = (regionNext + 1) % regions.Length; }
            return r;
        }

        // Claims a key for a worker, unless one is already on it or six are busy.
        private static bool StartAhead(string key)
        {
            lock (cacheLock)
            {
                // One worker per key, and at most six keys in flight. Extra requests are dropped
                // rather than queued.
                if (makingAhead.Contains(key) || makingAhead.Count >= 6) return false;
                makingAhead.Add(key);
                return true;
            }
        }

        private static void RegionAhead(World w, int a, int o, long t, double box)
        {
            lock (cacheLock)
                foreach (Region g in regions)
                    if (g != null && ReferenceEquals(g.W, w) && g.A == a && g.B == o && g.T == t) return;
            // The key holds the world's name, the box and the slot, so regions and columns ("c …")
            // never collide.
            string key = "r " + w.Name + " " + a + " " + o + " " + t;
            if (!StartAhead(key)) return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Uses the start of the slot as the moment, so the cells match a later query
                    // anywhere in that slot only as of its start.
                    MakeRegion(w, a, o, t, box, t * 10.0);
                }
                catch (System.Exception) { }
                finally { lock (cacheLock) makingAhead.Remove(key); }
            });
        }

        // The next column of the stream, computed off the calling thread.
        private static void ColumnAhead(World w, double qLat, double qLon, double qUt)
        {
            lock (cacheLock)
                foreach (Column c in cache)
                    if (c != null && ReferenceEquals(c.W, w) && c.Lat == qLat && c.Lon == qLon && c.Ut == qUt) return;
            // Keyed on the snapped coordinates and moment, matching what ColumnAt looks up.
            string key = "c " + w.Name + " " + qLat + " " + qLon + " " + qUt;
            if (!StartAhead(key)) return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The column is made outside the lock and stored in the ring under it.
                    Column c = Make(w, qLat, qLon, qUt);
                    lock (cacheLock) { cache[cacheNext] = c; cacheNext = (cacheNext + 1) % cache.Length; }
                }
                catch (System.Exception) { }
                finally { lock (cacheLock) makingAhead.Remove(key); }
            });
        }

        // The usual cover: stratus and stratocumulus under stable air, cumulus, altocumulus or a
        // nocturnal sheet otherwise, blended between land and sea.
        private static Keystone.CloudLayer Usual(World w, double lat, double lon, double ut, ref Base b)
        {
            // An empty layer (default Kind) when the usual cover is switched off, the climate is
            // dry, or Wet is below 0.5.
            Keystone.CloudLayer l = default(Keystone.CloudLayer);
            Climate cl = w.Climate;
            if (b.Usual <= 0.001f || cl.Water <= 0f || cl.Wet < 0.5f) return l;
            float absLat = (float)System.Math.Abs(lat);
            float hour = (float)b.Hour;
            float ocean = 1f - b.Land;
            // Lows.Reach scaled by 0.55 to 1.45 along a slow field, so the distance scales below
            // vary from place to place.
            float reach = (float)Lows.Reach(w) * (0.55f + 0.9f *
                          Noise.Clamp01(0.5f + 0.6f * Drifting(w, lat, lon, ut,
                              1.2 * Lows.Reach(w), 18 * 3600.0, 97, 2, b.DriftE)));
            float east = w.EastLand(lat, lon);
            // shield is 1 where EastLand is below 0.4·reach and 0 beyond 1.8·reach.
            float shield = Noise.Smooth(1.8f * reach, 0.4f * reach, east);
            // A subtropical band from about 6° to 46°.
            float sub = Noise.Smooth(6f, 14f, absLat) * (1f - Noise.Smooth(38f, 46f, absLat));
            // Stable air favours a deck. In the subtropical band the deck is reduced unless
            // shielded, except under OldCover.
            float fair = Noise.Smooth(0.42f, 0.75f, b.Stab) *
                         (OldCover ? 1f : 1f - sub * (1f - shield));
            if (!OldCover)
                fair *= Noise.Smooth(0.35f, 0.6f, 0.5f + 0.5f * Drifting(w, lat, lon, ut,
                            1.5 * Lows.Reach(w), 30 * 3600.0, 71, 1, b.DriftE, Warp));
            float bump = Noise.Clamp01((1f - b.Stab) * Noise.Smooth(0.25f, 0.7f, b.M));
            Keystone.CloudLayer stratus = default(Keystone.CloudLayer);
            // A deck only where fair is at least 0.5; otherwise the sea gets trade cumulus.
            if (fair >= 0.5f)
            {
                // Stratus for cool (below 291 K), quite stable air, and stratocumulus otherwise.
                bool low = b.T0 < 291f && b.Stab > 0.55f;
                stratus.Kind = low ? Keystone.CloudKind.Stratus : Keystone.CloudKind.Stratocumulus;
                stratus.Cover = (0.75f + 0.22f * Noise.Smooth(0.55f, 0.95f, b.Stab)) * (1f - 0.18f * b.Heat);
                if (!OldCover)
                    stratus.Cover *= 0.45f + 0.55f * Noise.Smooth(0.5f, 0.9f, fair)
                        * (sub > 0.01f ? Noise.Smooth(1.6f * reach, 0.3f * reach, east) : 1f);
                // Stratus sits 250–500 m above the ground, and stratocumulus higher, more so when
                // fair is weaker or the air drier.
                stratus.Base = b.Ground + (low
                    ? 250f + 250f * (1f - b.M) : 380f + 450f * (1f - fair) + 300f * (1f - b.M));
                stratus.Top = stratus.Base + (low
                    ? 300f : 220f + 380f * Noise.Smooth(0.3f, 0.8f, b.M));
                stratus.Water = 0.15f;
            }
            else
            {
                // Trade cumulus where the air is not stable enough for a deck.
                stratus.Kind = Keystone.CloudKind.Cumulus;
                // Cover 0.18–0.63 before the moisture factor.
                stratus.Cover = (0.18f + 0.15f * bump + 0.3f * fair) * (0.35f + 0.65f * Noise.Smooth(0.15f, 0.4f, b.M));
                stratus.Base = b.Ground + 450f + 350f * (1f - b.M);
                // Deeper in unstable, moist air. Near the equator, instability can add up to 1600
                // m more.
                stratus.Top = stratus.Base + (900f + 1300f * (1f - b.Stab) * (0.4f + 0.6f * Noise.Smooth(0.2f, 0.6f, b.M)))
                              * (1f - 0.5f * fair) + 1600f * bump * Noise.Bump(absLat, 0f, 12f);
                // Water rises with depth: 3000 m deep gives 0.65.
                stratus.Water = 0.15f + 0.5f * Noise.Clamp01((stratus.Top - stratus.Base) / 3000f);
            }

            Keystone.CloudLayer cu = default(Keystone.CloudLayer);
            // Stable dry air suppresses the land layer.
            float shelf = Noise.Smooth(0.55f, 0.8f, b.Stab) * Noise.Smooth(0.45f, 0.25f, b.M);
            // The evening window, Hour from 40–75 to 115–140.
            float evening = Noise.Smooth(40f, 75f, hour) * (1f - Noise.Smooth(115f, 140f, hour));
            float lift = Noise.Smooth(0.05f, 0.35f, b.Heat);
            // Three candidates over land: daytime cumulus, an evening layer and a nocturnal sheet.
            float cuCover = (0.15f + 0.35f * Noise.Smooth(0.15f, 0.6f, b.M)) * lift * (1f - 0.6f * evening);
            float acCover = (0.3f + 0.4f * Noise.Smooth(0.3f, 0.7f, b.M)) * evening;
            float nlCover = System.Math.Max(Noise.Smooth(0.38f, 0.7f, b.M) * 0.8f * (1f - lift),
                0.7f * Noise.Smooth(0.5f, 0.8f, b.Stab) * Noise.Smooth(0.3f, 0.6f, b.M)
                    * Noise.Smooth(25f, 45f, absLat));
            float cuBase = b.Ground + 700f + 800f * (1f - b.M);
            // The largest cover wins. Ties go to cumulus, then to the evening layer.
            if (cuCover >= acCover && cuCover >= nlCover)
            {
                float tall = b.Heat * Noise.Smooth(0.35f, 0.75f, b.M);
                cu.Kind = Keystone.CloudKind.Cumulus;
                cu.Cover = cuCover;
                cu.Base = cuBase;
                cu.Top = cu.Base + 400f + 900f * b.Heat * Noise.Smooth(0.15f, 0.5f, b.M)
                    + 1500f * tall + 1800f * Noise.Smooth(0.5f, 0.85f, tall);
                cu.Water = 0.15f + 0.5f * Noise.Clamp01((cu.Top - cu.Base) / 3000f);
            }
            else if (acCover >= nlCover)
            {
                cu.Kind = Keystone.CloudKind.Stratocumulus;
                cu.Cover = acCover;
                cu.Base = cuBase - 100f;
                cu.Top = cu.Base + 250f + 250f * b.M;
                cu.Water = 0.1f;
            }
            else
            {
                // The nocturnal sheet.
                cu.Kind = b.M > 0.62f ? Keystone.CloudKind.Stratus : Keystone.CloudKind.Stratocumulus;
                cu.Cover = nlCover;
                cu.Base = b.Ground + 350f + 500f * (1f - b.M);
                cu.Top = cu.Base + 300f + 300f * b.M;
                cu.Water = 0.15f;
            }
            cu.Cover *= 1f - shelf;
            // Kind and heights come from whichever surface dominates, while cover is the larger of
            // the two weighted covers. Example with ocean 0.7, stratus 0.8 and cu 0.5: max(0.56,
            // 0.15) = 0.56.
            l = ocean >= 0.5f ? stratus : cu;
            l.Cover = System.Math.Max(stratus.Cover * ocean, cu.Cover * (1f - ocean))
                      * b.Usual * Noise.Clamp01(cl.Wet);
            // Anything under 0.01 is treated as no layer.
            if (l.Cover < 0.01f) { l.Kind = Keystone.CloudKind.None; l.Cover = 0f; }
            return l;
        }

        // The scattered mid-level dapple that comes and goes with its own clumping field.
        private static float Dapple(World w, double lat, double lon, double ut, ref Base b)
        {
            if (b.Usual <= 0.001f || w.Climate.Wet < 0.5f) return 0f;
            // Its own clumping field, drifting at 1.5 times the band drift.
            float sward = Drifting(w, lat, lon, ut, 240e3, 4 * 3600.0, 61, 3, b.DriftE * 1.5f, Warp);
            // Moisture above 0.42 helps the dapple and drier air shrinks it. Aloft scales it.
            return Noise.Smooth(0.1f, 0.35f, sward + 0.8f * (b.M - 0.42f)) * 0.75f * b.Usual * b.Aloft;
        }

        // The whole sample from a position's base fields and the cells handed in.
        public static Keystone.WeatherHere Build(World w, double lat, double lon, double ut, ref Base b,
            List<Keystone.WeatherCell> cells)
        {
            Climate cl = w.Climate;
            Keystone.WeatherHere h = default(Keystone.WeatherHere);
            // Heights scale with the climate's tops relative to 11000 m.
            float tropo = cl.Tops / 11000f;

            // The low deck: stratiform where the air is moist, cumulus where it is unstable.
            float cover = Noise.Smooth(0.55f, 0.78f, b.M);
            float strato = Noise.Smooth(0.62f, 0.92f, b.M);
            // Cumulus only where the stratiform cover leaves room, and scaled by the climate's
            // cumulus.
            float cu = Noise.Smooth(0.05f, 0.45f, b.Inst * Noise.Smooth(0.22f, 0.55f, b.M))
                       * 0.6f * cl.Cumulus * (1f - cover);
            // Whichever is larger sets the deck's kind.
            if (cover >= cu)
            {
                bool nimbo = strato > 0.5f && b.M > 0.72f;          // the rainier sites hold a wet deck
                h.Low.Kind = nimbo ? Keystone.CloudKind.Nimbostratus :
                    (cover > 0.7f ? Keystone.CloudKind.Stratus : Keystone.CloudKind.Stratocumulus);
                h.Low.Cover = cover;
                // A wet deck sits 300–800 m above the ground, stratus 200–800 m, and stratocumulus
                // 600–1500 m.
                h.Low.Base = b.Ground + (nimbo ? 300f + 500f * (1f - strato) :
                    h.Low.Kind == Keystone.CloudKind.Stratus ? 200f + 600f * (1f - strato)
                                                              : 600f + 900f * (1f - b.M));
                // A wet deck is 2500–5000 m deep.
                h.Low.Top = h.Low.Base + (nimbo ? 2500f + 2500f * strato : 400f + 1100f * strato);
                h.Low.Water = strato;
            }
            else
            {
                // Convection needs both instability and moisture. Above about 0.42–0.8 the cumulus
                // towers by up to 2400 m more.
                float conv = b.Inst * b.M;
                h.Low.Kind = Keystone.CloudKind.Cumulus;
                h.Low.Cover = cu * (0.5f + 0.5f * Noise.Smooth(0.3f, 0.7f, conv));
                h.Low.Base = b.Ground + CumulusBase(b);
                h.Low.Top = h.Low.Base + 220f + 900f * conv + 2400f * Noise.Smooth(0.42f, 0.8f, conv);
                h.Low.Water = 0.15f + 0.5f * Noise.Clamp01((h.Low.Top - h.Low.Base) / 3000f);
            }
            // Anything under 0.01 is treated as no layer.
            if (h.Low.Cover < 0.01f) { h.Low.Kind = Keystone.CloudKind.None; h.Low.Cover = 0f; }

            // The usual cover replaces the deck where it is thicker, except under nimbostratus.
            if (h.Low.Kind != Keystone.CloudKind.Nimbostratus)
            {
                // Usual is computed only when the deck is not a wet deck, and replaces the deck
                // only when its cover is larger.
                Keystone.CloudLayer usual = Usual(w, lat, lon, ut, ref b);
                if (usual.Cover > h.Low.Cover) h.Low = usual;
            }

            // Mesoscale clutter inside shallow decks: cloud with holes rather than a blanket.
            if (!OldCover && (h.Low.Kind == Keystone.CloudKind.Cumulus || h.Low.Kind == Keystone.CloudKind.Stratocumulus) &&
                h.Low.Cover < 0.85f)
                h.Low.Cover = System.Math.Min(0.95f, h.Low.Cover * Clumps(w, lat, lon, ut, b.DriftE));
            h.Low.Cover *= cl.Low;                              // the climate: trades humid, desert clear
            if (h.Low.Cover < 0.01f) { h.Low.Kind = Keystone.CloudKind.None; h.Low.Cover = 0f; }

            // The middle deck: deep stratiform where the air is wet, altocumulus otherwise.
            float mid = Noise.Smooth(0.5f, 0.76f, b.M) * 0.9f;
            // Cover above 0.55 is altostratus.
            h.Middle.Kind = mid > 0.55f ? Keystone.CloudKind.Altostratus : Keystone.CloudKind.Altocumulus;
            h.Middle.Cover = mid;
            // At least 1800 m above the ground, or 3000 m scaled by the tops.
            h.Middle.Base = System.Math.Max(b.Ground + 1800f, 3000f * tropo);
            h.Middle.Top = h.Middle.Base + 1200f + 1800f * strato;
            h.Middle.Water = 0.3f * strato;
            if (mid < 0.01f) { h.Middle.Kind = Keystone.CloudKind.None; h.Middle.Cover = 0f; }
            // The dapple replaces the middle deck only where it covers more.
            float dappleMid = Dapple(w, lat, lon, ut, ref b);
            if (dappleMid > h.Middle.Cover)
            {
                bool thick = dappleMid > 0.6f && b.M > 0.68f;
                h.Middle.Kind = thick ? Keystone.CloudKind.Altostratus : Keystone.CloudKind.Altocumulus;
                h.Middle.Cover = dappleMid;
                // The base is higher near the equator, from 2600 up to 4800 m scaled by the tops.
                h.Middle.Base = System.Math.Max(b.Ground + 2000f,
                    (2600f + 2200f * Noise.Bump((float)System.Math.Abs(lat), 0f, 35f)) * tropo);
                h.Middle.Top = h.Middle.Base + (thick ? 900f + 1200f * strato : 300f + 500f * dappleMid);
                h.Middle.Water = thick ? 0.2f : 0.1f;
            }

            // The high deck: cirrus over a slow background.
            float high = Noise.Smooth(0.4f, 0.62f, b.M) * 0.55f
                         + 0.3f * Noise.Clamp01(Drifting(w, lat, lon, ut, 120e3,
                             2 * 3600.0, 31, 2, b.DriftE * 2, 1.5f * Warp) * 1.5f - 0.2f);
            // Extra cirrus over land and near the equator, when the usual cover is on and the air
            // is not dry.
            high += (0.14f * b.Land + 0.15f * Noise.Bump((float)System.Math.Abs(lat), 0f, 14f))
                    * b.Usual * Noise.Smooth(0.15f, 0.45f, b.M);
            // The climate's middle factor applies after the dapple but before a declared deck.
            h.Middle.Cover *= cl.Middle;
            if (h.Middle.Cover < 0.01f) { h.Middle.Kind = Keystone.CloudKind.None; h.Middle.Cover = 0f; }
            high *= cl.High;
            h.High.Kind = high > 0.01f ? Keystone.CloudKind.Cirrus : Keystone.CloudKind.None;
            h.High.Cover = Noise.Clamp01(high);
            h.High.Base = System.Math.Max(b.Ground + 4000f, 7500f * tropo);
            h.High.Top = h.High.Base + 1500f;
            h.High.Water = 0f;

            // A planet's declared deck, with an optional deck beneath it.
            if (cl.Deck > 0f)
            {
                // A declared deck overrides the middle layer's kind and heights, and keeps the
                // larger cover.
                h.Middle.Kind = Keystone.CloudKind.Altostratus;
                h.Middle.Cover = System.Math.Max(h.Middle.Cover, cl.Deck);
                h.Middle.Base = cl.DeckBase;
                h.Middle.Top = cl.DeckTop;
                h.Middle.Water = 0.6f;
                // UnderDeck 1 or more always forces the low layer. Smaller values replace it only
                // where the low cover is thinner.
                if (cl.UnderDeck > 0f && (cl.UnderDeck >= 1f || h.Low.Cover < cl.UnderDeck))
                {
                    h.Low.Kind = Keystone.CloudKind.Stratus;
                    h.Low.Cover = cl.UnderDeck;
                    h.Low.Base = cl.UnderDeckBase;
                    h.Low.Top = cl.UnderDeckTop;
                    h.Low.Water = cl.UnderDeckWater;
                }
            }

            // The cyclone: eyewall, mature overcast, spiral bands, the eye and the outflow canopy.
            if (b.Cyc > 0.01f)
            {
                // The wall, or 85% of a band, is weighted by the cyclone and cut by the eye.
                float wall = System.Math.Max(b.Wall, 0.85f * b.Band) * b.Cyc * (1f - b.Eye);
                // The eyewall's top grows with wall strength toward 93% of the climate's tops.
                if (wall > 0.25f)
                {
                    // the eyewall band: near-overcast, raining, growing toward the top
                    h.Low.Kind = Keystone.CloudKind.Cumulonimbus;
                    h.Low.Cover = System.Math.Max(h.Low.Cover, 0.6f + 0.4f * wall);
                    h.Low.Base = b.Ground + 350f;
                    h.Low.Top = System.Math.Max(h.Low.Top, b.Ground + 2500f + (cl.Tops * 0.93f - 2500f) * wall);
                    h.Low.Water = 1f;
                }
                else if (b.Eye < 0.5f && b.Cyc > 0.85f)
                {
                    // a mature cyclone away from its wall: a solid overcast
                    h.Low.Kind = Keystone.CloudKind.Nimbostratus;
                    h.Low.Cover = System.Math.Max(h.Low.Cover, 0.95f * b.Cyc);
                    h.Low.Base = b.Ground + 400f;
                    h.Low.Top = System.Math.Max(h.Low.Top, h.Low.Base + 3500f);
                    h.Low.Water = 0.8f;
                }
                else if (b.Eye < 0.5f)
                {
                    // immature: the spiral rain bands it has so far
                    h.Low.Kind = Keystone.CloudKind.Cumulus;
                    h.Low.Cover = System.Math.Max(h.Low.Cover * (1f - b.Cyc), 0.15f + 0.3f * b.Cyc);
                    h.Low.Base = b.Ground + 450f;
                    h.Low.Top = h.Low.Base + 650f + 650f * b.Band;
                    h.Low.Water = 0.25f * b.Band;
                }
                // The eye thins the low deck by up to 75% and clears the middle deck entirely.
                if (b.Eye > 0.01f)
                {
                    // the eye: a clear column under the storm
                    h.Low.Cover *= 1f - 0.75f * b.Eye;
                    h.Middle.Cover *= 1f - b.Eye;
                    // A clear eye keeps only a shallow stratocumulus layer at 500–1000 m.
                    if (b.Eye > 0.5f) { h.Low.Kind = Keystone.CloudKind.Stratocumulus;
                        h.Low.Base = b.Ground + 500f; h.Low.Top = h.Low.Base + 500f; h.Low.Water = 0.2f; }
                }
                // A canopy only for a mature storm, with Cyc above 0.7–0.9. A younger storm thins
                // the middle deck instead.
                float anvil = Noise.Smooth(0.7f, 0.9f, b.Cyc);
                if (anvil > 0.01f)
                {
                    // the outflow canopy
                    h.Middle.Kind = Keystone.CloudKind.Altostratus;
                    h.Middle.Cover = System.Math.Max(h.Middle.Cover, 0.9f * anvil * (1f - b.Eye));
                }
                else h.Middle.Cover *= 1f - b.Cyc;
                // The high deck always carries cirrus under a cyclone, cut by the eye.
                h.High.Kind = Keystone.CloudKind.Cirrus;
                h.High.Cover = System.Math.Max(h.High.Cover, b.Cyc) * (1f - 0.85f * b.Eye);
            }

            // Precipitation: from the wet stratiform decks, the cyclone, the squall and the cells.
            float rain = Noise.Smooth(0.72f, 0.96f, b.M) * 0.42f * cl.Water;
            // Wall or band rain, at least 30% of the cyclone's weight, with none in a full eye.
            if (b.Cyc > 0.01f)
                rain = System.Math.Max(rain, (0.3f + 0.7f * System.Math.Max(b.Wall, 0.8f * b.Band))
                                             * b.Cyc * (1f - b.Eye) * cl.Water);
            // Squall rain is 35% of its cold pool.
            if (b.Squall > 0.01f)
                rain = System.Math.Max(rain, 0.35f * b.Squall * cl.Water);
            // The cells come in the order they were scanned. Precipitation and storm take maxima,
            // but the low layer's kind follows the last cell that qualified.
            float storm = 0f, hail = 0f, hailSize = 0f;
            foreach (Keystone.WeatherCell cell in cells)
            {
                double dist = Distance(w, lat, lon, cell.Latitude, cell.Longitude);
                float size;
                // The cell giving the most hail here also sets the hail size.
                float stones = Hail(w, cell, b, lat, lon, out size);
                if (stones > hail)
                {
                    hail = stones;
                    hailSize = size;
                }
                // inside is 1 at the centre and 0 at the rim. Squaring it focuses the rain toward
                // the core.
                float inside = Noise.Clamp01(1f - (float)(dist / cell.Radius));
                float core = inside * inside;
                rain = System.Math.Max(rain, cell.Rain * Noise.Smooth(0f, 0.6f, core));
                if (inside > 0f)
                {
                    float cellCover = Noise.Smooth(0f, 0.25f, inside) * cell.Strength;
                    // A thunder cell always takes over the low layer where it reaches; other cells
                    // only when covering more than 80% of it.
                    if (cellCover > h.Low.Cover * 0.8f || cell.Thunder)
                    {
                        h.Low.Kind = cell.Thunder && cell.Strength > 0.35f
                            ? Keystone.CloudKind.Cumulonimbus : Keystone.CloudKind.Cumulus;
                        h.Low.Cover = System.Math.Max(h.Low.Cover, cellCover);
                        // The base drops to the cell's base unless a lower base already exists. A
                        // zero base counts as unset.
                        h.Low.Base = System.Math.Min(h.Low.Base > 0f ? h.Low.Base : cell.Base, cell.Base);
                        h.Low.Top = System.Math.Max(h.Low.Top, cell.Top);
                        h.Low.Water = System.Math.Max(h.Low.Water, 0.5f + 0.5f * cell.Strength);
                    }
                }
                // Storm strength is full within 8 km of a thunder cell's centre and falls to zero
                // at 28 km.
                if (cell.Thunder)
                    storm = System.Math.Max(storm, cell.Strength * Noise.Clamp01(1.4f - (float)(dist / 20000.0)));
            }
            h.Rain = Noise.Clamp01(rain);
            h.Storm = storm;

            // The precip type: snow in a cold column, freezing rain or ice pellets where a melted
            // layer lies over a freezing surface.
            h.Snow = Noise.Smooth(275.6f, 272.4f, b.T0);
            // Melting needs a warm nose and a surface that is cold but not frigid.
            float melted = b.Nose * Noise.Smooth(273.6f, 272.4f, b.T0);
            float surfBelow = Noise.Smooth(267f, 270.5f, b.T0);
            h.Freezing = melted * surfBelow;                    // freezing rain (glaze)
            h.Pellets = melted * (1f - surfBelow);              // ice pellets (refrozen snow)
            // Snow gives way where the column has a melted layer.
            h.Snow *= 1f - melted;
            h.Hail = hail; h.HailSize = hailSize;

            h.Fog = b.Fog;
            if (b.Fog > 0.01f)
            {
                // Fog with no recorded kind counts as radiation fog and gets a depth of 60–300 m.
                h.FogOf = b.FogOf == Keystone.FogKind.Unknown ? Keystone.FogKind.Radiation : b.FogOf;
                h.FogDeep = b.FogDeep > 1f ? b.FogDeep : 60f + 240f * b.Fog;
                // The fog freezes below 273.15 K.
                h.FogFreezes = b.T0 < 273.15f;
            }

            h.Dust = b.Dust;
            // Dust replaces the low layer where it is thicker, reaching 1500–5500 m.
            if (b.Dust > 0.01f && h.Low.Cover < b.Dust)
            {
                h.Low.Kind = Keystone.CloudKind.Dust;
                h.Low.Cover = b.Dust;
                h.Low.Base = b.Ground;
                h.Low.Top = b.Ground + 1500f + 4000f * b.Dust;
                h.Low.Water = 0f;
            }
            // Fog above 0.3 replaces the low layer where it is thicker. Because this comes after
            // dust, thick fog wins over dust.
            if (b.Fog > 0.3f && h.Low.Cover < b.Fog)
            {
                h.Low.Kind = Keystone.CloudKind.Fog;
                h.Low.Cover = b.Fog;
                h.Low.Base = b.Ground;
                h.Low.Top = b.Ground + h.FogDeep;
                h.Low.Water = 0.3f;
            }
            // Visibility: moisture, precipitation, fog and dust pull it back.
            float seeing = 40000f * (1f - 0.55f * Noise.Smooth(0.4f, 0.9f, b.M));
            // Example with Rain 0.5 and no snow: 12000 / 8 = 1500 m. Snow cuts visibility further.
            if (h.Rain > 0.01f) seeing = System.Math.Min(seeing, 12000f / (1f + 14f * h.Rain * (1f + 1.5f * h.Snow)));
            float flw = b.Fog * (b.FogOf == Keystone.FogKind.Ground ? 0.45f
                : b.FogOf == Keystone.FogKind.Frontal ? 0.8f : 1f);
            // Full fog brings visibility down to 150 m. Ground fog at full amount counts as 0.45
            // and gives about 3500 m.
            if (b.Fog > 0.01f) seeing = System.Math.Min(seeing, 150f + 20000f * (1f - flw) * (1f - flw) * (1f - flw));
            // Full dust gives 500 m.
            if (b.Dust > 0.01f) seeing = System.Math.Min(seeing, 500f + 30000f * (1f - b.Dust) * (1f - b.Dust) * (1f - b.Dust));
            h.Seeing = seeing;

            h.Drift = new Vector3d(b.DriftE, b.DriftN, 0);
            h.Temperature = b.T0;
            // Overrides shape the finished result last.
            Overrides.Shape(w, lat, lon, ref h);
            return h;
        }

        // The column at a point snapped to a twentieth of a degree and two seconds, cached. Under a
        // fast time warp on the main thread an older column is handed back while the current one is
        // computed ahead.
        public static Column ColumnAt(World w, double lat, double lon, double ut)
        {
            // Snaps to 0.05°. Example: 12.337 → 246.74 → 247/20 = 12.35. The moment snaps down to
            // even seconds.
            double qLat = System.Math.Round(lat * 20.0) / 20.0;
            double qLon = System.Math.Round(lon * 20.0) / 20.0;
            double qUt = System.Math.Floor(ut / 2.0) * 2.0;
            Column hit = null;
            Column older = null;
            lock (cacheLock)
            {
                for (int i = 0; i < cache.Length; i++)
                {
                    Column c = cache[i];
                    // Exact equality works because each snapped value comes from the same
                    // expression on the same inputs.
                    if (c != null && ReferenceEquals(c.W, w) && c.Lat == qLat && c.Lon == qLon)
                    {
                        if (c.Ut == qUt)
                        {
                            hit = c;
                            break;
                        }
                        // Keeps the newest earlier column at the same spot.
                        if (c.Ut < qUt && (older == null || c.Ut > older.Ut))
                            older = c;
                    }
                }
            }
            // Example with WarpRate 100: a column up to 25 s old is handed back on the main thread
            // while the current one is made on a worker.
            if (hit == null && older != null && WarpRate > 4f && qUt - older.Ut <= WarpRate * 0.25 && Provider.OnMain)
            {
                ColumnAhead(w, qLat, qLon, qUt);
                return older;
            }
            if (hit == null)
            {
                hit = Make(w, qLat, qLon, qUt);
                // A new column goes into the ring under the lock.
                lock (cacheLock) { cache[cacheNext] = hit; cacheNext = (cacheNext + 1) % cache.Length; }
            }
            // Prefetches the next 2 s slot, so the next query is more likely to hit the cache.
            ColumnAhead(w, qLat, qLon, qUt + 2.0);
            return hit;
        }

        /// <summary>
        /// Make's tuning: NightNear and FairDayNear set the calm factor, Prevail scales the band
        /// drift, and Breeze scales the sea breeze.
        /// </summary>
        internal static float NightNear = 0.12f, FairDayNear = 0.3f, Prevail = 0.4f, Breeze = 2f;

        // Drops every cached column and region.
        public static void Forget()
        {
            // Clears both rings. Workers already running can still store their results afterwards.
            lock (cacheLock)
            {
                for (int i = 0; i < cache.Length; i++) cache[i] = null;
                for (int i = 0; i < regions.Length; i++) regions[i] = null;
            }
        }

        // One column: the cells near it, the surface, jet and shear winds, and the turbulence inputs.
        private static Column Make(World w, double lat, double lon, double ut)
        {
            // The column keeps the snapped coordinates and moment it was asked for as its cache
            // key.
            Column col = new Column { W = w, Lat = lat, Lon = lon, Ut = ut };
            Base b = Sample(w, lat, lon, ut);

            // Cells within 25 km, from which the bursts and twisters are taken.
            Cells(w, lat, lon, 25000, ut, col.Cells);
            Violent.Bursts(w, col.Cells, ut, col.Bursts);
            Violent.Twisters(w, col.Cells, ut, col.Twisters);

            Climate cl = w.Climate;
            float absLat = (float)System.Math.Abs(lat);
            // The same product as PrevailingEast.
            float driftE = BandDrift(w, lat) * Prevail;
            // Points equatorward in the trade belt, -Sign(lat). At Prevail 0.85 it reaches the
            // full 0.25·Trade.
            float driftN = -System.Math.Sign(lat) * 0.25f * cl.Trade *
                           (1f - Noise.Smooth(18f, 34f, absLat)) * (Prevail / 0.85f);

            // Geostrophic flow along the pressure field's isobars.
            double dL = 40e3 / w.Radius / Deg;
            // Both steps are 40 km, and each costs two further Samples.
            double dO = dL / System.Math.Max(0.2, System.Math.Cos(lat * Deg));
            float pE = Sample(w, lat, lon + dO, ut).Low - Sample(w, lat, lon - dO, ut).Low;
            float pN = Sample(w, lat + dL, lon, ut).Low - Sample(w, lat - dL, lon, ut).Low;
            // Low grows with a low's depth, so it acts as an inverted pressure. Dividing by 0.8
            // normalises the difference across 80 km.
            float cE = pE / 0.8f, cN = pN / 0.8f;
            float sinLat = (float)System.Math.Sin(lat * Deg);
            float strength = Noise.Smooth(0.08f, 0.35f, System.Math.Abs(sinLat));
            float vE = 28f * (cl.Wester / 7f);
            // Away from the equator the flow runs along the isobars. In the north it keeps the
            // deeper Low to its left: a deeper Low to the north gives eastward wind.
            float geoE = System.Math.Sign(lat) * vE * cN * strength;
            float geoN = -System.Math.Sign(lat) * vE * cE * strength;
            // Near the equator, where strength is small, the flow runs toward the deeper Low at
            // half speed.
            geoE += (vE * 0.5f) * cE * (1f - strength);
            geoN += (vE * 0.5f) * cN * (1f - strength);

            float uE = driftE + geoE;
            float uN = driftN + geoN;

            // Sea and land breeze across a coastline.
            if (w.Body.ocean && b.Land > 0.02f && b.Land < 0.98f)
            {
                // The land gradient across 80 km, pointing toward land.
                float gE = w.Land(lat, lon + dO) - w.Land(lat, lon - dO);
                float gN = w.Land(lat + dL, lon) - w.Land(lat - dL, lon);
                float gm = Noise.Sqrt(gE * gE + gN * gN);
                if (gm > 0.001f)
                {
                    // By day instability pushes the wind toward land; at night it pushes 1.2 m/s
                    // toward the sea.
                    float push = Breeze * b.Inst - 1.2f * (1f - Noise.Smooth(-0.1f, 0.2f, b.SunUp));
                    uE += push * gE / gm;
                    uN += push * gN / gm;
                }
            }

            // The day's calm: quiet nights, livelier fair days, a floor under moist air.
            float night = Noise.Smooth(-0.1f, 0.25f, b.SunUp);
            float fair = Noise.Smooth(0.05f, 0.6f, b.SunUp);
            float cm = Noise.Smooth(0.35f, 0.75f, b.M);
            // At fair 0 the factor is NightNear (0.12); at fair 1 it is 0.3 in dry air and 1 in
            // moist air. The climate's and the point's calm then scale it.
            float calm = (NightNear + (FairDayNear + (1f - FairDayNear) * cm - NightNear) * fair)
                         * cl.Calm * b.Calm;
            // Moist air keeps at least 60% of its calm.
            calm = System.Math.Max(calm, 0.6f * cm * cl.Calm * b.Calm);
            // Windy pulls the factor toward the full climate value.
            calm += (cl.Calm * b.Calm - calm) * b.Windy;
            // The ocean is windier than the land.
            if (w.Body.ocean && b.Land < 0.98f)
                calm += (System.Math.Max(calm, 0.8f * cl.Calm * b.Calm) - calm) * (1f - b.Land);
            uE *= calm;
            uN *= calm;

            // A held breeze is a demand: the wind is raised to it where it is weaker.
            if (b.HeldBreeze > 0.1f)
            {
                // The held breeze is a minimum speed, scaled by the climate's calm and at least
                // 0.2 of the point's.
                float m = Noise.Sqrt(uE * uE + uN * uN);
                float want = b.HeldBreeze * cl.Calm * System.Math.Max(b.Calm, 0.2f);
                if (m < want)
                {
                    // A near-still wind takes the drift's east or west sense, with a slight
                    // northward part.
                    float ue = m > 0.3f ? uE / m : (b.DriftE >= 0f ? 1f : -1f), un = m > 0.3f ? uN / m : 0.25f;
                    float um = Noise.Sqrt(ue * ue + un * un);
                    uE = ue / um * want;
                    uN = un / um * want;
                }
            }

            // Cell outflow: a radial ring of wind around each cell; its peak feeds the gusts.
            float squallPeak = 0f;
            float gustE = 0f, gustN = 0f;
            foreach (Keystone.WeatherCell c in col.Cells)
            {
                // The distance in cell radii.
                float dist = (float)(Distance(w, lat, lon, c.Latitude, c.Longitude) / c.Radius);
                // A ring of outflow that peaks 1.25 radii out and is quiet inside 0.15 radii. It
                // is 13 m/s for thunder cells and 7.15 m/s for others, times strength.
                float squallStr = 13f * c.Strength * (c.Thunder ? 1f : 0.55f)
                    * (float)System.Math.Exp(-(dist - 1.25f) * (dist - 1.25f) / 0.8f)
                    * Noise.Smooth(0.15f, 0.6f, dist);
                if (squallStr > 0.05f)
                {
                    float te, tn;
                    Toward(c.Latitude, c.Longitude, lat, lon, out te, out tn);
                    uE += squallStr * te;
                    uN += squallStr * tn;
                    gustE += squallStr * te;
                    gustN += squallStr * tn;
                }
                // The gust peak within about 2.75 radii: 3.2·strength for thunder cells,
                // 1.6·strength for others.
                squallPeak = System.Math.Max(squallPeak, c.Strength
                    * (c.Thunder ? 3.2f : 1.6f) * Noise.Clamp01(2.2f - dist * 0.8f));
            }

            // The tropical cyclones' own wind.
            float cycPeak = 0f;
            // Cyclone winds join the mean. Their peak scales down the jet.
            foreach (Cyclone cyc in Violent.Cyclones(w, ut))
            {
                float cycE, cycN;
                float cycWind = Violent.CycloneWind(w, cyc, lat, lon, out cycE, out cycN);
                if (cycWind <= 0f) continue;
                uE += cycE; uN += cycN;
                cycPeak = System.Math.Max(cycPeak, cycWind);
            }

            // The squall lines' wind, on top.
            List<Squall> lines = Violent.Squalls(w, ut);
            // Squall-line winds are measured as the change they make, and that change counts as
            // gust.
            float beforeE = uE, beforeN = uN;
            foreach (Squall line in lines) Violent.SquallWind(w, line, lat, lon, ref uE, ref uN, ref squallPeak);
            gustE += uE - beforeE;
            gustN += uN - beforeN;
            // The steady wind without the cells' and squalls' gusts.
            float steadyE = uE - gustE, steadyN = uN - gustN;
            // Dust needs wind: at least 4 + 20·Dust, applied to both the full and the steady wind.
            if (b.Dust > 0.05f)
            {
                float want = 4f + 20f * b.Dust;
                Dusty(ref uE, ref uN, want);
                Dusty(ref steadyE, ref steadyN, want);
            }

            // WindScale comes from Sample (WindStrength, or whatever Overrides set it to).
            float scale = b.WindScale;
            col.UE = uE * scale;
            col.UN = uN * scale;
            float oE, oN, oSig, weight;
            // An override pulls the surface wind toward its own wind, by its weight.
            bool hot = Overrides.Wind(w, lat, lon, out oE, out oN, out oSig, out weight);
            if (hot)
            {
                col.UE += (oE * WindStrength - col.UE) * weight;
                col.UN += (oN * WindStrength - col.UN) * weight;
            }

            // The boundary layer: power-law profile, height and Ekman veer.
            col.Alpha = 0.13f + 0.17f * (1f - night) + 0.04f * b.Land;
            // The boundary layer is 300 m deep, and up to 1200 m over land with night at 1.
            col.Hbl = 300f + 900f * night * (0.5f + 0.5f * b.Land);
            // The veer in radians across the boundary layer, turning opposite ways in the two
            // hemispheres.
            col.Veer = System.Math.Sign(lat) * -0.35f * strength;

            // The jet stream above, with slow wobbles of its speed and direction.
            float jet = cl.Bands > 0f ? cl.Bands * (float)System.Math.Cos(lat * Deg * 6)
                : cl.Jet * (Noise.Bump(absLat, 40f, 22f) - 0.25f * (1f - Noise.Smooth(15f, 30f, absLat)));
            float wobE = Drifting(w, lat, lon, ut, 900e3, 8 * 3600.0, 47, 2, b.DriftE);
            float wobN = Drifting(w, lat, lon, ut, 900e3, 8 * 3600.0, 53, 2, b.DriftE);
            // With cycPeak 0, 1.2 times the surface wind is carried up into the jet, and the jet's
            // own share is full. A cyclone shifts the upper wind toward its own flow.
            float carry = 1.2f - 0.85f * cycPeak;
            float jetShare = 1f - cycPeak;
            col.JE = ((jet + cl.Jet * 0.55f * wobE) * jetShare + uE * carry) * scale;
            col.JN = (cl.Jet * 0.35f * wobN * jetShare + uN * carry) * scale;
            // The jet without the gust part, used by the code reading AE and AN.
            col.AE = col.JE + (steadyE - uE) * carry * scale;
            col.AN = col.JN + (steadyN - uN) * carry * scale;
            col.JetH = cl.JetHeight;

            // An occasional shear layer at a random height.
            float shear = Noise.Smooth(0.72f, 0.95f, 0.5f + Drifting(w, lat, lon, ut, 700e3, 6 * 3600.0, 59, 2, b.DriftE));
            if (shear > 0.01f)
            {
                // A six-hour slot sets the shear layer's direction and height.
                uint slot = (uint)System.Math.Floor(ut / 21600.0);
                float angle = 6.2831855f * Noise.Unit(Noise.Hash(slot ^ w.Seed ^ 1911u));
                col.ShearE = cl.Jet * 0.5f * shear * (float)System.Math.Cos(angle) * scale;
                col.ShearN = cl.Jet * 0.5f * shear * (float)System.Math.Sin(angle) * scale;
                // Between 35% and 95% of the jet's height.
                col.ShearH = cl.JetHeight * (0.35f + 0.6f * Noise.Unit(Noise.Hash(slot ^ w.Seed ^ 2457u)));
            }

            // Turbulence inputs: ground, storms, cloud and free air.
            float speed = Noise.Sqrt(col.UE * col.UE + col.UN * col.UN) * 0.93f;
            float rough = (0.75f + 0.45f * b.Land) * cl.Rough;
            // Ground gusts come from wind over rough ground plus daytime heating over land, with a
            // 0.1 floor.
            col.SigGround = (0.1f * speed * rough + 0.9f * b.Inst * b.Land * night + 0.1f) * GustStrength;
            if (hot)
                col.SigGround += (oSig * GustStrength - col.SigGround) * weight;
            col.SigStorm = squallPeak * GustStrength;

            // Build reuses the same Base and cell list.
            col.Here = Build(w, lat, lon, ut, ref b, col.Cells);
            col.Here.Wind = new Vector3d(col.UE, col.UN, 0);
            // Sentinels when there is no low cloud, so Sigmas' in-cloud test never passes.
            col.LowBase = col.Here.Low.Cover > 0.05f ? col.Here.Low.Base : 1e9f;
            col.LowTop = col.Here.Low.Cover > 0.05f ? col.Here.Low.Top : -1e9f;
            // Cumulonimbus gives 4, cumulus 1.6 and other layers 0.8, times cover of at least 0.3.
            col.SigCloud = (col.Here.Low.Kind == Keystone.CloudKind.Cumulonimbus ? 4f
                           : col.Here.Low.Kind == Keystone.CloudKind.Cumulus ? 1.6f : 0.8f)
                           * System.Math.Max(col.Here.Low.Cover, 0.3f) * GustStrength * cl.Rough;
            col.SigAloft = 0.35f * GustStrength * cl.Rough;

            float sigW, lengthU, lengthW;
            // Gusts at 10 m above the ground.
            col.Here.Gusts = Sigmas(col, b.Ground + 10.0, 10f, out sigW, out lengthU, out lengthW);
            col.RefE = col.UE;
            col.RefN = col.UN;
            col.B = b;
            return col;
        }

        // Mean wind (east, north) in m/s at an altitude above sea and a height above ground: the
        // power law and Ekman veer in the boundary layer, blending into the jet above it, fading
        // past the jet and toward the top of the atmosphere.
        public static Vector3 Mean(Column col, double altitude, float aboveGround)
        {
            // Heights below 0.5 m are treated as 0.5 m.
            float z = aboveGround < 0.5f ? 0.5f : aboveGround;
            float e, n;
            if (z <= col.Hbl)
            {
                // The power law from 10 m. At 100 m with Alpha 0.13 the factor is 10^0.13 ≈ 1.35.
                float power = (float)System.Math.Pow(z / 10f, col.Alpha);
                // The veer grows linearly to its full angle at the top of the boundary layer.
                float turn = col.Veer * z / col.Hbl;
                float ct = (float)System.Math.Cos(turn);
                float st = (float)System.Math.Sin(turn);
                e = (col.UE * ct - col.UN * st) * power;
                n = (col.UE * st + col.UN * ct) * power;
            }
            else
            {
                // Above the boundary layer, start from its top value.
                float power = (float)System.Math.Pow(col.Hbl / 10f, col.Alpha);
                float ct = (float)System.Math.Cos(col.Veer);
                float st = (float)System.Math.Sin(col.Veer);
                float topE = (col.UE * ct - col.UN * st) * power;
                float topN = (col.UE * st + col.UN * ct) * power;
                // The boundary layer's top in altitude above sea.
                float top = (float)(altitude - aboveGround) + col.Hbl;
                // Blends from the layer's top to the jet height, over at least 500 m.
                float up = Noise.Smooth(top, System.Math.Max(top + 500f, col.JetH), (float)altitude);
                // Beyond the jet a Gaussian fade: at 1.7 times the jet height it is e^-1 ≈ 0.37,
                // and it never drops below 0.25.
                float fade = (float)altitude > col.JetH
                    ? (float)System.Math.Exp(-((altitude - col.JetH) / (0.7 * col.JetH)) * ((altitude - col.JetH) / (0.7 * col.JetH)))
                    : 1f;
                e = (topE + (col.JE - topE) * up) * System.Math.Max(fade, 0.25f);
                n = (topN + (col.JN - topN) * up) * System.Math.Max(fade, 0.25f);
                if (col.ShearE != 0f || col.ShearN != 0f)
                {
                    // A step that switches the shear on from 400 m below ShearH to 400 m above it,
                    // so it applies at every height above that.
                    float layer = Noise.Smooth(col.ShearH - 400f, col.ShearH + 400f, (float)altitude);
                    e += col.ShearE * layer;
                    n += col.ShearN * layer;
                }
                // The wind fades from 55% to 90% of the atmosphere's depth.
                float ceiling = 1f - Noise.Smooth((float)(col.W.Depth * 0.55), (float)(col.W.Depth * 0.9), (float)altitude);
                e *= ceiling;
                n *= ceiling;
            }
            return new Vector3(e, n, 0f);
        }

        // Standard deviations of the horizontal and vertical gusts and their length scales at a
        // height: the low-altitude relations below, blending into free air and cloud above 300 m.
        public static float Sigmas(Column col, double altitude, float aboveGround, out float sigW,
            out float lengthU, out float lengthW)
        {
            // Heights below 1 m are treated as 1 m.
            float z = aboveGround < 1f ? 1f : aboveGround;
            float feet = z * 3.28084f;
            // Feet, clamped to 10–1000.
            float hf = feet < 10f ? 10f : feet > 1000f ? 1000f : feet;
            // At 100 ft the ratio is 0.177 + 0.0823 = 0.259.
            float ratio = 0.177f + 0.000823f * hf;
            float sw = col.SigGround;
            // At 100 ft, ratio^0.4 ≈ 0.58, so sigU ≈ 1.72·SigGround.
            float sigU = sw / (float)System.Math.Pow(ratio, 0.4);
            // The vertical length scale is the height, up to 300 m.
            float lw = System.Math.Min(z, 300f);
            // At 100 ft, ratio^1.2 ≈ 0.198, giving about 505 ft or 154 m, capped at 533 m.
            float lu = System.Math.Min(hf / (float)System.Math.Pow(ratio, 1.2) / 3.28084f, 533f);
            // From 300 m to 700 m above the ground the values blend to free air.
            float lift = Noise.Smooth(300f, 700f, z);
            float alt = (float)altitude;
            // Counts as in cloud from 100 m below the base to 200 m above the top.
            float found = alt > col.LowBase - 100f && alt < col.LowTop + 200f ? 1f : 0f;
            float aloft = col.SigAloft + col.SigCloud * found;
            sigU += (aloft - sigU) * lift;
            sw += (aloft - sw) * lift;
            lu += (533f - lu) * lift;
            lw += (533f - lw) * lift;
            // Storm gusts set a floor, 80% of it for the vertical.
            sigU = System.Math.Max(sigU, col.SigStorm);
            sw = System.Math.Max(sw, col.SigStorm * 0.8f);
            sigW = sw;
            lengthU = lu;
            lengthW = lw;
            return sigU;
        }

        /// <summary>
        /// Raises the moisture in Sample, and sets the dust and outbreak thresholds.
        /// </summary>
        public static volatile float Often = 0.25f;

        // The switch that takes the usual weather away.
        public static volatile bool OldCover = false;
        /// <summary>
        /// Divides every period and cycle length, floored at 0.05.
        /// </summary>
        public static volatile float Pace = 1f;

        /// <summary>
        /// Sample's WindScale and the override wind's scale.
        /// </summary>
        public static volatile float WindStrength = 1f;
        /// <summary>
        /// Scales every gust term in Make.
        /// </summary>
        public static volatile float GustStrength = 1f;

        /// <summary>
        /// Applied at the end of Sample.
        /// </summary>
        public static volatile bool FogOn = true, DustOn = true;

        // Which bodies the weather applies to.
        public static System.Func<CelestialBody, bool> Allowed = b => true;

        /// <summary>
        /// The entries at positions 14–18 are the Held constants.
        /// </summary>
        public static readonly string[] Choices = new[]
        {
            "As it comes",
            "Clear",
            "Fair",
            "Cloudy",
            "Overcast",
            "Rain",
            "Storm",
            "Fog",
            "Snow",
            "Windy",
            "Dust storm",
            "Freezing rain",
            "Ice pellets",
            "Hailstorm",
            "Downburst",
            "Tornado",
            "Waterspout",
            "Hurricane",
            "Squall line",
        };

        // How far a planet's cloud climatology pulls the base moisture field.
        public static volatile float Climatology = 1f;
        /// <summary>
        /// Scales the cloud anomaly before Climatology blends it into the zonal moisture.
        /// </summary>
        public static volatile float ClimateGain = 0.7f;
        public static volatile float ClimateShift = 0f;

        /// <summary>
        /// The domain warp amount passed as `pulled`. Zero turns the warp off, and the high deck
        /// uses 1.5 times it.
        /// </summary>
        public static volatile float Warp = 1f;

        // The game's time warp rate.
        internal static float WarpRate = 1f;

        /// <summary>
        /// Guards regions, cache, both next indices and makingAhead.
        /// </summary>
        private static readonly object cacheLock = new object();

        /// <summary>
        /// One cached cell list, keyed on the world's reference, the box indices and the ten-second
        /// slot.
        /// </summary>
        private sealed class Region
        {
            public World W;
            public int A, B;
            public long T;                          // ut / 10
            /// <summary>
            /// Filled once by MakeRegion and then handed to every caller without a copy.
            /// </summary>
            public readonly List<Keystone.WeatherCell> Cells = new List<Keystone.WeatherCell>();
        }

        // Every cell of the world at one moment, binned into squares, so a frame's many queries read
        // their neighbourhoods rather than rescanning the lattice.
        public sealed class Atlas
        {
            /// <summary>
            /// The world and moment are fixed at construction, and every query reads this snapshot.
            /// </summary>
            private readonly World w;
            private readonly double ut;
            private readonly List<Kept>[] squares;
            private readonly int rows, columns;
            private readonly double square;
            /// <summary>
            /// Reused buffers: At clears and refills them on each call, so one Atlas serves one
            /// caller at a time.
            /// </summary>
            private readonly List<Kept> found = new List<Kept>();
            private readonly List<Keystone.WeatherCell> near = new List<Keystone.WeatherCell>();

            // The number of cells binned; -1 when the world is too large to bin.
            public readonly int Storms = -1;

            /// <summary>
            /// Builds the whole-world scan once, so each At call reads only the nearby squares.
            /// </summary>
            public Atlas(World world, double moment)
            {
                w = world;
                ut = moment;
                double span = w.Radius / CellBox;
                // No storms and nothing held: no cell anywhere.
                if (w.Climate.Storms <= 0 && !StormsHeld) { Storms = 0; return; }
                // Too many boxes to walk: queries fall back to the plain cell scan.
                if (span > 64) return;
                // Squares about 36 km across, at least 1°. With R = 600 km: 3.44°, giving 53 rows
                // and 105 columns.
                square = System.Math.Max(1.0, 36e3 / (w.Radius * Deg));
                rows = System.Math.Max(1, (int)System.Math.Ceiling(180.0 / square));
                columns = System.Math.Max(1, (int)System.Math.Ceiling(360.0 / square));
                squares = new List<Kept>[rows * columns];
                double cycle = CellCycle / (Pace <= 0.05f ? 0.05f : Pace);
                // The same box range as AllCells.
                int ball = (int)System.Math.Ceiling(span) + 2;
                Storms = 0;
                for (int l = 0; l < 2; l++)
                {
                    double since;
                    uint seed;
                    Cycle(w, l, ut, cycle, out since, out seed);
                    for (int x = -ball; x <= ball; x++)
                        for (int y = -ball; y <= ball; y++)
                            for (int z = -ball; z <= ball; z++)
                            {
                                uint h;
                                float through;
                                double cLat, cLon;
                                float cDrift;
                                if (!Born(w, x, y, z, seed, since, cycle, span,
                                    out h, out through, out cLat, out cLon, out cDrift))
                                    continue;
                                Keystone.WeatherCell cell;
                                if (!Grown(w, h, through, cLat, cLon, cDrift, ut, out cell))
                                    continue;
                                // Cells are binned by where they are now, after drift.
                                int at = Row(cell.Latitude) * columns + Column(cell.Longitude);
                                if (squares[at] == null) squares[at] = new List<Kept>();
                                // Order records the scan position, so At can return cells in the
                                // order Cells would.
                                squares[at].Add(new Kept { Cell = cell, Order = Storms });
                                Storms++;
                            }
                }
                // The squall-line and held cells join the same squares after the lattice's.
                List<Keystone.WeatherCell> held = new List<Keystone.WeatherCell>();
                // Squall-line cells join the squares, then the held cell.
                Violent.SquallCells(w, 0, 0, 1e9, ut, held);
                HeldCells(w, 0, 0, System.Math.PI * w.Radius, ut, held);
                for (int i = 0; i < held.Count; i++)
                {
                    int at = Row(held[i].Latitude) * columns + Column(held[i].Longitude);
                    if (squares[at] == null) squares[at] = new List<Kept>();
                    squares[at].Add(new Kept { Cell = held[i], Order = Storms });
                    Storms++;
                }
            }

            private int Row(double lat)
            {
                // Latitudes are clamped into the first or last row.
                int j = (int)((lat + 90.0) / square);
                return j < 0 ? 0 : j >= rows ? rows - 1 : j;
            }

            private int Column(double lon)
            {
                // Longitudes wrap around.
                int k = Noise.Floor((lon + 180.0) / square) % columns;
                return k < 0 ? k + columns : k;
            }

            public Keystone.WeatherHere At(double lat, double lon)
            {
                Base b = Sample(w, lat, lon, ut);
                near.Clear();
                // Squares is null either because the world is too large (Storms −1, which falls
                // back to the lattice scan) or because no cell can exist (Storms 0).
                if (squares == null)
                {
                    if (Storms != 0) Cells(w, lat, lon, 25000, ut, near);
                }
                else if (Storms > 0)
                {
                    // The neighbouring rows, and as many columns as the latitude's shrinking
                    // squares need, walked in the cells' original order.
                    double ceiling = System.Math.Min(90.0, System.Math.Abs(lat) + square);
                    // Measured at the square's edge nearest the pole, where the squares are
                    // narrowest.
                    double cosEdge = System.Math.Cos(ceiling * Deg);
                    int center = Row(lat), v = Column(lon);
                    // The number of columns on each side. With cosEdge 0.5 it is 2, and near the
                    // pole every column is walked.
                    int spread = cosEdge <= 0.05 ? columns : (int)System.Math.Ceiling(1.0 / cosEdge);
                    // When the spread covers every column, each is walked once.
                    bool around = 2 * spread + 1 >= columns;
                    int west = around ? 0 : v - spread, east = around ? columns - 1 : v + spread;
                    double perDegree = w.Radius * Deg;   // metres per degree
                    found.Clear();
                    for (int i = System.Math.Max(0, center - 1); i <= System.Math.Min(rows - 1, center + 1); i++)
                        for (int j = west; j <= east; j++)
                        {
                            // Wraps the column index.
                            List<Kept> box = squares[i * columns + ((j % columns) + columns) % columns];
                            if (box == null) continue;
                            for (int k = 0; k < box.Count; k++)
                            {
                                Keystone.WeatherCell cell = box[k].Cell;
                                // The same 25 km as Make, plus up to 9 km of cell radius.
                                double reach = 25e3 + System.Math.Min(9e3, cell.Radius);
                                // Latitude first, then the great-circle distance.
                                if ((cell.Latitude - lat) * perDegree > reach + 100) continue;
                                // A cheap cut on latitude before the great-circle distance.
                                if ((cell.Latitude - lat) * perDegree < -reach - 100) continue;
                                if (Distance(w, lat, lon, cell.Latitude, cell.Longitude) > reach) continue;
                                // Insert by the cell's order so the result keeps the scan's order.
                                int place = found.Count;
                                while (place > 0 && found[place - 1].Order > box[k].Order) place--;
                                // Insertion keeps found sorted by Order, so a cell reaching two
                                // squares is still placed in scan order.
                                found.Insert(place, box[k]);
                            }
                        }
                    for (int i = 0; i < found.Count; i++) near.Add(found[i].Cell);
                }
                // Build works on the same list and Base that Layers would use.
                return Build(w, lat, lon, ut, ref b, near);
            }

            /// <summary>
            /// A cell together with its scan position.
            /// </summary>
            private struct Kept
            {
                public Keystone.WeatherCell Cell;
                public int Order;
            }
        }
    }
}
