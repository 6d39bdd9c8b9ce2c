using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalWeather
{
    /// <summary>
    /// Puts Model on the Keystone rail as its atmosphere, and as the sky's
    /// shade and the craft's sample of it. Shade and cloud are read on the
    /// main thread (Unity); wind readouts off it (pure math).
    /// </summary>
    internal sealed class Provider : Keystone.IWeather
    {
        public string Name => "Natural Weather";
        /// <summary>Unity is a single threaded engine: anything that asks it a
        /// question — GameObjects, the clock set for the shading, fog — must run
        /// on the one thread it was given.</summary>
        public static int MainThread = -1;
        /// <summary>
        /// While MainThread is -1 nothing counts as the main thread, so Wind gives zero and Shade
        /// gives clear.
        /// </summary>
        internal static bool OnMain => System.Threading.Thread.CurrentThread.ManagedThreadId == MainThread;

        private const double Deg = Math.PI / 180;

        /// <summary>On a body the model does not cover, the atmosphere is
        /// calm and clear.</summary>
        private static bool Allowed(CelestialBody body) =>
            body != null && body.atmosphere && Model.Allowed(body);

        public Keystone.WeatherHere At(CelestialBody body, double latitude, double longitude, double ut) =>
            !Allowed(body) ? Keystone.Weather.Clear(body) : Model.Here(World.Of(body), latitude, longitude, ut);

        public static Func<double, double, Keystone.WeatherHere> Many(CelestialBody body, double ut)
        {
            // Null when another provider holds the rail; callers must handle it.
            if (!(Keystone.Weather.Provider is Provider)) return null;
            if (!Allowed(body))
            {
                Keystone.WeatherHere clear = Keystone.Weather.Clear(body);
                // One clear value is built and returned for every point.
                return (latitude, longitude) => clear;
            }
            return new Model.Atlas(World.Of(body), ut).At;
        }

        /// <summary>Whether the body's weather is the model's to give — for a
        /// body without it, no "measured" reading appears anywhere.</summary>
        public static bool Knows(CelestialBody body) =>
            body == null || !body.atmosphere || World.Of(body).Mapped;

        /// <summary>Near air velocity relative to the rotating ground: from the
        /// measured fields plus gusts.</summary>
        public Vector3d Wind(CelestialBody body, Vector3d world, double ut)
        {
            // Body positions and ground heights are read only on the main thread; elsewhere the
            // wind is zero.
            if (!Allowed(body) || !OnMain) return Vector3d.zero;
            double lat = body.GetLatitude(world, false);
            double lon = body.GetLongitude(world, false);
            double alt = body.GetAltitude(world);
            if (alt > body.atmosphereDepth) return Vector3d.zero;
            // Ground stays 0 when there is no PQS or it throws, so height above ground is then the
            // altitude.
            float ground = 0;
            try
            {
                // PQS heights are from the body's centre; the radius is taken off.
                if (body.pqsController != null)
                    ground = (float)(body.pqsController.GetSurfaceHeight(body.GetRelSurfaceNVector(lat, lon)) - body.Radius);
            }
            catch (Exception) { }
            // Over the sea, the ground is the water's surface at 0.
            if (body.ocean && ground < 0) ground = 0;
            Vector3 enu = Local(World.Of(body), lat, lon, alt, (float)(alt - ground), ut, true);
            Axes(body, world, out Vector3d e, out Vector3d n, out Vector3d u);
            return e * enu.x + n * enu.y + u * enu.z;
        }

        public static Vector3 Local(World w, double lat, double lon, double alt, float aboveGround, double ut, bool gusts)
        {
            // One column is shared by the mean, small-scale and gust terms.
            Column c = Model.ColumnAt(w, lat, lon, ut);
            Vector3 v = Model.Mean(c, alt, aboveGround);
            v += Violent.Small(w, c, lat, lon, alt, aboveGround);
            if (gusts) v += Gusts.At(c, lat, lon, alt, aboveGround, ut);
            return v;
        }

        public static void Axes(CelestialBody body, Vector3d world,
            out Vector3d east, out Vector3d north, out Vector3d up)
        {
            up = (world - body.position).normalized;
            Vector3d spin = body.transform.up;
            // North is the spin axis with its upward part removed; at a pole that leaves nothing,
            // hence the fallback.
            north = spin - up * Vector3d.Dot(spin, up);
            north = north.sqrMagnitude > 1e-12 ? north.normalized
                  : Vector3d.Cross(up, (Vector3d)Vector3.right).normalized;
            // The order up, north sets the sign of east; swapping them turns east round.
            east = Vector3d.Cross(up, north);
        }

        /// <summary>The cloud fraction at a place and height.</summary>
        public float Cloud(CelestialBody body, double latitude, double longitude, double altitude, double ut)
        {
            if (!Allowed(body)) return 0;
            return CloudAt(World.Of(body), latitude, longitude, altitude, ut);
        }

        /// <summary>The weather cells here, for the volumetric fog to put
        /// columns in the right places.</summary>
        public int Cells(CelestialBody body, double latitude, double longitude, double radius,
                         double ut, List<Keystone.WeatherCell> into) =>
            !Allowed(body) ? 0 : Model.Cells(World.Of(body), latitude, longitude, radius, ut, into);

        // The sun's colour at one place must be the same however often it is
        // asked.
        private struct KeptShade
        {
            public float at;
            public CelestialBody body;
            public Vector3d world, way;
            public Keystone.WeatherShade from, shade;
        }
        private static readonly KeptShade[] shades = new KeptShade[4];
        private const float ShadeKept = 0.25f;
        /// <summary>Skip the easing: each answer is the new shade at once.</summary>
        internal static bool TestSteps;

        /// <summary>Shade Sun to Sky to Grey for the light at this spot on the body.</summary>
        public Keystone.WeatherShade Shade(CelestialBody body, Vector3d world, Vector3d toSun, double ut)
        {
            // Covers both a null reference and a destroyed Unity object.
            if (!Allowed(body) || !OnMain || Weather.Light == null || !Weather.Light) return Keystone.WeatherShade.Clear;
            float now = Time.realtimeSinceStartup;
            Vector3d way = toSun.normalized;
            int easeFrom = -1;        // the nearest recent answer to ease from
            // 250000 is 500 m squared: only answers within 500 m and under 1 s old are eased from.
            double nearest = 250000;
            for (int i = 0; i < shades.Length; i++)
            {
                ref KeptShade s = ref shades[i];
                // Only answers for nearly the same sun direction (dot above 0.9998) count.
                if (s.body != body || Vector3d.Dot(way, s.way) <= 0.9998) continue;
                double moved = (world - s.world).sqrMagnitude;
                // 400 is 20 m squared: within 0.25 s and 20 m the kept answer is reused without
                // recomputing.
                if (now - s.at < ShadeKept && moved < 400) return Eased(s, now);
                // A call from a few metres away a moment later is the same
                // weather, and for a moment the same answer.
                if (moved < nearest && now - s.at < 1f) { nearest = moved; easeFrom = i; }
            }
            double lat = body.GetLatitude(world, false);
            double lon = body.GetLongitude(world, false);
            double alt = body.GetAltitude(world);
            Axes(body, world, out Vector3d east, out Vector3d north, out Vector3d up);
            Keystone.WeatherShade target = ShadeAt(World.Of(body), lat, lon, alt,
                (float)Vector3d.Dot(way, east), (float)Vector3d.Dot(way, north), (float)Vector3d.Dot(way, up), ut);
            // Where a recent answer is near, ease from it to the new one;
            // elsewhere take the new one at once.
            Keystone.WeatherShade answer = easeFrom >= 0 && !TestSteps ? Eased(shades[easeFrom], now) : target;
            int oldest = 0;
            // Unused entries have at = 0 and are filled first; on a tie the lowest index goes.
            for (int i = 1; i < shades.Length; i++) if (shades[i].at < shades[oldest].at) oldest = i;
            shades[oldest] = new KeptShade { at = now, body = body, world = world, way = way,
                from = answer, shade = target };
            return answer;
        }

        private static Keystone.WeatherShade Eased(KeptShade s, float now)
        {
            // 0.1 s after storing gives f = 0.4.
            float f = (now - s.at) / ShadeKept;
            if (f >= 1 || TestSteps) return s.shade;
            if (f <= 0) return s.from;   // a reading before the arrival
            return new Keystone.WeatherShade {
                Sun  = Mathf.Lerp(s.from.Sun,  s.shade.Sun,  f),
                Sky  = Mathf.Lerp(s.from.Sky,  s.shade.Sky,  f),
                Grey = Mathf.Lerp(s.from.Grey, s.shade.Grey, f),
                SunDimmed = s.shade.SunDimmed };
        }

        /// <summary>Optical depth of a cloud kind (the same terms CloudAt and
        /// the sun-through shade use): thin cloud light-leaks, thick cloud is
        /// near-opaque; cirrus and the others have their own.</summary>
        public static float Tau(Keystone.CloudLayer l)
        {
            switch (l.Kind)
            {
                // Cumulus with water 0.4 gives 22.
                case Keystone.CloudKind.Cumulus:       return 12f + 25f * l.Water;
                case Keystone.CloudKind.Storm:         return 120f;                  // no sun to speak of under one
                case Keystone.CloudKind.Stratus:       return 8f  + 10f * l.Water;
                case Keystone.CloudKind.Mid:           return 12f + 15f * l.Water;
                case Keystone.CloudKind.Rain:          return 40f + 40f * l.Water;
                case Keystone.CloudKind.Cirrus:        return 4f;                    // ice lets the sun through
                case Keystone.CloudKind.Halo:          return 6f  + 14f * l.Water;
                case Keystone.CloudKind.Fibratus:      return 1.2f;
                case Keystone.CloudKind.Leeward:       return 8f  + 10f * l.Water;
                case Keystone.CloudKind.AirMass:       return 6f;
                default:                               return 0;
            }
        }

        // The cloud at a place and height, from its three layers and the
        // storm cells.
        public static float CloudAt(World w, double lat, double lon, double alt, double ut)
        {
            Keystone.WeatherHere h = Model.Layers(w, lat, lon, ut);
            float c = 0;
            // Layers combine by the largest value, not a sum; higher layers drift 1.6 and 2.4
            // times faster and use their own noise.
            c = Math.Max(c, InLayer(w, h.Low, lat, lon, alt, ut, h.Drift, 1));
            c = Math.Max(c, InLayer(w, h.Middle, lat, lon, alt, ut, h.Drift * 1.6, 2));
            c = Math.Max(c, InLayer(w, h.High, lat, lon, alt, ut, h.Drift * 2.4, 3));
            // Each cell is a column of cloud from its base to its tops,
            // widening towards the top.
            if (alt > 0)
                foreach (Keystone.WeatherCell d in Model.RegionCells(w, lat, lon, ut))
                {
                    if (alt < d.Base || alt > d.Top || d.Strength < .2f) continue;
                    // 0 at the base, 1 at the top; the floor of 1 m stops a division by zero when
                    // base and top meet.
                    float along = (float)((alt - d.Base) / Math.Max(1.0, d.Top - d.Base));
                    // The first factor runs from 0.75 of the radius at the base to 0.5 at the top;
                    // the second adds spread near the top.
                    float squash = d.Radius * (.5f + .25f * (1 - along)) * (1 + 1.4f * Noise.Smooth(.8f, .97f, along));
                    float dd = (float)Model.Distance(w, lat, lon, d.Latitude, d.Longitude);
                    c = Math.Max(c, Noise.Smooth(squash, squash * .8f, dd) * Noise.Smooth(.15f, .5f, d.Strength));
                }
            return c;
        }

        private static float InLayer(World w, Keystone.CloudLayer l, double lat, double lon,
                                     double alt, double ut, Vector3d drift, uint which)
        {
            if (l.Kind == Keystone.CloudKind.None || l.Cover < 0.01f) return 0;
            if (alt < l.Base || alt > l.Top) return 0;
            // 0 at the base, 1 at the top; the floor of 1 m keeps a zero-thickness layer finite.
            float frac = (float)((alt - l.Base) / Math.Max(1.0, l.Top - l.Base));
            switch (l.Kind)
            {
                case Keystone.CloudKind.Cumulus:
                case Keystone.CloudKind.Storm:
                    return Heads(w, lat, lon, ut, l.Cover, frac, drift, which);
                case Keystone.CloudKind.Fibratus:
                {
                    float streaks = Sheet(w, lat, lon, ut, l.Cover, 25000, drift, which, 4);
                    return streaks * Noise.Bump(frac, .5f, .6f);
                }
                case Keystone.CloudKind.Leeward:
                case Keystone.CloudKind.AirMass:
                    return l.Cover * (1 - Noise.Smooth(.6f, 1, frac));
                case Keystone.CloudKind.Stratus:
                case Keystone.CloudKind.Cirrus:
                {
                    float sheet = Sheet(w, lat, lon, ut, l.Cover, 5000, drift, which, 1);
                    return sheet * Noise.Bump(frac, .5f, .62f);
                }
                default:
                {
                    float sheet = Sheet(w, lat, lon, ut, l.Cover, 9000, drift, which, 1);
                    return sheet * Noise.Bump(frac, .5f, .7f);
                }
            }
        }

        private static float Heads(World w, double lat, double lon, double ut,
                                   float cover, float frac, Vector3d drift, uint which)
        {
            // Two points of the drift cycle, a quarter of an hour apart, each
            // its own heads and own form, blended by the clock: the lumps
            // grow, and drift apart when they do, instead of the whole layer
            // jumping between two snapshots.
            double slot = ut / 900;
            // Blend weight is a smoothstep of the slot fraction: ut 1350 gives slot 1.5 and each
            // snapshot weighs 0.5.
            int i0 = Noise.Floor(slot);
            float mix = (float)(slot - i0);
            float emerge = mix * mix * (3 - 2 * mix);
            float best = 0;
            // Above 45% of the depth the head narrows along an ellipse to nothing at the top
            // (0.3025 is 0.55 squared); frac 0.725 gives 0.866.
            float thin = frac < .45f ? 1 : Noise.Sqrt(Math.Max(0, 1 - (frac - .45f) * (frac - .45f) / .3025f));
            for (int s = 0; s < 2; s++)
            {
                float share = s == 0 ? 1 - emerge : emerge;
                if (share < .0001f) continue;
                // Each snapshot is carried back from its own start, so one set of cells moves with
                // the drift.
                double t = ut - (i0 + s) * 900.0;
                // Along the ground by the drift.
                double cosL = Math.Max(.2, Math.Cos(lat * Deg));
                double pLat = (lat - drift.y * t / w.Radius / Deg) * Deg;
                double pLon = (lon - drift.x * t / (w.Radius * cosL) / Deg) * Deg;
                double scale = w.Radius / 2200;   // ~2.2 km across down here
                double coslat = Math.Cos(pLat);
                // Sampling in 3D on the sphere gives no seam where longitude wraps and no pinching
                // at the poles.
                double sx = coslat * Math.Cos(pLon) * scale;
                double sy = coslat * Math.Sin(pLon) * scale;
                double sz = Math.Sin(pLat) * scale;
                float nearest = Noise.Cells(sx, sy, sz,
                    w.Seed ^ which ^ unchecked((uint)((i0 + s) * 0x9E3779B1)), out uint cell, out _);
                // Whether this corner of the layer has weather over it at all.
                if (Noise.Unit(Noise.Hash(cell)) > Math.Min(1, cover * 1.35f + .05f)) continue;
                // Cover 0.5 gives a base radius of 0.38, then 0.7 to 1.3 times that per cell.
                float radius = (.22f + .32f * cover) * (.7f + .6f * Noise.Unit(Noise.Hash(cell ^ 5)));
                // Mostly the radius, a little each corner's own way, so the
                // heads are not all the same shape either.
                radius *= thin;
                best += share * Noise.Smooth(radius + .07f, radius - .07f, nearest);
            }
            return Noise.Clamp01(best);
        }

        private static float Sheet(World w, double lat, double lon, double ut, float cover,
                                   double size, Vector3d drift, uint which, double stretch)
        {
            double slot = ut / 3600;
            int i0 = Noise.Floor(slot);
            float mix = (float)(slot - i0);
            float emerge = mix * mix * (3 - 2 * mix);
            float value = 0;
            for (int s = 0; s < 2; s++)
            {
                float share = s == 0 ? 1 - emerge : emerge;
                if (share < .0001f) continue;
                double t = ut - (i0 + s) * 3600.0;
                double cosL = Math.Max(.2, Math.Cos(lat * Deg));
                double pLat = (lat - drift.y * t / w.Radius / Deg) * Deg;
                double pLon = (lon - drift.x * t / (w.Radius * cosL) / Deg) * Deg;
                double scale = w.Radius / size;
                double coslat = Math.Cos(pLat);
                double sx = coslat * Math.Cos(pLon) * scale;
                double sy = coslat * Math.Sin(pLon) * scale;
                double sz = Math.Sin(pLat) * scale;
                // Only the first coordinate is divided, so the streaks lengthen along it.
                if (stretch > 1) sx /= stretch;
                float detail = Noise.Fbm(sx, sy, sz, 3, w.Seed ^ unchecked(which * 0x68E31DA4u)
                    ^ unchecked((uint)((i0 + s) * 0x1B56C4E9)));
                value += share * detail;
            }
            // Cover is the share of sky the layer takes; the threshold sits
            // on the detail's distribution, with a smooth transition
            // so layers edge next to each other.
            float shade = .5f + .75f * value;
            // Cover 0.3 puts the soft edge between 0.46 and 0.70 of shade.
            return Noise.Smooth(1 - cover - .12f, 1 - cover + .12f, shade);
        }

        /// <summary>Whether Clouds has drawn the weather this frame: the sun
        /// through the cloud is then the cloud's own reading, not the model's.</summary>
        private static bool CloudsDrawing() => Clouds.Drawing;

        /// <summary>The sky's three elements here, read in the body's own
        /// frame: to_sun's correction in (east, north, up).</summary>
        public static Keystone.WeatherShade ShadeAt(World w, double lat, double lon, double alt,
                                                    float sunE, float sunN, float sunUp, double ut)
        {
            Keystone.WeatherHere h = Model.Here(w, lat, lon, ut);
            float tau = 0, tauNear = 0, shadow = 0;
            Keystone.CloudLayer[] layers = { h.Low, h.Middle, h.High };
            float clear = 1;
            foreach (Keystone.CloudLayer l in layers)
            {
                // A layer wholly below the point casts nothing on it.
                if (l.Kind == Keystone.CloudKind.None || l.Cover < .01f || alt > l.Top) continue;
                float optical = Tau(l);
                // Share of the layer still overhead: base 1000, top 3000, alt 2500 gives 0.25; 1
                // below the base.
                float overhead = alt > l.Base
                    ? (float)((l.Top - alt) / Math.Max(1.0, l.Top - l.Base)) : 1;
                tauNear += l.Cover * optical * overhead;
                shadow += l.Cover * overhead
                    * (l.Kind == Keystone.CloudKind.Cumulus || l.Kind == Keystone.CloudKind.Fibratus
                           || l.Kind == Keystone.CloudKind.Cirrus
                      ? .3f : 1) * Math.Min(1, .4f + .06f * optical);
                // Halfway into a layer it already counts as fully overhead for the clear share.
                clear *= 1 - l.Cover * Noise.Clamp01(overhead * 2);
                // Where the light passes through the layer: on the way up to
                // the sun, to the layer's middle — cloud next to the sun hides
                // part of itself, and where the holes are the sun comes in.
                double pierce = Math.Max(alt, (l.Base + l.Top) * .5);
                float cover;
                if (sunUp > .02f)
                {
                    float horiz = Noise.Sqrt(sunE * sunE + sunN * sunN);
                    // The ray meets the pierce height this far away, capped at 40 km: 2000 m above
                    // with horiz equal to sunUp gives 2000 m.
                    double dist = Math.Min(40000, (pierce - alt) * horiz / sunUp);
                    double dn = horiz > 1e-4f ? dist * sunN / horiz : 0;
                    double de = horiz > 1e-4f ? dist * sunE / horiz : 0;
                    double rlat = lat + dn / w.Radius / Deg;
                    double rlon = lon + de / (w.Radius * Math.Max(.05, Math.Cos(lat * Deg))) / Deg;
                    cover = HisSky.On ? HisSky.CoverAt(w, rlat, rlon, pierce)
                                      : CloudAt(w, rlat, rlon, pierce, ut);
                    // A low sun through a cloud runs a longer path in cloud.
                    cover *= Math.Min(3, 1 / Math.Max(.15f, sunUp));
                }
                else cover = l.Cover;
                tau += cover * optical * overhead;
            }
            float through = 1 - clear;
            var sh = new Keystone.WeatherShade();
            // Tau 2 lets through about 0.22 of the sun.
            sh.Sun = (float)Math.Exp(-.75 * tau);
            // When the cloud is being drawn, its own reading replaces the model's sun value.
            if (CloudsDrawing())
            {
                sh.Sun = Noise.Clamp01(Clouds.SunThrough);   // the drawn cloud's own reading
                sh.SunDimmed = true;
            }
            // Worked case: through 0.5, tauNear 20, sunUp 0.5 gives 0.5 + 0.5 × 0.25 × 2.5 =
            // 0.8125.
            float writing = 1 / (1 + .15f * tauNear);
            float sunset = 1 + 3 * Math.Max(0, sunUp);
            sh.Sky = (1 - through) + through * writing * sunset;
            sh.Grey = Noise.Clamp01(shadow);
            // Dust and fog are applied after the drawn-cloud override, so they still dim its
            // reading.
            if (h.Dust > .01f) { sh.Sun *= (float)Math.Exp(-3 * h.Dust); sh.Sky *= 1 - .3f * h.Dust; }
            if (h.Fog > .01f && alt < h.Low.Top) { sh.Sun *= (float)Math.Exp(-2.5 * h.Fog); sh.Grey = Math.Max(sh.Grey, h.Fog); }
            // Holds the last shade computed by any caller.
            Last = sh;
            return sh;
        }
        public static Keystone.WeatherShade Last = Keystone.WeatherShade.Clear;
    }
}
