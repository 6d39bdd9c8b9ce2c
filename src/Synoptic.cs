using System;
using System.Collections.Generic;
using System.Text;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// The synoptic picture (sea-level pressure, fronts, system tracks) and the
    /// coded and spoken weather reports. Nothing here feeds the physics — the
    /// report just names what the model has decided; that keeps it honest by
    /// construction.
    /// </summary>
    static class Synoptic
    {
        const double Deg = Math.PI / 180.0;
        public enum SystemKind { Low, Cyclone, Squall }

        /// <summary>The body's mean sea-level pressure, in hPa.</summary>
        public static float Mean(World w)
        {
            // The body gives kPa and × 10 makes hPa, so 101.325 becomes 1013.25. With no body, or
            // a zero pressure, the result is 1013.25.
            return w.Body != null && w.Body.atmospherePressureSeaLevel > 0d
                ? (float)(w.Body.atmospherePressureSeaLevel * 10.0) : 1013.25f;
        }
        static Zonal zonal;
        const float ZonalStep = 0.5f;
        static readonly object zonalLock = new object();

        sealed class Zonal
        {
            public World W;
            public float Often;
            public float[] P;
        }

        static float Density(World w)
        {
            // Surface air density in kg/m³, with 1.225 when the body gives none.
            return w.Body != null && w.Body.atmDensityASL > 0d ? (float)w.Body.atmDensityASL : 1.225f;
        }
        static float Turning(World w, double lat)
        {
            // Twice the spin rate times sin(latitude), with spin rate = 2π / Spin. A 21600 s day
            // gives 2.9e-4 s⁻¹ at 30°. A world that doesn't spin gets zero, and with it no zonal
            // departures and no swing.
            return w.Spin > 0 ? (float)(2.0 * (2.0 * Math.PI / w.Spin) * Math.Sin(lat * Deg)) : 0f;
        }

        /// <summary>The zonal pressure departure at a latitude, interpolated from the table for this world.</summary>
        static float ZonalAt(World w, double lat)
        {
            // Read once into a local, so the whole lookup uses one table even if another thread
            // swaps it.
            Zonal z = zonal;
            // The table is built once per world and published whole. The lock is taken only on a
            // miss, and the second check stops two threads both building it. Only one world is
            // held, so alternating between worlds rebuilds the table each time.
            if (z == null || !ReferenceEquals(z.W, w))
            {
                lock (zonalLock)
                {
                    z = zonal;
                    if (z == null || !ReferenceEquals(z.W, w))
                    {
                        z = new Zonal { W = w, P = MakeZonal(w) };
                        zonal = z;
                    }
                }
            }
            // ZonalStep 0.5 gives 361 entries. i is clamped to 0..359 so i + 1 stays inside the
            // table. Latitude 10.25 gives x = 200.5, which blends P[200] and P[201] half and half.
            // Latitude 90 gives i = 359 with f = 1, which reads P[360].
            double x = (lat + 90.0) / ZonalStep;
            int i = Math.Max(0, Math.Min(z.P.Length - 2, (int)Math.Floor(x)));
            float f = (float)Math.Max(0.0, Math.Min(1.0, x - i));
            return z.P[i] * (1f - f) + z.P[i + 1] * f;
        }

        // —— Pressure along a meridian in balance with the prevailing wind ————
        // Integrated from the south pole, step by step, from the turning of the
        // world and the prevailing east wind at each latitude.
        static float[] MakeZonal(World w)
        {
            int n = (int)(180.0 / ZonalStep) + 1;
            var col = new float[n];
            float rho = Density(w);
            for (int i = 1; i < n; i++)
            {
                // The midpoint latitude of each step, and h, the step's arc length in metres.
                double lat = -90.0 + (i - 0.5) * ZonalStep, h = w.Radius * (ZonalStep * Deg);
                // Balance of the pressure gradient against the turning: dp = -ρ·f·u·dy, in Pa,
                // divided by 100 for hPa. col[0], the south pole, is the zero the integration
                // starts from.
                col[i] = col[i - 1] - (float)(rho * Turning(w, lat) * Model.PrevailingEast(w, lat) * h) / 100f;
            }
            // The area-weighted mean is removed, so the planet averages back to
            // its pressure at sea level.
            double sum = 0, area = 0;
            // Cosine weights, so the near-zero weight at the poles barely counts. The 1e-9 floor
            // guards the division.
            for (int i = 0; i < n; i++) { double c = Math.Cos((-90.0 + i * ZonalStep) * Deg); sum += col[i] * c; area += c; }
            float mean = (float)(sum / Math.Max(area, 1e-9));
            for (int i = 0; i < n; i++) col[i] -= mean;
            return col;
        }

        // —— One smooth field: sea-level pressure ————
        /// <summary>Sea-level pressure, in hPa.</summary>
        public static float Pressure(World w, double lat, double lon, double ut, Base b)
        {
            float p = Mean(w) + ZonalAt(w, lat);
            // Lows take it down and highs push it up, as far as the systems' wind
            // at this latitude allows.
            float swing = Density(w) * Math.Abs(Turning(w, lat)) * Model.SystemsWind(w, lat) * 100000f / 100f;
            // swing is the balanced pressure change over 100 km for the systems' wind, in hPa.
            // With ρ 1.225, f 1e-4 and 10 m/s that is 1.2 hPa. A b.Low of 0.5 leaves the pressure
            // alone; 1 lowers it by half a swing and 0 raises it by half.
            p -= swing * (b.Low - 0.5f);
            foreach (var c in Violent.Cyclones(w, ut))
            {
                double dist = Model.Distance(w, lat, lon, c.Lat, c.Lon);
                // Cyclones farther than 40 radii of maximum wind are skipped.
                if (dist > 40 * c.Rmw) continue;
                // About 1.5·ρ·v² in Pa, divided by 100 for hPa. A 50 m/s storm in air of 1.225
                // kg/m³ gives 45.9 hPa.
                float deficit = 1.5f * Density(w) * c.Speed * c.Speed / 100f;
                // At least one metre, so the centre itself doesn't divide by zero.
                float r = (float)Math.Max(dist, 1.0);
                p -= deficit * (1f - (float)Math.Exp(-Math.Pow(c.Rmw / r, 1.5)));
            }
            return p;
        }

        /// <summary>Sea-level pressure, sampling the weather at the place first.</summary>
        public static float Pressure(World w, double lat, double lon, double ut)
        {
            return Pressure(w, lat, lon, ut, Model.Sample(w, lat, lon, ut));
        }

        /// <summary>Central pressure of a hurricane, in hPa, and its category 0–5 (-1: not one).</summary>
        public static float Central(World w, Cyclone c, double ut, out int category)
        {
            category = Category(c.Speed);
            // The field at the centre, so the zonal and system terms are included too.
            return Pressure(w, c.Lat, c.Lon, ut);
        }
        public static int Category(float speed)
        {
            float kt = speed * 1.94384f; // m/s to knots.
            // Knot thresholds: under 34 is not a named storm (-1) and 34–63 is category 0. 40 m/s
            // is 77.8 kt, which is category 1.
            return kt < 34 ? -1 : kt < 64 ? 0 : kt < 83 ? 1 : kt < 96 ? 2 : kt < 113 ? 3 : kt < 137 ? 4 : 5;
        }

        // —— What is between them — the three lines a forecast is built around ——————

        /// <summary>
        /// The three lines drawn around a low: a cold front, a warm front and an
        /// occlusion, each as a path on the sphere with its strength and the side
        /// the warm air is on.
        /// </summary>
        public static void Fronts(World w, double ut, List<Front> into)
        {
            foreach (var s in Lows.At(w, ut))
            {
                // Lows weaker than 0.15 get no fronts.
                if (s.Now < 0.15f) continue;
                // Drawn as a fixed shape relative to the low, bent by its Bend. The
                // shape is north-up; Place mirrors it for the hemisphere.
                float bend = s.Bend;
                // In units of the low's Size, x east and y toward the pole. The cold and warm
                // fronts meet at the tip. Bend swings the cold front's far end westward.
                Vector2[] cold = { new Vector2(0.55f, -0.15f), new Vector2(0.3f - 0.2f * bend, -0.85f),
                                   new Vector2(-0.05f - 0.6f * bend, -1.6f), new Vector2(-0.4f - 1.2f * bend, -2.35f) };
                Vector2[] warm = { new Vector2(0.55f, -0.15f), new Vector2(1.1f, 0f), new Vector2(1.7f, 0.2f) };
                Vector2 tip = cold[0];
                // The occlusion starts at a Wound of 0.45 and reaches full length at 0.85. At
                // 0.65, o is 0.5 and the line runs 70% of the way from the centre to the tip.
                if (s.Wound > 0.45f)
                {
                    // The cold pushing the warm up off the surface.
                    float o = Mathf.Clamp01((s.Wound - 0.45f) / 0.4f);
                    var front = new Front { Kind = FrontKind.Occluded, Low = s.Id, Strength = s.Now, Side = s.Pole };
                    int n = 8;
                    for (int i = 0; i <= n; i++)
                        front.Points.Add(Place(w, s, Vector2.Lerp(Vector2.zero, tip, i / (float)n) * (0.4f + 0.6f * o)));
                    into.Add(front);
                }
                into.Add(Along(w, s, cold, FrontKind.Cold, 1));
                into.Add(Along(w, s, warm, FrontKind.Warm, 1));
            }
        }
        static Front Along(World w, Low s, Vector2[] line, FrontKind kind, float side)
        {
            // Side is flipped by Pole, so the warm side mirrors with the hemisphere.
            var front = new Front { Kind = kind, Low = s.Id, Strength = s.Now, Side = side * s.Pole };
            int n = 6;
            // After the first segment i starts at 1, so shared corners aren't added twice: the
            // cold front has 19 points and the warm front 13.
            for (int k = 0; k < line.Length - 1; k++)
                for (int i = k == 0 ? 0 : 1; i <= n; i++)
                    front.Points.Add(Place(w, s, Vector2.Lerp(line[k], line[k + 1], i / (float)n)));
            return front;
        }
        static Vector2d Place(World w, Low s, Vector2 q)
        {
            float r = q.magnitude;
            if (Lows.Flow) // And it turns with the cyclonic spiral towards the middle.
            {
                // The turn is 1.1 + 1.6·Wound radians at the centre and dies away with distance.
                float turn = (1.1f + 1.6f * s.Wound) * (float)Math.Exp(-r * 0.75f);
                float cos = Mathf.Cos(turn), sin = Mathf.Sin(turn);
                q = new Vector2(q.x * cos - q.y * sin, q.x * sin + q.y * cos);
            }
            // Size is in metres. Multiplying by Pole mirrors the shape for the southern
            // hemisphere.
            double east = q.x * s.Size, north = q.y * s.Pole * s.Size;
            double lat = s.Lat + north / w.Radius / Deg;
            // The cosine is floored at 0.05, so near the poles longitude stretches at most
            // 20-fold.
            double lon = s.Lon + east / (w.Radius * Math.Max(0.05, Math.Cos(lat * Deg))) / Deg;
            return new Vector2d(lat, Wrap(lon));
        }
        /// <summary>
        /// Into [-180, 180). C#'s % keeps the sign of the dividend, hence the second + 360: 190
        /// becomes -170 and -190 becomes 170.
        /// </summary>
        public static double Wrap(double lon) { return ((lon + 180) % 360 + 360) % 360 - 180; }

        public sealed class Front
        {
            public FrontKind Kind;
            public int Low;
            public float Strength, Side;
            public readonly List<Vector2d> Points = new List<Vector2d>();
        }
        public enum FrontKind { Cold, Warm, Occluded }

        /// <summary>The track of a low, hurricane or squall line, sampled through time.</summary>
        public sealed class Path
        {
            public SystemKind Kind;
            public int Id;
            public readonly List<Vector2d> Points = new List<Vector2d>();
            public readonly List<double> Times = new List<double>();
            public readonly List<float> Strength = new List<float>();
        }
        /// <summary>One entry per system that lives through any of [from, to].</summary>
        public static List<Path> Paths(World w, double from, double to, double step)
        {
            var byId = new Dictionary<long, Path>();
            var all = new List<Path>();
            // The 1e-6 lets the last step reach `to` despite rounding. step has to be above zero
            // or the loop never ends.
            for (double t = from; t <= to + 1e-6; t += step)
            {
                foreach (var s in Lows.At(w, t))
                    if (s.Now > 0.05f) Add(byId, all, SystemKind.Low, s.Id, s.Lat, s.Lon, t, s.Now);
                foreach (var c in Violent.Cyclones(w, t))
                    Add(byId, all, SystemKind.Cyclone, c.Id, c.Lat, c.Lon, t, c.Speed);
                foreach (var q in Violent.Squalls(w, t))
                    if (q.Now > 0.05f) Add(byId, all, SystemKind.Squall, q.Id, q.Lat, q.Lon, t, q.Now);
            }
            return all;
        }
        static void Add(Dictionary<long, Path> byId, List<Path> list, SystemKind kind, int id,
            double lat, double lon, double t, float strength)
        {
            // The kind goes in the upper 32 bits and the id, cast to uint, in the lower, so a
            // negative id cannot sign-extend over the kind. A low and a hurricane with the same id
            // stay apart: Cyclone with id 7 gives 0x1_0000_0007.
            long key = ((long)kind << 32) | (uint)id;
            Path p;
            // all keeps the order in which systems are first seen.
            if (!byId.TryGetValue(key, out p)) { p = new Path { Kind = kind, Id = id }; byId[key] = p; list.Add(p); }
            p.Points.Add(new Vector2d(lat, lon));
            p.Times.Add(t);
            p.Strength.Add(strength);
        }

        /// <summary>
        /// Dew point, in the units of the temperature: the temperature less a
        /// depression taken from the lifted cloud base, closed up by fog and by rain.
        /// </summary>
        public static float DewPoint(Base b, WeatherHere h)
        {
            // One degree of spread for every 125 m of lifted cloud base: 1000 m gives 8°.
            float depression = Model.LiftedBase(b) / 125.0f;
            if (h.Fog > 0.3f) // The bottom of the air is the fog's own air.
                depression = Mathf.Lerp(depression, 0f, Mathf.Clamp01((h.Fog - 0.3f) / 0.4f));
            if (h.Rain > 0.05f) // A downpour is the cloud base falling to the ground.
                depression = Mathf.Min(depression, Mathf.Lerp(3f, 0.7f, Mathf.Clamp01(h.Rain * 2f)));
            // The dew point never exceeds the temperature.
            return h.Temperature - Mathf.Max(0f, depression);
        }

        // —— A weather report: a METAR ———————————————————

        /// <summary>
        /// A station's code at a place on the homeworld, "ZZZZ" anywhere there is
        /// no station.
        /// </summary>
        public static string Station(World w, double lat, double lon)
        {
            if (w.Body != null && w.Body.isHomeWorld)
            {
                // Distances in metres.
                if (Model.Distance(w, lat, lon, -0.0972, -74.5577) < 15000) return "KKSC";
                if (Model.Distance(w, lat, lon, -1.5177, -71.9) < 10000) return "KISL";
            }
            return "ZZZZ";
        }

        /// <summary>
        /// A METAR in its own groups, and the same report in words. The coded
        /// one follows the convention — wind in knots, temperatures in whole
        /// degrees, QNH in hectopascals — with the first group the day of the
        /// year, hour and minute the ut falls in ("Day 42, 15:00" is "421500Z");
        /// the words say what it means.
        /// </summary>
        public static string Metar(World w, double lat, double lon, double ut, out string words)
        {
            Base b = Model.Sample(w, lat, lon, ut);
            WeatherHere h = Model.Here(w, lat, lon, ut);
            // Ceilings are reported as height above the ground.
            float ground = Mathf.Max(0f, b.Ground);
            var codes = new StringBuilder();
            var text = new StringBuilder();
            codes.Append(Station(w, lat, lon)).Append(' ').Append(DayTime(ut)).Append("Z AUTO ");

            // Wind, from the column at this place.
            Column wind = Model.ColumnAt(w, lat, lon, ut);
            float ue = wind.UE, un = wind.UN;
            float speed = Mathf.Sqrt(ue * ue + un * un);
            float kt = speed * 1.94384f, gustKt = (speed + 2.5f * h.Gusts) * 1.94384f;
            // The reversed components give the direction the wind comes from. A wind blowing due
            // south (un < 0) gives 0°. It is rounded to the nearest ten.
            int from = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(-ue, -un) * Mathf.Rad2Deg, 360f) / 10f) * 10;
            // North is reported as 360, so 000 only ever appears in the calm group.
            if (from == 0) from = 360;
            // Under 1 kt is calm. From 1 to 3 kt the wind is variable and given no direction.
            if (kt < 1f) { codes.Append("00000KT "); text.Append("Calm. "); }
            else if (kt < 3f)
            {
                codes.Append("VRB").Append(Mathf.RoundToInt(kt).ToString("00")).Append("KT ");
                text.Append("Wind light and variable. ");
            }
            else
            {
                codes.Append(from.ToString("000")).Append(Mathf.RoundToInt(kt).ToString("00"));
                // A gust is coded only when it runs 10 kt or more above the mean.
                bool gust = gustKt - kt >= 10f;
                if (gust) codes.Append('G').Append(Mathf.RoundToInt(gustKt).ToString("00"));
                codes.Append("KT ");
                text.Append("Wind from ").Append(Compass(from)).Append(" (").Append(from.ToString("000"))
                  .Append("°) at ").Append(speed.ToString("F0")).Append(" m/s")
                  .Append(gust ? ", gusting " + (speed + 2.5f * h.Gusts).ToString("F0") + " m/s" : "")
                  .Append(". ");
            }

            // Visibility, present weather and sky.
            float vis = Mathf.Max(0f, h.Seeing);
            string wx = Weather(h, out string wxWords);
            // 1524 m is 5,000 ft. Lowest returns float.MaxValue when no layer covers half the sky,
            // so a sky without a ceiling passes.
            bool ok = vis >= 10000f && wx.Length == 0 && Lowest(h, ground, out _) > 1524f && !Towering(h);
            if (ok)
            {
                codes.Append("CAVOK ");
                text.Append("Ceiling and visibility OK: 10 km or more, no cloud below 5,000 ft, "
                    + "no storm cloud, nothing falling. ");
            }
            else
            {
                // 9999 stands for 10 km or more. Below that the visibility is cut down to 100 m,
                // so 4370 m is coded "4300".
                codes.Append(vis >= 9999f ? "9999" : (Mathf.Floor(vis / 100f) * 100f).ToString("0000")).Append(' ');
                text.Append("Visibility ")
                    .Append(vis >= 9999f ? "10 km or more" : vis >= 5000f ? (vis / 1000f).ToString("F0") + " km"
                        : vis >= 1000f ? (vis / 1000f).ToString("F1") + " km" : vis.ToString("F0") + " m")
                    .Append(". ");
                if (wx.Length > 0) { codes.Append(wx).Append(' '); text.Append(wxWords).Append(". "); }
                string cloud = Layers(h, ground, out string cloudWords);
                codes.Append(cloud.Length > 0 ? cloud : "NCD").Append(' ');
                text.Append(cloudWords.Length > 0 ? cloudWords : "No cloud detected").Append(". ");
            }

            // Temperature and dew point, as whole numbers — how they are reported.
            float temp = h.Temperature - 273.15f, dew = DewPoint(b, h) - 273.15f;
            codes.Append(Temp(temp)).Append('/').Append(Temp(dew)).Append(' ');
            // Sea-level pressure, always — a report at a station has to read off an
            // altimeter anywhere, above or below the ground.
            float slp = Pressure(w, lat, lon, ut, b);
            codes.Append('Q').Append(Mathf.RoundToInt(slp).ToString("0000"));
            text.Append("Temperature ").Append(temp.ToString("F0")).Append(" °C, dew point ")
                .Append(dew.ToString("F0")).Append(" °C; pressure ").Append(slp.ToString("F0"))
                .Append(" hPa at sea level.");

            // Remarks: the nearest thunderstorm — overhead, within ten nautical
            // miles, or far off — with its bearing, distance and drift.
            string rmk = Remarks(w, lat, lon, ut, out string rmkWords);
            if (rmk.Length > 0) { codes.Append(" RMK ").Append(rmk); text.Append(' ').Append(rmkWords); }

            words = text.ToString();
            return codes.ToString();
        }

        /// <summary>
        /// The weather groups of a TAF — wind, visibility, weather and sky —
        /// CAVOK when the sky and ground conditions allow, else the groups with
        /// NSC where there is no cloud to report.
        /// </summary>
        public static string Groups(WeatherHere h, Base b, float speed, float from, float gust)
        {
            var code = new StringBuilder();
            float kt = speed * 1.94384f, gustKt = gust * 1.94384f;
            // Here from is already the direction the wind comes from, in degrees.
            int d = Mathf.RoundToInt(Mathf.Repeat(from, 360f) / 10f) * 10;
            if (d == 0) d = 360;
            if (kt < 1f) code.Append("00000KT");
            else if (kt < 3f) code.Append("VRB").Append(Mathf.RoundToInt(kt).ToString("00")).Append("KT");
            else code.Append(d.ToString("000")).Append(Mathf.RoundToInt(kt).ToString("00"))
                     .Append(gustKt - kt >= 10f ? "G" + Mathf.RoundToInt(gustKt).ToString("00") : "")
                     .Append("KT");
            float ground = Mathf.Max(0f, b.Ground);
            float vis = Mathf.Max(0f, h.Seeing);
            string wx = Weather(h, out _);
            bool ok = vis >= 10000f && wx.Length == 0 && Lowest(h, ground, out _) > 1524f && !Towering(h);
            if (ok) { code.Append(" CAVOK"); return code.ToString(); }
            code.Append(' ').Append(vis >= 9999f ? "9999" : (Mathf.Floor(vis / 100f) * 100f).ToString("0000"));
            if (wx.Length > 0) code.Append(' ').Append(wx);
            // NSC rather than NCD: the forecast form for no cloud of note.
            code.Append(' ').Append(Layers(h, ground, out _) is string l && l.Length > 0 ? l : "NSC");
            return code.ToString();
        }

        /// <summary>ut as the day of the year, hour and minute, the coded time of a TAF or METAR.</summary>
        public static string DayTime(double ut)
        {
            // A 6-hour day and a 9203545 s year when the game's formatter isn't there.
            double day = KSPUtil.dateTimeFormatter != null ? KSPUtil.dateTimeFormatter.Day : 21600;
            double year = KSPUtil.dateTimeFormatter != null ? KSPUtil.dateTimeFormatter.Year : 9203545;
            // Floor keeps the year's remainder non-negative for a negative ut. Days count from 1.
            double yearT = ut - Math.Floor(ut / year) * year;
            int dayOfYear = (int)Math.Floor(yearT / day) + 1;
            double within = yearT - (dayOfYear - 1) * day;
            int hour = (int)Math.Floor(within / 3600), min = (int)Math.Floor((within - hour * 3600) / 60);
            return dayOfYear.ToString("00") + hour.ToString("00") + min.ToString("00");
        }

        static string Temp(float c)
        {
            int t = Mathf.RoundToInt(c);
            // Negatives take an M. A value that rounds to zero, like -0.4, gives "00", not "M00".
            return t >= 0 ? t.ToString("00") : "M" + (-t).ToString("00");
        }
        static string Compass(int deg)
        {
            return new[] { "the north", "the north-north-east", "the north-east", "the east-north-east", "the east",
                "the east-south-east", "the south-east", "the south-south-east", "the south", "the south-south-west",
                "the south-west", "the west-south-west", "the west", "the west-north-west", "the north-west",
                "the north-north-west" }[Mathf.RoundToInt(Mathf.Repeat(deg, 360f) / 22.5f) % 16];
        }
        /// <summary>The eight points of the compass, as the remarks give them.</summary>
        static string Octant(int deg)
        {
            return new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }[Mathf.RoundToInt(Mathf.Repeat(deg, 360f) / 45f) % 8];
        }

        /// <summary>The present weather in METAR groups and in the words a spoken report uses.</summary>
        static string Weather(WeatherHere h, out string words)
        {
            var codes = new List<string>();
            var said = new List<string>();
            bool storm = h.Storm > 0.25f;
            // dry is the share of the precipitation that is neither snow, freezing rain nor ice
            // pellets.
            float rain = h.Rain, dry = Mathf.Max(0, 1f - h.Snow - h.Freezing - h.Pellets);
            if (rain > 0.03f || storm)
            {
                string intn = rain > 0.6f ? "+" : rain < 0.2f ? "-" : "";
                string wordIntn = rain > 0.6f ? "heavy " : rain < 0.2f ? "light " : "";
                var body = new StringBuilder();
                var parts = new List<string>();
                if (rain > 0.03f)
                {
                    // Freezing rain is coded RA; its FZ comes from the descriptor.
                    if (h.Freezing > 0.25f) { body.Append("RA"); parts.Add("freezing rain"); }
                    else if (dry > 0.25f) { body.Append("RA"); parts.Add("rain"); }
                    if (h.Snow > 0.25f) { body.Append("SN"); parts.Add("snow"); }
                    if (h.Pellets > 0.25f) { body.Append("PL"); parts.Add("ice pellets"); }
                }
                // GR for hail of 5 mm or more, GS below.
                if (h.Hail > 0.05f) { body.Append(h.HailSize >= 5 ? "GR" : "GS"); parts.Add(h.HailSize >= 5 ? "hail of " + h.HailSize.ToString("F0") + " mm" : "small hail"); }
                // One descriptor only: a thunderstorm beats freezing, and freezing beats showers.
                string descr = storm ? "TS" : h.Freezing > 0.25f ? "FZ"
                    : h.Low.Kind == CloudKind.Cumulus || h.Low.Kind == CloudKind.Cumulonimbus ? "SH" : "";
                // Intensity goes only with precipitation, so a dry thunderstorm is a bare TS.
                if (body.Length > 0 || storm) codes.Add((body.Length > 0 ? intn : "") + descr + body);
                string what = string.Join(" and ", parts.ToArray());
                if (storm) said.Add("Thunderstorm" + (what.Length > 0 ? " with " + wordIntn + what : ""));
                else if (what.Length > 0) said.Add(Char.ToUpper((wordIntn + (descr == "SH" ? what + " showers" : what))[0])
                    + (wordIntn + (descr == "SH" ? what + " showers" : what)).Substring(1));
            }
            // Fog needs visibility under 1 km. Mist is reported below 5 km.
            if (h.Fog > 0.3f && h.Seeing < 1000f)
            {
                codes.Add(h.FogFreezes ? "FZFG" : "FG");
                said.Add(h.FogFreezes ? "Freezing fog" : "Fog");
            }
            else if (h.Seeing < 5000f && h.Fog > 0.1f) { codes.Add("BR"); said.Add("Mist"); }
            if (h.Dust > 0.2f) { codes.Add(h.Dust > 0.6f && h.Seeing < 1000 ? "DS" : "DU"); said.Add(h.Dust > 0.6f ? "Dust storm" : "Dust"); }
            words = string.Join("; ", said.ToArray());
            return string.Join(" ", codes.ToArray());
        }

        static bool Towering(WeatherHere h)
        {
            // Cumulus counts as towering when it is more than 3000 m deep.
            return h.Low.Kind == CloudKind.Cumulonimbus || (h.Low.Kind == CloudKind.Cumulus && h.Low.Top - h.Low.Base > 3000f);
        }
        static float Lowest(WeatherHere h, float ground, out bool any)
        {
            any = false;
            float lowest = float.MaxValue;
            var layers = new[] { h.Low, h.Middle, h.High };
            for (int i = 0; i < layers.Length; i++)
            {
                CloudLayer l = layers[i];
                if (l.Kind == CloudKind.None || l.Cover < 0.05f) continue;
                any = true;
                // Any layer of 0.05 cover or more sets any, but only half cover or more makes a
                // ceiling.
                if (l.Cover >= 0.5f) lowest = Mathf.Min(lowest, Mathf.Max(0f, l.Base - ground));
            }
            return lowest;
        }

        /// <summary>The cloud in METAR groups and the words a spoken report uses, from the sky the model gives.</summary>
        static string Layers(WeatherHere h, float ground, out string words)
        {
            var codes = new List<string>();
            var said = new List<string>();
            // A thick fog is obscuration: the sky is reported as hidden, and only
            // the layers well above the fog are named as cloud.
            bool blind = h.Fog > 0.5f && h.Seeing < 500f;
            // The fog's depth stands in as the vertical visibility.
            if (blind)
            {
                // Vertical visibility in hundreds of feet, at least 30 m: 30 m is 98 ft, which
                // gives "VV001".
                codes.Add("VV" + Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(h.FogDeep, 30f) * 3.28084f / 100f), 0, 999).ToString("000"));
                said.Add("the sky hidden by fog, seen up to " + Mathf.Max(h.FogDeep, 30f).ToString("F0") + " m");
            }
            var layers = new[] { h.Low, h.Middle, h.High };
            for (int i = 0; i < layers.Length; i++)
            {
                CloudLayer l = layers[i];
                if (l.Kind == CloudKind.None || l.Cover < 0.07f) continue;
                // Under fog, layers within 300 m of the ground are left out.
                if (blind && l.Base - ground < 300f) continue;
                // Never below one octa. Cover 0.07 gives 0.56, which rounds up to 1 and is coded
                // FEW.
                int octas = Mathf.Clamp(Mathf.RoundToInt(l.Cover * 8f), 1, 8);
                string amount = octas <= 2 ? "FEW" : octas <= 4 ? "SCT" : octas <= 7 ? "BKN" : "OVC";
                string amountWord = octas <= 2 ? "a few" : octas <= 4 ? "scattered" : octas <= 7 ? "broken" : "overcast";
                float baseM = Mathf.Max(0f, l.Base - ground);
                // Hundreds of feet: 1200 m is 3937 ft, coded "039".
                int hundreds = Mathf.Clamp(Mathf.RoundToInt(baseM * 3.28084f / 100f), 0, 999);
                // CB or TCU marks towering heap cloud; the words say what they mean.
                string suffix = l.Kind == CloudKind.Cumulonimbus ? "CB"
                    : l.Kind == CloudKind.Cumulus && l.Top - l.Base > 3000f ? "TCU" : "";
                codes.Add(amount + hundreds.ToString("000") + suffix);
                said.Add(amountWord + " " + Named(l.Kind) + " at "
                    + (baseM < 1000f ? baseM.ToString("F0") + " m" : (baseM / 1000f).ToString("F1") + " km")
                    + " (" + (hundreds * 100).ToString("N0") + " ft)");
            }
            // Only the first letter of the whole list is raised.
            words = said.Count > 0 ? Char.ToUpper(said[0][0]) + string.Join(", ", said.ToArray()).Substring(1) : "";
            return string.Join(" ", codes.ToArray());
        }

        public static string Named(CloudKind k)
        {
            switch (k)
            {
                case CloudKind.Cumulus: return "cumulus";
                case CloudKind.Cumulonimbus: return "cumulonimbus";
                case CloudKind.Stratus: return "stratus";
                case CloudKind.Stratocumulus: return "stratocumulus";
                case CloudKind.Nimbostratus: return "nimbostratus";
                case CloudKind.Altostratus: return "altostratus";
                case CloudKind.Altocumulus: return "altocumulus";
                case CloudKind.Cirrus: return "cirrus";
                case CloudKind.Fog: return "fog";
                case CloudKind.Dust: return "dust";
                default: return k.ToString().ToLowerInvariant();
            }
        }

        /// <summary>The nearest thunderstorm's METAR remark and its spoken form: overhead, within ten nautical miles, or distant.</summary>
        static string Remarks(World w, double lat, double lon, double ut, out string words)
        {
            var list = new List<WeatherCell>();
            // Only cells within 60 km are looked at.
            Model.Cells(w, lat, lon, 60000, ut, list);
            WeatherCell near = default(WeatherCell);
            double nearest = double.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                WeatherCell c = list[i];
                if (!c.Thunder || c.Strength < 0.25f) continue;
                double d = Model.Distance(w, lat, lon, c.Latitude, c.Longitude);
                if (d < nearest) { nearest = d; near = c; }
            }
            words = "";
            // No thunder cell means no remark and no words.
            if (nearest == double.MaxValue) return "";
            Model.Toward(lat, lon, near.Latitude, near.Longitude, out float ue, out float un);
            // atan2(east, north) gives a bearing clockwise from north.
            int bearing = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(ue, un) * Mathf.Rad2Deg, 360f));
            string oct = Octant(bearing);
            float mx = (float)near.Drift.x, my = (float)near.Drift.y;
            string mov = Mathf.Sqrt(mx * mx + my * my) > 1f
                ? " MOV " + Octant(Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(mx, my) * Mathf.Rad2Deg, 360f))) : "";
            // "the " is taken off and "ward" added, so north-east becomes "north-eastward".
            string moved = mov.Length > 0
                ? ", moving " + Compass(Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(mx, my) * Mathf.Rad2Deg, 360f))).Replace("the ", "") + "ward" : "";
            // Overhead means inside the cell's radius, or within 3 km if that is larger.
            if (nearest < Mathf.Max(near.Radius, 3000f))
            {
                words = "A thunderstorm overhead" + moved + ".";
                return "TS OHD" + mov;
            }
            if (nearest < 18520.0) // Within ten nautical miles.
            {
                words = "A thunderstorm " + (nearest / 1000.0).ToString("F0") + " km to "
                    + Compass(bearing) + moved + " (lightning within ten nautical miles).";
                return "TS " + (nearest / 1000.0).ToString("F0") + "KM " + oct + mov;
            }
            words = "Lightning far off to " + Compass(bearing) + ", " + (nearest / 1000.0).ToString("F0") + " km" + moved + ".";
            // A distant storm's remark carries no movement.
            return "LTG DSNT " + oct;
        }
    }
}
