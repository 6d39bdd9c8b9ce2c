/*
 * Builds the storm table for the place at lat and lon and draws it. Tick runs Make on a background
 * task at most once every five seconds and picks up the finished list on a later call. Draw only
 * reads the last finished list, so a slow Make never stalls the interface. Make gathers three
 * kinds of rows: the world's synoptic systems from Synoptic.Paths, the convective cells within 100
 * km from Model.Cells, and the twisters those cells spawn. It then sorts them so the world's
 * systems come first and the near storms follow, each group by distance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace NaturalWeather
{
    // The list of storms of note. First the world's lows, tropical cyclones and squall lines, each with where it is from
    // here, how strong it is, which way it goes and how near it will come. Then the storms near here, with thunderstorms,
    // tornadoes and waterspouts among them.
    internal static class StormList
    {
        /// <summary>
        /// Near is false for the world's systems and true for local cells and twisters; Draw and
        /// the sort rely on it. Distance is in metres and is used only for sorting.
        /// </summary>
        private sealed class Row { public string Kind, Where, Strength, Going, Nearest; public double Distance; public bool Near; }

        static List<Row> rows;
        static Task<List<Row>> work;
        /// <summary>
        /// Starts far in the past so the first Tick begins a list at once.
        /// </summary>
        static float madeAt = -100;
        static Vector2 scroll;

        /// <summary>
        /// Clearing all three makes the next Tick start a fresh list. A task already running is
        /// forgotten rather than waited for.
        /// </summary>
        public static void Shut() { rows = null; work = null; madeAt = -100f; }

        public static void Tick(World w, double lat, double lon, double ut)
        {
            if (work != null && work.IsCompleted)
            {
                // A failed task keeps the previous rows on screen and only logs the failure.
                if (work.IsFaulted) Weather.Log("the storms' list failed: " + work.Exception?.GetBaseException());
                else rows = work.Result;
                work = null;
            }
            if (work == null && Time.realtimeSinceStartup - madeAt > 5)
            {
                madeAt = Time.realtimeSinceStartup;
                // lat, lon and ut are captured now, so a finished list describes where and when it
                // was started, up to five seconds or more before it appears.
                work = Task.Run(() => Make(w, lat, lon, ut));
            }
        }

        static string Bearing(World w, double lat, double lon, double la, double lo, out double distance)
        {
            distance = Model.Distance(w, lat, lon, la, lo);
            Model.Toward(lat, lon, la, lo, out float e, out float n);
            // Atan2(east, north) measures clockwise from north. A target due east (e=1, n=0) gives
            // 90, shown as "090°". Repeat folds negative angles into 0 to 360.
            int b = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(e, n) * Mathf.Rad2Deg, 360));
            return (distance / 1000).ToString("F0") + " km at " + b.ToString("000") + "°";
        }

        // Which way something goes, as a bearing and how fast.
        static string Way(float east, float north)
        {
            float speed = Mathf.Sqrt(east * east + north * north);
            // Below 0.3 m/s the direction is not meaningful enough to show.
            if (speed < 0.3f) return "nearly still";
            int b = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(east, north) * Mathf.Rad2Deg, 360));
            // Metres per second times 3.6 gives km/h: 10 m/s shows as "36 km/h".
            return "towards " + b.ToString("000") + "° at " + (speed * 3.6f).ToString("F0") + " km/h";
        }

        static List<Row> Make(World w, double lat, double lon, double ut)
        {
            var list = new List<Row>();

            // Every system of the world, whatever its kind, with the nearest it comes to here along its path over the
            // next day.
            foreach (Synoptic.Path p in Synoptic.Paths(w, ut, ut + 24 * 3600, 1800))
            {
                // Paths that are empty, or that begin more than fifteen minutes from now, are
                // skipped, since they do not yet exist as systems.
                if (p.Points.Count == 0 || p.Times[0] > ut + 15 * 60) continue;
                double best = double.MaxValue, atTime = 0;
                for (int i = 0; i < p.Points.Count; i++)
                {
                    double d = Model.Distance(w, lat, lon, p.Points[i].x, p.Points[i].y);
                    // The nearest point over the whole day, with how long from now it is reached.
                    if (d < best) { best = d; atTime = p.Times[i] - ut; }
                }
                float e = 0, n = 0;
                if (p.Points.Count > 1)
                {
                    double d = Model.Distance(w, p.Points[0].x, p.Points[0].y, p.Points[1].x, p.Points[1].y);
                    Model.Toward(p.Points[0].x, p.Points[0].y, p.Points[1].x, p.Points[1].y, out float ex, out float nx);
                    // Speed is taken from the first two points only, with the time gap floored at
                    // one second to avoid dividing by zero.
                    float speed = (float)(d / Math.Max(1d, p.Times[1] - p.Times[0]));
                    e = ex * speed; n = nx * speed;
                }
                Row row = new Row
                {
                    Where = Centre.Deg(p.Points[0].x, "N", "S") + " " + Centre.Deg(p.Points[0].y, "E", "W") + ", "
                            + Bearing(w, lat, lon, p.Points[0].x, p.Points[0].y, out double toUs),
                    Distance = toUs,
                    Going = Way(e, n),
                    Nearest = best < Math.Min(0.8 * toUs, toUs - 50000) ? "comes within " + (best / 1000).ToString("F0") + " km in " + Hours(atTime)
                            : best < toUs - 1000 ? "passes far off" : "going away",
                };
                if (p.Kind == Synoptic.SystemKind.Low)
                {
                    float centre = Synoptic.Pressure(w, p.Points[0].x, p.Points[0].y, ut);
                    // The trend compares now with the seventh point, or the last when the path is
                    // shorter. A change under 0.03 either way counts as mature.
                    float strengthNow = p.Strength[0], strengthLater = p.Strength[Math.Min(p.Strength.Count - 1, 6)];
                    row.Kind = "Low";
                    row.Strength = centre.ToString("F0") + " hPa, " + (strengthLater > strengthNow + 0.03f ? "deepening"
                                 : strengthLater < strengthNow - 0.03f ? "filling" : "mature");
                }
                else if (p.Kind == Synoptic.SystemKind.Cyclone)
                {
                    int category = Synoptic.Category(p.Strength[0]);
                    float centre = Synoptic.Pressure(w, p.Points[0].x, p.Points[0].y, ut);
                    // A negative category is a depression and zero a tropical storm. Strength is
                    // in m/s, converted to knots by 1.94384, so 40 m/s shows as 78 kt.
                    row.Kind = category < 0 ? "Tropical depression" : category == 0 ? "Tropical storm" : "Hurricane, category " + category;
                    row.Strength = Mathf.RoundToInt(p.Strength[0]) + " m/s (" + Mathf.RoundToInt(p.Strength[0] * 1.94384f) + " kt), "
                                 + centre.ToString("F0") + " hPa";
                }
                else
                {
                    row.Kind = "Squall line";
                    row.Strength = "strength " + Mathf.RoundToInt(p.Strength[0] * 100) + "%";
                }
                list.Add(row);
            }

            // The storms themselves, each with what it shall do next.
            var cells = new List<Keystone.WeatherCell>();
            // The radius is 100 km in metres, matching the 100 km named in Draw's text.
            Model.Cells(w, lat, lon, 100000, ut, cells);
            foreach (var c in cells)
            {
                if (c.Strength < 0.3f) continue;
                Base b = Model.Sample(w, c.Latitude, c.Longitude, ut);
                float hail = Model.Hail(w, c, b, c.Latitude, c.Longitude, out float hailSize);
                Row row = new Row
                {
                    Near = true,
                    Kind = c.Thunder ? "Thunderstorm" : "Shower",
                    Where = Bearing(w, lat, lon, c.Latitude, c.Longitude, out double dist),
                    Distance = dist,
                    Going = Way((float)c.Drift.x, (float)c.Drift.y),
                    Strength = "tops " + (c.Top / 1000).ToString("F0") + " km, rain " + Mathf.RoundToInt(50 * c.Rain * c.Rain)
                             + " mm/h" + (hail > 0.05f ? ", hail " + hailSize.ToString("F0") + " mm" : "") + ", " + Stage(c.Life),
                };
                // The closest it will come to here, along the line it is going: searched to 90 minutes ahead, for longer
                // than that the building and the dying make the line meaningless.
                double closest = double.MaxValue, when = 0;
                // Drift is east and north in m/s, turned into degrees on the world's sphere. The
                // cosine is floored at 0.05 so longitude steps stay finite near the poles.
                double cosLat = Math.Max(0.05, Math.Cos(c.Latitude * Math.PI / 180));
                // Thirty-one samples, every three minutes from now to ninety minutes ahead.
                for (int s = 0; s <= 90; s += 3)
                {
                    double t = s * 60;
                    double la = c.Latitude + c.Drift.y * t / w.Radius * 180 / Math.PI;
                    double lo = c.Longitude + c.Drift.x * t / (w.Radius * cosLat) * 180 / Math.PI;
                    double d2 = Model.Distance(w, lat, lon, la, lo);
                    if (d2 < closest) { closest = d2; when = t; }
                }
                // A cell must close in by more than 500 m to count as coming. It is "here" when
                // its line passes within its own radius, or within 3 km for small cells.
                row.Nearest = closest >= dist - 500 ? "going away"
                            : closest < Math.Max(c.Radius, 3000) ? "here in " + Math.Round(when / 60) + " min"
                            : "passes " + (closest / 1000).ToString("F0") + " km off in " + Math.Round(when / 60) + " min";
                list.Add(row);
            }

            // And the tornadoes and waterspouts the storms have spun up.
            var funnels = new List<Twister>();
            Violent.Twisters(w, cells, ut, funnels);
            foreach (Twister f in funnels)
            {
                list.Add(new Row
                {
                    Near = true,
                    Kind = f.Water ? "Waterspout" : "Tornado",
                    Where = Bearing(w, lat, lon, f.Lat, f.Lon, out double dist),
                    Distance = dist,
                    Strength = Mathf.RoundToInt(f.Speed) + " m/s, " + Mathf.RoundToInt(f.Core * 2) + " m across",
                    Going = Way(f.MoveE, f.MoveN),
                    Nearest = "",
                });
            }

            // The world's systems sort before the near storms, and each group sorts by distance.
            // Draw's "Near here" heading depends on this order.
            list.Sort((a, b) => a.Near != b.Near ? (a.Near ? 1 : -1) : a.Distance.CompareTo(b.Distance));
            return list;
        }

        static string Stage(float life) => life < 0.3f ? "growing" : life < 0.7f ? "mature" : "dying";
        /// <summary>
        /// Under an hour is shown in minutes, otherwise in hours with one decimal: 5400 s gives
        /// "1.5 h".
        /// </summary>
        static string Hours(double s) => s < 3600 ? Math.Round(s / 60) + " min" : (s / 3600).ToString("F1") + " h";

        public static void Draw(World w, double lat, double lon, double ut, Rect room)
        {
            // rows is read once into a local, so a list swapped in by Tick cannot change mid-draw.
            var list = rows;
            GUILayout.Label("<b>Storms of note</b>: the world's lows, tropical cyclones and squall lines, nearest first; " +
                "then the storms within 100 km of here. Where each is from here, how strong, which way it goes, and how near " +
                "it will come (its path is the model's, so it will).", Keystone.Host.Small);
            if (list == null) { GUILayout.Label("Looking...", Keystone.Host.Small); return; }
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(room.height - 90));
            bool near = false;
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>What</b>", Keystone.Host.Small, GUILayout.Width(150));
            GUILayout.Label("<b>Where</b>", Keystone.Host.Small, GUILayout.Width(230));
            GUILayout.Label("<b>How strong</b>", Keystone.Host.Small, GUILayout.Width(200));
            GUILayout.Label("<b>Going</b>", Keystone.Host.Small, GUILayout.Width(150));
            GUILayout.Label("<b>Here?</b>", Keystone.Host.Small);
            GUILayout.EndHorizontal();
            foreach (Row r in list)
            {
                // Because of the sort, the first Near row marks where the local storms begin, so
                // the heading appears once, above it.
                if (r.Near && !near) { near = true; GUILayout.Space(6); GUILayout.Label("<b>Near here</b>", Keystone.Host.Small); }
                GUILayout.BeginHorizontal();
                // Hurricanes and twisters are red, thunderstorms yellow, lows a paler red and the
                // rest grey.
                string colour = r.Kind.StartsWith("Hurricane") || r.Kind == "Tornado" || r.Kind == "Waterspout" ? "#ff8a7a"
                              : r.Kind == "Thunderstorm" ? "#ffe08a" : r.Kind == "Low" ? "#ff9c8c" : "#dddddd";
                GUILayout.Label("<color=" + colour + ">" + r.Kind + "</color>", Keystone.Host.Small, GUILayout.Width(150));
                GUILayout.Label(r.Where, Keystone.Host.Small, GUILayout.Width(230));
                GUILayout.Label(r.Strength, Keystone.Host.Small, GUILayout.Width(200));
                GUILayout.Label(r.Going, Keystone.Host.Small, GUILayout.Width(150));
                GUILayout.Label(r.Nearest, Keystone.Host.Small);
                GUILayout.EndHorizontal();
            }
            // Shown when no row is Near, including when the whole list is empty.
            if (!near) { GUILayout.Space(6); GUILayout.Label("<color=#aaaaaa>No storms within 100 km.</color>", Keystone.Host.Small); }
            GUILayout.EndScrollView();
        }
    }
}
