using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// The weather centre's map: the model's cloud as a satellite sees it, its rain as a radar
    /// does, the pressure with its fronts, the wind, the lightning, the systems' paths and the
    /// temperature, over one frame of the world. Made on a worker thread into a pixel array and
    /// labels; the centre puts them on a texture and the screen.
    /// </summary>
    internal sealed class WeatherMap
    {
        [Flags]
        public enum Show { Infrared = 1, Visible = 2, Radar = 4, Pressure = 8, Wind = 16, Lightning = 32, Paths = 64, Temperature = 128 }

        /// <summary>A word on the map, in its pixels (y down); Big is a storm's or a centre's letter.</summary>
        public sealed class Label
        {
            public float X, Y;
            public string Text;
            public Color Colour;
            public bool Big;
        }

        public World W;
        public double Lat, Lon;            // the map's centre
        public double Ut, Now;             // the time shown, and the time it is
        public double Half;                // half the frame's width in metres; 0 for the whole world
        public bool Whole;
        public int Width, Height;
        public Show Layers;
        public double PlaceLat, PlaceLon;  // the craft or the space centre, marked

        public Color32[] Pixels;
        public readonly List<Label> Labels = new List<Label>();
        public ChartView View;
        public string Said = "";

        const double Deg = Math.PI / 180.0;
        const int Step = 4;                // the weather is read every fourth pixel and blended between
        const int Grid = 10;               // the pressure, every tenth

        static readonly Color Sea = new Color(0.05f, 0.09f, 0.16f), Ground = new Color(0.14f, 0.16f, 0.11f);
        static readonly Color Cold = new Color(0.435f, 0.608f, 1f), Warm = new Color(1f, 0.4f, 0.333f),
            Occluded = new Color(0.776f, 0.49f, 0.949f), SquallLine = new Color(0.914f, 0.541f, 0.902f);

        // The radar's rain scale: greens, yellow, red, then hail from 55 in magenta, purple and white.
        static readonly float[] RainAt = { 5, 20, 30, 40, 50, 55, 65, 75 };
        static readonly Color[] RainIs = { new Color(0.6f, 0.9f, 0.6f), new Color(0.15f, 0.75f, 0.2f), new Color(0.05f, 0.5f, 0.1f),
            new Color(1f, 0.9f, 0.1f), new Color(0.95f, 0.15f, 0.1f), new Color(1f, 0.2f, 0.85f), new Color(0.65f, 0.3f, 1f), Color.white };
        // Temperature at the ground, °C: violet, blue, cyan, green, yellow, red.
        static readonly float[] WarmAt = { -30, -10, 0, 10, 20, 30 };
        static readonly Color[] WarmIs = { new Color(0.55f, 0.3f, 0.85f), new Color(0.2f, 0.4f, 1f), new Color(0.3f, 0.85f, 0.95f),
            new Color(0.3f, 0.85f, 0.35f), new Color(1f, 0.9f, 0.25f), new Color(0.95f, 0.25f, 0.15f) };

        bool Has(Show s) { return (Layers & s) != 0; }

        /// <summary>
        /// Equal for two requests that would draw the same map: the centre and the place to a
        /// pixel, the times to a minute. Centre asks afresh every tick and redraws only when this
        /// changes.
        /// </summary>
        public string Key
        {
            get
            {
                // Degrees a pixel: 400 km over 500 pixels on a 600 km world is 0.076.
                double px = Whole ? 360.0 / Math.Max(1, Width) : 2 * Half / Math.Max(1, Width) / W.Radius / Deg;
                return W.Name + " " + Math.Round(Lat / px) + " " + Math.Round(Lon / px) + " " + Math.Floor(Ut / 60) + " " + Math.Floor(Now / 60) + " " + Half + " " + Whole
                    + " " + Width + "x" + Height + " " + (int)Layers + " " + Math.Round(PlaceLat / px) + " " + Math.Round(PlaceLon / px);
            }
        }

        /// <summary>Draws the map. Runs on a pool thread: no engine calls but the colour and vector math.</summary>
        public void Make()
        {
            Stopwatch timer = Stopwatch.StartNew();
            View = new ChartView(Lat, Lon, W.Radius, Half, Width, Height, Whole);
            Canvas c = new Canvas(Width, Height);
            Paint(c);
            if (Has(Show.Pressure)) { Isobars(c); Fronts(c); }
            if (Has(Show.Paths)) Tracks(c);
            if (Has(Show.Lightning)) Strikes(c);
            if (Has(Show.Wind)) Barbs(c);
            // the place itself, ringed dark under light so it shows on any colour
            if (Px(PlaceLat, PlaceLon, out Vector2 here))
            {
                c.Ring(here.x, here.y, 6f, new Color(0, 0, 0, 0.7f), 3.2f);
                c.Ring(here.x, here.y, 6f, Color.white, 1.4f);
                c.Disc(here.x, here.y, 1.6f, Color.white);
            }
            Pixels = c.Rows();
            c.Free();

            var s = new StringBuilder();
            if (Has(Show.Infrared)) s.Append("Infrared: the colder the cloud's top, the whiter; the tall storms brightest. ");
            if (Has(Show.Visible)) s.Append("Visible: the thicker the cloud, the whiter; dark where it is night. ");
            if (Has(Show.Temperature)) s.Append("Temperature at the ground: violet -30 °C, blue -10, cyan 0, green 10, yellow 20, red 30. ");
            Said = s.Append("Made in ").Append(timer.ElapsedMilliseconds).Append(" ms.").ToString();
        }

        // --- The picture: ground, satellite, temperature and radar -------------------------------------

        void Paint(Canvas c)
        {
            // The weather is read at every Step-th pixel, one node more past each edge, and blended
            // between; the atlas bins the world's cells once, so each read is only its own
            // neighbourhood. Node i reads the centre of pixel i·Step, so that pixel is exactly it.
            int nx = Width / Step + 2, ny = Height / Step + 2;
            var nodes = new Color[nx * ny];
            // Land and sea alone need no weather read.
            var atlas = (Layers & (Show.Infrared | Show.Visible | Show.Radar | Show.Temperature)) != 0 ? new Model.Atlas(W, Ut) : null;
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    View.ToPlace(i * Step + 0.5f, j * Step + 0.5f, out double lat, out double lon);
                    // The whole world's extra row lies past the pole.
                    lat = Math.Max(-90, Math.Min(90, lat));
                    nodes[j * nx + i] = Paint(atlas != null ? atlas.At(lat, lon) : default(WeatherHere), lat, lon);
                }
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int i = x / Step, j = y / Step, n = j * nx + i;
                    float fx = (x % Step) / (float)Step, fy = (y % Step) / (float)Step;
                    c.Px[y * Width + x] = Color.Lerp(Color.Lerp(nodes[n], nodes[n + 1], fx), Color.Lerp(nodes[n + nx], nodes[n + nx + 1], fx), fy);
                }
        }

        // One place's colour: land or sea, the cloud over it, its temperature, the rain.
        Color Paint(WeatherHere h, double lat, double lon)
        {
            Color col = Color.Lerp(Sea, Ground, W.Land(lat, lon));
            bool infrared = Has(Show.Infrared);
            if (infrared || Has(Show.Visible))
            {
                // From the ground up, each layer over the last. In the infrared a cloud is as bright
                // as its top is colder than the ground: a 10 km storm top white, a low deck grey;
                // cirrus lets some of what is under it through.
                foreach (CloudLayer l in new[] { h.Low, h.Middle, h.High })
                {
                    if (l.Kind == CloudKind.None || l.Cover < 0.02f) continue;
                    float v = infrared ? 0.3f + 0.7f * Mathf.Clamp01((h.Temperature - W.Temperature(lat, l.Top)) / 50f)
                                       : Mathf.Clamp01(0.5f + 0.4f * l.Water + (l.Top - l.Base) / 10000f);
                    col = Color.Lerp(col, new Color(v, v, v), l.Cover * (l.Kind == CloudKind.Cirrus ? 0.6f : 0.95f));
                }
                // Sunlight is what the visible sees by; at night a little is left to find the coasts.
                if (!infrared) col *= 0.15f + 0.85f * Noise.Smooth(-0.1f, 0.2f, W.SunUp(lat, lon, Ut, out _));
            }
            if (Has(Show.Temperature)) col = Color.Lerp(col, Scale(h.Temperature - 273.15f, WarmAt, WarmIs), 0.45f);
            // The words call rain anything over 0.03; the radar shows the same.
            if (Has(Show.Radar) && (h.Rain > 0.03f || h.Hail > 0.05f))
            {
                // The model's rain is 50·r² mm/h (as the storm list gives it), and a radar reads
                // Z = 200·R^1.6: light rain 0.1 is 18 dBZ, the heaviest 50. Hail adds its own echo
                // above 55.
                float mm = 50f * h.Rain * h.Rain;
                float dBZ = 10f * Mathf.Log(200f * Mathf.Pow(Mathf.Max(mm, 1e-4f), 1.6f), 10f);
                int kind = h.Freezing + h.Pellets > 0.3f ? 2 : h.Snow > 0.5f ? 1 : 0;
                if (h.Hail > 0.05f) { dBZ = Mathf.Max(dBZ, 55f + 20f * h.Hail); kind = 0; }
                col = Color.Lerp(col, RadarColour(Mathf.Max(5f, dBZ), kind), 0.9f);
            }
            col.a = 1f;
            return col;
        }

        /// <summary>
        /// A radar's colour for a reflectivity. Kind 0 is rain, light to heavy in greens, yellow
        /// and red, hail from 55 dBZ in magenta to white; 1 snow in blues; 2 freezing rain and ice
        /// pellets in pinks.
        /// </summary>
        public static Color RadarColour(float dBZ, int kind)
        {
            // Snow and the icy mixes rarely echo past 45, so their scales end there.
            float t = Mathf.Clamp01((dBZ - 5f) / 40f);
            if (kind == 1) return Color.Lerp(new Color(0.7f, 0.85f, 1f), new Color(0.15f, 0.25f, 0.85f), t);
            if (kind == 2) return Color.Lerp(new Color(1f, 0.78f, 0.9f), new Color(0.85f, 0.15f, 0.6f), t);
            return Scale(dBZ, RainAt, RainIs);
        }

        // A colour off a scale, blended between its steps and held at its ends.
        static Color Scale(float v, float[] at, Color[] colours)
        {
            if (v <= at[0]) return colours[0];
            for (int i = 1; i < at.Length; i++)
                if (v <= at[i]) return Color.Lerp(colours[i - 1], colours[i], (v - at[i - 1]) / (at[i] - at[i - 1]));
            return colours[colours.Length - 1];
        }

        // --- Pressure ---------------------------------------------------------------------------------------

        void Isobars(Canvas c)
        {
            // 1 hPa apart at 100 km, 2 at 400, 4 at 1600 and the world, as the legend says.
            float every = Whole || Half >= 800000 ? 4 : Half >= 200000 ? 2 : 1;
            int nx = Width / Grid + 1, ny = Height / Grid + 1;
            var p = new float[nx * ny];
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    View.ToPlace(i * Grid, j * Grid, out double lat, out double lon);
                    p[j * nx + i] = Synoptic.Pressure(W, Math.Max(-90, Math.Min(90, lat)), lon, Ut);
                }

            // Marching squares: where each level crosses the sides of each square of four nodes.
            var colour = new Color(0.92f, 0.92f, 0.96f, 0.8f);
            var cross = new List<Vector2>(4);
            var tags = new List<Vector3>();          // where figures went: x, y and the level
            void Side(int ia, int ja, float a, int ib, int jb, float b, float level)
            {
                if ((a < level) == (b < level)) return;
                float t = (level - a) / (b - a);
                cross.Add(new Vector2(Grid * (ia + (ib - ia) * t), Grid * (ja + (jb - ja) * t)));
            }
            for (int j = 0; j + 1 < ny; j++)
                for (int i = 0; i + 1 < nx; i++)
                {
                    float a = p[j * nx + i], b = p[j * nx + i + 1], d = p[(j + 1) * nx + i], e = p[(j + 1) * nx + i + 1];
                    float lo = Mathf.Min(Mathf.Min(a, b), Mathf.Min(d, e)), hi = Mathf.Max(Mathf.Max(a, b), Mathf.Max(d, e));
                    for (float level = Mathf.Ceil(lo / every) * every; level <= hi; level += every)
                    {
                        cross.Clear();
                        Side(i, j, a, i + 1, j, b, level); Side(i + 1, j, b, i + 1, j + 1, e, level);
                        Side(i + 1, j + 1, e, i, j + 1, d, level); Side(i, j + 1, d, i, j, a, level);
                        for (int k = 0; k + 1 < cross.Count; k += 2)
                        {
                            c.Line(cross[k].x, cross[k].y, cross[k + 1].x, cross[k + 1].y, colour, 1.2f);
                            // Its last two figures, once in 160 pixels of the same isobar and clear of others.
                            Vector2 m = 0.5f * (cross[k] + cross[k + 1]);
                            if (m.x < 16 || m.y < 12 || m.x > Width - 30 || m.y > Height - 12) continue;
                            bool free = true;
                            foreach (Vector3 t in tags)
                            {
                                float far = (new Vector2(t.x, t.y) - m).magnitude;
                                if (far < 30 || t.z == level && far < 160) { free = false; break; }
                            }
                            if (!free) continue;
                            tags.Add(new Vector3(m.x, m.y, level));
                            Labels.Add(new Label { X = m.x - 6, Y = m.y, Text = ((int)level % 100).ToString("00"), Colour = colour });
                        }
                    }
                }

            // H and L: a node lower (or higher) than every other within four nodes, by at least half
            // a step against the window's edge, so a flat field grows no letters.
            const int Reach = 4;
            var marks = new List<Vector3>();         // x, y and the pressure; the sign of z says high
            for (int j = Reach; j < ny - Reach; j++)
                for (int i = Reach; i < nx - Reach; i++)
                {
                    float v = p[j * nx + i], edge = 0;
                    bool low = true, high = true;
                    for (int dj = -Reach; dj <= Reach; dj++)
                        for (int di = -Reach; di <= Reach; di++)
                        {
                            if (di == 0 && dj == 0) continue;
                            float q = p[(j + dj) * nx + i + di];
                            if (q <= v) low = false;
                            if (q >= v) high = false;
                            if (Math.Abs(di) == Reach || Math.Abs(dj) == Reach) edge += q;
                        }
                    edge /= 8 * Reach;
                    if (low && edge - v >= 0.5f * every || high && v - edge >= 0.5f * every)
                        marks.Add(new Vector3(i * Grid, j * Grid, high ? v : -v));
                }
            // A tropical cyclone's core is narrower than the grid: its own centre and pressure are
            // given instead of the grid's low beside it.
            foreach (Cyclone cy in Violent.Cyclones(W, Ut))
            {
                if (!Px(cy.Lat, cy.Lon, out Vector2 at)) continue;
                marks.RemoveAll(k => k.z < 0 && (new Vector2(k.x, k.y) - at).magnitude < 40);
                float central = Synoptic.Central(W, cy, Ut, out int category);
                marks.Add(new Vector3(at.x, at.y, -central));
                Labels.Add(new Label { X = at.x - 12, Y = at.y + 29, Text = category > 0 ? "cat " + category : category == 0 ? "storm" : "", Colour = new Color(1f, 0.85f, 0.3f) });
            }
            foreach (Vector3 k in marks)
            {
                Color col = k.z < 0 ? new Color(1f, 0.42f, 0.38f) : new Color(0.45f, 0.62f, 1f);
                Labels.Add(new Label { X = k.x, Y = k.y, Text = k.z < 0 ? "L" : "H", Colour = col, Big = true });
                Labels.Add(new Label { X = k.x - 12, Y = k.y + 17, Text = Mathf.Abs(k.z).ToString("F0"), Colour = col });
            }
        }

        void Fronts(Canvas c)
        {
            var fronts = new List<Synoptic.Front>();
            Synoptic.Fronts(W, Ut, fronts);
            foreach (Synoptic.Front f in fronts)
            {
                Color col = f.Kind == Synoptic.FrontKind.Cold ? Cold : f.Kind == Synoptic.FrontKind.Warm ? Warm : Occluded;
                foreach (List<Vector2> run in Runs(f.Points))
                {
                    c.Lines(run, col, 2.2f);
                    // The symbols every 28 pixels on the side it moves to, which Side gives as the left
                    // of the way the points run (east-north; y is down here): triangles cold,
                    // half-discs warm, the two in turn occluded.
                    float next = 14, gone = 0;
                    int n = 0;
                    for (int i = 0; i + 1 < run.Count; i++)
                    {
                        float length = (run[i + 1] - run[i]).magnitude;
                        if (length < 1e-3f) continue;
                        Vector2 along = (run[i + 1] - run[i]) / length, side = new Vector2(along.y, -along.x) * f.Side;
                        for (; next <= gone + length; next += 28, n++)
                        {
                            Vector2 q = run[i] + along * (next - gone);
                            if (f.Kind == Synoptic.FrontKind.Warm || f.Kind == Synoptic.FrontKind.Occluded && n % 2 == 1) c.HalfDisc(q, 5f, side, col);
                            else c.Triangle(q - along * 5f, q + along * 5f, q + side * 7f, col);
                        }
                        gone += length;
                    }
                }
            }
            // The squall lines, dashed along their axis.
            foreach (Squall q in Violent.Squalls(W, Ut))
            {
                if (q.Now < 0.1f) continue;
                var line = new List<Vector2d>();
                for (int k = -4; k <= 4; k++) line.Add(Moved(q.Lat, q.Lon, q.AlongE * q.Length * k / 8, q.AlongN * q.Length * k / 8));
                foreach (List<Vector2> run in Runs(line)) c.Lines(run, SquallLine, 2.2f, 8, 5);
            }
        }

        // --- Paths and tracks ------------------------------------------------------------------------

        void Tracks(Canvas c)
        {
            // Lows from 6 h back to 12 h ahead, a cyclone to a day; where it has been a line, where
            // it goes dashes, a dot each 3 h. Squall lines are drawn with the fronts.
            foreach (Synoptic.Path p in Synoptic.Paths(W, Now - 6 * 3600, Now + 24 * 3600, 1800))
            {
                if (p.Kind == Synoptic.SystemKind.Squall) continue;
                bool cyclone = p.Kind == Synoptic.SystemKind.Cyclone;
                Color col = cyclone ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.55f, 0.5f);
                var been = new List<Vector2d>();
                var going = new List<Vector2d>();
                for (int i = 0; i < p.Points.Count; i++)
                {
                    // The times are summed in steps, so now is matched within a second; the point
                    // at now starts both lines.
                    double t = p.Times[i] - Now;
                    if (t > (cyclone ? 24 : 12) * 3600 + 1) break;
                    if (t <= 1) been.Add(p.Points[i]);
                    if (t >= -1) going.Add(p.Points[i]);
                    if (Math.Abs(Math.IEEERemainder(t, 3 * 3600)) < 1 && Px(p.Points[i].x, p.Points[i].y, out Vector2 at)) c.Disc(at.x, at.y, 2.2f, col);
                }
                foreach (List<Vector2> run in Runs(been)) c.Lines(run, col, 1.6f);
                foreach (List<Vector2> run in Runs(going)) c.Lines(run, col, 1.6f, 5, 4);
            }
            // The storms as a radar follows them: dots each quarter of the last hour, a line with
            // ticks each quarter of the next. Too small for the whole world.
            if (Whole) return;
            var cells = new List<WeatherCell>();
            CellsAt(Ut, cells);
            var at9 = new Vector2[9];
            foreach (WeatherCell s in cells)
            {
                if (s.Strength < 0.3f) continue;
                Color col = s.Thunder ? new Color(1f, 0.92f, 0.45f) : new Color(0.85f, 0.92f, 1f);
                bool seen = true;
                for (int k = -4; k <= 4; k++)
                {
                    Vector2d q = Moved(s.Latitude, s.Longitude, s.Drift.x * k * 900, s.Drift.y * k * 900);
                    seen &= View.ToPixel(q.x, q.y, out at9[k + 4].x, out at9[k + 4].y);
                }
                if (!seen) continue;
                for (int k = 0; k < 4; k++) c.Disc(at9[k].x, at9[k].y, 1.2f, col);
                c.Line(at9[4].x, at9[4].y, at9[8].x, at9[8].y, col, 1.3f);
                for (int k = 5; k <= 8; k++)
                {
                    Vector2 across = at9[k] - at9[k - 1];
                    across = new Vector2(across.y, -across.x).normalized * 3f;
                    c.Line(at9[k].x - across.x, at9[k].y - across.y, at9[k].x + across.x, at9[k].y + across.y, col, 1.2f);
                }
            }
        }

        // --- Lightning ------------------------------------------------------------------------------------

        void Strikes(Canvas c)
        {
            if (W.Climate.Lightning <= 0) return;
            // The wide maps show the ground strikes of the last 5 minutes, a dot each; the near ones
            // 20 minutes of them all, + to the ground, · in the cloud.
            bool wide = Whole || Half >= 800000;
            double span = wide ? 300 : 1200;
            var cells = new List<WeatherCell>();
            // The flashes are drawn again the way the live lightning draws them, slot by two-second
            // slot from the thunder cells (Lightning.Flash), the cells read once a minute;
            // oldest first, so the newest lie on top.
            for (double end = Ut - span + 60; end <= Ut + 1; end += 60)
            {
                cells.Clear();
                CellsAt(end, cells);
                for (long s = (long)Math.Floor((end - 60) / 2); s < (long)Math.Floor(end / 2); s++)
                    foreach (WeatherCell cell in cells)
                    {
                        if (!Lightning.Flash(W.Body, W, cell, s, out WeatherFlash f)) continue;
                        double age = Ut - f.Time;
                        if (age < 0 || age > span || wide && !f.Ground || !Px(f.Latitude, f.Longitude, out Vector2 at)) continue;
                        Color col = age < 120 ? Color.white : age < 300 ? new Color(1f, 0.94f, 0.3f) : age < 600 ? new Color(1f, 0.6f, 0.15f)
                                  : age < 900 ? new Color(0.95f, 0.2f, 0.1f) : new Color(0.6f, 0.08f, 0.06f);
                        if (wide) c.Disc(at.x, at.y, 1.5f, col);
                        else if (f.Ground) { c.Line(at.x - 3.5f, at.y, at.x + 3.5f, at.y, col, 1.4f); c.Line(at.x, at.y - 3.5f, at.x, at.y + 3.5f, col, 1.4f); }
                        else c.Disc(at.x, at.y, 1.1f, col);
                    }
            }
        }

        // --- Wind -------------------------------------------------------------------------------------------

        void Barbs(Canvas c)
        {
            // The wind at 10 m, the column's own (as the METAR reads it), a barb every 50 pixels.
            int every = Whole ? 40 : 50;
            for (int y = every / 2; y < Height; y += every)
                for (int x = every / 2; x < Width; x += every)
                {
                    View.ToPlace(x, y, out double lat, out double lon);
                    Column col = Model.ColumnAt(W, lat, lon, Ut);
                    Sounding.Barb(c, x, y, col.UE, col.UN, lat >= 0);
                }
        }

        // --- Places ------------------------------------------------------------------------------------------

        // The storm cells over the map: the corners are half again as far as the sides. Past the
        // world's radius a search would walk more of the lattice than the whole world has.
        void CellsAt(double ut, List<WeatherCell> into)
        {
            if (Whole || Half * 1.5 > W.Radius) Model.AllCells(W, ut, into);
            else Model.Cells(W, Lat, Lon, Half * 1.5, ut, into);
        }

        // A place's pixel; false when it is past a quarter of the world from the centre or off the map.
        bool Px(double lat, double lon, out Vector2 at)
        {
            bool seen = View.ToPixel(lat, lon, out float x, out float y);
            at = new Vector2(x, y);
            return seen && x >= 0 && y >= 0 && x < Width && y < Height;
        }

        // A line on the sphere as runs of pixels, broken where it goes out of sight or across the
        // world map's seam (a step there jumps most of the width).
        List<List<Vector2>> Runs(IList<Vector2d> line)
        {
            var runs = new List<List<Vector2>>();
            List<Vector2> run = null;
            foreach (Vector2d q in line)
            {
                bool seen = View.ToPixel(q.x, q.y, out float x, out float y);
                if (!seen || run != null && Mathf.Abs(x - run[run.Count - 1].x) > Width / 2) run = null;
                if (!seen) continue;
                if (run == null) { run = new List<Vector2>(); runs.Add(run); }
                run.Add(new Vector2(x, y));
            }
            return runs;
        }

        // A place moved so many metres east and north.
        Vector2d Moved(double lat, double lon, double east, double north)
        {
            return new Vector2d(lat + north / W.Radius / Deg, lon + east / (W.Radius * Math.Max(0.05, Math.Cos(lat * Deg))) / Deg);
        }
    }
}
