using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Keystone;
using UnityEngine;

namespace NaturalWeather
{
    // Launch weather: the pad's conditions held against a set of launch commit rules — wind at the
    // pad, shear aloft, lightning in the last half hour, storm anvils, tornadoes, precipitation,
    // thick cloud and towering cumulus — and a forecast of the same rules in ten-minute steps over
    // the next three hours, so the player knows how long a hold would be.
    internal static class Launch
    {
        /// <summary>
        /// Go until a rule fails; First names the first rule that failed.
        /// </summary>
        public sealed class Verdict
        {
            public bool Go = true;
            /// <summary>
            /// In the order Judge adds them.
            /// </summary>
            public readonly List<Rule> Rules = new List<Rule>();
            public string First = "";
        }

        public struct Rule
        {
            public string Name;
            public string Value;
            public string Limit;
            public bool Go;
        }

        // What the pad will say in ten minutes' steps over the next three hours.
        public struct Slot
        {
            public double Ut;
            public bool Go;
            public int Chance;   // percent of five samples around the slot that are no-go
            public string Why;   // the rule that fails it
        }

        /// <summary>
        /// Replaced whole when a judgement finishes, so a reader sees either the old verdict or the
        /// new one.
        /// </summary>
        public static Verdict Now = new Verdict();
        /// <summary>
        /// Empty until the first forecast finishes.
        /// </summary>
        public static Slot[] Forecast = new Slot[0];
        public static string Where = "";

        // The greatest sustained wind 49 m up the pad, in m/s.
        private const float PadWind = 13.4f;
        // The greatest change of wind per kilometre of height, in m/s.
        private const float Shear = 8.0f;
        private const double Lightning = 18520.0;   // ten nautical miles
        // How far back thunderstorms are looked for: half an hour.
        private const double Lookback = 1800.0;
        // A cloud layer thicker than this, in metres, that reaches freezing air holds the count.
        private const float Thick = 1372f;

        private static float judgedAt;
        private static float forecastAt;
        /// <summary>
        /// Judge and Ahead run on the thread pool; each task's inputs are fixed when it starts.
        /// </summary>
        private static Task<Verdict> judging;
        private static Task<Slot[]> working;

        public static void Tick()
        {
            // A faulted task is dropped and the last good result stays.
            if (judging != null && judging.IsCompleted)
            {
                if (!judging.IsFaulted)
                    Now = judging.Result;
                judging = null;
            }
            if (working != null && working.IsCompleted)
            {
                if (!working.IsFaulted)
                    Forecast = working.Result;
                working = null;
            }
            // The pad is judged at most every four seconds of real time.
            if (Time.realtimeSinceStartup < judgedAt)
                return;
            judgedAt = Time.realtimeSinceStartup + 4f;

            CelestialBody body;
            double lat, lon;
            string where;
            // With no pad, Now and Forecast keep their last values.
            if (!Pad(out body, out lat, out lon, out where))
            {
                Where = "";
                return;
            }
            Where = where;
            if (!body.atmosphere || !Model.Allowed(body))
            {
                Now = new Verdict();
                Now.Rules.Add(new Rule { Name = "Weather", Value = "none here", Limit = "", Go = true });
                Forecast = new Slot[0];
                return;
            }
            World w = World.Of(body);
            double ut = Planetarium.GetUniversalTime();
            // Only one judgement runs at a time.
            if (judging == null)
                judging = Task.Run(() => Judge(w, lat, lon, ut));
            if (working == null && Time.realtimeSinceStartup > forecastAt)
            {
                // Set before starting, so the forecast is asked for at most once a minute of real
                // time.
                forecastAt = Time.realtimeSinceStartup + 60f;
                working = Task.Run(() => Ahead(w, lat, lon, ut));
            }
        }

        /// <summary>
        /// Both run on the next Tick; a task already running is left to finish.
        /// </summary>
        public static void Again()
        {
            forecastAt = 0f;
            judgedAt = 0f;
        }

        // The pad: a vessel that is standing somewhere, or the space centre.
        private static bool Pad(out CelestialBody body, out double lat, out double lon, out string where)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (HighLogic.LoadedSceneIsFlight && v != null && v.LandedOrSplashed)
            {
                body = v.mainBody;
                lat = v.latitude;
                lon = v.longitude;
                where = (string.IsNullOrEmpty(v.landedAt) ? "where " + v.GetDisplayName() + " stands" : Localize(v.landedAt)) + " on " + body.bodyName;
                return true;
            }
            // The launch pad at the space centre, where the game puts it.
            body = FlightGlobals.GetHomeBody();
            // Fixed latitude and longitude, in degrees, on the home body.
            lat = -0.0972;
            lon = -74.5577;
            where = "the space centre's launch pad";
            // False only when there is no home body.
            return body != null;
        }

        // landedAt may be a localization tag; if it cannot be formatted it is shown as it is.
        private static string Localize(string s)
        {
            // Any exception from formatting falls back to the raw string.
            try { return KSP.Localization.Localizer.Format(s); }
            catch (Exception) { return s; }
        }

        // The launch rules at one place and time.
        public static Verdict Judge(World w, double lat, double lon, double ut)
        {
            Verdict v = new Verdict();
            Column col = Model.ColumnAt(w, lat, lon, ut);
            WeatherHere h = col.Here;
            float gnd = col.B.Ground;

            // 1. The wind 49 m up the pad, with its gusts.
            Vector3 pad = Model.Mean(col, gnd + 49.0, 49);
            float sigU = Model.Sigmas(col, gnd + 49.0, 49, out _, out _, out _);
            float speed = new Vector2(pad.x, pad.y).magnitude;
            // Only the sustained speed is judged; the gusts are shown only, as speed plus 2.5
            // times the value from Sigmas. For example, 10 m/s with 1.2 shows gusts to 13.
            Add(v, "Wind at the pad", speed.ToString("F1") + " m/s (gusts to " + (speed + 2.5f * sigU).ToString("F0") + ")",
                "no more than " + PadWind.ToString("F1") + " m/s sustained, 49 m up", speed <= PadWind);

            // 2. Shear aloft: the sharpest change of wind with height, climbing half a kilometre at
            // a time from well above the pad up past the jet.
            float worst = 0f, worstAt = 0f;
            // From the higher of 1.5 km over the ground and half the jet height, up to 1.5 times
            // it. With the jet at 10 km over sea level, that is 5 to 15 km in 20 steps. If the
            // range holds no step, the worst stays 0, reported at 0 km, a go.
            float above = Math.Max(gnd + 1500f, col.JetH * 0.5f);
            float top = col.JetH * 1.5f;
            Vector3 below = Model.Mean(col, above, above - gnd);
            for (float a = above + 500f; a <= top; a += 500f)
            {
                Vector3 here = Model.Mean(col, a, a - gnd);
                // Change over 500 m, doubled to a kilometre: 3 m/s over 500 m is 6 m/s a km.
                float shear = (here - below).magnitude * 2f;
                if (shear > worst)
                {
                    worst = shear;
                    worstAt = a;
                }
                below = here;
            }
            Add(v, "Wind shear aloft", worst.ToString("F1") + " m/s a km at " + (worstAt / 1000f).ToString("F0") + " km",
                "no more than " + Shear.ToString("F0") + " m/s a km", worst <= Shear);

            // 3. Lightning: any thunderstorm within ten nautical miles now or at any point in the
            // past half hour, and the anvil of a strong one near the pad now.
            bool strong = false, anvil = false;
            double nearestStrong = double.MaxValue;
            var cells = new List<WeatherCell>();
            // Seven samples five minutes apart, now and back to thirty minutes ago.
            for (int k = 0; k <= 6; k++)   // every sixth of the past half hour, measured back from now
            {
                cells.Clear();
                double utk = ut - k * Lookback / 6.0;
                // The 15 km added lists cells whose centres lie beyond ten nautical miles but
                // whose edges may reach inside.
                Model.Cells(w, lat, lon, Lightning + 15000.0, utk, cells);
                foreach (WeatherCell c in cells)
                {
                    if (!c.Thunder)
                        continue;
                    double d = Model.Distance(w, lat, lon, c.Latitude, c.Longitude);
                    // Measured to the cell's edge, for cells stronger than 0.25; the distance
                    // shown is to the nearest such centre.
                    if (c.Strength > 0.25f && d - c.Radius < Lightning)
                    {
                        strong = true;
                        nearestStrong = Math.Min(nearestStrong, d);
                    }
                    // Only for storms now, stronger than 0.4, reaching out to twice the radius.
                    if (k == 0 && c.Strength > 0.4f && d - 2.0 * c.Radius < Lightning)
                        anvil = true;
                }
            }
            Add(v, "Lightning", strong ? "within " + (Math.Max(0.0, nearestStrong) / 1000.0).ToString("F0") + " km in the last 30 minutes" : "none near",
                "none within 18.5 km (10 nautical miles) for 30 minutes", !strong);
            Add(v, "Storm anvils", anvil ? "within 18.5 km" : "none near", "none within 18.5 km", !anvil);

            // 4. Tornadoes: any twister within 20 km of the pad.
            bool twisterNear = Violent.Nearest(w, col.Twisters, lat, lon, out Twister twister, out double away) && away < 20000.0;
            // Fails only when a twister is found and it is under 20 km away.
            Add(v, "Tornadoes", twisterNear ? (twister.Water ? "a waterspout " : "a tornado ") + (away / 1000.0).ToString("F0") + " km off" : "none near", "none within 20 km", !twisterNear);

            // 5. Precipitation falling on it now.
            Add(v, "Precipitation", h.Hail > 0.05f ? "hail at the pad" : h.Rain > 0.03f ? Panel.Falling(h) + " at the pad" : "none", "none",
                h.Rain <= 0.03f && h.Hail <= 0.05f);

            // 6. Thick cloud: a broken or overcast layer thicker than the limit that reaches the
            // freezing level. 7. Towering cumulus: heaped cloud with its top above freezing.
            float freeze = col.B.Freeze;
            bool thick = false;
            bool buildup = false;
            foreach (CloudLayer c in new[] { h.Low, h.Middle, h.High })
            {
                // Broken or overcast, thicker than Thick, with its top above the freezing level.
                // Heaped cloud is left to the towering rule, and cirrus is not counted.
                if (c.Kind != CloudKind.Clear && c.Cover >= 0.5f && c.Top - c.Base > Thick && c.Top > freeze
                    && c.Kind != CloudKind.Cumulus && c.Kind != CloudKind.Cumulonimbus && c.Kind != CloudKind.Cirrus)
                    thick = true;
            }
            if (h.Low.Kind == CloudKind.Cumulus || h.Low.Kind == CloudKind.Cumulonimbus)
            {
                if (h.Low.Cover > 0.1f && h.Low.Top > freeze)
                    buildup = true;
            }
            // The text rounds Thick up to 1.4 km.
            Add(v, "Thick cloud", thick ? "a layer over 1.4 km thick into freezing air" : "none",
                "no layer over 1,400 m thick that reaches freezing", !thick);
            Add(v, "Towering cumulus", buildup
                ? "tops at " + (h.Low.Top / 1000f).ToString("F1") + " km, freezing at " + (freeze / 1000f).ToString("F1") + " km" : "none",
                "no heaped cloud with its top above freezing", !buildup);

            return v;
        }

        // The forecast: a verdict every ten minutes for three hours, each with the share of five
        // samples around it — drifted a little in place and in time — that say no-go.
        private static Slot[] Ahead(World w, double lat, double lon, double ut)
        {
            // Now and every ten minutes through 180 minutes: 19 slots.
            var slots = new Slot[19];
            for (int i = 0; i < slots.Length; i++)
            {
                double t = ut + i * 600.0;
                Verdict v = Judge(w, lat, lon, t);
                // Five judgements a slot, so Chance moves in steps of 20%.
                int bad = v.Go ? 0 : 1, total = 1;
                for (int k = 0; k < 4; k++)
                {
                    double lag = (k - 1.5) * 300.0;        // -450, -150, 150, 450 s
                    // Latitude alternates +0.06° and −0.06°, with longitude moved the other way.
                    double drift = (k % 2 == 0 ? 1 : -1) * 0.06;   // ±0.06°
                    Verdict n = Judge(w, lat + drift, lon - drift, t + lag);
                    if (!n.Go) bad++;
                    total++;
                }
                // Go and Why come from the centre sample only, so a go slot can still carry a
                // nonzero Chance.
                slots[i] = new Slot { Ut = t, Go = v.Go, Chance = bad * 100 / total, Why = v.First };
            }
            return slots;
        }

        // The shortest hold the player is asked for: the first slot that is a go now.
        public static double NextGo()
        {
            // A local copy, so a forecast swapped in mid-loop does not matter.
            Slot[] f = Forecast;
            double now = Planetarium.GetUniversalTime();
            // A slot that started up to five minutes ago still counts, and then the hold is 0. An
            // empty forecast gives −1.
            for (int i = 0; i < f.Length; i++)
                if (f[i].Go && f[i].Ut >= now - 300.0)
                    return Math.Max(0.0, f[i].Ut - now);
            return -1.0;   // no good slot in the next three hours
        }

        private static void Add(Verdict v, string name, string value, string limit, bool go)
        {
            v.Rules.Add(new Rule { Name = name, Value = value, Limit = limit, Go = go });
            // Only the first failure sets First; later ones leave it.
            if (!go && v.Go)
            {
                v.Go = false;
                v.First = name;
            }
        }
    }
}
