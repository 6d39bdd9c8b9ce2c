using System;
using System.Collections.Generic;

namespace NaturalWeather
{
    // Mid-latitude lows, carried east along the westerlies on either side of the equator, each
    // forming, winding up and filling over its own life.

    // One life, in the planet's own frame.
    internal sealed class Low
    {
        public int Id;
        public double Lat;           // centre: 36°-59° from the equator on its own side
        public double Lon;
        public float Pole;           //   1 north of the line, -1 south of it
        public float Size;           // radius, a share of the world's reach that grows over its life
        public float Now;            // how it presses, 0 before it forms and after it has filled
        public float Wound;          // 0 young and open, 1 spun and wound
        public float Bend;           // how far the long arm bends back
    }

    internal static class Lows
    {
        const double Deg = Math.PI / 180.0;
        // Tracks on each side of the equator.
        const int Tracks = 4;
        // The base lifetime in world time, stretched by Model.Pace.
        const double Life = 50400;

        // Recent answers, remembered by world, five-second step and the settings that shape them.
        static readonly Kept[] kept = new Kept[4];
        static readonly object locker = new object();
        static readonly List<Low> none = new List<Low>();

        // Whether a low is turned and warped around its centre, or drawn as it stands.
        public static volatile bool Flow = true;

        /// <summary>
        /// The same list goes to every caller on a world without lows, as a kept list does to every
        /// caller in its step; changing one changes later answers.
        /// </summary>
        public static List<Low> None { get { return none; } }

        public static List<Low> At(World w, double ut)
        {
            // Time is cut into five-second steps and Make runs at the step's start, so every ut in
            // one step gets the same list; ut 12.3 and 14.9 both give step 2, built at ut 10.
            long t = (long)Math.Floor(ut / 5.0);
            float often = Model.Often, pace = Model.Pace;
            lock (locker)
                for (int i = 0; i < kept.Length; i++)
                    if (kept[i] != null && kept[i].W == w && kept[i].T == t && kept[i].Often == often && kept[i].Pace == pace)
                        return kept[i].List;
            // Built outside the lock so a slow Make does not hold up other lookups; two callers
            // missing at once may each build and store an entry.
            Kept k = new Kept { W = w, T = t, Often = often, Pace = pace, List = Make(w, t * 5.0, often, pace) };
            lock (locker)
            {
                // Four slots reused in turn, so the oldest entry is overwritten; keptNext is only
                // touched under the lock.
                kept[keptNext] = k;
                keptNext = (keptNext + 1) % kept.Length;
            }
            return k.List;
        }
        static int keptNext;

        // The farthest a low reaches, from its own centre: scaled by the spin, at most 0.4 of a radius.
        public static double Reach(World w)
        {
            // This also catches zero, negative and NaN spin.
            if (!(w.Spin > 0)) return 0.4 * w.Radius;
            return Math.Min(72.92 / (2.0 * Math.PI / w.Spin), 0.4 * w.Radius);
        }

        // Whether the climate can start lows: westerlies, wet air and water, no band pattern,
        // no full deck, and a spinning world.
        public static bool Has(World w)
        {
            Climate c = w.Climate;
            return c.Wester > 0.5f && c.Wet >= 0.5f && c.Water > 0 && c.Bands <= 0 && c.Deck <= 0.5f && w.Spin > 0;
        }

        static List<Low> Make(World w, double ut, float often, float pace)
        {
            Climate c = w.Climate;
            if (!Has(w)) return none;
            List<Low> lows = new List<Low>();
            // The pace stretches every life; two sides times four tracks.
            double paced = pace <= 0.05f ? 0.05f : pace;
            // Pace is floored at 0.05, so the period is at most 50400 / 0.05 = 1,008,000; at pace
            // 1 it is 50400.
            double period = Life / paced;
            double reach = Reach(w);
            for (int side = 0; side < 2; side++) for (int track = 0; track < Tracks; track++)
            {
                // Each track's period and its offset into it, from the world's seed.
                uint tr = Noise.Hash(track, side, w.Seed ^ 0x10E5C7u);
                // 0.70-0.95 of the full period.
                double every = period * (0.70 + 0.25 * Noise.Unit(Noise.Hash(tr ^ 1u)));
                double off = Noise.Unit(Noise.Hash(tr ^ 2u)) * every;
                // The latest start at or before ut. Starts further back than this loop reaches are
                // at least 3 × 0.70 = 2.1 periods old, past the longest life of 1.25 periods.
                int first = Noise.Floor((ut - off) / every);
                for (int i = first - 2; i <= first; i++)
                {
                    // The product overflows and wraps in the default unchecked context; only its
                    // bits matter as a hash key.
                    uint h = Noise.Hash(tr ^ (uint)(i * -1640531527));
                    // Only some start, more of them the higher Often is.
                    if (Noise.Unit(Noise.Hash(h ^ 3u)) > 0.5f + 0.9f * often) continue;
                    double t0 = off + i * every;
                    // Its life, 0.8-1.25 of the period.
                    double len = period * (0.8 + 0.45 * Noise.Unit(Noise.Hash(h ^ 4u)));
                    double age = ut - t0;
                    if (age < 0 || age > len) continue;
                    float phase = (float)(age / len);
                    // Born at 36-50 degrees, anywhere in longitude.
                    double bornLat = 36 + 14 * Noise.Unit(Noise.Hash(h ^ 5u));
                    double bornLon = 360.0 * Noise.Unit(Noise.Hash(h ^ 6u)) - 180;
                    // Drifting nine degrees poleward over its life.
                    double lat = bornLat + 9 * phase;
                    // Carried at 1.5-2.2 times the westerlies.
                    float speed = (float)((1.5 + 0.7 * Noise.Unit(Noise.Hash(h ^ 7u))) * c.Wester);
                    // East along its latitude for its age.
                    double lon = bornLon + speed * age / (w.Radius * Math.Max(0.25, Math.Cos((bornLat + 4.5 * phase) * Deg))) / Deg;
                    // Wraps into -180..180; % keeps the dividend's sign, hence the second +360.
                    // -190 becomes -10, then 350, then 170.
                    lon = ((lon + 180) % 360 + 360) % 360 - 180;
                    lows.Add(new Low
                    {
                        Id = (int)(h & 0x7fffffff),
                        Lat = side == 0 ? lat : -lat,
                        Lon = lon,
                        Pole = side == 0 ? 1f : -1f,
                        Size = (float)(reach * (0.6 + 0.25 * Noise.Unit(Noise.Hash(h ^ 8u)))
                                       * (0.7 + 0.4 * Noise.Smooth(0, 0.45f, phase))),
                        Now = Noise.Smooth(0, 0.18f, phase) * (1 - Noise.Smooth(0.72f, 1, phase))
                              * (0.65f + 0.35f * Noise.Unit(Noise.Hash(h ^ 9u))),
                        Wound = Noise.Smooth(0.1f, 0.85f, phase),
                        Bend = 0.15f + 0.3f * Noise.Unit(Noise.Hash(h ^ 10u)),
                    });
                }
            }
            return lows;
        }

        // One low as the climate of one point gives.
        public static void Of(World w, Low storm, double lat, double lon, ref float wet, ref float front,
            ref float dry, ref float cells, ref float low)
        {
            if (storm.Now <= 0.01f) return;
            // How far, in its own sizes.
            float d = (float)(Model.Distance(w, lat, lon, storm.Lat, storm.Lon) / storm.Size);
            // At 4.5 sizes the pressure bell is exp(-20.25 / 2.25) = exp(-9), about 0.0001.
            if (d > 4.5f) return;                    // every term is out far before here
            // East and north toward it, north turned toward its own pole.
            float te, n;
            Model.Toward(storm.Lat, storm.Lon, lat, lon, out te, out n);
            // The south's north is flipped so one set of shapes serves both sides, poleward always
            // positive.
            float east = d * te, north = d * n * storm.Pole;
            // The pressure, a broad bell around the centre.
            low = Math.Max(low, storm.Now * (float)Math.Exp(-(d * d) / 2.25f));

            // The carry: turned around the centre, more near it and the more wound it is, warped
            // by noise, with a noise mask for how wet the carried parts are.
            float water = 1;
            if (Flow)
            {
                // The turn in radians: 1.1 to 2.7 at the centre, down to 0.22 of that at 2 sizes.
                float turn = (1.1f + 1.6f * storm.Wound) * (float)Math.Exp(-d * 0.75f);
                float co = (float)Math.Cos(turn), si = (float)Math.Sin(turn);
                float e2 = east * co + north * si, n2 = -east * si + north * co;
                uint sp = (uint)storm.Id;
                float wx = 0.9f * Noise.Perlin(e2 * 0.9, n2 * 0.9, 0.37, sp ^ 0x51u)
                         + 0.3f * Noise.Perlin(e2 * 2.6, n2 * 2.6, 1.9, sp ^ 0x52u);
                float wy = 0.9f * Noise.Perlin(e2 * 0.9, n2 * 0.9, 4.1, sp ^ 0x53u)
                         + 0.3f * Noise.Perlin(e2 * 2.6, n2 * 2.6, 5.3, sp ^ 0x54u);
                east = e2 + 0.42f * wx;
                north = n2 + 0.42f * wy;
                // d is taken again after the warp so the ring follows it; the mask below uses the
                // turned but unwarped point.
                d = (float)Math.Sqrt(east * east + north * north);
                float mask = Noise.Fbm(e2 * 2.2, n2 * 2.2, 7.7, 3, sp ^ 0x55u);
                water = 0.45f + 0.55f * Noise.Smooth(-0.32f, 0.3f, mask);
            }

            float head = Ellipse(east, north, 0, 0.32f, 0.95f, 0.78f, 0.5f) * (0.7f + 0.3f * storm.Wound);
            // A ring spiralling around the centre, longer the more wound the storm is.
            float ang = (float)Math.Atan2(north, east);
            // Atan2 gives -π..π; this measures the angle from -0.35 round to 2π - 0.35.
            float gap = ang >= -0.35f ? ang : ang + 2 * (float)Math.PI;
            float gap1 = -0.35f + (float)Math.PI * (1.15f + 0.85f * storm.Wound);
            float moat = 0;
            for (int i = 0; i < 2; i++)
            {
                float tg = gap + i * 2 * (float)Math.PI;
                // Later turns only lie further along.
                if (tg > gap1) break;
                // Half-turns along the spiral. At f = 1 the ring sits at 0.7 sizes, 0.32 wide, at
                // 0.875 strength.
                float f = (tg - -0.35f) / (float)Math.PI;
                float ring = 1.2f - 0.5f * f, width = Math.Max(0.45f - 0.13f * f, 0.08f);
                float off = (d - ring) / width;
                moat = Math.Max(moat, (float)Math.Exp(-off * off) * (1 - 0.125f * f));
            }
            float bridge = Ellipse(east, north, 1.2f, 0.3f, 1.1f, 0.95f, 0.55f);
            // The two arms: a short one to the east, and the front bending back to the south-west.
            float dist1 = Line(east, north, 0.55f, -0.15f, 1.1f, 0, 1.7f, 0.2f, 1.7f, 0.2f, out float along1);
            float bend = storm.Bend;
            float dist2 = Line(east, north, 0.55f, -0.15f, 0.3f - 0.2f * bend, -0.85f, -0.05f - 0.6f * bend, -1.6f,
                -0.4f - 1.2f * bend, -2.35f, out float along);
            float arm1 = (float)Math.Exp(-(dist1 / 0.24f) * (dist1 / 0.24f)) * (1 - 0.3f * along1);
            // The front thickens from 0.2 to 0.3 sizes along its length.
            float th = 0.2f + 0.1f * along;
            float arm2 = (float)Math.Exp(-(dist2 / th) * (dist2 / th)) * (1 - 0.35f * along);
            // The outer parts and the dry slot are cut where the front and wet parts lie, so they
            // do not overlap them.
            float east2 = Ellipse(east, north, 1, -1, 0.95f, 0.9f, 0.6f) * (1 - arm2);
            float west = Ellipse(east, north, -0.15f, -0.55f, 0.55f, 0.5f, 0.6f)
                         * (0.5f + 0.5f * storm.Wound) * (1 - moat) * (1 - arm2) * (1 - 0.7f * head);
            float quad = Ellipse(east, north, -1.35f, -0.75f, 1.25f, 1.4f, 0.7f) * (1 - west) * (1 - arm2);

            // The patch's wetness from all its parts, the mask thinning the carried ones.
            float comb = 0.8f + 0.2f * water;
            // Parts combine by the largest, never adding, so the wetness stays at or below 0.95.
            float wetness = Math.Max(Math.Max(moat * 0.95f * comb, head * 0.92f),
                Math.Max(bridge * 0.86f * water, Math.Max(arm2 * 0.9f * comb, arm1 * 0.9f * water)));
            wetness = Math.Max(wetness, Math.Max(east2 * 0.64f * water, quad * 0.6f * water));

            // Each output is a running maximum, so Of can be called once per storm in any order on
            // values that start at zero.
            wet = Math.Max(wet, storm.Now * wetness);
            front = Math.Max(front, storm.Now * Math.Max(arm2, 0.55f * arm1));
            dry = Math.Max(dry, storm.Now * west);
            cells = Math.Max(cells, storm.Now * quad);
        }

        static float Smooth(float a, float b, float x) { return Noise.Smooth(a, b, x); }

        static float Ellipse(float x, float y, float cx, float cy, float rx, float ry, float soft)
        {
            float dx = (x - cx) / rx, dy = (y - cy) / ry;
            return 1f - Smooth(1f - soft, 1f, (float)Math.Sqrt(dx * dx + dy * dy));
        }

        // Distance to the three-piece line, and the fraction of the way along of the
        // closest point.
        static float Line(float x, float y, float ax, float ay, float bx, float by, float cx, float cy,
            float dx, float dy, out float along)
        {
            float best = float.MaxValue;
            along = 0;
            Piece(x, y, ax, ay, bx, by, 0, ref best, ref along);
            Piece(x, y, bx, by, cx, cy, 1, ref best, ref along);
            Piece(x, y, cx, cy, dx, dy, 2, ref best, ref along);
            // along runs 0 to 1 over three pieces; halfway along the second gives (1 + 0.5) / 3 =
            // 0.5.
            along /= 3;
            return best;
        }

        static void Piece(float x, float y, float ax, float ay, float bx, float by, int k, ref float best, ref float along)
        {
            float vx = bx - ax, vy = by - ay, len2 = vx * vx + vy * vy;
            // A piece of zero length counts from its start point.
            float t = len2 > 1e-9f ? Math.Max(0, Math.Min(1, ((x - ax) * vx + (y - ay) * vy) / len2)) : 0;
            float nx = ax + t * vx - x, ny = ay + t * vy - y;
            float dist = (float)Math.Sqrt(nx * nx + ny * ny);
            // On a tie the earlier piece keeps the point.
            if (dist < best) { best = dist; along = k + t; }
        }

        sealed class Kept
        {
            public World W;
            public long T;
            public float Often;
            public float Pace;
            public List<Low> List;
        }
    }
}
