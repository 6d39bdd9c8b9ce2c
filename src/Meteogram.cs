/*
 * Builds a one-day forecast for one point off the main thread, then shows it as a picture and a
 * TAF. Tick polls the single background task. When the task is done, Tick copies its pixels into
 * one reused texture and makes it the shown result. Tick starts a new run when nothing is shown,
 * the point has moved more than 5e3 from the last one or to another world, or thirty seconds of
 * real time have passed. Make samples the model at 97 quarter-hour slots, then hands those slots
 * to the private Draw, which paints the four panels, and to Taf, which writes the text. The public
 * Draw only reads the last finished result and the texture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// A day of the weather at a point: a meteogram (the temperature and its dew
    /// point over pressure, cloud, falling weather and wind) the way the
    /// forecasting sites draw it, and under it a TAF, the aviation forecast, the
    /// way a weather office writes it: the weather now, then the changes it
    /// expects and when, and "PROB" for the chances.
    ///
    /// Both come from one array of slots, a quarter of an hour apart up to a day
    /// ahead. Made on a background thread.
    /// </summary>
    ///
    internal static class Meteogram
    {
        /// <summary>
        /// Span is one day in seconds. With Step at 900 s that gives 86400 / 900 = 96 intervals and
        /// 97 slots.
        /// </summary>
        private const int Width = 900, Height = 400;
        private const double Span = 24 * 3600;
        private const double Step = 900;                   // seconds a slot

        /// <summary>
        /// Shown is the last finished result and is all the GUI reads. Work is the run in progress;
        /// Tick starts a new one only when work is null, so at most one runs at a time.
        /// </summary>
        private static Made shown;
        private static Task<Made> work;
        private static Texture2D texture;
        private const int Left = 44, Right = 40, Top = 8;
        /// <summary>
        /// The four panels from top to bottom: temperature and pressure (rows 8 to 148), cloud (158
        /// to 214), rain and snow (222 to 304), and wind (312 to 392).
        /// </summary>
        private static readonly int[] PanelTop = { Top, 158, 222, 312 };
        private static readonly int[] PanelHigh = { 140, 56, 82, 80 };
        /// <summary>
        /// Set to -100 so the thirty-second test already passes on the first Tick and after Shut.
        /// </summary>
        private static float madeAt = -100;

        /// <summary>
        /// Frees the texture and forgets both the result and the run. A run still going is left
        /// alone, and since work is now null its result is never picked up.
        /// </summary>
        public static void Shut()
        {
            if (texture != null) { UnityEngine.Object.Destroy(texture); texture = null; }
            shown = null; work = null; madeAt = -100f;
        }

        /// <summary>Make it, on a background thread, where wanted (nothing shown
        /// yet, the craft moved more than 5 km or to another world, or every
        /// thirty seconds).</summary>
        public static void Tick(World w, double lat, double lon, double ut)
        {
            // Result is read only after IsCompleted, so the main thread never waits on the task.
            if (work != null && work.IsCompleted)
            {
                if (!work.IsFaulted)
                {
                    Made made = work.Result;
                    // The texture is created once, on the main thread, and reused. HideAndDontSave
                    // keeps the engine from cleaning it up, so Shut destroys it explicitly.
                    if (texture == null)
                    {
                        texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.hideFlags = HideFlags.HideAndDontSave;
                    }
                    texture.SetPixels32(made.Pixels);
                    texture.Apply(false);
                    // Once uploaded, the pixels go back to the canvas pool, and nulling them stops
                    // a second use.
                    Canvas.Free(made.Pixels);          // its picture made; pooled, not garbage
                    made.Pixels = null;
                    shown = made;
                }
                else Weather.Log("the forecast failed: " + work.Exception?.GetBaseException());
                // Cleared on success and on failure alike, so a failed run is tried again when the
                // next condition is met.
                work = null;
            }
            // The world is compared by reference. The distance is taken from the point of the
            // result shown, not the point of a run still in progress.
            bool away = shown != null && (!ReferenceEquals(shown.W, w) ||
                Model.Distance(w, lat, lon, shown.Lat, shown.Lon) > 5e3);
            // MadeAt is stamped when a run starts, so the thirty seconds count from the start of
            // the last run, not its end.
            if (work == null && (shown == null || away || UnityEngine.Time.realtimeSinceStartup - madeAt > 30f))
            { madeAt = UnityEngine.Time.realtimeSinceStartup;
                work = Task.Run(() => Make(w, lat, lon, ut));
            }
        }

        /// <summary>
        /// Runs on the thread pool and calls Model and Synoptic for every slot and every neighbour
        /// point, so those calls must work off the main thread. Returns the slots, the drawn pixels
        /// with their labels and scales, and the TAF.
        /// </summary>
        private static Made Make(World w, double lat, double lon, double ut)
        {
            Stopwatch timer = Stopwatch.StartNew();
            // 86400 / 900 + 1 = 97 slots, so the last one falls at exactly +24 h.
            int slots = (int)(Span / Step) + 1;       // the day, and the end of it
            Made m = new Made { W = w, Lat = lat, Lon = lon, Ut = ut, Slots = new Slot[slots] };
            // One list is reused for every slot and cleared each time. Model.Cells fills it for a
            // reach of 37e3 round the point, and Near narrows it again for each point sampled.
            List<WeatherCell> cells = new List<WeatherCell>();
            // The declination is read once and held for the whole day.
            float declination = (float)w.SunLat;

            for (int i = 0; i < slots; i++)
            {
                double t = ut + i * Step;
                cells.Clear();
                Model.Cells(w, lat, lon, 37e3, t, cells);
                Base b = Model.Sample(w, lat, lon, t);
                // Build takes b by ref, so the slot stores b as Build leaves it.
                WeatherHere here = Model.Build(w, lat, lon, t, ref b, Near(w, lat, lon, cells));
                Column column = Model.ColumnAt(w, lat, lon, t);
                // Speed is the length of the east and north components of the column's wind.
                float wind = Mathf.Sqrt(column.UE * column.UE + column.UN * column.UN);

                // the chance of rain: this point and eight round it, 12 km out, that have it.
                int wet = here.Rain > 0.03f ? 1 : 0;
                // The eight neighbours lie 12e3 out at bearings 0°, 45°, … 315°. The latitude
                // offset is distance over radius, turned into degrees. The longitude offset is
                // also divided by cos(lat), floored at 0.05 so it stays finite near the poles; at
                // 60° the cosine is 0.5, which doubles the offset. Chance is wet / 9, so 3 wet
                // points out of 9 give 0.33.
                for (int p = 0; p < 8; p++)
                {
                    double bearing = p * Math.PI / 4;
                    double pLat = lat + 12e3 * Math.Cos(bearing) / w.Radius * 180 / Math.PI;
                    double pLon = lon + 12e3 * Math.Sin(bearing) / (w.Radius * Math.Max(0.05, Math.Cos(lat * Math.PI / 180))) * 180 / Math.PI;
                    Base pb = Model.Sample(w, pLat, pLon, t);
                    // A neighbour counts as wet by the same 0.03 rain threshold as the centre
                    // point.
                    if (Model.Build(w, pLat, pLon, t, ref pb, Near(w, pLat, pLon, cells)).Rain > 0.03f) wet++;
                }

                // the sun above the horizon or not.
                float sunLon = (float)(w.SunLon - 360.0 * (t - w.SunAt) / Math.Max(w.Day, 1));
                // This is the cosine of the sun's zenith angle, sin φ sin δ + cos φ cos δ cos(hour
                // angle); a positive value means day. With lat 0, declination 0 and lon equal to
                // sunLon it is 1, with the sun overhead.
                double sun = Math.Sin(lat * Math.PI / 180) * Math.Sin(declination * Math.PI / 180)
                    + Math.Cos(lat * Math.PI / 180) * Math.Cos(declination * Math.PI / 180) * Math.Cos((lon - sunLon) * Math.PI / 180);

                // Kelvin becomes °C. Cover counts only for layers of a real kind. Fall is 50 ×
                // rain², so rain 0.2 gives 2. From is where the wind comes from: a wind blowing
                // east (UE > 0, UN = 0) gives atan2(-1, 0) = -90°, which wraps to 270°.
                m.Slots[i] = new Slot
                {
                    Ut = t, H = here, B = b,
                    T = here.Temperature - 273.15f,
                    Td = Synoptic.DewPoint(b, here) - 273.15f,
                    P = Synoptic.Pressure(w, lat, lon, t, b),
                    Low = here.Low.Kind != CloudKind.None ? here.Low.Cover : 0,
                    Mid = here.Middle.Kind != CloudKind.None ? here.Middle.Cover : 0,
                    High = here.High.Kind != CloudKind.None ? here.High.Cover : 0,
                    Fall = 50f * here.Rain * here.Rain, Snow = here.Snow,
                    Mix = here.Freezing + here.Pellets, Storm = here.Storm,
                    Wind = wind, Gust = wind + 2.5f * here.Gusts,
                    From = Mathf.Repeat(Mathf.Atan2(-column.UE, -column.UN) * Mathf.Rad2Deg, 360),
                    Chance = wet / 9f,
                    Seeing = here.Seeing,
                    Day = sun > 0
                };
            }

            // the chance of rain or snow taken as the hour's highest.
            for (int i = 0; i < slots; i++)
            {
                // Each slot takes the highest chance in its hour of four slots. For example, 0.11,
                // 0.33, 0.22 and 0 all become 0.33. The slots are overwritten in place, but any
                // value already replaced is that same maximum, so the result does not change. Slot
                // 96 stands alone in hour 24, which is why the loop is bounded by Math.Min(slots,
                // …).
                int hour = i / 4;
                float chance = 0;
                for (int k = hour * 4; k < Math.Min(slots, hour * 4 + 4); k++) chance = Mathf.Max(chance, m.Slots[k].Chance);
                m.Slots[i].Chance = chance;
            }

            // Draw fills Pixels, Labels and the scales. Taf reads only the slots.
            Draw(m);
            m.Taf = Taf(w, lat, lon, m.Slots);
            m.Said = "Made in " + timer.ElapsedMilliseconds + " ms.";
            return m;
        }

        /// <summary>The cells within reach of the point.</summary>
        ///
        private static List<WeatherCell> Near(World w, double lat, double lon, List<WeatherCell> all)
        {
            // Keeps each cell whose centre lies within its radius plus 2e3 of the point, in a new
            // list each call.
            List<WeatherCell> near = new List<WeatherCell>();
            foreach (WeatherCell c in all)
                if (Model.Distance(w, lat, lon, c.Latitude, c.Longitude) < c.Radius + 2e3) near.Add(c);
            return near;
        }

        // --- The meteogram (a texture set by pixel, the way a map is) ------------

        private static void Draw(Made m)
        {
            // The local functions below read tlo, thi, plo, phi, fhi and whi, which are set
            // further down. Each must therefore be called only after its range is set.
            Slot[] s = m.Slots;
            int n = s.Length;
            float plotW = Width - Left - Right;
            float tlo, thi, plo, phi, fhi, whi;

            // Slot k sits at Left + 816·k/96, so k = 48 falls at x = 452.
            float X(int k) { return Left + plotW * k / (n - 1); }                                                          // the time along
            // The y axis grows downward, so 1 − fraction puts higher values higher up. The 0.1
            // floor stops a flat range from dividing by zero.
            float TempY(float t) { return PanelTop[0] + PanelHigh[0] * (1 - (t - tlo) / Mathf.Max(0.1f, thi - tlo)); }     // temperature, down
            float PressureY(float p) { return PanelTop[0] + PanelHigh[0] * (1 - (p - plo) / Mathf.Max(0.1f, phi - plo)); } // pressure, down
            // Fall and wind are clamped to their panel. Their tops, fhi and whi, are never below 2
            // and 5.
            float FallY(float f) { return PanelTop[2] + PanelHigh[2] * (1 - Mathf.Clamp01(f / fhi)); }                    // rain or snow
            float WindY(float v) { return PanelTop[3] + PanelHigh[3] * (1 - Mathf.Clamp01(v / whi)); }                    // wind and its gusts

            Canvas c = new Canvas(Width, Height);
            c.Fill(new Color(0.07f, 0.08f, 0.10f));
            // the night shaded; a grid line every hour, stronger every three.
            for (int i = 0; i + 1 < n; i++)
                for (int k = 0; k < PanelTop.Length; k++)
                    FillRect(c, X(i), PanelTop[k], X(i + 1), PanelTop[k] + PanelHigh[k], s[i].Day ? new Color(0.13f, 0.14f, 0.17f) : new Color(0.05f, 0.05f, 0.08f));
            // Every 4 slots is an hour and every 12 is three hours. The three-hour lines are
            // brighter and labelled "now", "+3 h" … "+24 h" along the bottom.
            for (int i = 0; i < n; i += 4)
            {
                bool on = i % 12 == 0;
                for (int k = 0; k < PanelTop.Length; k++) c.Line(X(i), PanelTop[k], X(i), PanelTop[k] + PanelHigh[k], new Color(1, 1, 1, on ? 0.16f : 0.06f), 1);
                if (on) m.Labels.Add(new WeatherMap.Label { X = X(i) - 14, Y = 390, Text = i == 0 ? "now" : "+" + (i / 4) + " h", Colour = new Color(0.8f, 0.8f, 0.8f) });
            }

            // the temperature's range, whole degrees, a little beyond itself.
            tlo = float.MaxValue; thi = float.MinValue;
            // The low end takes in the dew point and the high end only the temperature. Both are
            // rounded outward to even degrees with one more added, so 1.7…11.2 becomes -1…13.
            foreach (Slot y in s) { tlo = Mathf.Min(tlo, Mathf.Min(y.T, y.Td)); thi = Mathf.Max(thi, y.T); }
            tlo = Mathf.Floor(tlo / 2) * 2 - 1; thi = Mathf.Ceil(thi / 2) * 2 + 1;
            // the pressure's too, whole hectopascals, labelled on the right edge.
            plo = float.MaxValue; phi = float.MinValue;
            // The range is centred on the middle, and span is at least 6 hPa: 1008.3…1010.1 gives
            // mid 1009.2 and span 6, so 1006.2…1012.2.
            foreach (Slot y in s) { plo = Mathf.Min(plo, y.P); phi = Mathf.Max(phi, y.P); }
            float mid = (plo + phi) * 0.5f, span = Mathf.Max(6, phi - plo + 2);
            plo = mid - 0.5f * span; phi = mid + 0.5f * span;
            // Stored in Made with the rest of the result.
            m.TLo = tlo; m.THi = thi; m.PLo = plo; m.PHi = phi;
            // The label step widens with the range: 14 degrees gives a step of 5, and more than 24
            // gives 10.
            float ts = thi - tlo > 24 ? 10 : thi - tlo > 10 ? 5 : 2;
            // The 0 °C line is drawn brighter than the others.
            for (float t = Mathf.Ceil(tlo / ts) * ts; t <= thi; t += ts)
            { c.Line(Left, TempY(t), Width - Right, TempY(t), new Color(1, 1, 1, Mathf.Abs(t) < 0.01f ? 0.35f : 0.08f), 1);
                m.Labels.Add(new WeatherMap.Label { X = 4, Y = TempY(t), Text = t.ToString("F0") + "°", Colour = new Color(1, 0.6f, 0.5f) }); }
            // Pressure labels go on even hectopascals, every 2, or every 4 when the span is over
            // 14.
            for (float p = Mathf.Ceil(plo / 2) * 2; p <= phi; p += span > 14 ? 4 : 2)
                m.Labels.Add(new WeatherMap.Label { X = Width - Right + 4, Y = PressureY(p), Text = p.ToString("F0"), Colour = new Color(0.85f, 0.85f, 0.85f) });

            List<Vector2> temperature = new List<Vector2>(), td = new List<Vector2>(), pr = new List<Vector2>();
            for (int i = 0; i < n; i++) { temperature.Add(new Vector2(X(i), TempY(s[i].T))); td.Add(new Vector2(X(i), TempY(s[i].Td))); pr.Add(new Vector2(X(i), PressureY(s[i].P))); }
            c.Lines(pr, new Color(0.85f, 0.85f, 0.85f, 0.7f), 1.2f, 5, 3); // the pressure, dashes
            c.Lines(td, new Color(0.35f, 0.85f, 0.4f), 1.8f);       // the dew point
            c.Lines(temperature, new Color(1, 0.35f, 0.3f), 2.2f);           // the temperature

            // cloud, in three bands, high to low, paler and more solid the more cover.
            float band = PanelHigh[1] / 3f;
            // The three rows run high, middle, low from the top, each 56 / 3 ≈ 18.7 px, inset 1
            // px. Cover of 0.5 gives alpha 0.25 + 0.375 = 0.625.
            for (int i = 0; i + 1 < n; i++)
            {
                float[] v = { s[i].High, s[i].Mid, s[i].Low };
                for (int k = 0; k < 3; k++)
                {
                    float cov = Mathf.Clamp01(v[k]);
                    if (cov < 0.03f) continue;
                    FillRect(c, X(i), PanelTop[1] + k * band + 1, X(i + 1), PanelTop[1] + (k + 1) * band - 1,
                        new Color(0.55f + 0.40f * cov, 0.56f + 0.40f * cov, 0.6f + 0.38f * cov, 0.25f + 0.75f * cov));
                }
            }

            // rain and snow, bars up to a rounded top of the day's most, and
            // triangles for thunder.
            fhi = 2;
            // The top is at least 2 and rounds up to a whole number, then to fives above 5, then
            // to tens above 20: 3.3 → 4, 7 → 10, 23 → 30.
            foreach (Slot x in s) fhi = Math.Max(fhi, x.Fall);
            fhi = fhi > 20 ? Mathf.Ceil(fhi / 10) * 10 : fhi > 5 ? Mathf.Ceil(fhi / 5) * 5 : Mathf.Ceil(fhi);
            m.FHi = fhi;
            // Freezing rain or ice pellets take priority over snow, and snow over rain. Thunder
            // puts a triangle at the top of the panel.
            for (int i = 0; i + 1 < n; i++)
            {
                Slot x = s[i];
                if (x.Fall > 0.05f)
                {
                    Color col = x.Mix > 0.3f ? new Color(0.95f, 0.45f, 0.75f) : x.Snow > 0.5f ? new Color(0.85f, 0.9f, 1) : new Color(0.3f, 0.6f, 1);
                    FillRect(c, X(i) + 0.5f, FallY(x.Fall), X(i + 1) - 0.5f, PanelTop[2] + PanelHigh[2], col);
                }
                if (x.Storm > 0.25f)
                {
                    float cx = 0.5f * (X(i) + X(i + 1));
                    c.Triangle(new Vector2(cx - 3, PanelTop[2] + 2), new Vector2(cx + 3, PanelTop[2] + 2), new Vector2(cx, PanelTop[2] + 8), new Color(1, 0.85f, 0.2f));
                }
            }
            // Each hour's dot sits at its middle slot, i + 2, which is clamped to slot 96 for the
            // last hour. A chance of 1 reaches the panel top, level with the "100%" label.
            for (int i = 0; i < n; i += 4)     // the chance, a dot each hour
            {
                float cx = X(Math.Min(n - 1, i + 2));
                float yv = PanelTop[2] + PanelHigh[2] * (1 - s[i].Chance);
                c.Disc(cx, yv, 2, new Color(0.6f, 0.9f, 1f, 0.95f));
            }
            m.Labels.Add(new WeatherMap.Label { X = 4, Y = PanelTop[2] + 2, Text = fhi.ToString("F0") + " mm", Colour = new Color(0.55f, 0.75f, 1) });
            m.Labels.Add(new WeatherMap.Label { X = Width - Right + 4, Y = PanelTop[2] + 2, Text = "100%", Colour = new Color(0.6f, 0.9f, 1) });
            // At least 5 and rounded up to fives: a 12.3 gust gives 15.
            whi = 5;
            foreach (Slot x in s) whi = Mathf.Max(whi, x.Gust);
            whi = Mathf.Ceil(whi / 5) * 5;
            m.WHi = whi;
            List<Vector2> wv = new List<Vector2>(), wg = new List<Vector2>();
            for (int i = 0; i < n; i++) { wv.Add(new Vector2(X(i), WindY(s[i].Wind))); wg.Add(new Vector2(X(i), WindY(s[i].Gust))); }
            c.Lines(wg, new Color(0.95f, 0.8f, 0.4f, 0.8f), 1.2f, 4, 3); // the gusts, dashes
            c.Lines(wv, new Color(1, 0.95f, 0.6f), 2f);                  // the wind, line
            // arrow the wind's way every hour, pointing where it blows.
            for (int i = 0; i < n; i += 4)
            {
                if (s[i].Wind < 0.5f) continue;
                float a = s[i].From * Mathf.Deg2Rad;
                // In screen coordinates with y down, From 270° gives (1, 0), pointing right. From
                // 0° gives (0, 1), pointing down. The arrow points the way the wind blows.
                Vector2 dir = new Vector2(-Mathf.Sin(a), Mathf.Cos(a)), centre = new Vector2(X(Math.Min(n - 1, i + 2)), PanelTop[3] + PanelHigh[3] - 10);
                Vector2 tip = centre + dir * 7, tail = centre - dir * 7;
                Vector2 side = new Vector2(dir.y, -dir.x);
                c.Line(tail.x, tail.y, tip.x, tip.y, new Color(0.9f, 0.9f, 0.9f), 1.3f);
                c.Triangle(tip + dir * 2, tip - dir * 3 + side * 3, tip - dir * 3 - side * 3, new Color(0.9f, 0.9f, 0.9f));
            }
            m.Labels.Add(new WeatherMap.Label { X = 4, Y = PanelTop[3] + 2, Text = whi.ToString("F0") + " m/s", Colour = new Color(1, 0.92f, 0.6f) });

            // The pixel array passes to Made, and Tick returns it to the pool once uploaded.
            m.Pixels = c.Rows();
            c.Free();
            m.Width = Width; m.Height = Height;
        }

        /// <summary>
        /// Covers whole pixels from floor of the start to ceiling of the end, clipped to the
        /// canvas: x0 44 and x1 52.5 cover columns 44 to 52.
        /// </summary>
        private static void FillRect(Canvas c, float x0, float y0, float x1, float y1, Color colour)
        {
            for (int y = Mathf.Max(0, Mathf.FloorToInt(y0)); y < Mathf.Min(c.H, Mathf.CeilToInt(y1)); y++)
                for (int x = Mathf.Max(0, Mathf.FloorToInt(x0)); x < Mathf.Min(c.W, Mathf.CeilToInt(x1)); x++)
                    c.Put(x, y, colour, 1f);
        }

        // --- The TAF, written from the forecast ----------------------------------

        private static string Taf(World w, double lat, double lon, Slot[] s)
        {
            // The header gives the station, the issue time and the valid period, then the groups
            // at the first slot. Each later hour is compared with the hour the last FM group
            // started (last holds the hour, last * 4 the slot), not with the hour before. Slow
            // drift therefore builds up until it crosses a threshold. Where nothing has changed, a
            // PROB30 or PROB40 TSRA group is written for that hour when the chance is at least
            // 0.3, there is storm, and the current groups carry no TS. The text ends with '='.
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            string from = Synoptic.DayTime(s[0].Ut), to = Synoptic.DayTime(s[s.Length - 1].Ut);
            b.Append("TAF ").Append(Synoptic.Station(w, lat, lon)).Append(' ').Append(from).Append("Z ")
                .Append(from.Substring(0, 4)).Append('/').Append(to.Substring(0, 4)).Append(' ');
            string main = Groups(s[0]);
            b.Append(main);
            int last = 0;
            for (int i = 4; i < s.Length; i += 4)
            {
                string now = Groups(s[i]);
                if (Changed(s[last * 4], s[i]))
                {
                    b.Append("\n     FM").Append(Synoptic.DayTime(s[i].Ut)).Append(' ').Append(now);
                    last = i / 4;
                    main = now;
                }
                else if (s[i].Chance >= 0.3f && s[i].Storm > 0.1f && !main.Contains("TS"))
                    b.Append("\n     PROB").Append(s[i].Chance >= 0.4f ? "40 " : "30 ").Append(Synoptic.DayTime(s[i].Ut).Substring(0, 4))
                        .Append('/').Append(Synoptic.DayTime(s[Math.Min(s.Length - 1, i + 4)].Ut).Substring(0, 4)).Append(" TSRA");
            }
            b.Append('=');
            return b.ToString();
        }

        /// <summary>The slot's TAF groups.</summary>
        private static string Groups(Slot x) { return Synoptic.Groups(x.H, x.B, x.Wind, x.From, x.Gust); }

        /// <summary>A change worth a new group: the wind turning 30° or more
        /// when over ten knots, its speed changing by ten knots, the visibility
        /// changing band, rain or snow or a storm starting or ending, or the
        /// cloud base changing band.</summary>
        ///
        private static bool Changed(Slot a, Slot b)
        {
            // DeltaAngle takes the short way round, so 350° to 20° is 30°. 1.94384 converts m/s to
            // knots, so ten knots is about 5.14 m/s.
            float turn = Mathf.Abs(Mathf.DeltaAngle(a.From, b.From));
            if (Mathf.Max(a.Wind, b.Wind) * 1.94384f > 10 && turn >= 30) return true;                         // the wind's direction
            if (Mathf.Abs(a.Wind - b.Wind) * 1.94384f >= 10) return true;                                    // the wind itself, ten knots
            if (Category(a.Seeing) != Category(b.Seeing)) return true;                                       // the seeing, a band
            if ((a.Fall > 0.3f) != (b.Fall > 0.3f) || (a.Storm > 0.25f) != (b.Storm > 0.25f)) return true;  // the weather, appearing or ending
            return Ceiling(a) != Ceiling(b);                                                                 // the cloud it makes, a base band
        }
        /// <summary>
        /// Returns the band of the lowest layer with cover at least 0.5, measured above the ground
        /// (taken as no lower than 0). A base 400 m up is 1312 ft, band 2. With no such layer, best
        /// stays at MaxValue and the band is 4.
        /// </summary>
        private static int Ceiling(Slot x)
        {
            float g = Mathf.Max(0, x.B.Ground), best = float.MaxValue;
            foreach (CloudLayer l in new[] { x.H.Low, x.H.Middle, x.H.High })
                if (l.Kind != CloudKind.None && l.Cover >= 0.5f) best = Mathf.Min(best, l.Base - g);
            float ft = best * 3.28084f;
            return ft < 500 ? 0 : ft < 1000 ? 1 : ft < 3000 ? 2 : ft < 5000 ? 3 : 4;
        }
        /// <summary>
        /// Five bands, from below 800 up to 9999 and above.
        /// </summary>
        private static int Category(float seeing)
        { return seeing < 800f ? 0 : seeing < 1500f ? 1 : seeing < 5000f ? 2 : seeing < 9999 ? 3 : 4; }

        /// <summary>
        /// Built on first use while the GUI is drawing, because GUI.skin can only be read there.
        /// </summary>
        private static GUIStyle Tag
        {
            get
            {
                if (tag == null)
                {
                    tag = new GUIStyle(UnityEngine.GUI.skin.label);
                    tag.fontSize = 10; tag.wordWrap = false; tag.padding = new RectOffset(0, 0, 0, 0);
                }
                return tag;
            }
        }
        private static GUIStyle tag;

        /// <summary>Shows the meteogram last made, with its labels, the hovered
        /// slot's weather in words, and the TAF.</summary>
        public static void Draw(World w, double lat, double lon, double ut, Rect room)
        {
            // Shown is read once, so the whole call works from one result.
            Made m = shown;
            GUILayout.Label("<b>The next day here</b> (four of Kerbin's), a quarter of an hour at a time: <color=#ff6a5a>temperature</color> and <color=#66d96e>dew point</color> (°C), <color=#d9d9d9>pressure</color> (dashes, hPa on the right); the cloud, high, middle and low; what falls, mm an hour (<color=#4d99ff>rain</color>, <color=#dbe6ff>snow</color>, <color=#f273bf>freezing rain or ice pellets</color>), the hour's <color=#99e6ff>chance</color> of it round here (dots), <color=#ffd933>thunder</color> (triangles); the <color=#fff299>wind</color> at 10 m and its gusts (dashes), arrows the way it blows. Night shaded darker.", Host.Small);
            Rect r = GUILayoutUtility.GetRect(Width, Height, GUILayout.Width(Width), GUILayout.Height(Height));
            // The texture is drawn only on Repaint, but the rect is reserved on every event so the
            // layout stays stable.
            if (Event.current.type == EventType.Repaint)
            {
                if (texture != null && m != null) UnityEngine.GUI.DrawTexture(r, texture, ScaleMode.StretchToFill, false);
                else Centre.Fill(r, new Color(0.07f, 0.08f, 0.10f));
            }
            // Until the first run is done, nothing below this line is shown.
            if (m == null) { UnityEngine.GUI.Label(new Rect(r.x + 10, r.y + 10, 300, 20), "Working out the forecast...", Host.Small); return; }
            // Label positions are relative to the picture. The -6 centres a 14-high box on the
            // point.
            foreach (WeatherMap.Label l in m.Labels) Centre.Shadowed(new Rect(r.x + l.X, r.y + l.Y - 6, 60, 14), l.Text, Tag, l.Colour);
            UnityEngine.GUI.Label(new Rect(r.x + 50, r.y + PanelTop[1] + 2, 40, 14), "high", Tag);
            UnityEngine.GUI.Label(new Rect(r.x + 50, r.y + PanelTop[1] + 20, 40, 14), "middle", Tag);
            UnityEngine.GUI.Label(new Rect(r.x + 50, r.y + PanelTop[1] + 38, 40, 14), "low", Tag);
            Vector2 at = Event.current.mousePosition;
            if (r.Contains(at))
            {
                // This inverts X(): a mouse at r.x + 452 gives 408 / 816 × 96 = 48.
                int i = Mathf.Clamp(Mathf.RoundToInt((at.x - r.x - Left) / (Width - Left - Right) * (m.Slots.Length - 1)), 0, m.Slots.Length - 1);
                Slot x = m.Slots[i];
                Centre.Fill(new Rect(r.x + Left + (Width - Left - Right) * i / (m.Slots.Length - 1), r.y, 1, Height), new Color(1, 1, 1, 0.35f));
                // Hours after the first slot, to two places: slot 5 reads +1.25 h.
                GUILayout.Label("+" + Math.Round((x.Ut - m.Ut) / 3600.0, 2) + " h: " + x.T.ToString("F0") + " °C (dew point " + x.Td.ToString("F0") +
                    "), " + x.P.ToString("F0") + " hPa; " + Centre.Words(x.H) + "; wind from " + Mathf.RoundToInt(x.From).ToString("000") + "° at " +
                    x.Wind.ToString("F0") + " m/s, gusts " + x.Gust.ToString("F0") + "; chance of rain or snow " + Mathf.RoundToInt(x.Chance * 100) + "%", Host.Small);
            }
            else GUILayout.Label("<color=#aaaaaa>Point at the forecast for an hour's weather in words.</color>", Host.Small);
            GUILayout.Label("<b>TAF</b> (the aviation forecast: from, change groups FM, PROB the chance of what follows)", Host.Small);
            GUILayout.Label("<size=13><color=#bdf2bd>" + m.Taf + "</color></size>", Host.Rich);
        }

        /// <summary>
        /// One quarter-hour: T and Td in °C, P as the pressure labels show it, Fall as 50 × rain²,
        /// Wind and Gust in m/s, and From as the bearing the wind comes from. Chance runs 0 to 1
        /// and is the hour's highest. H and B are kept for the TAF groups and the hover text.
        /// </summary>
        private sealed class Slot
        {
            public double Ut;
            public float T, Td, P;
            public float Low, Mid, High;
            public float Fall, Snow, Mix, Storm;
            public float Wind, Gust, From;
            public float Chance, Seeing;
            public bool Day;
            public WeatherHere H;
            public Base B;
        }

        /// <summary>
        /// The result of one run. Pixels is null once Tick has uploaded it.
        /// </summary>
        private sealed class Made
        {
            public World W;
            public double Lat, Lon, Ut;
            public Slot[] Slots;
            public Color32[] Pixels;
            public int Width, Height;
            public float TLo, THi, PLo, PHi, WHi, FHi;
            public readonly List<WeatherMap.Label> Labels = new List<WeatherMap.Label>();
            public string Taf = "";
            public string Said = "";
        }
    }
}
