/*
 * Turns the weather state into plain values: Brief gives a one-line status with an optional launch
 * verdict, and Wind(Vessel) gives the wind pushing a craft. Report builds a nested dictionary of
 * strings, numbers, booleans and lists. It covers sky, wind at several heights, icing, launch
 * rules and lightning, for the craft in flight or the space centre otherwise. Report stops with a
 * note at the first missing prerequisite: weather off, no place to read, no air, or weather
 * disabled on that body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace NaturalWeather
{
    public static class Bridge
    {
        /// <summary>
        /// Rounds to d decimals (1 by default), using .NET's default midpoint-to-even rounding.
        /// </summary>
        static double R(double v, int d = 1) { return Math.Round(v, d); }
        public static string Brief()
        {
            // Null, not an empty string, when weather is off.
            if (Weather.On == null || !Weather.On) return null;
            string s = Weather.Status;
            Launch.Verdict v = Launch.Now;
            // The verdict is appended only when a launch site is set and more than one rule was
            // checked.
            if (Launch.Where.Length > 0 && v != null && v.Rules.Count > 1)
                s += " Launch " + (v.Go ? "GO" : "NO GO (" + v.First.ToLowerInvariant() + ")") + ".";
            return s;
        }
        public static Vector3d Wind(Vessel v)
        {
            if (v == null || Weather.On == null || !Weather.On) return Vector3d.zero;
            return Aero.Pushing(v);
        }
        /// <summary>
        /// Summarises a wind vector by its x–y speed and bearing, ignoring z. A vector (5, 0) gives
        /// atan2(−5, 0) = −90°, and +360 makes 270. Below 0.3 m/s the wind is reported as calm at
        /// 0.
        /// </summary>
        static Dictionary<string, object> Wind(Vector3 enu)
        {
            float speed = new Vector2(enu.x, enu.y).magnitude;
            // Meteorological bearing, FROM which the wind blows.
            return new Dictionary<string, object>
            {
                {"speed_ms", R(speed)},
                {"from_deg", speed < 0.3f ? 0.0 : Math.Round((Math.Atan2(-enu.x, -enu.y) * 180.0 / Math.PI + 360) % 360)},
                {"from", speed < 0.3f ? "calm" : CityWeather.Compass(Mathf.Atan2(-enu.x, -enu.y) * Mathf.Rad2Deg)},
            };
        }
        public static Dictionary<string, object> Report(Vessel vessel)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["mod"] = "Natural Weather " + Weather.Version;
            // Only this case sets "on"; the other early notes leave it absent.
            if (Weather.On == null || !Weather.On) { o["on"] = false; o["note"] = "Natural Weather is switched off: still air and clear skies."; return o; }
            CelestialBody body; double lat, lon, alt; float agl;
            if (!WeatherDriver.Place(out body, out lat, out lon, out alt, out agl)) { o["note"] = "nowhere to read the weather"; return o; }
            o["where"] = HighLogic.LoadedSceneIsFlight && vessel != null ? "the craft, " + body.bodyName : "the space centre";
            if (!body.atmosphere) { o["note"] = "no air here: no weather"; return o; }
            if (!Model.Allowed(body)) { o["note"] = "weather is switched off on " + body.bodyName; return o; }
            World w = World.Of(body);
            double ut = Planetarium.GetUniversalTime();
            Keystone.WeatherHere s = Model.Here(w, lat, lon, ut);
            o["sky"] = Panel.Words(s);
            o["rain"] = R(s.Rain, 2); o["snow_share"] = R(s.Snow, 2); o["storms_near"] = R(s.Storm, 2);
            o["fog"] = R(s.Fog, 2); o["dust"] = R(s.Dust, 2); o["visibility_m"] = Math.Round(s.Seeing);
            o["temperature_c"] = R(s.Temperature - 273.15, 1);
            // Ice is listed only in flight and above 0.05 mm.
            if (HighLogic.LoadedSceneIsFlight && vessel != null && Icing.Now > 0.05f)
                o["ice_on_craft"] = new Dictionary<string, object> { { "mm", R(Icing.Now, 1) }, { "building", Icing.Building }, { "note", Icing.Report } };
            var clouds = new List<object>();
            // Layers of kind None, or with at most 5% cover, are left out.
            foreach (Keystone.CloudLayer cl in new[] { s.Low, s.Middle, s.High })
                if (cl.Kind != Keystone.CloudKind.None && cl.Cover > 0.05f)
                    clouds.Add(new Dictionary<string, object> {
                        { "kind", cl.Kind.ToString().ToLowerInvariant() },
                        { "cover", R(cl.Cover, 2) }, { "base_m", Math.Round(cl.Base) }, { "top_m", Math.Round(cl.Top) } });
            o["clouds"] = clouds;
            // alt − agl is the ground height, so this samples 10 m above the surface.
            o["wind_10m"] = Wind(Provider.Local(w, lat, lon, alt - agl + 10, 10f, ut, false));
            o["gusts_ms"] = R(s.Gusts, 1);
            if (HighLogic.LoadedSceneIsFlight && vessel != null)
            {
                Vector3 gale = Provider.Local(w, lat, lon, alt, agl, ut, false);
                o["wind_at_craft"] = Wind(gale);
                // True when pushing is on and the craft is either airborne or allowed to be tipped
                // while landed.
                o["wind_moves_craft"] = Weather.Push && (Weather.Tip || !vessel.LandedOrSplashed);
                if (Weather.Push)
                {
                    Vector3 windNow = Aero.OnCraft(vessel);
                    Provider.Axes(body, vessel.CoMD, out Vector3d ve, out Vector3d vn, out Vector3d vu);
                    o["wind_on_craft_now"] = new Dictionary<string, object> {
                        { "east_ms", R(Vector3d.Dot(windNow, ve)) }, { "north_ms", R(Vector3d.Dot(windNow, vn)) },
                        { "up_ms", R(Vector3d.Dot(windNow, vu)) }, { "note", "gusts and all, this moment" } };
                    // Airspeed is surface velocity minus the wind on the craft, gusts included.
                    Vector3d air = vessel.srf_velocity - windNow;
                    o["airspeed_ms"] = R(air.magnitude);
                    o["ground_speed_ms"] = R(vessel.srfSpeed);
                }
            }
            Column col = Model.ColumnAt(w, lat, lon, ut);
            var aloft = new List<object>();
            // Stops at the first level above 60% of the atmosphere's depth: with a 20 km
            // atmosphere the limit is 12 km, so 15 and 20 km are skipped.
            foreach (float km in new[] { 0.5f, 1, 2, 4, 6, 8, 10, 12, 15, 20 })
            {
                double h = km * 1000;
                if (h > body.atmosphereDepth * 0.6) break;
                // Height above ground is floored at 1 m for levels at or below the column's
                // ground.
                Dictionary<string, object> m = Wind(Model.Mean(col, h, (float)Math.Max(1.0, h - col.B.Ground)));
                m["altitude_km"] = km; aloft.Add(m);
            }
            o["wind_aloft"] = aloft;
            if (Launch.Where.Length > 0)
            {
                Launch.Verdict v = Launch.Now;
                var rules = new List<object>();
                foreach (Launch.Rule r in v.Rules)
                    rules.Add(new Dictionary<string, object> { { "rule", r.Name }, { "now", r.Value }, { "limit", r.Limit }, { "go", r.Go } });
                var slots = new List<object>();
                foreach (Launch.Slot q in Launch.Forecast)
                    slots.Add(new Dictionary<string, object> { { "minutes_ahead", Math.Round((q.Ut - ut) / 60) }, { "go", q.Go },
                        { "chance_of_no_go_pct", q.Chance }, { "why", q.Why } });
                double t = Launch.NextGo();
                o["launch"] = new Dictionary<string, object> { { "at", Launch.Where }, { "go", v.Go }, { "first_reason", v.First },
                    { "rules", rules }, { "forecast", slots },
                    { "next_go_minutes", t >= 0 ? (object)Math.Round(t / 60) : "not within three hours" } };
            }
            if (Lightning.LastStrike.Length > 0) o["last_lightning_strike"] = Lightning.LastStrike;
            if (Overrides.City != null && Overrides.UseCity) o["real_weather_from"] = Overrides.City.Name;
            return o;
        }
    }
}
