using System;
using Keystone;
using UnityEngine;
using VolumetricExplosions;

namespace NaturalWeather
{
    // Hands the weather's wind to Volumetric Explosions while weather smoke
    // is on, and takes it back when it is off. Where the installed version
    // accepts it, the air's dampness is handed over too.
    internal static class Feed
    {
        /// <summary>
        /// The support checks run once per session; only a failure in Start resets "there", and
        /// nothing sets it back.
        /// </summary>
        static bool hooked, tried, there, damp;
        public static string Report = "";

        public static void Start()
        {
            // Dampness is handed over only when the installed version exposes a Damp field beside
            // Wind.
            if (!tried) { tried = true; there = Installed(); damp = there && Has("Damp"); }
            if (!there) return;
            bool want = Weather.On && Weather.Smoke;
            // Start can be called repeatedly; it only acts when the wanted state differs from the
            // current one.
            if (want == hooked) return;
            try
            {
                if (want) Hook.Set(); else Hook.Clear();
                // Kept before the dampness is handed over, so Stop takes the wind back even if that fails.
                hooked = want;
                if (damp) { if (want) Hook.SetDamp(); else Hook.ClearDamp(); }
                Report = want ? "Smoke drifts in the weather's wind." : "";
            }
            catch (Exception e)
            {
                // After a failure the hooks are never tried again, and Report keeps the message.
                there = false;
                Report = "Volumetric Explosions is too old to take the weather's wind (it needs 0.5).";
                Weather.Log(Report + " " + e.GetType().Name);
            }
        }

        public static void Stop()
        {
            if (!hooked) return;
            // Each clear is guarded on its own, so a throwing Clear still lets ClearDamp run and
            // hooked is still reset.
            try { Hook.Clear(); } catch (Exception) { }
            if (damp) try { Hook.ClearDamp(); } catch (Exception) { }
            hooked = false;
        }

        static bool Installed()
        {
            return Has("Wind");
        }

        /// <summary>
        /// Looks the type up by name across the loaded assemblies, so an absent mod gives false
        /// instead of a load error.
        /// </summary>
        static bool Has(string field)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var s = a.GetType("VolumetricExplosions.Sources", false);
                if (s != null && s.GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public) != null) return true;
            }
            return false;
        }
    }

    // Kept out of the type that does not know VolumetricExplosions, so a
    // pack without it never links against it.
    internal static class Hook
    {
        public static void Set()
        {
            Sources.Wind = Wind;
        }

        public static void Clear()
        {
            var mine = new Func<Vector3d, double, Sources.Breeze>(Wind);
            // Clears the slot only if it still holds this method, leaving a delegate set by
            // someone else in place.
            if (Sources.Wind != null && Sources.Wind.Method == mine.Method) Sources.Wind = null;
        }

        public static void SetDamp()
        {
            Sources.Damp = Damp;
        }

        public static void ClearDamp()
        {
            var mine = new Func<Vector3d, double, float>(Damp);
            if (Sources.Damp != null && Sources.Damp.Method == mine.Method) Sources.Damp = null;
        }

        // How damp the air is at a point, from 0 to 1: full inside ground
        // fog, otherwise a base from the moisture, open water and night,
        // raised inside cloud layers and under rain.
        static float Damp(Vector3d world, double ut)
        {
            var body = FlightGlobals.getMainBody(world);
            if (body == null || !body.atmosphere || !Model.Allowed(body)) return 0f;
            double lat = body.GetLatitude(world), lon = body.GetLongitude(world), alt = body.GetAltitude(world);
            var col = Model.ColumnAt(World.Of(body), lat, lon, ut);
            var here = col.Here;
            double ground = body.TerrainAltitude(lat, lon, true);
            // Over ocean, terrain below sea level counts as the surface at 0.
            if (body.ocean && ground < 0) ground = 0;
            if (here.Fog > 0.25f && alt - ground < here.FogDeep) return 1f;
            // For example, M 0.5 over land by day gives 0.4 + 0.225 = 0.625; the largest base is
            // 1.0.
            float rh = 0.4f + 0.45f * col.B.M + 0.08f * (1f - col.B.Land)
                + (col.B.SunUp < 0f ? 0.07f : 0f);
            // Inside a cloud layer the air is close to full.
            rh = Within(here.Low, alt, rh, true);
            rh = Within(here.Middle, alt, rh, false);
            rh = Within(here.High, alt, rh, false);
            // Under rain, with no low cloud or below it, the air is nearly full.
            if (here.Rain > 0.05f && (here.Low.Cover < 0.05f || alt < here.Low.Base))
            {
                // Rain of 0.5 or more gives 0.98.
                rh = Math.Max(rh, 0.9f + 0.08f * Mathf.Clamp01(here.Rain * 2f));
            }
            return Mathf.Clamp01(rh);
        }

        // Near full inside a layer. Below the low layer, within 3 km of its
        // base, the air is drawn toward a wetter value the more it covers.
        static float Within(CloudLayer c, double alt, float rh, bool low)
        {
            // Layers with almost no cover, or a top not above the base, change nothing.
            if (c.Cover < 0.05f || c.Top <= c.Base) return rh;
            // Cover of 2/3 or more gives 1.0.
            if (alt >= c.Base && alt <= c.Top) return Math.Max(rh, 0.9f + 0.1f * Mathf.Clamp01(c.Cover * 1.5f));
            // Only the low layer moistens the air below it.
            if (!low) return rh;
            if (alt >= c.Base || c.Base - alt > 3000) return rh;
            // 1000 m below the base gives about 0.60, 3000 m about 0.21.
            float tow = Mathf.Exp(-((float)(c.Base - alt) * 0.008f) / 15.5f);
            // The larger of rh and the blend is kept, so nearing a cloud never dries the air.
            return Math.Max(rh, Mathf.Lerp(rh, tow, Mathf.Clamp01(c.Cover * 2f)));
        }

        // The weather's mean wind along the ground at a point, with the
        // strength of its gusts.
        static Sources.Breeze Wind(Vector3d world, double ut)
        {
            var none = new Sources.Breeze();
            var body = FlightGlobals.getMainBody(world);
            if (body == null || !body.atmosphere || !Model.Allowed(body)) return none;
            double lat = body.GetLatitude(world), lon = body.GetLongitude(world), alt = body.GetAltitude(world);
            var col = Model.ColumnAt(World.Of(body), lat, lon, ut);
            double ground = body.TerrainAltitude(lat, lon, true);
            if (body.ocean && ground < 0) ground = 0;
            // At least 0.5 m, so the height above ground is never zero or negative.
            float above = (float)Math.Max(0.5, alt - ground);
            var mean = Model.Mean(col, alt, above);
            Vector3d east, north, radial;
            Provider.Axes(body, world, out east, out north, out radial);
            // Only the east and north parts of the mean are handed over; the wind has no vertical
            // part.
            var grounded = east * mean.x + north * mean.y;
            var gusts = Model.Sigmas(col, alt, above, out _, out _, out _);
            return new Sources.Breeze { wind = grounded, gusts = gusts };
        }
    }
}
