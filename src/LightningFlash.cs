/*
 * Makes lightning strike the active vessel. Strikes rolls for a strike at most twice a second in
 * flight. Its chance comes from the storm or thunder cells around the craft and is raised for a
 * climbing, burning craft in cold cloud. Strike builds a flash ending at the craft's highest part
 * and starts it through Begin, then heats that part, turns SAS off for two seconds and logs the
 * strike. StrikeNow forces a strike on demand.
 */
using System;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
    public sealed partial class Lightning : MonoBehaviour
    {
        // ---------------- strikes at him ----------------

        private void Strikes(CelestialBody body, double ut)
        {
            if (Time.time < strikeCheck) return;
            strikeCheck = Time.time + 0.5f;
            Vessel v = FlightGlobals.ActiveVessel;
            // No strikes without the strike setting, for a packed vessel, on another body, while
            // warping, or with no parts.
            if (!Weather.Strike || v == null || v.packed || v.mainBody != body || TimeWarp.CurrentRate > 1.01f || v.parts == null || v.parts.Count == 0) return;

            World w = World.Of(body);
            double la = v.latitude, lo = v.longitude, h = v.altitude;
            WeatherHere here = Model.Here(w, la, lo, ut);

            // The chance of a strike from the storm about the craft.
            float chance = 0;
            if (HisSky.On)
            {
                // When HisSky is on, the chance comes from the local storm, at 0.3 or more, below
                // the top of the low or middle clouds.
                if (here.Storm >= 0.3f && h < Math.Max(here.Low.Top, here.Middle.Top))
                    chance = 0.0042f * here.Storm * here.Storm;
            }
            else foreach (WeatherCell c in Model.RegionCells(w, la, lo, ut))
            {
                if (!c.Thunder || c.Strength < 0.3f || h > c.Top) continue;
                double dist = Model.Distance(w, la, lo, c.Latitude, c.Longitude);
                if (dist > c.Radius) continue;
                float closeness = 1f - (float)(dist / c.Radius);
                // Closeness runs from 1 at the cell centre to 0 at its edge. For example strength
                // 1 gives 0.0042 at the centre and 0.0012 at the edge; the strongest cell wins.
                chance = Mathf.Max(chance, 0.003f * c.Strength * c.Strength * (0.4f + closeness));
            }

            // A climbing craft with engines burning inside a cold cloud draws strikes more readily.
            bool cumulo = here.Low.Cover > 0.3f && h > here.Low.Base && h < here.Low.Top || here.Middle.Cover > 0.5f && h > here.Middle.Base && h < here.Middle.Top;
            bool cold = Model.ColumnAt(w, la, lo, ut).B.Freeze < Math.Max(here.Low.Top, here.Middle.Top);
            // The chance is multiplied by 4 and raised by 0.004 in a storm, or 0.0012 outside one.
            if (cumulo && cold && v.verticalSpeed > 60 && Burning(v)) chance = chance * 4f + (here.Storm > 0.1f ? 0.004f : 0.0012f);
            // The chance per check is half of that; for example 0.0042 gives about 0.2 % every
            // half second.
            if (chance <= 0 || UnityEngine.Random.value > chance * 0.5f) return;
            Strike(v, here);
        }

        private static bool Burning(Vessel v)
        {
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                    if (m is ModuleEngines eng && eng.EngineIgnited && eng.finalThrust > 0.5f * eng.maxThrust * 0.1f) return true;
            return false;
        }

        private void Strike(Vessel v, WeatherHere here)
        {
            CelestialBody body = v.mainBody;
            // The highest part takes the strike.
            Part chosen = v.parts[0]; double highest = double.MinValue;
            foreach (Part p in v.parts)
            {
                if (p == null || p.transform == null) continue;
                double a = body.GetAltitude((Vector3d)p.transform.position);
                if (a > highest) { highest = a; chosen = p; }
            }

            float bottom = (float)Math.Max(0, v.terrainAltitude);
            // The top is the low cloud base when there is low cover, or else 1500 m above the
            // craft. It is raised to at least 600 m above the craft.
            float top = here.Low.Cover > 0.05f ? here.Low.Base : (float)v.altitude + 1500f;
            // Random id and seed, so a strike's bolt is not reproducible the way scheduled flashes
            // are.
            WeatherFlash f = new WeatherFlash
            {
                Id = UnityEngine.Random.Range(1, int.MaxValue),
                Body = body, Latitude = v.latitude, Longitude = v.longitude,
                Bottom = bottom, Top = Mathf.Max(top, (float)v.altitude + 600f),
                Ground = true, Time = Planetarium.GetUniversalTime(),
                Brightness = 1.6f, Strokes = 3, Seed = UnityEngine.Random.Range(1, int.MaxValue)
            };
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // The bolt runs to the struck part, given in the ground's east, north and up.
            Vector3d foot = body.GetWorldSurfacePosition(f.Latitude, f.Longitude, f.Bottom);
            Vector3d e, n, u;
            Provider.Axes(body, foot, out e, out n, out u);
            Vector3d toPart = (Vector3d)chosen.transform.position - foot;
            // The struck point is in east, north and up metres from the ground below, its height
            // floored at 0. The bolt continues to the ground when the craft is not landed or
            // splashed.
            Begin(f, cam, new Vector3((float)Vector3d.Dot(toPart, e), (float)Vector3d.Dot(toPart, n), Mathf.Max(0, (float)Vector3d.Dot(toPart, u))), true, !v.LandedOrSplashed);
            ScreenMessages.PostScreenMessage("Struck by lightning!", 4f, ScreenMessageStyle.UPPER_LEFT);

            // It heats the struck part's skin, short of its limit, and knocks out SAS for a moment.
            try { chosen.skinTemperature = Math.Min(chosen.skinMaxTemp * 0.9, chosen.skinTemperature + 180.0); } catch (Exception) { }
            // Only the first strike while a knock-out is pending saves the SAS state, so a second
            // strike does not save the turned-off state as the one to restore.
            if (sasBackAt < 0) { sasOf = v; sasWas = v.ActionGroups[KSPActionGroup.SAS]; v.ActionGroups.SetGroup(KSPActionGroup.SAS, false); sasBackAt = Time.time + 2f; }
            Weather.Log(v.GetDisplayName() + " struck by lightning at " + v.altitude.ToString("F0") + " m (part: " + (chosen.partInfo != null ? chosen.partInfo.title : chosen.name) + ")");
            LastStrike = v.GetDisplayName() + " struck at " + v.altitude.ToString("F0") + " m";
        }

        /// <summary>
        /// Set by Strike. StrikeNow returns it.
        /// </summary>
        public static string LastStrike = "";

        /// <summary>
        /// Strikes the active vessel at once, without the chance or the other checks in Strikes.
        /// </summary>
        public string StrikeNow()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return "no craft";
            WeatherHere here = Model.Here(World.Of(v.mainBody), v.latitude, v.longitude, Planetarium.GetUniversalTime());
            Strike(v, here);
            return LastStrike;
        }
    }
}
