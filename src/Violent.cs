/*
 * Builds the violent small-scale weather of a world from hashes of cell ids, the world seed and
 * time slots, so every call at the same time gives the same storms. Downbursts and funnels come
 * from the weather cells passed in. Cyclones and squall lines come from the seed and the time.
 * Each kind has a wind function that adds its share to a point's wind, and Small sums them for a
 * Column. Says turns the nearest features into a short text report. Cyclone and squall lists are
 * built once per five-second step and shared through a four-entry ring under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Keystone;

namespace NaturalWeather
{
    static class Violent
    {
        /// <summary>
        /// Radians per degree. Metres are turned into degrees by dividing by the world radius and
        /// then by Deg.
        /// </summary>
        const double Deg = 0.017453292519943295;

        // The centre the showcase storms are placed around.
        const double CentreLat = -0.0972, CentreLon = -74.5577;

        // One cyclone slot a day; a cyclone may live on past the next slot.
        const double CycloneSlot = 86400, CycloneLife = 140400;

        // Up to three squall lines may start in each twelve-hour slot; their storm cells are 9 km apart.
        const double SquallSlot = 43200, SquallLife = SquallSlot * 0.35, SquallSpacing = 9000;

        /// <summary>
        /// Ring slot in kept that the next built entry overwrites; read and written only under
        /// locker.
        /// </summary>
        static int keptNext;

        // ====== downbursts ======

        // Downbursts under the rainy and thundery cells, each living a short part of its cell's life.
        public static void Bursts(World w, List<WeatherCell> cells, double ut, List<Burst> into)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                WeatherCell c = cells[i];
                // Cells with under 0.25 rain and no thunder get no bursts.
                if (c.Rain < 0.25f && !c.Thunder) continue;
                uint h = (uint)c.Id;
                // Both branches read the same hash, so the burst count is fixed per cell id. With
                // Noise.Unit in 0..1, a thunder cell gets 1 to 3 bursts; a rain-only cell gets one
                // burst 35% of the time.
                int n = c.Thunder ? 1 + (int)(Noise.Unit(Noise.Hash(h ^ 0xD0B0)) * 2.99f)
                      : Noise.Unit(Noise.Hash(h ^ 0xD0B0)) < 0.35f ? 1 : 0;
                for (int j = 0; j < n; j++)
                {
                    // Each burst index mixes its own hash, so its place and timing stay the same
                    // on every call.
                    uint hb = Noise.Hash(h ^ (uint)((j + 1) * -1640531535));
                    // The burst peaks somewhere between 32% and 72% of its cell's life.
                    float birth = 0.32f + 0.40f * Noise.Unit(hb);
                    // A short window on the cell's life. For birth 0.5, it rises over 0.43 to 0.48
                    // and falls over 0.53 to 0.61, so the burst is gone before and after.
                    float life = Noise.Smooth(birth - 0.07f, birth - 0.02f, c.Life)
                               * (1f - Noise.Smooth(birth + 0.03f, birth + 0.11f, c.Life));
                    if (life < 0.02f) continue;
                    double b = 6.2831853 * Noise.Unit(Noise.Hash(hb ^ 1));
                    // Offset from the cell centre is 10% to 55% of the cell radius, at the hashed
                    // bearing b.
                    double r = c.Radius * (0.10 + 0.45 * Noise.Unit(Noise.Hash(hb ^ 2)));
                    float ix = Noise.Unit(Noise.Hash(hb ^ 3)); // 0 is gentle, 1 is violent
                    // North metres divide by radius and Deg. East metres also divide by
                    // cos(latitude), floored at 0.2 so the longitude shift stays bounded near the
                    // poles.
                    into.Add(new Burst
                    {
                        Lat = c.Latitude + (r * Math.Cos(b)) / w.Radius / Deg,
                        Lon = c.Longitude + (r * Math.Sin(b)) / (w.Radius * Math.Max(0.2, Math.Cos(c.Latitude * Deg))) / Deg,
                        Radius = 450 + 1300 * Noise.Unit(Noise.Hash(hb ^ 4)),
                        Speed = (11 + 27 * ix * ix) * (0.5f + 0.5f * c.Strength) * (c.Thunder ? 1f : 0.7f) * life,
                        Top = c.Base
                    });
                }
            }
            // Showcase 14 keeps a downburst near the centre, so gusts can be felt without finding a storm.
            if (Model.Chosen == Model.HeldBurst)
            {
                // The showcase burst repeats every 360 s: it ramps up over 20 to 100 s and dies
                // over 200 to 340 s.
                double t = ut % 360;
                float life = Noise.Smooth(20, 100, (float)t) * (1 - Noise.Smooth(200, 340, (float)t));
                if (life > 0.02f)
                    into.Add(new Burst { Lat = -0.05, Lon = -74.5, Radius = 900, Speed = 28 * life * Model.ChosenWeight, Top = 1400 });
            }
        }

        /// <summary>
        /// A burst's outflow: a radial spread peaking a few tens of metres above the ground, and
        /// the sinking core that feeds it, added into v.
        /// </summary>
        static void BurstWind(World w, Burst b, double lat, double lon, double alt, float agl, ref Vector3 v)
        {
            double dist = Model.Distance(w, lat, lon, b.Lat, b.Lon);
            float rm = b.Radius;
            // Beyond seven burst radii, or when nearly dead, the burst adds nothing.
            if (dist > 7 * rm || b.Speed < 0.3f) return;
            float zm = 0.25f * rm, z0 = 30f;
            // kz is the height where exp(-z/zm) - exp(-z/z0) peaks, which is where that
            // expression's derivative is zero. Burst radii from Bursts are at least 450 m, so zm
            // is above z0.
            float kz = zm * z0 / (zm - z0) * (float)Math.Log(zm / z0);
            float foot = (float)(Math.Exp(-kz / zm) - Math.Exp(-kz / z0)); // velocity swing from 0 to top
            // (1 - exp(-p²))/(2p) peaks at about 0.3191, near p = 1.12. Dividing by it and by foot
            // makes the strongest radial wind equal b.Speed, at about 1.12 radii and height kz.
            float q = b.Speed / (0.3191f * rm * foot);
            // r is held to at least 1 m, so radial stays finite at the burst centre.
            float r = (float)Math.Max(dist, 1);
            float p = r / rm;
            float ag = Math.Max(agl, 0);
            float vz = (float)(Math.Exp(-ag / zm) - Math.Exp(-ag / z0));
            float radial = q * rm * rm / (2f * r) * (1 - (float)Math.Exp(-p * p)) * vz;
            // Vertical speed from continuity with the radial profile. The bracket is positive
            // above ground, so up is negative and air sinks in the core.
            float up = -q * (float)Math.Exp(-p * p) * (z0 * ((float)Math.Exp(-ag / z0) - 1) - zm * ((float)Math.Exp(-ag / zm) - 1));
            up *= 1 - Noise.Smooth(b.Top, b.Top + 1500, (float)alt); // the dome ends where the burst does
            // e and n point from the burst to the place, so a positive radial pushes outward.
            Model.Toward(b.Lat, b.Lon, lat, lon, out float e, out float n);
            v.x += radial * e; v.y += radial * n; v.z += up;
        }

        // The updraft under every storm, a quarter of its radius off centre and fading as the storm
        // ages, and the rain's downdraft under its middle.
        static void CellDrafts(World w, WeatherCell cell, double lat, double lon, double alt, float agl, ref Vector3 v)
        {
            // Places beyond 1.2 cell radii feel neither draft.
            double dist = Model.Distance(w, lat, lon, cell.Latitude, cell.Longitude);
            if (dist > cell.Radius * 1.2) return;
            uint h = (uint)cell.Id;
            // The updraft's bearing is hashed per cell and turned half a circle. It sits 25% of
            // the radius off centre, with a Gaussian width of 22% of the radius.
            double bear = 6.2831853 * Noise.Unit(Noise.Hash(h ^ 0xDDBA11)) + Math.PI;
            double off = cell.Radius * 0.25;
            double lat0 = cell.Latitude + (off * Math.Cos(bear)) / w.Radius / Deg;
            double lon0 = cell.Longitude + (off * Math.Sin(bear)) / (w.Radius * Math.Max(0.2, Math.Cos(cell.Latitude * Deg))) / Deg;
            float r0 = cell.Radius * 0.22f;
            float rho = (float)Model.Distance(w, lat, lon, lat0, lon0) / r0;
            // The updraft fades out between 55% and 85% of the cell's life.
            float life = 1 - Noise.Smooth(0.55f, 0.85f, cell.Life);
            // Peak updraft is 8 to 30 m/s for thunder cells and 2.5 to 8.5 m/s for others, scaled
            // by Strength.
            float speed = (cell.Thunder ? 8 + 22 * cell.Strength * cell.Strength : 2.5f + 6 * cell.Strength) * life;
            // shape runs from 0 at 700 m below the base to 1 at the top, with the span held to at
            // least 500 m. cover is a parabola that peaks at mid-depth. For base 1000 and top
            // 8000, at 3550 m shape is about 0.42 and cover about 0.98.
            float shape = ((float)alt - (cell.Base - 700)) / Math.Max(500, cell.Top - cell.Base + 700f);
            float cover = shape > 0 && shape < 1 ? 4 * shape * (1 - shape) : 0;
            float up = speed * (float)Math.Exp(-rho * rho) * cover;
            float rr = (float)(dist / (cell.Radius * 0.4));
            // The rain downdraft covers the middle 40% of the radius. It grows with rain once the
            // cell is between 25% and 50% of its life, and fades out 300 to 2500 m above the base.
            float down = (2 + 9 * cell.Rain) * Noise.Smooth(0.25f, 0.5f, cell.Life)
                       * (float)Math.Exp(-rr * rr) * (1 - Noise.Smooth(cell.Base + 300, cell.Base + 2500, (float)alt));
            // Both drafts taper to zero over the lowest 120 m above ground.
            v.z += (up - down) * Noise.Smooth(0, 120, agl);
        }

        // ====== tornadoes and waterspouts ======

        // At most one funnel under each strong cell, likeliest under strong thunderstorms and over the
        // sea, living a short slice of the cell's mature stage.
        public static void Twisters(World w, List<WeatherCell> cells, double ut, List<Twister> into)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                WeatherCell c = cells[i];
                // Cells below 0.3 strength never make a funnel.
                if (c.Strength < 0.3f) continue;
                uint h = (uint)c.Id;
                bool sea = w.Body.ocean && w.Land(c.Latitude, c.Longitude) < 0.3f;
                // Likeliest under strong thunderstorms at sea; land cells without thunder get none.
                float p = c.Thunder && c.Strength > 0.6f ? (sea ? 0.25f : 0.1f) : (!c.Thunder && sea ? 0.12f : 0f);
                // One hashed draw per cell decides whether it has a funnel at all.
                if (p <= 0 || Noise.Unit(Noise.Hash(h ^ 0x70A2AD0)) > p) continue;
                float birth = 0.42f + 0.20f * Noise.Unit(Noise.Hash(h ^ 0x71)); // within the mature stage
                float len = 0.06f + 0.07f * Noise.Unit(Noise.Hash(h ^ 0x72));
                // t runs from -1 to 1 across a window len wide on each side of birth. For birth
                // 0.5 and len 0.1, the funnel exists from life 0.4 to 0.6. It grows over t -1 to
                // -0.6 and dies over 0.5 to 1.
                float t = (c.Life - birth) / len;
                if (t < -1 || t > 1) continue;
                float life = Noise.Smooth(-1, -0.6f, t) * (1 - Noise.Smooth(0.5f, 1, t));
                if (life < 0.02f) continue;
                // The bearing and the distance from the cell centre wobble with t, so the funnel
                // wanders about a third of the cell radius out.
                double b = 6.2831853 * (Noise.Unit(Noise.Hash(h ^ 0x73)) + 0.08 * Math.Sin(t * 4));
                double r = c.Radius * (0.32 + 0.10 * Math.Sin(t * 2.3 + 6.2831853 * Noise.Unit(Noise.Hash(h ^ 0x74))));
                // Intensity is hashed and scaled down for weaker cells, to between 60% and 100% of
                // the draw.
                float ix = Noise.Unit(Noise.Hash(h ^ 0x75)) * (0.6f + 0.4f * c.Strength);
                bool thunder = c.Thunder; // thunderstorm funnels turn with the hemisphere, one in twenty-five
                                          // the other way; the rest turn either way
                float spin = thunder ? (c.Latitude >= 0 ? 1 : -1) * (Noise.Unit(Noise.Hash(h ^ 0x77)) < 0.04f ? -1 : 1)
                                     : (Noise.Unit(Noise.Hash(h ^ 0x77)) < 0.5f ? 1 : -1);
                // Peak speed (m/s) and core radius (m), weaker for the sea and non-thunder funnels.
                float peakSpeed = !thunder ? 18 + 16 * ix
                                           : sea ? 22 + 28 * ix * ix
                                                 : 30 + 62 * ix * ix * ix;
                float core = sea ? 8 + 22 * ix : 30 + 170 * ix * ix;
                into.Add(new Twister
                {
                    Id = (int)Noise.Hash(h ^ 0x76) & int.MaxValue,
                    Lat = c.Latitude + (r * Math.Cos(b)) / w.Radius / Deg,
                    Lon = c.Longitude + (r * Math.Sin(b)) / (w.Radius * Math.Max(0.2, Math.Cos(c.Latitude * Deg))) / Deg,
                    Core = core,
                    Speed = peakSpeed * life,
                    Base = c.Base,
                    Reach = Noise.Clamp01(life * (0.45f + 0.75f * ix)),
                    Spin = spin,
                    Water = sea,
                    MoveE = (float)c.Drift.x,
                    MoveN = (float)c.Drift.y
                });
            }
            // Showcases 15 and 16: a land tornado circling the centre, or a waterspout out to sea.
            if (Model.Chosen == Model.HeldTornado || Model.Chosen == Model.HeldSpout)
            {
                bool spout = Model.Chosen == Model.HeldSpout;
                // The showcase funnel goes round once every 420 s. The tornado circles 1500 m
                // about the centre; the spout traces an ellipse centred 5200 m east.
                double arc = (ut / 420) * 6.2831853;
                double oe = spout ? 5200 + 500 * Math.Cos(arc) : 1500 * Math.Cos(arc);
                double on = spout ? 800 * Math.Sin(arc) : 1500 * Math.Sin(arc);
                into.Add(new Twister
                {
                    Id = spout ? 2 : 1,
                    Lat = CentreLat + on / w.Radius / Deg,
                    Lon = CentreLon + oe / (w.Radius * Math.Cos(CentreLat * Deg)) / Deg,
                    Core = spout ? 16 : 110,
                    Speed = (spout ? 30 : 68) * Model.ChosenWeight,
                    Base = 1100,
                    Reach = Model.ChosenWeight,
                    Spin = 1,
                    Water = spout,
                    MoveE = (float)(-Math.Sin(arc) * 22 * (spout ? 0.3 : 1)),
                    MoveN = (float)(Math.Cos(arc) * 22 * (spout ? 0.3 : 1))
                });
            }
        }

        // The vortex: rigid-body inside the core, falling off after and gone by the outer edge, an
        // inflow toward the centre near the ground, a lift around the core, and the storm's own
        // motion carried in the core.
        static void TwisterWind(World w, Twister t, double lat, double lon, double alt, float agl, ref Vector3 v)
        {
            // Out past 40 cores plus 400 m, or when nearly dead, the funnel adds nothing. This is
            // also where the taper below reaches zero.
            double dist = Model.Distance(w, lat, lon, t.Lat, t.Lon);
            if (dist > 40 * t.Core + 400 || t.Speed < 0.5f) return;
            float r = (float)Math.Max(dist, 0.5);
            Model.Toward(t.Lat, t.Lon, lat, lon, out float e, out float n);
            // Solid-body spin inside the core, falling as (core/r)^0.7 outside. Core 100 m, speed
            // 60, r 400 m gives 0.25^0.7 ≈ 0.38, about 23 m/s.
            float tangential = r < t.Core ? t.Speed * r / t.Core : t.Speed * (float)Math.Pow(t.Core / r, 0.7);
            tangential *= 1 - Noise.Smooth(25 * t.Core, 40 * t.Core + 400, r);
            // Above the cloud base, the spin loses up to 60% over 2000 m.
            tangential *= 1 - 0.6f * Noise.Smooth(t.Base, t.Base + 2000, (float)alt);
            // Inflow is 45% of the spin, outside about the core, and it fades with an 80 m height
            // scale.
            float inflow = 0.45f * tangential * Noise.Smooth(0.6f * t.Core, 1.5f * t.Core, r)
                         * (float)Math.Exp(-agl / 80);
            float prop = r / (1.6f * t.Core); // the warm air riding up; it is weak at the ground
            float up = 0.55f * t.Speed * (float)Math.Exp(-prop * prop) * Noise.Smooth(1, 25, agl)
                     * (1 - Noise.Smooth(t.Base, t.Base + 1500, (float)alt));
            // (-n, e) is the outward direction turned a quarter counter-clockwise, so Spin 1 turns
            // counter-clockwise seen from above. Subtracting inflow along (e, n) draws air toward
            // the centre. The funnel's own motion is carried only within about the core.
            v.x += tangential * -n * t.Spin - inflow * e + t.MoveE * (float)Math.Exp(-prop * prop);
            v.y += tangential * e * t.Spin - inflow * n + t.MoveN * (float)Math.Exp(-prop * prop);
            v.z += up;
        }

        // The nearest funnel in the list, if there is any.
        public static bool Nearest(World w, List<Twister> all, double lat, double lon, out Twister nearest, out double distance)
        {
            // An empty list leaves distance at MaxValue, so the result is false. On a tie the
            // earlier funnel is kept.
            nearest = default;
            distance = double.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                double d = Model.Distance(w, lat, lon, all[i].Lat, all[i].Lon);
                if (d >= distance) continue;
                distance = d;
                nearest = all[i];
            }
            return distance < double.MaxValue;
        }

        // ====== small-scale winds ======

        // The small pieces over a point: the drafts under each storm, the bursts, the funnels and the
        // lift at any cyclone's eyewall. The cyclones come from the kept list, not rebuilt per call.
        public static Vector3 Small(World w, Column col, double lat, double lon, double alt, float agl)
        {
            // Each part only adds into push, so the order of the loops does not change the sum.
            Vector3 push = Vector3.zero;
            for (int i = 0; i < col.Cells.Count; i++)
                CellDrafts(w, col.Cells[i], lat, lon, alt, agl, ref push);
            for (int j = 0; j < col.Bursts.Count; j++)
                BurstWind(w, col.Bursts[j], lat, lon, alt, agl, ref push);
            for (int k = 0; k < col.Twisters.Count; k++)
                TwisterWind(w, col.Twisters[k], lat, lon, alt, agl, ref push);
            // Cyclones come from the shared kept step for the column's time, not from the column
            // itself.
            List<Cyclone> cs = Cyclones(w, col.Ut);
            for (int i = 0; i < cs.Count; i++)
            {
                Cyclone cy = cs[i];
                float rr = (float)(Model.Distance(w, lat, lon, cy.Lat, cy.Lon) / cy.Rmw);
                // Only places within three radii of maximum wind get eyewall lift.
                if (rr > 3) continue;
                // bnd is zero at the ground, full from 1500 m up, and gone again between 70% of
                // the climate tops and the tops.
                float bnd = Noise.Smooth(200, 1500, agl) * (1 - Noise.Smooth(w.Climate.Tops * 0.7f, w.Climate.Tops, (float)alt));
                // The Bump term lifts air about the wall, up to 7 m/s at full strength. Inside the
                // eye, air sinks at 1.2 m/s. Both scale with the cyclone's Now.
                push.z += (7 * Noise.Bump(rr, 1.15f, 0.45f) - 1.2f * (1 - Noise.Smooth(0.3f, 0.7f, rr))) * cy.Now * bnd;
            }
            return push;
        }

        // ====== things the bodies report ======

        // What a pilot might ask about: the nearest funnel, the nearest strong burst, the cyclones and
        // the squall lines in the area. Empty when nothing is going on.
        public static string Says(World w, double lat, double lon, double ut)
        {
            StringBuilder sb = new StringBuilder();
            Column col = Model.ColumnAt(w, lat, lon, ut);
            Twister nt;
            double ntd;
            // A funnel is reported only within 30 km, with its current speed.
            if (Nearest(w, col.Twisters, lat, lon, out nt, out ntd) && ntd < 30000)
                sb.Append(nt.Water ? "Waterspout " : "Tornado ").Append(Far(ntd)).Append(" to the ")
                  .Append(Bearing(lat, lon, nt.Lat, nt.Lon)).Append(", winds to ").Append(nt.Speed.ToString("F0")).Append(" m/s. ");
            double ndd = double.MaxValue;
            Burst nb = default;
            for (int i = 0; i < col.Bursts.Count; i++)
            {
                double d = Model.Distance(w, lat, lon, col.Bursts[i].Lat, col.Bursts[i].Lon);
                // Only bursts over 6 m/s count; a burst is reported only within 12 km.
                if (d >= ndd || col.Bursts[i].Speed <= 6) continue;
                ndd = d;
                nb = col.Bursts[i];
            }
            if (ndd < 12000)
                sb.Append("Downburst ").Append(Far(ndd)).Append(" to the ").Append(Bearing(lat, lon, nb.Lat, nb.Lon))
                  .Append(", winds to ").Append(nb.Speed.ToString("F0")).Append(" m/s along the ground. ");
            List<Cyclone> cs = Cyclones(w, ut);
            for (int i = 0; i < cs.Count; i++)
            {
                Cyclone c = cs[i];
                double d = Model.Distance(w, lat, lon, c.Lat, c.Lon);
                if (d > 16 * c.Rmw) continue;
                // Classed by wall speed: 33 m/s or more is a hurricane, 18 or more a tropical
                // storm.
                string cls = c.Speed >= 33 ? "Hurricane" : c.Speed >= 18 ? "Tropical storm" : "Tropical depression";
                // Inside half the radius of maximum wind the place counts as in the eye. Cyclones
                // further than 16 radii out are not mentioned.
                sb.Append(cls).Append(d < 0.5 * c.Rmw ? ": in its eye"
                          : ": its middle " + Far(d) + " to the " + Bearing(lat, lon, c.Lat, c.Lon))
                  .Append(", winds to ").Append(c.Speed.ToString("F0")).Append(" m/s at its wall, ")
                  .Append(Far(c.Rmw)).Append(" out. ");
            }
            List<Squall> sq = Squalls(w, ut);
            for (int i = 0; i < sq.Count; i++)
            {
                Squall q = sq[i];
                if (q.Now < 0.1f) continue;
                if (!SquallAt(w, q, lat, lon, out float ahead, out float along)) continue;
                if (Math.Abs(along) > q.Length * 0.5) continue;
                float sp = Noise.Sqrt(q.MoveE * q.MoveE + q.MoveN * q.MoveN);
                // The gust front runs 6 km ahead of the line, so the lead time is the gap past it
                // over the line's speed. 18 km ahead at 17 m/s gives 12000/17/60 ≈ 11.8, reported
                // as 12 min, never under 1.
                if (ahead > 6000)
                    sb.Append("Squall line ").Append(Far(ahead - 6000)).Append(" off, its wind here in ")
                      .Append(Math.Max(1, (int)Math.Round((ahead - 6000) / sp / 60))).Append(" min. ");
                else if (ahead > -30000)
                    sb.Append("In a squall line").Append(ahead > -3000 ? ": its wind and its storms" : ": the rain behind its storms").Append(". ");
            }
            // Trimming drops the last separator space; with nothing to report the result is empty.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 10 km or more prints whole km, 1 to 10 km one decimal, and less than that rounds to 10
        /// m. So 2345 gives "2.3 km" and 437 gives "440 m".
        /// </summary>
        static string Far(double m) => m >= 10000 ? (m / 1000).ToString("F0") + " km" : m >= 1000 ? (m / 1000).ToString("F1") + " km" : (Math.Round(m / 10) * 10).ToString() + " m";

        static string Bearing(double lat, double lon, double toLat, double toLon)
        {
            Model.Toward(lat, lon, toLat, toLon, out float e, out float n);
            // Atan2(east, north) gives the angle clockwise from north, from -180 to 180 degrees
            // once converted. It goes to Compass as it is.
            return CityWeather.Compass(Mathf.Atan2(e, n) * 57.29578f);
        }

        // ====== generators ======

        static readonly Kept[] kept = new Kept[4];
        static readonly object locker = new object();
        /// <summary>
        /// One cached pair of lists, keyed by the world instance, the five-second step and the
        /// chosen showcase.
        /// </summary>
        sealed class Kept
        {
            public World W;
            public long T;
            public int Chosen;
            public List<Cyclone> Cyclones;
            public List<Squall> Squalls;
        }

        public static List<Cyclone> Cyclones(World w, double ut) => KeptFor(w, ut).Cyclones;
        public static List<Squall> Squalls(World w, double ut) => KeptFor(w, ut).Squalls;

        static Kept KeptFor(World w, double ut)
        {
            // Times in the same five-second step map to the same t, and the lists are built for
            // t·5, so they agree within the step.
            long t = (long)Math.Floor(ut / 5);
            int chosen = Model.Chosen;
            lock (locker)
            {
                for (int i = 0; i < kept.Length; i++)
                    if (kept[i] != null && ReferenceEquals(kept[i].W, w) && kept[i].T == t && kept[i].Chosen == chosen)
                        return kept[i];
            }
            // Built outside the lock, so the lock is held only for the scan and the store.
            Kept k = new Kept
                     {
                         W = w, T = t, Chosen = chosen,
                         Cyclones = MakeCyclones(w, t * 5.0),
                         Squalls = MakeSqualls(w, t * 5.0)
                     };
            lock (locker)
            {
                // The ring overwrites its oldest entry, so at most four keys stay cached.
                kept[keptNext] = k;
                keptNext = (keptNext + 1) % kept.Length;
            }
            return k;
        }

        /// <summary>
        /// Shared by every world with no cyclones; callers must not add to returned lists.
        /// </summary>
        static readonly List<Cyclone> noCyclones = new List<Cyclone>();

        static List<Cyclone> MakeCyclones(World w, double ut)
        {
            Climate c = w.Climate;
            bool pressed = Model.Chosen == Model.HeldCyclone && w.Name == "Kerbin";
            // A world needs an ocean, storms above 0.2, water and a map to have cyclones, unless
            // the showcase applies.
            if (!pressed && (!w.Body.ocean || c.Storms <= 0.2f || c.Water <= 0 || !w.Mapped))
                return noCyclones;
            var list = new List<Cyclone>();
            // Pace scales storm time, held at least 0.05. At Pace 2 a slot is 43200 s.
            double slot = CycloneSlot / (Model.Pace <= 0.05f ? 0.05f : Model.Pace);
            double life = CycloneLife / (Model.Pace <= 0.05f ? 0.05f : Model.Pace);
            int first = Noise.Floor(ut / slot);
            // A storm is born within the first 60% of its slot and lives 1.625 slots, so it can
            // last up to 2.225 slots past its slot's start. That is why two earlier slots are
            // checked. The showcase skips this loop.
            for (int i = first - 2; i <= first && !pressed; i++)
            {
                uint h = Noise.Hash((uint)(i * 73244475) ^ w.Seed ^ 0xC1C10E);
                // One hashed draw per slot, with odds 0.08 + 0.5·Often·Storms.
                if (Noise.Unit(h) > 0.08f + 0.5f * Model.Often * c.Storms) continue;
                double b0 = i * slot + Noise.Unit(Noise.Hash(h ^ 1)) * slot * 0.6;
                double age = ut - b0;
                if (age < 0 || age > life) continue;
                float spin = Noise.Unit(Noise.Hash(h ^ 2)) < 0.5f ? 1 : -1;
                // spin picks the hemisphere; the storm starts 7 to 16 degrees from the equator.
                double lat = spin * (7 + 9 * Noise.Unit(Noise.Hash(h ^ 3)));
                double lon = 360 * Noise.Unit(Noise.Hash(h ^ 4)) - 180;
                // Up to nine hops of 37 degrees east are tried to reach sea.
                for (int t = 0; t < 9 && w.Land(lat, lon) > 0.3f; t++) lon = Wrap(lon + 37);
                if (w.Land(lat, lon) > 0.3f) continue; // the whole basin is land
                // Track and strengthen stepwise: westward in the trades, recurving east past 20 to 27
                // degrees, growing over open sea and dying over land or poleward.
                double eyeLat = lat, eyeLon = lon, dt = age / 24;
                float e = 0, n = 0, peak = 0;
                float env = 0.55f + 0.45f * Noise.Unit(Noise.Hash(h ^ 5));
                float strength = 0;
                for (int step = 0; step < 24; step++)
                {
                    float recurve = Noise.Smooth(20, 27, (float)Math.Abs(eyeLat));
                    // Westward at 3.5 to 5.5 m/s before recurving, eastward at 6 after, all scaled
                    // by the climate's Trade over 5.
                    e = (-(3.5f + 2 * Noise.Unit(Noise.Hash(h ^ 6))) * (1 - recurve) + 6 * recurve) * (c.Trade / 5);
                    n = spin * (0.7f + 0.6f * Noise.Unit(Noise.Hash(h ^ 7)));
                    eyeLat += (n * dt) / w.Radius / Deg;
                    eyeLon = Wrap(eyeLon + (e * dt) / (w.Radius * Math.Max(0.2, Math.Cos(eyeLat * Deg))) / Deg);
                    float land = w.Land(eyeLat, eyeLon);
                    float poleward = Noise.Smooth(26, 34, (float)Math.Abs(eyeLat));
                    // Strength grows at 1/(0.3·life) per second over open sea and decays in
                    // proportion to itself over land or poleward. Once land + poleward exceeds 1, the
                    // growth term turns negative too.
                    strength += (float)(dt / (life * 0.3)) * (1 - land - poleward)
                              - (float)(dt / (life * 0.12)) * (land + poleward) * strength;
                    strength = Noise.Clamp01(strength);
                }
                // env holds peak to 55% to 100% of the strength, and the last fifth of life fades
                // it to zero.
                peak = strength * env * (1 - Noise.Smooth(0.8f, 1, (float)(age / life)));
                if (peak < 0.12f) continue;
                list.Add(new Cyclone
                {
                    Id = (int)h & int.MaxValue,
                    Lat = eyeLat, Lon = eyeLon,
                    Rmw = 9000 + 7000 * Noise.Unit(Noise.Hash(h ^ 8)),
                    Speed = 12 + 62 * peak, Now = peak, Spin = spin,
                    MoveE = e, MoveN = n
                });
            }
            // Showcase 17: one mature storm swinging east and west across the centre, slow enough to
            // point the camera at.
            if (pressed)
            {
                // One swing every 5400 s, 42 km each way.
                double arc = (ut / 5400) * 6.2831853, oe = 42000 * Math.Sin(arc), on = 0;
                list.Add(new Cyclone
                {
                    Id = 7,
                    Lat = CentreLat + on / w.Radius / Deg,
                    Lon = CentreLon + oe / (w.Radius * Math.Cos(CentreLat * Deg)) / Deg,
                    Rmw = 11000,
                    Speed = (12 + 54 * 0.85f) * Model.ChosenWeight,
                    Now = 0.85f * Model.ChosenWeight,
                    Spin = 1,
                    MoveE = (float)(42000 * Math.Cos(arc) * 6.2831853 / 5400),
                    MoveN = 0
                });
            }
            return list.Count > 0 ? list : noCyclones;
        }

        static double Wrap(double lon)
        {
            // C# % keeps the sign, so lon lands in (-360, 360) before folding. 190 becomes -170
            // and -200 becomes 160.
            lon %= 360;
            return lon > 180 ? lon - 360 : lon < -180 ? lon + 360 : lon;
        }

        // Where a place sits in a cyclone, 0..1 overall: the clear eye, the eyewall, and two spiral
        // rain bands winding outward beyond the wall.
        public static float CycloneAt(World w, Cyclone c, double lat, double lon,
                                      out float eye, out float wall, out float band)
        {
            eye = wall = band = 0;
            // rr is the distance in radii of maximum wind; beyond 14 the place is outside the
            // storm.
            float rr = (float)(Model.Distance(w, lat, lon, c.Lat, c.Lon) / c.Rmw);
            if (rr > 14) return 0;
            float far = 1 - Noise.Smooth(8, 14, rr); // the clearing sky with distance
            // A clear eye shows only once Now passes about 0.35.
            eye = (1 - Noise.Smooth(0.45f, 0.78f, rr)) * Noise.Smooth(0.35f, 0.6f, c.Now);
            // The wall spans about 0.6 to 2.4 radii.
            wall = Noise.Smooth(0.6f, 0.95f, rr) * (1 - Noise.Smooth(1.5f, 2.4f, rr));
            Model.Toward(c.Lat, c.Lon, lat, lon, out float e, out float n);
            // Adding 2.3·ln(rr) to the angle bends the bands into log spirals. cos(2·th) makes two
            // arms, and Id turns each storm's bands differently.
            double th = Math.Atan2(n, e) * c.Spin + 2.3 * Math.Log(Math.Max(rr, 0.5)) + c.Id * 0.7;
            band = Noise.Smooth(0.25f, 0.8f, 0.5f + 0.5f * (float)Math.Cos(2 * th))
                 * Noise.Smooth(2, 3.2f, rr) * (1 - Noise.Smooth(9, 13, rr));
            // The overall value fades out over 8 to 14 radii and is zero while Now is under 0.1.
            return far * Noise.Smooth(0.1f, 0.3f, c.Now);
        }

        // The cyclone's wind: rising to the wall, falling off outside it, turned inward past the
        // wall, plus part of the storm's own motion. Returns a gustiness 0..1.
        public static float CycloneWind(World w, Cyclone c, double lat, double lon,
                                        out float east, out float north)
        {
            east = north = 0;
            float rm = c.Rmw;
            float rr = (float)(Model.Distance(w, lat, lon, c.Lat, c.Lon) / rm);
            if (rr > 30) return 0;
            float tg;
            // Inside the wall the wind rises as rr^1.4.
            if (rr < 1) tg = c.Speed * (float)Math.Pow(rr, 1.4);
            else
            {
                // With f = rr^-1.5, sqrt(f·e^(1-f)) is 1 at rr = 1, so the wind is continuous at
                // the wall. At rr = 4, f = 0.125 and the wind is about 55% of the wall speed.
                float f = (float)Math.Pow(rr, -1.5);
                tg = c.Speed * Noise.Sqrt(f * (float)Math.Exp(1 - f));
            }
            tg *= 1 - Noise.Smooth(18, 30, rr);
            Model.Toward(c.Lat, c.Lon, lat, lon, out float e, out float n);
            float inflow = 0.36f * Noise.Smooth(0.9f, 1.6f, rr);
            // The tangent gets an inward part of up to 0.36 past 1.6 radii, about 20 degrees.
            // Normalising keeps the speed tg.
            float ie = -n * c.Spin - inflow * e, inn = e * c.Spin - inflow * n;
            float mag = Noise.Sqrt(ie * ie + inn * inn);
            if (mag > 1e-4f) { ie /= mag; inn /= mag; }
            // Half the storm's motion is added between 0.3 and about 12 radii.
            float motion = 0.5f * Noise.Smooth(0.3f, 1, rr) * (1 - Noise.Smooth(6, 12, rr));
            east = tg * ie + c.MoveE * motion;
            north = tg * inn + c.MoveN * motion;
            // Gustiness reaches 1 at 12 m/s.
            return Noise.Clamp01(tg / 12);
        }

        // ====== generator: squall lines ======

        // Squall lines: a few per twelve-hour slot on worlds with storms and lightning, each moving
        // across the map for a few hours; showcase 18 places one near the centre.
        static readonly List<Squall> noSqualls = new List<Squall>();

        static List<Squall> MakeSqualls(World w, double ut)
        {
            Climate c = w.Climate;
            bool pressed = Model.Chosen == Model.HeldSquall && w.Name == "Kerbin";
            // Squall lines need storms above 0.2 and some lightning, unless the showcase applies.
            if (!pressed && (c.Storms <= 0.2f || c.Lightning <= 0))
                return noSqualls;
            var list = new List<Squall>();
            double spd = Model.Pace <= 0.05f ? 0.05f : Model.Pace;
            double slot = SquallSlot / spd, life = SquallLife / spd;
            int first = Noise.Floor(ut / slot);
            // Birth can fall anywhere in a slot and life is 0.35 slot, so one earlier slot is
            // enough. Each slot has three tries, k.
            for (int i = first - 1; i <= first && !pressed; i++)
                for (int k = 0; k < 3; k++)
                {
                    uint h = Noise.Hash((uint)(i * 625341585 ^ k * -1640531535) ^ w.Seed ^ 0x5A11);
                    if (Noise.Unit(h) > 0.06f + 0.4f * Model.Often * c.Storms) continue;
                    double b0 = i * slot + Noise.Unit(Noise.Hash(h ^ 1)) * slot;
                    double age = ut - b0;
                    if (age < 0 || age > life) continue;
                    float spin = Noise.Unit(Noise.Hash(h ^ 2)) < 0.5f ? 1 : -1;
                    // 8 to 50 degrees from the equator, on the hemisphere spin picks.
                    double lat = spin * (8 + 42 * Noise.Unit(Noise.Hash(h ^ 3)));
                    double lon = 360 * Noise.Unit(Noise.Hash(h ^ 4)) - 180;
                    // spin·lat is the distance from the equator. Lines poleward of 28 degrees move
                    // east; the rest move west.
                    float corridor = spin * lat > 28 ? 1 : -1;
                    float along = 13 + 9 * Noise.Unit(Noise.Hash(h ^ 5));
                    // Speed is 13 to 22 m/s. The heading is off east or west by up to ±0.45 rad.
                    double off = (Noise.Unit(Noise.Hash(h ^ 6)) - 0.5) * 0.9;
                    float mE = corridor * along * (float)Math.Cos(off), mN = corridor * along * (float)Math.Sin(off); // m/s
                    // The line moves in a straight line from its start; the east shift uses the
                    // start latitude.
                    double lat0 = lat + (mN * age) / w.Radius / Deg;
                    double lon0 = Wrap(lon + (mE * age) / (w.Radius * Math.Max(0.2, Math.Cos(lat * Deg))) / Deg);
                    float phase = (float)(age / life);
                    float peak = 0.6f + 0.4f * Noise.Unit(Noise.Hash(h ^ 7));
                    // The line ramps up over the first 15% of its life and fades over the last
                    // 25%, scaled by a peak of 0.6 to 1.
                    float alive = Noise.Smooth(0, 0.15f, phase) * (1 - Noise.Smooth(0.75f, 1, phase)) * peak;
                    if (alive < 0.05f) continue;
                    list.Add(new Squall
                    {
                        Id = (int)h & int.MaxValue,
                        Lat = lat0, Lon = lon0,
                        AlongE = -(float)Math.Sin(off), AlongN = (float)Math.Cos(off),
                        MoveE = mE, MoveN = mN,
                        Length = 70000 + 80000 * Noise.Unit(Noise.Hash(h ^ 8)),
                        Now = alive, Peak = peak,
                        Base = 900 + 500 * Noise.Unit(Noise.Hash(h ^ 9))
                    });
                }
            // Showcase 18: a line starting 16 km east of the centre and moving west over it, once every
            // 25 minutes.
            if (pressed)
            {
                // A 1500 s cycle at 17 m/s westward. The line starts 16 km east and ends 9.5 km
                // west, fading in over 60 s and out over the last 120 s.
                double cycle = ut % 1500, oe = 16000 - 17 * cycle;
                float a = Noise.Smooth(0, 60, (float)cycle) * (1 - Noise.Smooth(1380, 1500, (float)cycle));
                list.Add(new Squall
                {
                    Id = 9,
                    Lat = CentreLat,
                    Lon = CentreLon + oe / (w.Radius * Math.Cos(CentreLat * Deg)) / Deg,
                    AlongE = 0, AlongN = 1, MoveE = -17, MoveN = 0,
                    Length = 90000,
                    Now = Model.ChosenWeight * a,
                    Peak = Model.ChosenWeight,
                    Base = 1000
                });
            }
            return list.Count > 0 ? list : noSqualls;
        }

        // Where a place lies against a squall line: how far ahead of it and how far along it; false
        // when the place is out of its reach.
        public static bool SquallAt(World w, Squall q, double lat, double lon, out float ahead, out float along)
        {
            ahead = along = 0;
            double d = Model.Distance(w, q.Lat, q.Lon, lat, lon);
            // Quick reject past half the length plus 60 km.
            if (d > q.Length * 0.5 + 60000) return false;
            Model.Toward(q.Lat, q.Lon, lat, lon, out float en, out float nn);
            // Local metres east and north, from distance times the unit direction.
            float e = (float)d * en, n = (float)d * nn;
            along = e * q.AlongE + n * q.AlongN;
            float sp = Noise.Sqrt(q.MoveE * q.MoveE + q.MoveN * q.MoveN);
            // A line that barely moves has no ahead side, so it never reaches anything.
            if (sp < 0.1f) return false;
            ahead = (e * q.MoveE + n * q.MoveN) / sp;
            // Reach is half the length plus 5 km along, from 45 km behind to 30 km ahead.
            return Math.Abs(along) < q.Length * 0.5f + 5000 && ahead > -45000 && ahead < 30000;
        }

        // The squall lines' storm cells near a point: one every 9 km along each line, each renewing on
        // its own cycle, weaker toward the line's ends.
        public static int SquallCells(World w, double lat, double lon, double radius, double ut,
                                      List<WeatherCell> into)
        {
            List<Squall> sq = Squalls(w, ut);
            int made = 0;
            for (int k = 0; k < sq.Count; k++)
            {
                Squall q = sq[k];
                if (q.Now < 0.05f) continue;
                if (Model.Distance(w, q.Lat, q.Lon, lat, lon) > q.Length * 0.5 + radius + 12000) continue;
                // Cells on each side of the middle: a 90 km line gives 5, so 11 cells from -5 to
                // 5.
                int half = (int)(q.Length * 0.5 / SquallSpacing);
                double cl = Math.Max(0.2, Math.Cos(q.Lat * Deg));
                for (int i = -half; i <= half; i++)
                {
                    uint hh = Noise.Hash((uint)(q.Id ^ ((i + 4096) * -1640531535)));
                    // b gains 1 every 3000 s, offset per cell. Its whole part counts generations,
                    // and hb changes with each one, so each new cell gets a new place and
                    // strength.
                    double b = ut / 3000 + Noise.Unit(hh); // each cell lives 50 minutes, then another takes its place
                    float age = (float)(b - Math.Floor(b));
                    uint hb = Noise.Hash(hh ^ (uint)Math.Floor(b) * 0x85EBCA6B);
                    float life = Noise.Smooth(0, 0.25f, age) * (1 - Noise.Smooth(0.7f, 1f, age));
                    // Cells past 75% of half the length weaken to nothing at the ends.
                    float frac = 1 - Noise.Smooth(0.75f, 1, (float)Math.Abs(i) / Math.Max(1, half));
                    float raw = q.Now * life * frac * (0.7f + 0.3f * Noise.Unit(Noise.Hash(hb ^ 1)));
                    if (raw < 0.05f) continue;
                    // Along the line each cell jitters ±1500 m around its 9 km slot, and across it
                    // ±1250 m.
                    double pE = i * SquallSpacing + (Noise.Unit(Noise.Hash(hb ^ 2)) - 0.5) * 3000;
                    double pN = (Noise.Unit(Noise.Hash(hb ^ 3)) - 0.5) * 2500;
                    float sp = Noise.Sqrt(q.MoveE * q.MoveE + q.MoveN * q.MoveN);
                    double eE = pE * q.AlongE + pN * q.MoveE / Math.Max(sp, 0.1f);
                    double eN = pE * q.AlongN + pN * q.MoveN / Math.Max(sp, 0.1f);
                    double lat0 = q.Lat + eN / w.Radius / Deg, lon0 = q.Lon + eE / (w.Radius * cl) / Deg;
                    float cr = 5200 + 2600 * Noise.Unit(Noise.Hash(hb ^ 4));
                    // Only cells whose radius reaches the query circle are added.
                    if (Model.Distance(w, lat, lon, lat0, lon0) > radius + cr) continue;
                    // Tops run from 1500 m above the base up toward the climate tops, scaled by
                    // peak, place and the same draw as raw.
                    float top = q.Base + 1500 + q.Peak * frac * (0.7f + 0.3f * Noise.Unit(Noise.Hash(hb ^ 1)))
                              * Math.Max(0, w.Climate.Tops - q.Base - 1500);
                    into.Add(new WeatherCell
                    {
                        Id = (int)hb & int.MaxValue,
                        Latitude = lat0, Longitude = lon0, Radius = cr,
                        Base = q.Base, Top = top, Life = age,
                        Strength = raw,
                        Rain = Noise.Clamp01((float)Math.Pow(raw, 1.1) * w.Climate.Water),
                        Thunder = raw > 0.3f && w.Climate.Lightning > 0f,
                        Drift = new Vector3d(q.MoveE, q.MoveN, 0)
                    });
                    made++;
                }
            }
            // into is appended to, not cleared; the count is what this call added.
            return made;
        }

        // The push of a squall line's gust front ahead of it, the weaker backflow behind it, and the
        // roughness right at the gust front.
        public static void SquallWind(World w, Squall q, double lat, double lon, ref float east, ref float north,
                                      ref float rough)
        {
            if (!SquallAt(w, q, lat, lon, out float ahead, out float along)) return;
            // The push tapers off from 40% of the length out to half the length plus 4 km along
            // the line.
            float ns = 1 - Noise.Smooth(q.Length * 0.4f, q.Length * 0.5f + 4000, (float)Math.Abs(along));
            float sp = Noise.Sqrt(q.MoveE * q.MoveE + q.MoveN * q.MoveN);
            // SquallAt already refused speeds under 0.1, so the division is finite.
            float ue = q.MoveE / sp, un = q.MoveN / sp;
            // s is the distance behind the gust front, which runs 6 km ahead of the line.
            float s = 6000 - ahead;
            // Behind the front, air is pushed forward at speed plus 9, sharpened over 350 m and
            // decaying over 25 km. At 17 m/s and s = 2000 that is about 24 m/s. Ahead of the
            // front, a flow of up to 3.5 m/s runs back toward the line.
            float push = s > 0
                ? (sp + 9) * Noise.Smooth(0, 350, s) * (float)Math.Exp(-s / 25000)
                : -3.5f * (float)Math.Exp(s / 8000);
            push *= q.Now * ns;
            east += push * ue; north += push * un;
            // Roughness peaks at 4.5·Now 800 m behind the front and falls off over 2.5 km; the
            // larger of it and the incoming rough is kept.
            rough = Math.Max(rough, q.Now * ns * 4.5f * (float)Math.Exp(-Math.Abs(s - 800) / 2500));
        }
    }
}
